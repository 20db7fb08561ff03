/*
 * Streams decoded audio with a gain applied and, when settings are given, a true-peak limiter.
 * Read copies from the pending buffer and calls Refill whenever it runs dry. Refill reads one
 * chunk, scales it in double precision and passes it through the limiter. At end of source, Refill
 * flushes the limiter's held samples once.
 */
using LevelPoise.Core.Limiter;

namespace LevelPoise.Core.Audio;

public sealed class ProcessedReader : IDisposable
{
    private readonly SampleReader _source;
    private readonly int _channels;
    private readonly double _gain;
    private readonly TruePeakLimiter? _limiter;
    private readonly float[] _input;
    private readonly float[] _pending;
    private int _pendingStart;
    private int _pendingCount;
    private bool _finished;

    public ProcessedReader(DecodedAudio audio, double gainDb, LimiterSettings? limiter)
    {
        _channels = audio.Channels;
        SampleRate = audio.SampleRate;
        _gain = Decibels.ToGain(gainDb);
        _limiter = limiter is null ? null : new TruePeakLimiter(audio.SampleRate, audio.Channels, limiter);
        ChunkSamples = SampleReader.ChunkSamplesFor(_channels);
        _input = new float[ChunkSamples];
        // Pending is sized for whichever is larger: one chunk or the limiter's FlushCapacity,
        // since Flush writes into it.
        _pending = new float[Math.Max(ChunkSamples, _limiter?.FlushCapacity ?? 0)];
        // The source reader is opened last, so an exception earlier in the constructor leaves
        // nothing open.
        _source = audio.OpenReader();
    }

    public int SampleRate { get; }
    public int Channels => _channels;
    public int ChunkSamples { get; }
    public double MaxReductionDb => _limiter?.MaxReductionDb ?? 0;

    /// <summary>
    /// Fills destination completely unless the source is exhausted. Once the flush has been
    /// drained, every call returns 0.
    /// </summary>
    public int Read(Span<float> destination)
    {
        var written = 0;
        while (written < destination.Length)
        {
            if (_pendingCount > 0)
            {
                var take = Math.Min(_pendingCount, destination.Length - written);
                _pending.AsSpan(_pendingStart, take).CopyTo(destination[written..]);
                _pendingStart += take;
                _pendingCount -= take;
                written += take;
                continue;
            }
            if (_finished || !Refill())
            {
                break;
            }
        }
        return written;
    }

    private bool Refill()
    {
        _pendingStart = 0;
        var samples = _source.Read(_input);
        if (samples == 0)
        {
            _finished = true;
            _pendingCount = _limiter?.Flush(_pending) ?? 0;
            return _pendingCount > 0;
        }

        var input = _input.AsSpan(0, samples);
        for (var i = 0; i < input.Length; i++)
        {
            input[i] = (float)(input[i] * _gain);
        }

        if (_limiter is null)
        {
            input.CopyTo(_pending);
            _pendingCount = samples;
        }
        else
        {
            // Whatever count the limiter returns, including zero, returning true makes Read keep
            // refilling until output appears or the source ends.
            _pendingCount = _limiter.Process(input, _pending);
        }
        return true;
    }

    public void Dispose() => _source.Dispose();
}
