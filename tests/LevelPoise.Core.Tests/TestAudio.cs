using LevelPoise.Core.Audio;
using LevelPoise.Core.Planning;

namespace LevelPoise.Core.Tests;

/// <summary>
/// Audio made by ffmpeg's lavfi sources in a temporary folder, loaded and planned the way the
/// program's main view model does it.
/// </summary>
public sealed class TestAudio : IDisposable
{
    public const string Ffmpeg = "ffmpeg";
    public const string Ffprobe = "ffprobe";

    public string Folder { get; } = Directory.CreateTempSubdirectory("LevelPoiseTests").FullName;
    public TempWorkspace Workspace { get; } = TempWorkspace.Create();

    /// <summary>Runs ffmpeg on a lavfi source with the given output options; returns the file's path.</summary>
    public string Make(string name, string source, params string[] output)
    {
        var path = Path.Combine(Folder, name);
        FfmpegTools.Run(Ffmpeg, ["-v", "error", "-f", "lavfi", "-i", source, .. output, "-y", path], null, null, CancellationToken.None);
        return path;
    }

    /// <summary>A stereo 48 kHz 24-bit 997 Hz sine at −20 dBFS (lavfi's sine peaks at 1/8).</summary>
    public string Sine(string name = "sine.wav", int seconds = 4) =>
        Make(name, $"sine=frequency=997:sample_rate=48000:duration={seconds}", "-af", "volume=0.8,pan=stereo|c0=c0|c1=c0", "-c:a", "pcm_s24le");

    /// <summary>A loud pink noise, whose true peak sits well above its loudness.</summary>
    public const string PinkNoise = "anoisesrc=color=pink:amplitude=0.5:sample_rate=48000:duration=4:seed=7";

    public string Pink(string name = "pink.wav") => Make(name, PinkNoise, "-ac", "2", "-c:a", "pcm_s24le");

    public SourceTrack Load(string path) =>
        SourceTrack.Load(Ffmpeg, Ffprobe, path, Workspace, null, CancellationToken.None);

    public static NormalizePlan Plan(PlanSettings settings, AudioFormat format, params SourceTrack[] tracks) =>
        GainPlanner.Plan(
            [.. tracks.Select(track => new PlanTrack(track.Audio, AudioFormats.OutputKind(track.Audio.Source, format), track.Original))],
            settings, ThreadCount.Max, CancellationToken.None);

    public static PlanSettings Settings(NormalizeMode mode, MatchScope scope) => new(mode, scope, 3, -1, 10, 50);

    public void Dispose()
    {
        Workspace.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}
