/*
 * Imports a configuration by routing a file or a caller's stream through a single pipeline. A
 * declared length over the limit is refused before any read. A non-seekable stream is copied into
 * memory through a byte-counting reader. The root element is sniffed, the stream is rewound, and
 * the parser reads it under the same byte limit. Each successful import gets a new Guid.
 */
namespace Garneno.Config;

/// <summary>
/// Stages a configuration file into a <see cref="ConfigSource"/>: refuses input over
/// <see cref="MaxConfigBytes"/> and input whose root <see cref="ConfigRootSniffer"/> does not
/// recognise before the parser reads it.
/// </summary>
public sealed class ConfigImporter(IPanConfigParser parser) : IConfigImporter
{
    /// <summary>Largest configuration accepted (PAN-CONFIG-001: 8 MiB on disk).</summary>
    public const long MaxConfigBytes = 8L * 1024 * 1024;

    public async Task<ConfigSource> ImportFileAsync(
        string path,
        string? displayName = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // FileShare.Read lets other readers keep the file open, and stream.Length supplies the
        // size for the early limit check.
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true);
        return await ImportStreamAsync(
            stream,
            path,
            string.IsNullOrWhiteSpace(displayName) ? Path.GetFileName(path) : displayName,
            stream.Length,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<ConfigSource> ImportStreamAsync(
        Stream stream,
        string filePath,
        string displayName,
        long byteLength,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // This trusts the declared length, for example 8,388,609 bytes is refused here; a stream
        // longer than declared is still stopped by BoundedReadStream or by the parser's
        // MaxInputBytes.
        if (byteLength > MaxConfigBytes)
        {
            throw new PanConfigParseException(
                PanConfigParseErrorKind.InputTooLarge,
                $"'{displayName}' is {byteLength} bytes; configurations over {MaxConfigBytes} bytes are refused.");
        }

        // The sniff reads ahead, so a stream that cannot rewind is buffered first.
        var seekable = stream;
        if (!stream.CanSeek)
        {
            seekable = new MemoryStream();
            // The count is checked on each read, before that chunk is written, so the memory copy
            // never holds more than MaxConfigBytes.
            await new BoundedReadStream(stream, MaxConfigBytes).CopyToAsync(seekable, cancellationToken).ConfigureAwait(false);
        }

        // The start is saved rather than assumed to be zero, because a caller's seekable stream
        // may already be partway through.
        var start = seekable.Position;
        if (await ConfigRootSniffer.SniffAsync(seekable, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new PanConfigParseException(
                PanConfigParseErrorKind.NotPanConfig,
                $"'{displayName}' is not a PAN-OS configuration: its root is neither <config> nor <policy>.");
        }

        // The sniff consumed bytes, so without this rewind the parser would begin past the root
        // element.
        seekable.Position = start;
        var document = await parser
            .ParseAsync(seekable, new PanConfigParserOptions { MaxInputBytes = MaxConfigBytes }, cancellationToken)
            .ConfigureAwait(false);
        return ConfigSource.Create(Guid.NewGuid(), filePath, displayName, byteLength, document);
    }
}
