namespace Garneno.Core.ArchiveSafety;

/// <summary>
/// Counts the files and bytes an archive extraction writes, across every archive that shares the
/// meter (nested ones included). Thread-safe.
/// </summary>
public sealed class ArchiveWriteMeter
{
    private long _filesCreated;
    private long _bytesWritten;

    public long FilesCreated => Interlocked.Read(ref _filesCreated);

    public long BytesWritten => Interlocked.Read(ref _bytesWritten);

    public void RecordFileCreated() => Interlocked.Increment(ref _filesCreated);

    public void RecordBytesWritten(long count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        Interlocked.Add(ref _bytesWritten, count);
    }

    /// <summary>A write-through wrapper over <paramref name="destination"/> that meters every byte written; it owns the destination.</summary>
    public Stream Track(Stream destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        return new MeteredStream(destination, this);
    }

    private sealed class MeteredStream(Stream inner, ArchiveWriteMeter meter) : Stream
    {
        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => inner.CanWrite;

        public override long Length => inner.Length;

        public override long Position
        {
            get => inner.Position;
            set => throw new NotSupportedException();
        }

        public override void Flush() => inner.Flush();

        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            meter.RecordBytesWritten(count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            inner.Write(buffer);
            meter.RecordBytesWritten(buffer.Length);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            meter.RecordBytesWritten(buffer.Length);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            await inner.DisposeAsync().ConfigureAwait(false);
            await base.DisposeAsync().ConfigureAwait(false);
        }
    }
}
