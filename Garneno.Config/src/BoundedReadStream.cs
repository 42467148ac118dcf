namespace Garneno.Config;

/// <summary>
/// Read-only pass-through that refuses input past a byte budget with
/// <see cref="PanConfigParseErrorKind.InputTooLarge"/>. The inner stream is not disposed.
/// </summary>
internal sealed class BoundedReadStream(Stream inner, long budget) : ReadOnlyPassThroughStream
{
    public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        Count(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

    private int Count(int read)
    {
        BytesRead += read;
        if (BytesRead > budget)
        {
            throw new PanConfigParseException(
                PanConfigParseErrorKind.InputTooLarge,
                $"The configuration is larger than the {budget}-byte limit.");
        }

        return read;
    }
}
