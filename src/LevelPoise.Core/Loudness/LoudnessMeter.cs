/*
 * Measures integrated loudness, loudness range and true peak of interleaved float audio fed in
 * chunks. AddInterleaved splits each chunk into per-channel buffers and processes the channels in
 * parallel. Each channel first updates its true peak from the raw samples, then runs two cascaded
 * biquads in place, then adds the squared filtered samples into 100 ms step sums plus partial-step
 * prefix sums. GetResult later builds 400 ms gating blocks and 3 s range blocks from those sums
 * without revisiting samples. All running state lives in the per-channel ChannelState objects and
 * _totalFrames.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace LevelPoise.Core.Loudness;

/// <summary>
/// EBU R128 / ITU-R BS.1770 loudness and true-peak measurement.
///
/// Do not casually modify: the K-weighting coefficients, gating block length / step,
/// the relative and absolute gate thresholds, LRA percentiles, and channel weighting
/// rules here intentionally mirror the published ITU-R BS.1770-4 and EBU R128 definitions.
///
/// Changing any of those constants would make normalization drift from what
/// listeners and other tools measure on the same files. The K-weighting filter
/// coefficients are computed once from the sample rate in LoudnessMeter's
/// constructor; the 4x true-peak polyphase coefficients live in TruePeakFilter.
/// </summary>
public sealed class LoudnessMeter
{
    private const double GatingBlockSeconds = 0.4; // 400 ms gating block
    private const double StepSeconds = 0.1; // 10 Hz gating step
    private const int LraBlockSeconds = 3; // LRA uses 3 s
    public const double AbsoluteGateLufs = -70.0;

    /// <summary>
    /// PreferredChunkFrames is derived from this: 1000 ms at 48000 Hz gives 48000 frames, which
    /// also sizes the preallocated planar buffers.
    /// </summary>
    private const int PreferredChunkMilliseconds = 1000;
    private const int MillisecondsPerSecond = 1000;

    private struct BiquadState
    {
        public double X1, X2, Y1, Y2;
    }

    /// <summary>
    /// A block is FullSteps whole step sums plus, when its length is not a multiple of the step,
    /// the prefix sum at _splitOffsets[SplitIndex] of the following step; -1 means there is no
    /// remainder.
    /// </summary>
    private readonly record struct BlockShape(int FullSteps, int SplitIndex);

    private readonly int _channels;
    private readonly int _sampleRate;
    private readonly int _stepSize;
    private readonly int _gatingBlockSize;
    private readonly int _lraBlockSize;

    private readonly BlockShape _gatingShape;
    private readonly BlockShape _lraShape;
    /// <summary>
    /// Sorted, distinct sample offsets inside a step at which AccumulateSteps records a running
    /// prefix sum.
    /// </summary>
    private readonly int[] _splitOffsets;
    private readonly double[] _weights;

    private readonly (double b0, double b1, double b2, double a1, double a2) _preFilter;
    private readonly (double b0, double b1, double b2, double a1, double a2) _rlb;

    private readonly ChannelState[] _states;

    private long _totalFrames;

    public int PreferredChunkFrames { get; }

    /// <summary>
    /// Each instance is written only by the parallel task handling its channel index.
    /// </summary>
    private sealed class ChannelState
    {
        /// <summary>
        /// The first History entries hold the previous chunk's last raw samples (zeros before the
        /// first chunk); the array grows to History plus the largest chunk.
        /// </summary>
        public double[] TpBuffer = new double[TruePeakFilter.History]; // carried history

        public BiquadState PreFilter;
        public BiquadState Rlb;
        /// <summary>
        /// One entry per completed step: the sum of squared K-weighted samples over that step.
        /// </summary>
        public readonly List<double> StepSums = [];
        /// <summary>
        /// StepPrefixSums[k][s] is the sum of squares of the first _splitOffsets[k] samples of step
        /// s; it can hold one more entry than StepSums while a step is unfinished.
        /// </summary>
        public readonly List<double>[] StepPrefixSums;

        public double Peak;

        /// <summary>
        /// Position within the current step, index of the next split offset to record, and the
        /// running sum since the step began.
        /// </summary>
        public int PosInStep;
        public int NextSplit;
        public double CurrentSum;

        public ChannelState(int splitCount)
        {
            StepPrefixSums = new List<double>[splitCount];
            for (int i = 0; i < splitCount; i++)
                StepPrefixSums[i] = [];
        }
    }

    public LoudnessMeter(int sampleRate, int channels)
    {
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels <= 0)
            throw new ArgumentOutOfRangeException(nameof(channels));

        _channels = channels;
        _sampleRate = sampleRate;
        // Casts truncate: at 11025 Hz the step is 1102 samples, the gating block 4410 and the
        // range block 33075.
        _stepSize = (int)(StepSeconds * sampleRate);
        _gatingBlockSize = (int)(GatingBlockSeconds * sampleRate);
        _lraBlockSize = LraBlockSeconds * sampleRate;

        // Rates below 10 Hz would truncate the step to zero, which the accumulation loop cannot
        // handle.
        if (_stepSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));

        // At 11025 Hz the remainders are 4410 % 1102 = 2 and 33075 % 1102 = 15, giving [2, 15]; at
        // 48000 Hz both are zero, so the array is empty and no prefix sums are stored.
        _splitOffsets =
        [
            .. new[] { _gatingBlockSize % _stepSize, _lraBlockSize % _stepSize }.Where(r => r > 0).Distinct().OrderBy(r => r),
        ];

        // At 11025 Hz this gives gating (4, 0) and range (30, 1), meaning 4×1102+2 and 30×1102+15
        // samples.
        _gatingShape = MakeShape(_gatingBlockSize);
        _lraShape = MakeShape(_lraBlockSize);

        _weights = GetChannelWeights(channels);
        _preFilter = CalcPreFilterCoeffs(sampleRate);
        _rlb = CalcRlbCoeffs(sampleRate);

        _states = new ChannelState[channels];
        for (int i = 0; i < channels; i++)
            _states[i] = new ChannelState(_splitOffsets.Length);

        // The product is computed in long so that sampleRate × 1000 cannot overflow int.
        PreferredChunkFrames = (int)(sampleRate * (long)PreferredChunkMilliseconds / MillisecondsPerSecond);
        _planar = new float[channels][];
        for (int c = 0; c < channels; c++)
            _planar[c] = new float[PreferredChunkFrames];
    }

    private BlockShape MakeShape(int blockSize)
    {
        int r = blockSize % _stepSize;
        return new BlockShape(blockSize / _stepSize, r > 0 ? Array.IndexOf(_splitOffsets, r) : -1);
    }

    /// <summary>
    /// Blocks start on step boundaries, so block i covers StepSums[i .. i+FullSteps-1] plus the
    /// prefix of step i+FullSteps. BlockPowers only asks for blocks whose last needed sum has
    /// already been recorded.
    /// </summary>
    private static double BlockSum(ChannelState st, int startStep, BlockShape shape)
    {
        double total = 0.0;
        for (int i = 0; i < shape.FullSteps; i++)
            total += st.StepSums[startStep + i];
        if (shape.SplitIndex >= 0)
            total += st.StepPrefixSums[shape.SplitIndex][startStep + shape.FullSteps];
        return total;
    }

    /// <summary>
    /// Reused per-channel scratch arrays; an array is replaced by a larger one only when a chunk
    /// has more frames than it holds.
    /// </summary>
    private readonly float[][] _planar;

    public void AddInterleaved(ReadOnlySpan<float> interleaved)
    {
        // A trailing partial frame (length not a multiple of the channel count) is dropped by the
        // integer division.
        int frames = interleaved.Length / _channels;
        if (frames == 0)
            return;

        for (int c = 0; c < _channels; c++)
        {
            // Grow only if a chunk exceeds the preferred size.
            // In practice this never happens for a 1-second chunk.
            if (_planar[c].Length < frames)
                _planar[c] = new float[frames];
        }

        // Deinterleave into per-channel buffers
        Deinterleave(interleaved, _channels, frames, _planar);

        // Channels are independent here: each task touches only its own buffer and ChannelState,
        // and reads shared fields only. The true peak must be taken first because the biquads
        // overwrite buf in place.
        Parallel.For(
            0,
            _channels,
            ch =>
            {
                Span<float> buf = _planar[ch].AsSpan(0, frames);
                var st = _states[ch];

                CalculateChannelTruePeak(buf, st);

                ApplyBiquadInPlace(buf, _preFilter, ref st.PreFilter);
                ApplyBiquadInPlace(buf, _rlb, ref st.Rlb);

                AccumulateSteps(buf, st);
            }
        );

        // Parallel.For returns only after every channel is done, so the frame count never runs
        // ahead of the step sums.
        _totalFrames += frames;
    }

    private static void Deinterleave(
        ReadOnlySpan<float> interleaved,
        int channels,
        int frames,
        float[][] dest
    )
    {
        for (int f = 0; f < frames; f++)
        {
            for (int c = 0; c < channels; c++)
            {
                dest[c][f] = interleaved[f * channels + c];
            }
        }
    }

    private static void ApplyBiquadInPlace(
        Span<float> buffer,
        in (double b0, double b1, double b2, double a1, double a2) c,
        ref BiquadState state
    )
    {
        (double b0, double b1, double b2, double a1, double a2) = c;

        int N = buffer.Length;

        double x1 = state.X1,
            x2 = state.X2;
        double y1 = state.Y1,
            y2 = state.Y2;

        for (int i = 0; i < N; i++)
        {
            double xn = buffer[i];

            double yn = b0 * xn + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;

            buffer[i] = (float)yn;

            x2 = x1;
            x1 = xn;
            y2 = y1;
            y1 = yn;
        }

        state.X1 = x1;
        state.X2 = x2;
        state.Y1 = y1;
        state.Y2 = y2;
    }

    /// <summary>
    /// Cuts each step at every split offset and then at the step end, recording the cumulative sum
    /// at each cut; acc is not reset at splits. With offsets [2, 15] and step 1102, a step records
    /// prefixes after 2 and 15 samples and a full sum after 1102. Chunk boundaries may fall
    /// anywhere, because the position, split index and sum persist in st.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void AccumulateSteps(ReadOnlySpan<float> kWeighted, ChannelState st)
    {
        int pos = 0;
        while (pos < kWeighted.Length)
        {
            bool hasNextSplit = st.NextSplit < _splitOffsets.Length;
            int stepEnd = hasNextSplit ? _splitOffsets[st.NextSplit] : _stepSize;
            int toProcess = Math.Min(stepEnd - st.PosInStep, kWeighted.Length - pos);

            var acc = st.CurrentSum;
            var blk = kWeighted.Slice(pos, toProcess);
            for (int i = 0; i < blk.Length; i++)
            {
                double x = blk[i];
                acc += x * x;
            }
            st.CurrentSum = acc;
            st.PosInStep += toProcess;
            pos += toProcess;

            if (st.PosInStep >= stepEnd)
            {
                if (hasNextSplit)
                {
                    st.StepPrefixSums[st.NextSplit].Add(acc);
                    st.NextSplit++;
                }
                else
                {
                    st.StepSums.Add(acc);
                    st.CurrentSum = 0.0;
                    st.PosInStep = 0;
                    st.NextSplit = 0;
                }
            }
        }
    }

    public record LoudnessResult(
        double IntegratedLufs,
        double TruePeakDbtp,
        double Lra
    );

    /// <summary>
    /// The peak includes TailTruePeak, which needs only the stored history and does not change it,
    /// so GetResult can be called between AddInterleaved calls.
    /// </summary>
    public LoudnessResult GetResult()
    {
        if (_totalFrames == 0)
            return new LoudnessResult(double.NegativeInfinity, double.NegativeInfinity, 0);

        // Starting at 0 means silent input yields negative infinity dBTP below.
        double maxPeak = 0;
        foreach (var ch in _states)
            maxPeak = Math.Max(maxPeak, Math.Max(ch.Peak, TailTruePeak(ch)));

        double peakDbtp = maxPeak > 0 ? Decibels.FromGain(maxPeak) : double.NegativeInfinity;
        double loudness = CalculateIntegratedLoudness();
        double lra = CalculateLra();

        return new LoudnessResult(loudness, peakDbtp, lra);
    }

    /// <summary>
    /// One-shot helper: measures a region of an interleaved buffer.
    /// </summary>
    public static LoudnessResult Measure(
        float[] samples,
        int sampleRate,
        int channels,
        long startSample = 0,
        long endSample = -1
    )
    {
        // Clamps the range to whole frames; a negative endSample means the end of the buffer, and
        // an end before the start gives an empty region and the empty-meter result.
        long total = samples.Length / channels;
        startSample = Math.Clamp(startSample, 0, total);
        endSample = endSample < 0 ? total : Math.Clamp(endSample, startSample, total);

        var meter = new LoudnessMeter(sampleRate, channels);
        var full = samples.AsSpan((int)(startSample * channels), (int)((endSample - startSample) * channels));

        // Feeding PreferredChunkFrames at a time keeps the meter's planar buffers from
        // reallocating; only the last slice may be shorter.
        int stride = meter.PreferredChunkFrames * channels;
        for (int i = 0; i < full.Length; i += stride)
        {
            int len = Math.Min(stride, full.Length - i);
            meter.AddInterleaved(full.Slice(i, len));
        }

        return meter.GetResult();
    }

    /// <summary>
    /// Added to 10·log10 of the weighted mean square in ToLufs and subtracted again in FromLufs.
    /// </summary>
    private const double LoudnessOffset = -0.691;

    /// <summary>
    /// High-shelf biquad whose prewarp K = tan(πf0/fs) adapts the design to any sample rate; every
    /// coefficient is divided by a0, so ApplyBiquadInPlace treats a0 as 1.
    /// </summary>
    private static (double b0, double b1, double b2, double a1, double a2) CalcPreFilterCoeffs(
        double sampleRate
    )
    {
        const double f0 = 1681.974450955533;
        const double db = 3.999843853973347; // dB
        const double q = 0.7071752369554196;

        double K = Math.Tan(Math.PI * f0 / sampleRate);
        double Vl = Decibels.ToGain(db);
        double Vb = Math.Pow(Vl, 0.4996667741545416);

        double a0 = 1.0 + K / q + K * K;

        double b0 = (Vl + Vb * K / q + K * K) / a0;
        double b1 = 2.0 * (K * K - Vl) / a0;
        double b2 = (Vl - Vb * K / q + K * K) / a0;

        double a1 = 2.0 * (K * K - 1.0) / a0;
        double a2 = (1.0 - K / q + K * K) / a0;

        return (b0, b1, b2, a1, a2);
    }

    /// <summary>
    /// High-pass biquad; only the feedback terms are divided by a0, while the numerator stays 1,
    /// −2, 1.
    /// </summary>
    private static (double b0, double b1, double b2, double a1, double a2) CalcRlbCoeffs(
        double sampleRate
    )
    {
        const double f0 = 38.13547087602444;
        const double q = 0.5003270373238773;

        double K = Math.Tan(Math.PI * f0 / sampleRate);
        double a0 = 1.0 + K / q + K * K;

        double b0 = 1.0;
        double b1 = -2.0;
        double b2 = 1.0;

        double a1 = 2.0 * (K * K - 1.0) / a0;
        double a2 = (1.0 - K / q + K * K) / a0;

        return (b0, b1, b2, a1, a2);
    }

    /// <summary>
    /// Weights multiply each channel's energy (sum of squares), not its amplitude. LFE gets 0 and
    /// surrounds √2. Counts of 7, 9 or more, and any other unlisted count fall back to equal
    /// weights.
    /// </summary>
    private static double[] GetChannelWeights(int c)
    {
        double[] DefaultAllOnes(int n)
        {
            double[] w = new double[n];
            for (int i = 0; i < n; i++)
                w[i] = 1.0;
            return w;
        }

        return c switch
        {
            1 => [1.0],
            2 => [1.0, 1.0],
            3 => [1.0, 1.0, 1.0], // L R C
            4 => [1.0, 1.0, 1.4142135623730951, 1.4142135623730951], // L R Ls Rs
            5 => [1.0, 1.0, 1.0, 1.4142135623730951, 1.4142135623730951], // L R C Ls Rs
            6 => [1.0, 1.0, 1.0, 0.0, 1.4142135623730951, 1.4142135623730951], // L R C LFE Ls Rs
            8 => [1.0, 1.0, 1.0, 0.0, 1.4142135623730951, 1.4142135623730951, 1.4142135623730951, 1.4142135623730951], // L R C LFE Ls Rs Ls4 Rs4
            _ => DefaultAllOnes(c), // unusual layouts: equal weights
        };
    }

    /// <summary>
    /// Pools every meter's gating blocks into one two-stage gate, so longer meters contribute more
    /// blocks; meters may differ in rate and channel count. An empty list gives negative infinity.
    /// </summary>
    public static double IntegratedLufsAcross(IReadOnlyList<LoudnessMeter> meters)
    {
        var blocks = meters.SelectMany(m => m.BlockPowers(m._gatingBlockSize, m._gatingShape)).ToList();

        if (blocks.Count > 0)
            return GatedLoudness(blocks);

        // Fallback for tracks shorter than 400 ms
        double totalEnergy = 0.0;
        double totalDuration = 0.0;

        foreach (var m in meters)
        {
            // Energy divided by rate is energy per second; dividing the total by the total seconds
            // gives a pooled mean square across meters.
            totalEnergy += m.WeightedEnergy() / m._sampleRate;
            totalDuration += (double)m._totalFrames / m._sampleRate;
        }

        return totalDuration > 0 ? ToLufs(totalEnergy / totalDuration) : double.NegativeInfinity;
    }

    private double CalculateIntegratedLoudness()
    {
        // Below one gating block (fewer than 19200 frames at 48000 Hz), the ungated mean square
        // over all frames is used instead.
        if (_totalFrames >= _gatingBlockSize)
            return GatedLoudness(BlockPowers(_gatingBlockSize, _gatingShape));

        return CalculateUngatedLoudness();
    }

    private double[] BlockPowers(int blockSize, BlockShape shape)
    {
        if (_totalFrames < blockSize)
            return [];

        // Blocks start every step: 1 s at 48000 Hz gives (48000 − 19200) / 4800 + 1 = 7 gating
        // blocks. Each power is the weighted sum of the per-channel block mean squares.
        int blockCount = (int)((_totalFrames - blockSize) / _stepSize + 1);
        var blocks = new double[blockCount];
        for (int i = 0; i < blockCount; i++)
        {
            double sum = 0;
            for (int c = 0; c < _channels; c++)
                sum += _weights[c] * BlockSum(_states[c], i, shape) / blockSize;
            blocks[i] = sum;
        }
        return blocks;
    }

    /// <summary>
    /// Drops blocks at or below −70 LUFS, then drops those at or below 10 LU under the loudness of
    /// the survivors' mean power. It returns the loudness of the mean power that remains. Averages
    /// are taken over linear powers.
    /// </summary>
    private static double GatedLoudness(IReadOnlyList<double> blockPowers)
    {
        var loud = blockPowers.Where(p => ToLufs(p) > AbsoluteGateLufs).ToList(); // ensure strictly higher the threshold
        if (loud.Count == 0)
            return double.NegativeInfinity;

        double relThreshold = ToLufs(loud.Average()) - 10.0;
        var loudest = loud.Where(p => ToLufs(p) > relThreshold).ToList();
        if (loudest.Count == 0)
            return double.NegativeInfinity;
        return ToLufs(loudest.Average());
    }

    private double CalculateUngatedLoudness()
    {
        return ToLufs(WeightedEnergy() / _totalFrames);
    }

    /// <summary>
    /// Covers every processed sample: completed step sums plus CurrentSum of the unfinished step.
    /// Prefix sums are already contained in these, so they are not added.
    /// </summary>
    private double WeightedEnergy()
    {
        double total = 0;
        for (int c = 0; c < _channels; c++)
        {
            var st = _states[c];
            double sum = st.CurrentSum;
            foreach (double s in st.StepSums)
                sum += s;
            total += _weights[c] * sum;
        }
        return total;
    }

    /// <summary>
    /// Zero power maps to negative infinity; power 1.0 gives −0.691 LUFS and 0.1 gives −10.691.
    /// </summary>
    private static double ToLufs(double power) =>
        power > 0.0 ? LoudnessOffset + 10.0 * Math.Log10(power) : double.NegativeInfinity;

    private static double FromLufs(double lufs) => Math.Pow(10.0, (lufs - LoudnessOffset) / 10.0);

    /// <summary>
    /// Uses 3 s blocks, the absolute gate, then a relative gate 20 LU under the loudness of the
    /// mean linear power. It returns the spread between nearest-rank 10th and 95th percentiles.
    /// With 20 blocks, low = ceil(2) − 1 = 1 and high = ceil(19) − 1 = 18.
    /// </summary>
    private double CalculateLra()
    {
        var loudnesses = BlockPowers(_lraBlockSize, _lraShape).Select(ToLufs).Where(l => l > AbsoluteGateLufs).ToList(); // ensure strictly higher the threshold
        if (loudnesses.Count < 2)
            return 0.0;

        double linearAvg = loudnesses.Average(FromLufs);
        double gammaR = ToLufs(linearAvg) - 20.0;
        // order by ascending loudness
        var sorted = loudnesses.Where(l => l > gammaR).OrderBy(l => l).ToList();
        if (sorted.Count < 2)
            return 0.0;
        int low = Math.Max(0, (int)Math.Ceiling(sorted.Count * 0.1) - 1);
        int high = Math.Min(sorted.Count - 1, (int)Math.Ceiling(sorted.Count * 0.95) - 1);
        return sorted[high] - sorted[low];
    }

    /// <summary>
    /// Continues the signal with History zeros after the last real samples, so interpolated values
    /// between and after the final samples, which need later input, are also checked. TpBuffer is
    /// only read.
    /// </summary>
    private static unsafe double TailTruePeak(ChannelState st)
    {
        const int padding = TruePeakFilter.History;

        // Build [tailsamples | 11 zeros] = 22 samples
        double* tmp = stackalloc double[padding * 2]; // 11 * 2 = 22
        new ReadOnlySpan<double>(st.TpBuffer, 0, padding).CopyTo(new Span<double>(tmp, padding));
        // tmp[padding..padding*2] is already zero (stackalloc clears)

        double max = 0;
        for (int N = 0; N < padding; N++)
            max = Math.Max(max, TruePeakFilter.PeakScalar(tmp + N));
        return max;
    }

    /// <summary>
    /// 4x polyphase FIR, 12-taps per phase.
    /// st.TpBuffer holds the last 11 samples of the previous chunk. We prepend them to the input so every
    /// input sample gets its full left context.
    /// </summary>
    private static unsafe void CalculateChannelTruePeak(ReadOnlySpan<float> input, ChannelState st)
    {
        // Window j spans tmp[j .. j+11], ending at input[j], so every input sample is the newest
        // sample of exactly one window.
        int num = input.Length;
        const int padding = TruePeakFilter.History;
        double peak = st.Peak;

        // Temporary buffer: [history tail (11)] [current chunk (num)]
        if (st.TpBuffer.Length < padding + num)
            Array.Resize(ref st.TpBuffer, padding + num);

        // After any resize the history at the front is kept, and the raw input is widened to
        // double behind it.
        var tmp = st.TpBuffer;
        for (int i = 0; i < num; i++)
            tmp[padding + i] = input[i];

        fixed (double* basePtr = tmp)
        {
            int j = 0;

            // Each vector call evaluates VectorLanes consecutive windows; seeding maxVec with the
            // carried peak keeps the running maximum across chunks.
            if (TruePeakFilter.IsVectorized)
            {
                int lanes = TruePeakFilter.VectorLanes;
                var maxVec = Vector256.Create(peak);

                for (; j + lanes <= num; j += lanes)
                    maxVec = Vector256.Max(
                        maxVec,
                        TruePeakFilter.PeakVector(basePtr + j)
                    );

                for (int l = 0; l < lanes; l++)
                    if (maxVec[l] > peak)
                        peak = maxVec[l];
            }

            // Handles every window when not vectorized, or only the leftovers otherwise.
            // Afterwards the last History entries are moved to the front as the next left context,
            // mixing old history and input when num is below History.
            for (; j < num; j++)
            {
                double s = TruePeakFilter.PeakScalar(basePtr + j);
                if (s > peak)
                    peak = s;
            }

            // Save the last 11 chunk for the next time
            Buffer.MemoryCopy(
                basePtr + num,
                basePtr,
                padding * sizeof(double),
                padding * sizeof(double)
            );
        }

        st.Peak = peak;
    }
}
