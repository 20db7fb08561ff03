using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LevelPoise.Core.Audio;

namespace LevelPoise.Core.Loudness;

/// <summary>Measures audio loudness, optionally quantising it to the output sample kind first, so that a<br/>
/// measurement can match the output that will be written rather than the raw input.</summary>
public static class LoudnessMeasurement
{
    public static LoudnessMeter Measure(DecodedAudio audio, CancellationToken cancellationToken)
    {
        using var reader = new ProcessedReader(audio, 0, null);
        // A null output kind meters samples exactly as read, with no quantisation.
        return Measure(reader, null, cancellationToken);
    }

    public static LoudnessMeter Measure(
        ProcessedReader reader,
        SampleKind? outputKind,
        CancellationToken cancellationToken)
    {
        var quantizer = outputKind is { } kind ? new OutputQuantizer(kind) : null;
        return MeasureStreaming(
            reader.SampleRate,
            reader.Channels,
            reader.ChunkSamples,
            samples =>
            {
                var count = reader.Read(samples);
                // Quantise only the samples just read, so loudness matches the output as written.
                quantizer?.ToWrittenFloat(samples.AsSpan(0, count));
                return count;
            },
            cancellationToken);
    }

    /// <summary>Measures loudness as data is copied between two streams, so a materialised copy of the decoded audio is<br/>
    /// never needed.</summary>
    public static LoudnessMeter MeasureWhileCopying(
        Stream decoded,
        Stream copy,
        int sampleRate,
        int channels,
        CancellationToken cancellationToken)
    {
        return MeasureStreaming(
            sampleRate,
            channels,
            SampleReader.ChunkSamplesFor(channels),
            samples =>
            {
                var buffer = MemoryMarshal.AsBytes(samples.AsSpan());
                var count = SampleReader.ReadFully(decoded, buffer);
                copy.Write(buffer[..count]);
                // Count is in bytes; 4096 bytes is 1024 float samples.
                return count / sizeof(float);
            },
            cancellationToken);
    }

    /// <summary>Measures while decoding runs on another thread, with bounded buffers recycled between the two stages.</summary>
    static LoudnessMeter MeasureStreaming(
        int sampleRate,
        int channels,
        int chunkSamples,
        Func<float[], int> read,
        CancellationToken cancellationToken)
    {
        var meter = new LoudnessMeter(sampleRate, channels);
        // Buffers pass between the two stages, never reallocated: up to 4 queued, one being read
        // into, one being metered, hence Depth + 2 = 6.
        const int Depth = LevelPoiseConstants.Streaming.MeasureQueueChunks;

        // Linked so a failure can stop the reader without cancelling the caller's token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var empty = new BlockingCollection<float[]>();
        using var filled = new BlockingCollection<(float[] Buffer, int Count)>(Depth);

        for (var i = 0; i < Depth + 2; i++)
        {
            empty.Add(new float[chunkSamples]);
        }

        // LongRunning keeps this off the shared thread pool, which a parallel encode may already be using.
        var decoder = Task.Factory.StartNew(
            () => ReadAll(read, empty, filled, stop.Token),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default)!;

        try
        {
            foreach (var (samples, count) in filled.GetConsumingEnumerable(stop.Token))
            {
                meter.AddInterleaved(samples.AsSpan(0, count));
                // Return the buffer only after metering, since the reader overwrites whatever it
                // takes back.
                empty.Add(samples);
            }

            // The reader calls CompleteAdding when it stops, so the loop above ends on failure as
            // well as success; this rethrows the reader's exception if that caused it.
            decoder.GetAwaiter().GetResult();
        }
        catch
        {
            // Stop the reader and let it finish before anything it is writing into is disposed, or a
            // failed run could race its own cleanup.
            stop.Cancel();
            WaitIgnoringFailure(decoder);
            // A caller cancellation surfaces against the caller's own token rather than the linked
            // one.
            cancellationToken.ThrowIfCancellationRequested();
            throw;
        }

        return meter;
    }

    static void ReadAll(
        Func<float[], int> read,
        BlockingCollection<float[]> empty,
        BlockingCollection<(float[] Buffer, int Count)> filled,
        CancellationToken stopToken)
    {
        try
        {
            while (true)
            {
                var buffer = empty.Take(stopToken);
                var count = read(buffer);
                // Zero samples marks end of input.
                if (count == 0)
                {
                    break;
                }

                filled.Add((buffer, count), stopToken);
            }
        }
        finally
        {
            // Always completes, even on failure or cancellation, so the consumer's loop ends.
            filled.CompleteAdding();
        }
    }

    static void WaitIgnoringFailure(Task task)
    {
        try { task.Wait(); }
        catch (AggregateException) { /* Surfaced to the original caller instead. */ }
    }
}
