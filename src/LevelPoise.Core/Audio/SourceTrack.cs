/*
 * Loads one source file: it probes the file, optionally prefetches it, then decodes it into the
 * workspace while measuring loudness in the same pass over the decoded samples. The track owns the
 * decoded audio and disposes it. Measured is taken from the meter once, at construction.
 */
using LevelPoise.Core.Loudness;

namespace LevelPoise.Core.Audio;

public sealed class SourceTrack : IDisposable
{
    private SourceTrack(string path, DecodedAudio audio, LoudnessMeter original)
    {
        Path = path;
        Audio = audio;
        Original = original;
        Measured = original.GetResult();
    }

    public string Path { get; }
    public DecodedAudio Audio { get; }
    public LoudnessMeter Original { get; }
    public LoudnessMeter.LoudnessResult Measured { get; }

    /// Pass a shared prefetcher to read the source file ahead of decoding.
    public static SourceTrack Load(
        string ffmpeg,
        string ffprobe,
        string path,
        TempWorkspace workspace,
        SourceFilePrefetcher? prefetcher,
        CancellationToken cancellationToken)
    {
        var info = AudioProbe.Probe(ffprobe, path, cancellationToken);
        prefetcher?.Prefetch(path, cancellationToken);
        LoudnessMeter? original = null;
        // original is assigned only inside this callback, so the null-forgiving use below relies
        // on Decode having run it before returning.
        var audio = DecodedAudio.Decode(ffmpeg, path, info, workspace, (decoded, destination) =>
        {
            original = LoudnessMeasurement.MeasureWhileCopying(
                decoded,
                destination,
                info.DecodedSampleRate,
                info.Channels,
                cancellationToken);
        }, cancellationToken);
        // If construction throws, for instance in GetResult, the decoded audio is disposed before
        // rethrowing.
        try
        {
            return new SourceTrack(path, audio, original!);
        }
        catch
        {
            audio.Dispose();
            throw;
        }
    }

    public void Dispose() => Audio.Dispose();
}
