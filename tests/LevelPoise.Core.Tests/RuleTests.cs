/*
 * Tests the rules under the jobs without running whole files: which sample kind an output gets,
 * quantizing and dither, the true-peak limiter, the gating and pooling of loudness, workspace
 * cleanup, and how ffmpeg reports its version and errors. The test signals are interleaved stereo
 * floats at 48000 Hz.
 */
using LevelPoise.Core.Audio;
using LevelPoise.Core.Limiter;
using LevelPoise.Core.Loudness;

namespace LevelPoise.Core.Tests;

/// <summary>The rules the jobs rest on.</summary>
public sealed class RuleTests
{
    private const int Rate = 48000;

    /// <summary>
    /// For example, a 32-bit integer WAV stays Int32 when written as WAV but drops to Int24 in
    /// FLAC, 8-bit is raised to Int16, and 1-bit DSD becomes Int24.
    /// </summary>
    [Theory]
    [InlineData(AudioFormat.Wav, 8, false, AudioFormat.Flac, SampleKind.Int16)]
    [InlineData(AudioFormat.Flac, 16, false, AudioFormat.Alac, SampleKind.Int16)]
    [InlineData(AudioFormat.Alac, 24, false, AudioFormat.Wav, SampleKind.Int24)]
    [InlineData(AudioFormat.Wav, 32, false, AudioFormat.Wav, SampleKind.Int32)]
    [InlineData(AudioFormat.Wav, 32, false, AudioFormat.Flac, SampleKind.Int24)]
    [InlineData(AudioFormat.Wav, 32, true, AudioFormat.Wav, SampleKind.Float32)]
    [InlineData(AudioFormat.Wav, 64, true, AudioFormat.Alac, SampleKind.Int24)]
    [InlineData(AudioFormat.Dsd, 1, false, AudioFormat.Wav, SampleKind.Int24)]
    public void OutputKindFollowsSourceAndContainer(AudioFormat source, int bits, bool isFloat, AudioFormat output, SampleKind expected) =>
        Assert.Equal(expected, AudioFormats.OutputKind(new SourceInfo(source, 44100, 2, bits, isFloat), output));

    [Fact]
    public void QuantizersClampAndDitherReproducibly()
    {
        // Plus one full scale maps to the positive maximum of each width. Values beyond minus one
        // are clamped, so -1.5f gives -32768.
        Assert.Equal((32767, -32768, 8388607, -8388608, int.MaxValue),
            ((int)PcmQuantizer.ToInt16(1f), (int)PcmQuantizer.ToInt16(-1.5f), PcmQuantizer.ToInt24(1f), PcmQuantizer.ToInt24(-1f), PcmQuantizer.ToInt32(1f)));

        float[] samples = [0.1234567f, 0.5f, -0.25f, 0.0001f, 0f, 0.75f, -0.3333f];
        // A new quantizer is built on each call, so equal output shows the dither depends only on
        // construction. Samples that fall exactly on a 16-bit step are not moved: 0.5 × 32768 =
        // 16384 and -0.25 × 32768 = -8192.
        short[] Dithered() { var quantizer = new OutputQuantizer(SampleKind.Int16); return [.. samples.Select(quantizer.ToInt16)]; }
        var first = Dithered();
        Assert.Equal(first, Dithered());
        Assert.Equal(((short)16384, (short)-8192, (short)0, (short)24576), (first[1], first[2], first[4], first[5]));
    }

    private static float[] Sine(double seconds, double amplitude, double hertz = 997) =>
        [.. Enumerable.Range(0, (int)(seconds * Rate) * 2).Select(i => (float)(amplitude * Math.Sin(2 * Math.PI * hertz * (i / 2) / Rate)))];

    private static float[] Limit(float[] input)
    {
        var limiter = new TruePeakLimiter(Rate, 2, new LimiterSettings(-1, 5, 50));
        // Process can hold samples back, so the buffer leaves room for FlushCapacity more samples.
        // Flush then writes out what is still held, and the total must equal the input length.
        var output = new float[input.Length + limiter.FlushCapacity];
        var written = 0;
        foreach (var chunk in input.Chunk(4800))
        {
            written += limiter.Process(chunk, output.AsSpan(written));
        }
        written += limiter.Flush(output.AsSpan(written));
        return output[..written];
    }

    [Fact]
    public void LimiterHoldsLoudBurstsUnderTheCeilingAndPassesQuietInput()
    {
        // An amplitude of 2.0 is about 6 dB over full scale, placed between quiet stretches. The
        // quiet 0.1 sine below must come through the limiter unchanged, sample for sample.
        float[] burst = [.. Sine(0.5, 0.1), .. Sine(0.5, 2.0, 3000), .. Sine(0.5, 0.1)];
        var limited = Limit(burst);
        Assert.Equal(burst.Length, limited.Length);
        // At the ceiling, within the rounding of the float samples written out.
        Assert.InRange(LoudnessMeter.Measure(limited, Rate, 2).TruePeakDbtp, -1.5, -1 + 1e-5);

        var quiet = Sine(1, 0.1);
        Assert.Equal(quiet, Limit(quiet));
    }

    private static LoudnessMeter Meter(params float[][] passages)
    {
        var meter = new LoudnessMeter(Rate, 2);
        foreach (var passage in passages)
        {
            meter.AddInterleaved(passage);
        }
        return meter;
    }

    [Fact]
    public void LoudnessIsGatedAndPooled()
    {
        // Two seconds of all-zero samples give minus infinity rather than a number.
        Assert.Equal(double.NegativeInfinity, Meter(new float[Rate * 2]).GetResult().IntegratedLufs);

        var loud = Sine(10, 0.5);
        // Adding three seconds at amplitude 0.005 leaves the integrated loudness within 0.1 LU,
        // because gating drops that passage.
        Assert.Equal(Meter(loud).GetResult().IntegratedLufs, Meter(loud, Sine(3, 0.005)).GetResult().IntegratedLufs, 0.1);

        var other = Sine(3, 0.2, 440);
        // Combining separate meters must give the same result as measuring both passages with one
        // meter.
        Assert.Equal(Meter(loud, other).GetResult().IntegratedLufs,
            LoudnessMeter.IntegratedLufsAcross([Meter(loud), Meter(other)]), 0.05);
    }

    [Fact]
    public void CreatingAWorkspaceRemovesFoldersOfEndedProcesses()
    {
        // Workspace folders are named after a process id. No running process is expected to have
        // the id int.MaxValue, so Create removes that folder and keeps the one for the current
        // process.
        var stale = Directory.CreateDirectory(Path.Combine(TempWorkspace.RootDirectory, $"{int.MaxValue}_stale")).FullName;
        var live = Directory.CreateDirectory(Path.Combine(TempWorkspace.RootDirectory, $"{Environment.ProcessId}_live")).FullName;

        using var workspace = TempWorkspace.Create();

        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(live));
        Directory.Delete(live);
    }

    [Fact]
    public void FfmpegReportsItsVersionAndItsErrors()
    {
        Assert.Matches(@"^\d", FfmpegTools.ReadVersion(TestAudio.Ffmpeg, CancellationToken.None));

        var missing = Path.Combine(Path.GetTempPath(), "LevelPoise-missing.wav");
        var failure = Assert.Throws<FfmpegException>(() => AudioProbe.Probe(TestAudio.Ffprobe, missing, CancellationToken.None));
        // The failure message carries ffprobe's own error text for the missing file.
        Assert.Contains("No such file", failure.Message);
    }
}
