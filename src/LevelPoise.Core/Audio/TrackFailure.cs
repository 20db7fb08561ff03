namespace LevelPoise.Core.Audio;

/// <summary>
/// Which failures are contained to the track being worked on — for the app and the CLI.
/// </summary>
public static class TrackFailure
{
    /// <summary>
    /// Any other exception type returns false and is not counted as contained to the track.
    /// </summary>
    public static bool Is(Exception exception) =>
        exception is UnsupportedAudioException or FfmpegException || FileSystemFailure.Is(exception);
}
