using Avalonia.Controls;
using Avalonia.Input.Platform;
using Garneno.Llm.Orchestration;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

// Desktop implementation of IClipboardReader. Reads through the live top-level
// Window's Clipboard rather than holding an instance: Avalonia hands out a
// platform IClipboard only through the TopLevel of an open window.
//
// A clipboard read is user-initiated and one-shot: it propagates cancellation
// (OperationCanceledException via ThrowIfCancellationRequested) — the caller's
// own Paste action has been abandoned.
public sealed partial class AvaloniaClipboardReader : IClipboardReader
{
    private readonly Func<TopLevel?> _topLevelAccessor;
    private readonly ILogger<AvaloniaClipboardReader> _logger;

    public AvaloniaClipboardReader(
        Func<TopLevel?> topLevelAccessor,
        ILogger<AvaloniaClipboardReader> logger)
    {
        ArgumentNullException.ThrowIfNull(topLevelAccessor);
        ArgumentNullException.ThrowIfNull(logger);
        _topLevelAccessor = topLevelAccessor;
        _logger = logger;
    }

    public async Task<string?> TryGetTextAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var clipboard = _topLevelAccessor()?.Clipboard;
            if (clipboard is null)
            {
                LogNoClipboard(_logger, null);
                // A null result covers a missing clipboard, a failed read and possibly empty
                // clipboard text; callers cannot tell these apart.
                return null;
            }

            // ConfigureAwait(false) is used here because nothing after the await touches UI state.
            return await clipboard.TryGetTextAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogClipboardReadFailed(_logger, ex);
            return null;
        }
    }

    [LoggerMessage(
        EventId = 1,
        Level = LogLevel.Debug,
        Message = "No top-level Clipboard available; paste skipped")]
    private static partial void LogNoClipboard(ILogger logger, Exception? ex);

    [LoggerMessage(
        EventId = 2,
        Level = LogLevel.Warning,
        Message = "Clipboard read failed; paste skipped")]
    private static partial void LogClipboardReadFailed(ILogger logger, Exception ex);
}
