namespace Garneno.Config;

/// <summary>
/// Read-only pass-through that drops the C0 control bytes XML 1.0 forbids (all below 0x20 except
/// tab, line feed and carriage return), which device exports sometimes carry in free-text fields.
/// UTF-8 never uses those bytes inside a multi-byte sequence, so dropping them keeps the text
/// valid. The inner stream is not disposed.
/// </summary>
internal sealed class XmlControlByteScrubStream(Stream inner) : ReadOnlyPassThroughStream
{
    /// <summary>Bytes dropped so far.</summary>
    public long ScrubbedBytes { get; private set; }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        int read;
        // A read made only of control bytes would look like the end of the stream, so read again.
        while ((read = inner.Read(buffer)) > 0 && (read = Scrub(buffer[..read])) == 0)
        {
        }

        return read;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        int read;
        while ((read = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0
            && (read = Scrub(buffer.Span[..read])) == 0)
        {
        }

        return read;
    }

    private int Scrub(Span<byte> data)
    {
        var kept = 0;
        foreach (var value in data)
        {
            if (value < 0x20 && value is not (0x09 or 0x0A or 0x0D))
            {
                ScrubbedBytes++;
                continue;
            }

            data[kept++] = value;
        }

        BytesRead += kept;
        return kept;
    }
}
