/*
 * Limits interleaved float audio so its estimated true peak stays under a ceiling, delaying the
 * signal so the gain can fall before a peak arrives. ComputeRequired runs the true-peak filter per
 * channel and stores, for each frame, the gain that brings its loudest channel down to the
 * ceiling. Run feeds those values into a sliding-window minimum. NextGain turns that minimum into
 * a gain with instant attack and timed release, smooths it through two box filters, and the result
 * scales the frame leaving the delay line. The constructor primes the pipeline with silence, and
 * Flush, called last, emits the frames still held.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Threading.Tasks;
using LevelPoise.Core.Loudness;

namespace LevelPoise.Core.Limiter;

/// <summary>
/// A lookahead limiter keyed to inter-sample peaks.
/// Ordinary limiters look at the samples; this one asks how high the
/// reconstructed waveform will actually rise between samples.
/// </summary>
public sealed class TruePeakLimiter
{
    private readonly int _channels;
    private readonly double _ceiling;
    /// <summary>
    /// The fraction of the gap to the target gain closed per frame while releasing; for example,
    /// 100 ms at 48 kHz gives 1/4800.
    /// </summary>
    private readonly double _releaseStep;
    /// <summary>
    /// The length of each box filter; the two filters in series span 2 * _boxLength - 1 frames.
    /// </summary>
    private readonly int _boxLength;
    /// <summary>
    /// The number of frames between a frame's arrival and its output.
    /// </summary>
    private readonly int _delay;
    /// <summary>
    /// The number of silent priming frames pushed by the constructor, none of which are ever
    /// emitted.
    /// </summary>
    private readonly int _leadIn;
    /// <summary>
    /// Per-channel filter input: History carried-over samples followed by the current block.
    /// </summary>
    private readonly double[][] _fir;
    private readonly double[][] _channelPeaks;
    /// <summary>
    /// A ring of _delay + 1 frames. After each write, the next slot holds the frame written _delay
    /// frames earlier.
    /// </summary>
    private readonly float[] _delayLine;

    /// <summary>
    /// _pipelineFrames counts every frame pushed, including priming and flush padding. _inputFrames
    /// counts only frames passed to Process, and _outputFrames counts emitted frames; comparing the
    /// last two stops Flush at the end of the real input.
    /// </summary>
    private long _pipelineFrames;
    private long _inputFrames;
    private long _outputFrames;
    private int _delaySlot;
    /// <summary>
    /// Per-frame required gains for the current block, grown when a larger block arrives and
    /// otherwise reused.
    /// </summary>
    private double[] _required = Array.Empty<double>();
    /// <summary>
    /// A ring-buffer deque of index and required-gain pairs whose values increase from head to
    /// tail, so the head holds the window's minimum.
    /// </summary>
    private readonly long[] _minIndex;
    private readonly double[] _minValue;
    private int _minHead;
    private int _minCount;
    private readonly double[] _box1;
    private readonly double[] _box2;
    private int _boxPos;
    private double _sum1;
    private double _sum2;
    /// <summary>
    /// _released is the gain after attack and release are applied. _minGain is the lowest smoothed
    /// gain applied to an emitted frame.
    /// </summary>
    private double _released = 1;
    private double _minGain = 1;

    public TruePeakLimiter(int sampleRate, int channels, LimiterSettings settings)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }
        if (channels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }
        if (!double.IsFinite(settings.CeilingDbtp) ||
            !(settings.LookaheadMilliseconds > 0) ||
            !(settings.ReleaseMilliseconds > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(settings));
        }

        _channels = channels;
        _ceiling = Decibels.ToGain(settings.CeilingDbtp);
        // Capped at 1, so a release shorter than one sample jumps straight to the target.
        _releaseStep = Math.Min(1,
            1 / (TimeSpan.FromMilliseconds(settings.ReleaseMilliseconds).TotalSeconds * sampleRate));

        // For example, 5 ms at 48 kHz gives 240 frames of lookahead, a _boxLength of 120, a
        // smoothing span of 239, a _leadIn of 238 and a _delay of 238 + History.
        int lookahead = (int)Math.Round(
            TimeSpan.FromMilliseconds(settings.LookaheadMilliseconds).TotalSeconds * sampleRate);
        _boxLength = Math.Max(1, (lookahead + 1) / 2);
        int r = 2 * _boxLength - 1;
        // With this delay, every box-filter input that reaches output frame k was taken from a
        // minimum over required gains k through k + History. The smoothed gain therefore stays at
        // or below each of them.
        _delay = r - 1 + TruePeakFilter.History;
        // The priming below pushes _leadIn silent frames, which is the smoother's span less one.
        // By the first real frame, the box history already holds gains whose windows saw that
        // frame's peaks, rather than the initial ones.
        _leadIn = r - 1;

        _fir = new double[channels][];
        _channelPeaks = new double[channels][];
        for (int c = 0; c < channels; c++)
        {
            _fir[c] = new double[TruePeakFilter.History];
            _channelPeaks[c] = Array.Empty<double>();
        }
        _delayLine = new float[(_delay + 1) * channels];
        // The window holds at most _delay + 1 indices, and one extra slot allows each push to
        // happen before the expired head is dropped.
        _minIndex = new long[_delay + 2];
        _minValue = new double[_delay + 2];
        _box1 = new double[_boxLength];
        _box2 = new double[_boxLength];
        // Both boxes start full of unity gain, with matching sums, so the smoother begins at 1.
        Array.Fill(_box1, 1);
        Array.Fill(_box2, 1);
        _sum1 = _boxLength;
        _sum2 = _boxLength;

        // Prime the pipeline with silence; nothing is emitted for it.
        Run(new ReadOnlySpan<float>(new float[_leadIn * channels]), Span<float>.Empty,
            countAsInput: false);
    }

    /// <summary>
    /// The number of samples <see cref="Flush"/> may write.
    /// </summary>
    public int FlushCapacity => _delay * _channels;

    /// <summary>
    /// The largest amount of gain the limiter has removed, in dB.
    /// </summary>
    public double MaxReductionDb => Decibels.FromGain(1 / _minGain);

    /// <summary>
    /// <paramref name="input"/> holds interleaved frames;
    /// <paramref name="output"/> must be at least as long.
    /// Returns the number of samples written.
    /// </summary>
    public int Process(ReadOnlySpan<float> input, Span<float> output)
    {
        // Input must hold whole frames only. Each input frame yields at most one output frame,
        // which is why output only needs to be as long as input. The first _delay real frames come
        // out in later calls or from Flush.
        if (input.Length % _channels != 0)
        {
            throw new ArgumentException(null, nameof(input));
        }
        if (output.Length < input.Length)
        {
            throw new ArgumentException(null, nameof(output));
        }
        return Run(input, output, countAsInput: true);
    }

    /// <summary>
    /// Ends the stream, releasing the frames that lookahead is holding.
    /// Returns the number of samples written.
    /// </summary>
    public int Flush(Span<float> output)
    {
        if (output.Length < FlushCapacity)
        {
            throw new ArgumentException(null, nameof(output));
        }
        // Pushes _delay silent frames to drive the held frames out. The _inputFrames check in Run
        // stops output once every real frame has been emitted, so a stream shorter than _delay
        // yields only its own frames.
        return Run(new ReadOnlySpan<float>(new float[_delay * _channels]), output,
            countAsInput: false);
    }

    private int Run(ReadOnlySpan<float> input, Span<float> output, bool countAsInput)
    {
        int frames = input.Length / _channels;
        if (frames == 0)
        {
            return 0;
        }
        ComputeRequired(input, frames);

        int produced = 0;
        for (int f = 0; f < frames; f++)
        {
            long inputIndex = _pipelineFrames++;
            if (countAsInput)
            {
                _inputFrames++;
            }

            int slot = _delaySlot * _channels;
            input.Slice(f * _channels, _channels).CopyTo(_delayLine.AsSpan(slot, _channels));
            _delaySlot = Wrap(_delaySlot + 1, _delay + 1);
            // Frame inputIndex's requirement joins the window before the gain for frame k =
            // inputIndex - _delay is taken, so the window spans k through inputIndex.
            PushRequired(inputIndex, _required[f]);

            long k = inputIndex - _delay;
            if (k < 0)
            {
                continue;
            }
            // The gain is computed for every frame leaving the delay line, including priming and
            // padding, so the release and the box filters advance even when nothing is emitted.
            double gain = NextGain(k);
            // Drops priming silence (k < _leadIn) and any flush padding past the last real frame.
            if (k < _leadIn || _outputFrames >= _inputFrames)
            {
                continue;
            }

            // Emit the frame leaving the delay line, scaled by the smoothed gain.
            int oldest = _delaySlot * _channels;
            // Because of the ring layout, the slot after the one just written holds frame k.
            for (int ch = 0; ch < _channels; ch++)
            {
                output[produced + ch] = (float)(_delayLine[oldest + ch] * gain);
            }
            produced += _channels;
            _outputFrames++;
            if (gain < _minGain)
            {
                _minGain = gain;
            }
        }
        return produced;
    }

    /// <summary>
    /// Fills the required gain for each frame, so that its true peak
    /// across all channels stays under the ceiling.
    /// </summary>
    private void ComputeRequired(ReadOnlySpan<float> input, int frames)
    {
        if (_required.Length < frames)
        {
            _required = new double[frames];
        }
        for (int ch = 0; ch < _channels; ch++)
        {
            if (_fir[ch].Length < TruePeakFilter.History + frames)
            {
                // Array.Resize keeps the History samples at the front, and those samples carry the
                // previous block's tail into this one.
                Array.Resize(ref _fir[ch], TruePeakFilter.History + frames);
            }
            if (_channelPeaks[ch].Length < frames)
            {
                _channelPeaks[ch] = new double[frames];
            }
            var buf = _fir[ch];
            for (int f = 0; f < frames; f++)
            {
                buf[TruePeakFilter.History + f] = input[f * _channels + ch];
            }
        }

        // Channels are filtered in parallel, and each iteration touches only its own channel's
        // buffers.
        Parallel.For(0, _channels, ch =>
            FindChannelPeaks(_fir[ch], _channelPeaks[ch], frames));

        for (int f = 0; f < frames; f++)
        {
            double peak = _channelPeaks[0][f];
            for (int ch = 1; ch < _channels; ch++)
            {
                double v = _channelPeaks[ch][f];
                if (v > peak)
                {
                    peak = v;
                }
            }
            // The loudest channel decides. With a ceiling gain of 0.9 and a peak of 1.2, the frame
            // needs 0.75; a peak at or under the ceiling needs 1.
            _required[f] = peak > _ceiling ? _ceiling / peak : 1;
        }
    }

    private static unsafe void FindChannelPeaks(double[] buf, double[] peaks, int frames)
    {
        fixed (double* b = buf)
        fixed (double* p = peaks)
        {
            int i = 0;
            // The vector path fills VectorLanes peaks per step, and the scalar loop handles the
            // remainder, or every frame when vectors aren't used.
            if (TruePeakFilter.IsVectorized)
            {
                int lanes = TruePeakFilter.VectorLanes;
                for (; i + lanes <= frames; i += lanes)
                {
                    Vector256.Store(TruePeakFilter.PeakVector(b + i), p + i);
                }
            }
            for (; i < frames; i++)
            {
                p[i] = TruePeakFilter.PeakScalar(b + i);
            }

            // Carry the tail forward, as a streaming FIR does.
            Buffer.MemoryCopy(
                b + frames,
                b,
                TruePeakFilter.History * sizeof(double),
                TruePeakFilter.History * sizeof(double));
        }
    }

    /// <summary>
    /// Pops from the tail every entry whose gain is not lower than the new one, since such an entry
    /// can no longer be the minimum while the newer, later-expiring entry remains. Between equal
    /// values, the newer one is kept.
    /// </summary>
    private void PushRequired(long i, double required)
    {
        int capacity = _minValue.Length;
        while (_minCount > 0 && _minValue[Wrap(_minHead + _minCount - 1, capacity)] >= required)
        {
            _minCount--;
        }
        int slot = Wrap(_minHead + _minCount, capacity);
        _minIndex[slot] = i;
        _minValue[slot] = required;
        _minCount++;
    }

    /// <summary>
    /// Takes the smallest required gain in the lookahead window, drops to
    /// it at once or releases toward it at the release rate, and smooths
    /// the result through two box filters in series.
    /// </summary>
    private double NextGain(long k)
    {
        int capacity = _minValue.Length;
        // Drops entries older than k. The entry just pushed is never older than k, so the deque
        // never empties.
        while (_minIndex[_minHead] < k)
        {
            _minHead = Wrap(_minHead + 1, capacity);
            _minCount--;
        }
        double min = _minValue[_minHead];
        // Attack is immediate, and release closes a _releaseStep fraction of the gap; for example,
        // 0.5 heading toward 1 with step 1/4800 rises to about 0.5001. With the step at most 1,
        // the result never rises above the minimum.
        _released = min < _released
            ? min
            : _released + _releaseStep * (min - _released);

        // Each running sum adds the incoming value and subtracts the one it replaces, so each box
        // costs constant time. The two boxes in series weight the last 2 * _boxLength - 1 released
        // gains in a triangle.
        _sum1 += _released - _box1[_boxPos];
        _box1[_boxPos] = _released;
        double stage1 = _sum1 / _boxLength;
        _sum2 += stage1 - _box2[_boxPos];
        _box2[_boxPos] = stage1;
        _boxPos = Wrap(_boxPos + 1, _boxLength);
        return _sum2 / _boxLength;
    }

    /// <summary>
    /// Uses a single subtraction, which is correct for indices below twice the capacity; every
    /// caller stays within that range.
    /// </summary>
    private static int Wrap(int index, int capacity)
        => index < capacity ? index : index - capacity;
}
