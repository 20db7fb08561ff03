/*
 * Encodes a stream of float samples to a file by piping raw PCM into an ffmpeg process. Encode
 * builds the command line from two parts: the raw input layout from InputFormat and the codec
 * options from CodecArguments. It then hands FfmpegTools.Run a stdin callback, WriteSamples, which
 * pulls chunks from readNext, converts each one with Pack and a single OutputQuantizer, and writes
 * the bytes. The input layout and the packing must agree: Int24 samples travel as 32-bit words
 * with the audio in the top 24 bits. If anything throws, the partly written output file is deleted
 * before the exception continues.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace LevelPoise.Core.Audio;

public static class AudioEncoder
{
    /// <summary>
    /// Formatted once with the invariant culture, so the value passed on the command line does not
    /// depend on the user's locale.
    /// </summary>
    private static readonly string Bits24Argument =
        LevelPoiseConstants.Pcm.Bits24.ToString(
            System.Globalization.CultureInfo.InvariantCulture);

    public static void Encode(
        string ffmpeg,
        string outputPath,
        AudioFormat format,
        SampleKind kind,
        int sampleRate,
        int channels,
        Func<Span<float>, int> readNext,
        CancellationToken cancellationToken)
    {
        // Tells ffmpeg to read raw little-endian PCM from stdin at the given rate and channel
        // count. It also drops source metadata and asks for bit-exact output.
        var arguments = new List<string>(15)
        {
            "-hide_banner",
            "-v",
            "error",
            "-f",
            InputFormat(kind),
            "-ar",
            sampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-ac",
            channels.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-i",
            "pipe:0",
            "-map_metadata",
            "-1",
            "-fflags",
            "+bitexact",
        };
        arguments.AddRange(CodecArguments(format, kind));
        // -y lets ffmpeg overwrite an existing output path instead of stopping at a prompt.
        arguments.AddRange(
        [
            "-y",
            outputPath,
        ]);

        try
        {
            FfmpegTools.Run(ffmpeg, arguments,
                stdin => WriteSamples(stdin, kind, channels, readNext, cancellationToken),
                null,
                cancellationToken);
        }
        catch
        {
            // Any failure, including cancellation, removes the partial output so that no truncated
            // file is left behind.
            TempWorkspace.TryDelete(outputPath);
            throw;
        }
    }

    /// <summary>
    /// Int24 shares the s32le layout because Pack shifts each 24-bit value into the top of a 32-bit
    /// word.
    /// </summary>
    private static string InputFormat(SampleKind kind) => kind switch
    {
        SampleKind.Int16 => "s16le",
        SampleKind.Int24 or SampleKind.Int32 => "s32le",
        SampleKind.Float32 => "f32le",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// 24-bit samples arrive as 32-bit words; FLAC and ALAC are told that
    /// only 24 of those bits carry audio.
    /// </summary>
    private static string[] CodecArguments(AudioFormat format, SampleKind kind)
        => (format, kind) switch
        {
            (AudioFormat.Wav, SampleKind.Int16) =>
            [
                "-c:a",
                "pcm_s16le",
            ],
            (AudioFormat.Wav, SampleKind.Int24) =>
            [
                "-c:a",
                "pcm_s24le",
            ],
            (AudioFormat.Wav, SampleKind.Int32) =>
            [
                "-c:a",
                "pcm_s32le",
            ],
            (AudioFormat.Wav, SampleKind.Float32) =>
            [
                "-c:a",
                "pcm_f32le",
            ],
            (AudioFormat.Flac, SampleKind.Int16) =>
            [
                "-c:a",
                "flac",
                "-sample_fmt",
                "s16",
            ],
            (AudioFormat.Flac, SampleKind.Int24) =>
            [
                "-c:a",
                "flac",
                "-sample_fmt",
                "s32",
                "-bits_per_raw_sample",
                Bits24Argument,
            ],
            (AudioFormat.Alac, SampleKind.Int16) =>
            [
                "-c:a",
                "alac",
                "-sample_fmt",
                "s16p",
            ],
            (AudioFormat.Alac, SampleKind.Int24) =>
            [
                "-c:a",
                "alac",
                "-sample_fmt",
                "s32p",
                "-bits_per_raw_sample",
                Bits24Argument,
            ],
            _ => throw new ArgumentOutOfRangeException(nameof(kind), $"{format} / {kind}"),
        };

    /// <summary>
    /// Reuses one sample buffer and one byte buffer for the whole stream, and stops at the first
    /// readNext result that is zero or negative. The chunk size is a whole number of frames for the
    /// channel count. The byte buffer is sized for a full chunk at this kind's packed width.
    /// </summary>
    private static void WriteSamples(
        Stream stdin,
        SampleKind kind,
        int channels,
        Func<Span<float>, int> readNext,
        CancellationToken cancellationToken)
    {
        int chunk = SampleReader.ChunkSamplesFor(channels);
        var samples = new float[chunk];
        var bytes = new byte[chunk * BytesPerSample(kind)];
        var quantizer = new OutputQuantizer(kind);
        int count;
        while ((count = readNext(samples)) > 0)
        {
            // Cancellation is checked once per chunk, after the read and before the write.
            cancellationToken.ThrowIfCancellationRequested();
            int written = Pack(samples.AsSpan(0, count), kind, quantizer, bytes);
            stdin.Write(bytes, 0, written);
        }
    }

    /// <summary>
    /// Float32 also takes four bytes, so every kind other than Int16 uses the size of an int.
    /// </summary>
    private static int BytesPerSample(SampleKind kind) => kind switch
    {
        SampleKind.Int16 => sizeof(short),
        _ => sizeof(int),
    };

    /// <summary>
    /// Returns the number of bytes written, which is the sample count times the packed width; for
    /// example, 1024 Int16 samples give 2048 bytes.
    /// </summary>
    private static int Pack(
        ReadOnlySpan<float> samples,
        SampleKind kind,
        OutputQuantizer quantizer,
        Span<byte> destination)
    {
        switch (kind)
        {
            case SampleKind.Int16:
                for (int i = 0; i < samples.Length; i++)
                {
                    BinaryPrimitives.WriteInt16LittleEndian(
                        destination[(i * sizeof(short))..],
                        quantizer.ToInt16(samples[i]));
                }
                return samples.Length * sizeof(short);
            case SampleKind.Int24:
                for (int i = 0; i < samples.Length; i++)
                {
                    // Places the 24-bit value in the top three bytes: 0x123456 becomes 0x12345600,
                    // written as bytes 00 56 34 12. This matches the s32le input declared with 24
                    // raw bits.
                    int value = quantizer.ToInt24(samples[i]) << 8;
                    BinaryPrimitives.WriteInt32LittleEndian(
                        destination[(i * sizeof(int))..],
                        value);
                }
                return samples.Length * sizeof(int);
            case SampleKind.Int32:
                for (int i = 0; i < samples.Length; i++)
                {
                    BinaryPrimitives.WriteInt32LittleEndian(
                        destination[(i * sizeof(int))..],
                        quantizer.ToInt32(samples[i]));
                }
                return samples.Length * sizeof(int);
            case SampleKind.Float32:
                // Float samples are copied byte for byte, without going through the quantizer.
                MemoryMarshal.AsBytes(samples).CopyTo(destination);
                return samples.Length * sizeof(float);
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }
}
