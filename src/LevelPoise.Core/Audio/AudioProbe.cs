/*
 * Runs ffprobe on the first audio stream, parses its JSON report and turns it into a SourceInfo,
 * or throws UnsupportedAudioException. The entries requested and the keys read back come from the
 * same Fields constants. Missing or unparsable values read as empty strings or zero. The final
 * checks then reject a zero rate, zero channels and, except for DSD, a zero bit depth.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;

namespace LevelPoise.Core.Audio;

/// <summary>
/// Reads the format of the first audio stream through ffprobe.
/// </summary>
public static class AudioProbe
{
    /// <summary>
    /// Builds the stream entry list from the same names that are read back, so the request and the
    /// parsing stay in step.
    /// </summary>
    private static readonly string ShowEntries = "stream=" + string.Join(
        ",",
        Fields.CodecName,
        Fields.SampleFormat,
        Fields.SampleRate,
        Fields.Channels,
        Fields.BitsPerSample,
        Fields.BitsPerRawSample);

    public static SourceInfo Probe(string ffprobe, string path, CancellationToken cancellationToken)
    {
        var json = FfmpegTools.RunForText(
            ffprobe,
            [
                "-v",
                "error",
                "-select_streams",
                "a:0",
                "-show_entries",
                ShowEntries,
                "-of",
                "json",
                path,
            ],
            cancellationToken);

        using var document = JsonDocument.Parse(json);
        // A report with no audio stream is treated as unsupported, with an empty codec name.
        if (!document.RootElement.TryGetProperty(Fields.Streams, out var streams) ||
            streams.GetArrayLength() == 0)
        {
            throw new UnsupportedAudioException(path, string.Empty);
        }

        var stream = streams[0];
        string codec = ReadString(stream, Fields.CodecName);
        // Any codec outside the four families, such as AAC inside an .m4a, is rejected here.
        AudioFormat? format = FormatOf(codec);
        if (format is null)
        {
            throw new UnsupportedAudioException(path, codec);
        }

        int sampleRate = ReadInt(stream, Fields.SampleRate);
        int channels = ReadInt(stream, Fields.Channels);
        int rawBits = ReadInt(stream, Fields.BitsPerRawSample);
        // bits_per_raw_sample is used when it is positive. A missing or unreadable raw field reads
        // as 0, so bits_per_sample is used instead.
        int bits = rawBits > 0
            ? rawBits
            : ReadInt(stream, Fields.BitsPerSample);
        // DSD is never treated as float. For other codecs, the sample_fmt string is looked up in
        // the set of float formats.
        bool isFloat = format != AudioFormat.Dsd
            && LevelPoiseConstants.Ffmpeg.FloatSampleFormats.Contains(
                ReadString(stream, Fields.SampleFormat));

        // DSD may report zero bits and still pass; every other format needs a positive depth.
        if (sampleRate <= 0 || channels <= 0 || (format != AudioFormat.Dsd && bits <= 0))
        {
            throw new UnsupportedAudioException(path, codec);
        }

        return new SourceInfo(format.Value, sampleRate, channels, bits, isFloat);
    }

    private static AudioFormat? FormatOf(string codec)
    {
        if (codec == "flac")
        {
            return AudioFormat.Flac;
        }
        if (codec == "alac")
        {
            return AudioFormat.Alac;
        }
        // Every pcm_ codec, whatever its depth or byte order, counts as WAV.
        if (codec.StartsWith("pcm_", StringComparison.Ordinal))
        {
            return AudioFormat.Wav;
        }
        if (codec.StartsWith("dsd_", StringComparison.Ordinal))
        {
            return AudioFormat.Dsd;
        }
        return null;
    }

    private static string ReadString(JsonElement element, string name)
    {
        // A missing key, a JSON null or any non-string value all give an empty string.
        if (!element.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }
        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// ffprobe quotes some of its numbers, so a JSON number cannot be
    /// assumed.
    /// </summary>
    private static int ReadInt(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
        {
            return 0;
        }
        // Numbers outside the int range or with fractions, and strings that don't parse, read as
        // 0, the same as a missing key.
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out int number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), out int text) => text,
            _ => 0,
        };
    }

    private static class Fields
    {
        public const string Streams = "streams";
        public const string CodecName = "codec_name";
        public const string SampleFormat = "sample_fmt";
        public const string SampleRate = "sample_rate";
        public const string Channels = "channels";
        public const string BitsPerSample = "bits_per_sample";
        public const string BitsPerRawSample = "bits_per_raw_sample";
    }
}
