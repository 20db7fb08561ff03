using LevelPoise.Core.Loudness;
using LevelPoise.Core.Planning;

namespace LevelPoise.Core.Audio;

/// <summary>
/// Encodes one planned track — decode → gain → limiter → dithered integer, in one streaming
/// pass — and copies its tags. Here is the bridge between pure arithmetic and the outside
/// world, where writing files and spawning processes can fail.
/// </summary>
public static class TrackExporter
{
    /// <summary>Error text for a source file whose tags cannot be read.</summary>
    const string TagReadFailed = "could not read the tags of the source file";

    /// <summary>
    /// The output paths for a project's sources, in input order: each source's name plus the
    /// format's extension in <paramref name="directory"/>, numbered upward where that name is
    /// already taken — by another source of this project or by a file already in the folder.
    /// </summary>
    public static IReadOnlyList<string> AssignOutputPaths(
        IReadOnlyList<string> sourcePaths, string directory, AudioFormat format)
    {
        var extension = AudioFormats.OutputExtension(format);
        // Case-insensitive, so names that differ only in letter case count as the same output and
        // get numbered.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paths = new List<string>(sourcePaths.Count);
        foreach (var sourcePath in sourcePaths)
        {
            var baseName = Path.GetFileNameWithoutExtension(sourcePath) + LevelPoiseConstants.Output.Suffix;
            var candidate = Path.Combine(directory, baseName + extension);
            var number = LevelPoiseConstants.Output.FirstNumber;
            // The candidate must be free both among this run's earlier picks and on disk. Example:
            // two sources named a.wav with a_normalized.wav already present give a_normalized_2
            // and then a_normalized_3.
            while (taken.Contains(candidate) || Path.Exists(candidate))
            {
                // Invariant culture keeps the appended number as plain digits in every locale.
                var numbered = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    LevelPoiseConstants.Output.NumberedFormat, baseName, number);
                candidate = Path.Combine(directory, numbered + extension);
                number++;
            }

            // Nothing is created on disk here, so only this set keeps later sources of the same
            // run off this name.
            taken.Add(candidate);
            paths.Add(candidate);
        }

        return paths;
    }

    /// <summary>
    /// Exports one track (per-track plan).
    /// </summary>
    public static ExportResult Export(string ffmpeg, string ffprobe, SourceTrack track, TrackPlan plan,
        AudioFormat format, string outputPath, TempWorkspace workspace, CancellationToken cancellationToken)
    {
        var kind = AudioFormats.OutputKind(track.Audio.Source, format);

        // The reader is disposed when encoding ends, before the tags are copied and the written
        // file is re-read.
        using (var reader = new ProcessedReader(track.Audio, plan.GainDb, plan.Limiter))
        {
            AudioEncoder.Encode(ffmpeg, outputPath, format, kind, reader.SampleRate, reader.Channels,
                reader.Read, cancellationToken);
        }

        // Tags are copied from the source; the export result is measured off the written file.
        var tagError = CopyTags(track.Path, outputPath);
        // Passing None means this re-measure cannot be cancelled, so a finished encode is always
        // measured.
        using var written = SourceTrack.Load(ffmpeg, ffprobe, outputPath, workspace, null, CancellationToken.None);

        return new ExportResult(written.Measured, tagError);
    }

    /// <summary>The error text for a tag copy, or <c>null</c> when the tags were copied.</summary>
    static string? CopyTags(string sourcePath, string outputPath)
    {
        var captured = TagService.ReadTags(sourcePath);
        // An unreadable source keeps the exported audio and reports the failure as text instead of
        // throwing.
        if (captured is null)
            return TagReadFailed;

        return TagService.WriteTags(outputPath, captured);
    }
}
