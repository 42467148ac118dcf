/*
 * Gives the parser's pass-through streams one forward-only, read-only Stream surface: a subclass
 * supplies the reads and adds to BytesRead as it hands bytes out, and Position reports that count.
 */
namespace Garneno.Config;

/// <summary>Forward-only, read-only base of the parser's pass-through streams.</summary>
internal abstract class ReadOnlyPassThroughStream : Stream
{
    /// <summary>Bytes handed to the reader so far.</summary>
    protected long BytesRead { get; set; }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        // Counts bytes given to the reader, not bytes taken from the inner stream, so bytes the
        // scrub stream drops are left out.
        get => BytesRead;
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Routing the array overload to the Memory overload means a subclass overrides only that one
    /// for async reads.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// Nothing is ever written, so there is nothing to flush.
    /// </summary>
    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
