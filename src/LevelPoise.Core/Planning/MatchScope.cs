namespace LevelPoise.Core.Planning;

/// <summary>
/// What one normalize run matches.
/// </summary>
public enum MatchScope
{
    /// <summary>
    /// Each track normalized independently.
    /// </summary>
    PerTrack,

    /// <summary>
    /// Every track of the set normalized together as one album.
    /// </summary>
    Album,
}
