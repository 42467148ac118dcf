using Avalonia.Controls;
using Avalonia.Input.Platform;
using Garneno.Llm.Orchestration;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

// Desktop implementation of IClipboardService, the sibling of
// AvaloniaClipboardReader. Writes through the live top-level Window's Clipboard
// rather than holding an instance: Avalonia hands out a platform IClipboard
// only through the TopLevel of an open window.
//
// A clipboard write is user-initiated and one-shot: it propagates cancellation
// (OperationCanceledException via ThrowIfCancellationRequested) — the caller's
// own copy action has been abandoned.
public sealed partial class AvaloniaClipboardService : IClipboardService
{
    private readonly Func<TopLevel?> _topLevelAccessor;
    private readonly ILogger<AvaloniaClipboardService> _logger;

    public AvaloniaClipboardService(
        Func<TopLevel?> topLevelAccessor,
        ILogger<AvaloniaClipboardService> logger)
    {
        ArgumentNullException.ThrowIfNull(topLevelAccessor);
        ArgumentNullException.ThrowIfNull(logger);
        _topLevelAccessor = topLevelAccessor;
        _logger = logger;
    }

    public async Task<bool> SetTextAsync(string text, CancellationToken cancellationToken = default)
    {
        // Null text throws before the clipboard is touched, even when no clipboard is available.
        ArgumentNullException.ThrowIfNull(text);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var clipboard = _topLevelAccessor()?.Clipboard;
            if (clipboard is null)
            {
                LogNoClipboard(_logger, null);
                return false;
            }

            // ConfigureAwait(false): nothing after this await touches UI state.
            await clipboard.SetTextAsync(text).ConfigureAwait(false);
            // True means only that the platform call returned without throwing.
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogClipboardWriteFailed(_logger, ex);
            return false;
        }
    }

    [LoggerMessage(
        EventId = 1,
        Level = LogLevel.Debug,
        Message = "No top-level Clipboard available; copy skipped")]
    private static partial void LogNoClipboard(ILogger logger, Exception? ex);

    [LoggerMessage(
        EventId = 2,
        Level = LogLevel.Warning,
        Message = "Clipboard write failed; copy skipped")]
    private static partial void LogClipboardWriteFailed(ILogger logger, Exception ex);
}
