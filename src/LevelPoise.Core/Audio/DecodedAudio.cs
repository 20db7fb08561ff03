/*
 * Decodes the first audio stream of a file with ffmpeg into a temporary file of interleaved
 * little-endian 32-bit floats, then exposes its length in frames and hands out SampleReaders over
 * it. Decode gets its path from the TempWorkspace, and a copy callback moves ffmpeg's stdout into
 * that file. The file is removed if decoding fails, and Dispose removes it otherwise. SampleReader
 * fills each buffer by repeating reads until the buffer is full or the file ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace LevelPoise.Core.Audio;

/// <summary>
/// A file decoded to interleaved 32-bit float samples, held in a
/// temporary file that is deleted on dispose.
/// </summary>
public sealed class DecodedAudio : IDisposable
{
    private DecodedAudio(string path, SourceInfo source, long frames)
    {
        Path = path;
        Source = source;
        Frames = frames;
    }

    public string Path { get; }

    public SourceInfo Source { get; }

    public int SampleRate => Source.DecodedSampleRate;

    public int Channels => Source.Channels;

    public long Frames { get; }

    public static DecodedAudio Decode(
        string ffmpeg,
        string inputPath,
        SourceInfo source,
        TempWorkspace workspace,
        CancellationToken cancellationToken)
        => Decode(ffmpeg, inputPath, source, workspace,
            (decoded, file) => decoded.CopyTo(file), cancellationToken);

    /// <param name="copy">
    /// Moves the decoded stream into the file.
    /// The other overload uses Stream.CopyTo.
    /// </param>
    public static DecodedAudio Decode(
        string ffmpeg,
        string inputPath,
        SourceInfo source,
        TempWorkspace workspace,
        Action<Stream, Stream> copy,
        CancellationToken cancellationToken)
    {
        string path = workspace.NewDecodedPath();
        // -nostdin keeps ffmpeg from reading the console. 0:a:0 selects the same first audio
        // stream the probe inspected.
        var arguments = new List<string>(9)
        {
            "-hide_banner",
            "-nostdin",
            "-v",
            "error",
            "-i",
            inputPath,
            "-vn",
            "-map",
            "0:a:0",
        };
        if (source.Format == AudioFormat.Dsd)
        {
            // DSD is resampled to the decoded PCM rate.
            arguments.AddRange(
            [
                "-ar",
                source.DecodedSampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ]);
        }
        arguments.AddRange(
        [
            "-f",
            "f32le",
            "-c:a",
            "pcm_f32le",
            "pipe:1",
        ]);

        try
        {
            FfmpegTools.Run(
                ffmpeg,
                arguments,
                null,
                stdout =>
                {
                    // CreateNew makes the open fail if the path already exists, rather than
                    // overwriting another file.
                    using var file = new FileStream(
                        path,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None);
                    copy(stdout, file);
                },
                cancellationToken);
        }
        catch
        {
            TempWorkspace.TryDelete(path);
            throw;
        }

        // Integer division drops any trailing partial frame; for example, 4,800,000 bytes of
        // stereo float give 600,000 frames.
        long frames = new FileInfo(path).Length
            / sizeof(float)
            / source.Channels;
        return new DecodedAudio(path, source, frames);
    }

    /// <summary>
    /// Each call opens a new read-only stream, and FileShare.Read lets several readers be open at
    /// once.
    /// </summary>
    public SampleReader OpenReader() => new(Path);

    public void Dispose()
        => TempWorkspace.TryDelete(Path);
}

/// <summary>
/// Reads an interleaved float file in chunks.
/// </summary>
public sealed class SampleReader : IDisposable
{
    private readonly FileStream _file;

    /// <summary>
    /// Rounds ChunkSamples down to a multiple of channels so every chunk holds whole frames; for
    /// example, 4096 with 6 channels gives 4092.
    /// </summary>
    public static int ChunkSamplesFor(int channels)
        => LevelPoiseConstants.Streaming.ChunkSamples / channels * channels;

    internal SampleReader(string path)
    {
        _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// Fills as much of the destination as the file allows and returns the number of whole floats
    /// read. That count is smaller near the end of the file and 0 once the end is reached.
    /// </summary>
    public int Read(Span<float> destination)
        => ReadFully(_file, MemoryMarshal.AsBytes(destination)) / sizeof(float);

    internal static int ReadFully(Stream source, Span<byte> destination)
    {
        int total = 0;
        // Stream.Read may return fewer bytes than requested, so reading repeats until the span is
        // full or Read returns 0 at end of stream.
        while (total < destination.Length)
        {
            int read = source.Read(destination[total..]);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        return total;
    }

    public void Dispose() => _file.Dispose();
}
