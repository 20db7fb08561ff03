/*
 * Maps file extensions to audio formats and picks the integer or float sample kind an output
 * container gets. One input table drives both FromExtension and the published InputExtensions
 * list. DSD can be read but is absent from OutputFormats. OutputKind returns Int32 and Float32
 * only for WAV, which are the only pairings AudioEncoder's codec table accepts for those kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LevelPoise.Core.Audio;

public static class AudioFormats
{
    private static readonly IReadOnlyList<(string Extension, AudioFormat Format)> InputFormats =
    [
        (".wav", AudioFormat.Wav),
        (".flac", AudioFormat.Flac),
        (".m4a", AudioFormat.Alac),
        (".dsf", AudioFormat.Dsd),
    ];

    public static readonly IReadOnlyList<string> InputExtensions =
    [
        ..InputFormats.Select(input => input.Extension),
    ];

    public static readonly IReadOnlyList<AudioFormat> OutputFormats =
    [
        AudioFormat.Wav,
        AudioFormat.Flac,
        AudioFormat.Alac,
    ];

    /// <summary>
    /// Only meaningful after <see cref="AudioProbe"/>, which is what
    /// distinguishes .m4a as ALAC from .m4a as AAC.
    /// </summary>
    public static AudioFormat? FromExtension(string path)
    {
        string extension = Path.GetExtension(path);
        foreach (var (known, format) in InputFormats)
        {
            // The comparison is ordinal and case-insensitive, so ".FLAC" matches. A path without a
            // known extension yields null.
            if (string.Equals(known, extension, StringComparison.OrdinalIgnoreCase))
            {
                return format;
            }
        }
        return null;
    }

    public static string OutputExtension(AudioFormat format) => format switch
    {
        AudioFormat.Wav => ".wav",
        AudioFormat.Flac => ".flac",
        AudioFormat.Alac => ".m4a",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
    };

    /// <summary>
    /// Picks the output sample kind from the source depth and the output
    /// container.
    /// A 24-bit source stays integer 24-bit, never widened to 32.
    /// </summary>
    public static SampleKind OutputKind(SourceInfo source, AudioFormat output)
    {
        // DSD can only be a source, never an output.
        if (output == AudioFormat.Dsd)
        {
            throw new ArgumentOutOfRangeException(nameof(output), output, null);
        }
        // A DSD source always becomes 24-bit integer, whatever the container.
        if (source.Format == AudioFormat.Dsd)
        {
            return SampleKind.Int24;
        }

        bool wave = output == AudioFormat.Wav;
        if (source.IsFloat)
        {
            return wave ? SampleKind.Float32 : SampleKind.Int24;
        }
        // For example, a 32-bit integer source stays Int32 in WAV but drops to Int24 for FLAC or
        // ALAC. A float source becomes Int24 outside WAV.
        return source.BitsPerSample switch
        {
            <= LevelPoiseConstants.Pcm.Bits16 => SampleKind.Int16,
            <= LevelPoiseConstants.Pcm.Bits24 => SampleKind.Int24,
            _ => wave ? SampleKind.Int32 : SampleKind.Int24,
        };
    }
}
