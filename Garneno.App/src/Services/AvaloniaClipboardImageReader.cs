using Avalonia.Controls;
using Avalonia.Input;
using Garneno.Llm.Orchestration;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

// Desktop implementation of IClipboardImageReader, the image-side sibling of
// AvaloniaClipboardReader. Reading rides the same live TopLevel Clipboard
// accessor.
//
// The read prefers Avalonia's cross-platform Bitmap negotiation (one
// IAsyncDataTransfer, ask for Bitmap, save as PNG bytes) and falls back to the
// raw byte formats below.
public sealed partial class AvaloniaClipboardImageReader : IClipboardImageReader
{
    // Raw byte formats tried when the Bitmap negotiation yields nothing, PNG
    // first. Each maps a platform format name to the media type reported with
    // the bytes.
    private static readonly (string Platform, string MediaType)[] ByteFormatProbes =
    [
        ("image/png", "image/png"),
        ("PNG", "image/png"),
        ("public.png", "image/png"),
        ("image/jpeg", "image/jpeg"),
        ("public.jpeg", "image/jpeg"),
        ("image/webp", "image/webp"),
        ("image/gif", "image/gif"),
    ];

    private readonly Func<TopLevel?> _topLevelAccessor;
    private readonly ILogger<AvaloniaClipboardImageReader> _logger;

    public AvaloniaClipboardImageReader(
        Func<TopLevel?> topLevelAccessor,
        ILogger<AvaloniaClipboardImageReader> logger)
    {
        ArgumentNullException.ThrowIfNull(topLevelAccessor);
        ArgumentNullException.ThrowIfNull(logger);
        _topLevelAccessor = topLevelAccessor;
        _logger = logger;
    }

    public async Task<ClipboardImageResult> TryReadImageAsync(CancellationToken cancellationToken = default)
    {
        // Checked once before any clipboard work starts; the clipboard calls below take no token.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var clipboard = _topLevelAccessor()?.Clipboard;
            if (clipboard is null)
            {
                LogNoClipboard(_logger, null);
                return ClipboardImageResult.Failed("no clipboard is available on this window");
            }

            using var transfer = await clipboard.TryGetDataAsync().ConfigureAwait(true);
            if (transfer is null)
            {
                return ClipboardImageResult.NoImage;
            }

            // Order matters: Bitmap negotiation first, then raw bytes. The first non-null result
            // wins, so a readable Bitmap always comes back as PNG.
            var universal = await TryUniversalBitmapAsync(transfer).ConfigureAwait(true);
            if (universal is not null)
            {
                return universal;
            }

            var byOs = await TryByteFormatsAsync(transfer).ConfigureAwait(true);
            if (byOs is not null)
            {
                return byOs;
            }

            // Image-looking formats present but none could be read: surface
            // what is on the clipboard instead of a bare "empty" so the
            // operator sees the cause.
            var imageish = transfer.Formats
                .Select(f => f.Identifier)
                .Where(id => id.Contains("image", StringComparison.OrdinalIgnoreCase)
                          || id.Contains("bitmap", StringComparison.OrdinalIgnoreCase)
                          || id.Contains("tiff", StringComparison.OrdinalIgnoreCase)
                          || id.Contains("dib", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // The list joins formats whose identifiers name an image kind, for example
            // "image/tiff, DIB"; with none, the result is NoImage rather than Unsupported.
            return imageish.Length > 0
                ? ClipboardImageResult.Unsupported(string.Join(", ", imageish))
                : ClipboardImageResult.NoImage;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogClipboardImageReadFailed(_logger, ex);
            return ClipboardImageResult.Failed(ex.Message);
        }
    }

    // Avalonia's cross-platform negotiation. The Bitmap format is saved as PNG
    // bytes, so every client lands on the same path.
    private static async Task<ClipboardImageResult?> TryUniversalBitmapAsync(IAsyncDataTransfer transfer)
    {
        if (!transfer.Contains(DataFormat.Bitmap))
        {
            return null;
        }

        var bitmap = await transfer.TryGetBitmapAsync().ConfigureAwait(true);
        if (bitmap is null)
        {
            return null;
        }

        // The bitmap is disposed on every return path, including the null result for empty bytes.
        using (bitmap)
        {
            var buffer = new MemoryStream();
            await using (buffer.ConfigureAwait(true))
            {
                bitmap.Save(buffer);
                var bytes = buffer.ToArray();
                // An empty encode is treated as "no image" so the raw byte probes still get a
                // chance.
                return bytes.Length == 0
                    ? null
                    : ClipboardImageResult.Image(bytes, "image/png", "pasted-image.png");
            }
        }
    }

    private static async Task<ClipboardImageResult?> TryByteFormatsAsync(IAsyncDataTransfer transfer)
    {
        foreach (var (platform, mediaType) in ByteFormatProbes)
        {
            // Check the format is present before reading it: probing an absent
            // platform format can throw and drop the paste.
            var format = DataFormat.CreateBytesPlatformFormat(platform);
            if (!transfer.Contains(format))
            {
                continue;
            }

            var bytes = await transfer.TryGetValueAsync(format).ConfigureAwait(true);
            // A present but empty format is skipped and the next probe is tried, not reported as
            // an image.
            if (bytes is { Length: > 0 })
            {
                // Strips the "image/" prefix to get the file extension, for example "image/jpeg"
                // gives "pasted-image.jpeg".
                var extension = mediaType["image/".Length..];
                return ClipboardImageResult.Image(bytes, mediaType, $"pasted-image.{extension}");
            }
        }

        return null;
    }

    [LoggerMessage(
        EventId = 1,
        Level = LogLevel.Debug,
        Message = "No top-level Clipboard available; image paste skipped")]
    private static partial void LogNoClipboard(ILogger logger, Exception? ex);

    [LoggerMessage(
        EventId = 2,
        Level = LogLevel.Warning,
        Message = "Clipboard image read failed")]
    private static partial void LogClipboardImageReadFailed(ILogger logger, Exception ex);
}
