using System.Buffers;

namespace LevelPoise.Core.Audio;

/// Reads a source file end to end under a shared lock, so only one
/// prefetch reads from the volume at a time.
public sealed class SourceFilePrefetcher
{
    private const int ChunkBytes = LevelPoiseConstants.Streaming.PrefetchBufferBytes;

    private readonly Lock _gate = new();

    public void Prefetch(string path, CancellationToken cancellationToken)
    {
        // The buffer is rented outside the lock, so waiting callers do not hold it.
        var buffer = ArrayPool<byte>.Shared.Rent(ChunkBytes);
        try
        {
            using var scope = _gate.EnterScope();
            // Checked after the lock is acquired, so a caller cancelled while waiting reads
            // nothing.
            cancellationToken.ThrowIfCancellationRequested();
            // A one-byte buffer size turns off FileStream's own buffering, since reads are already
            // 4 MiB. The bytes read are not used.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                bufferSize: 1,
                FileOptions.SequentialScan);
            while (stream.Read(buffer, 0, ChunkBytes) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
