namespace Garneno.App.Services;

/// <summary>
/// Fallback <see cref="IClipboardReader"/> used when no platform
/// clipboard is available (headless tests, non-graphical hosts).
/// Always returns null — in effect "nothing in the clipboard",
/// which the triage flow renders as the usual empty-state.
/// </summary>
public sealed class EmptyClipboardReader : IClipboardReader
{
    /// <summary>
    /// Shared single instance; the private constructor below keeps callers from creating others,
    /// and the reader holds no state.
    /// </summary>
    public static EmptyClipboardReader Instance { get; } = new();

    private EmptyClipboardReader()
    {
    }

    public Task<string?> TryGetTextAsync(
        CancellationToken cancellationToken = default)
    {
        // A cancelled token still throws here, so callers see the same cancellation behaviour as a
        // real clipboard reader.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<string?>(null);
    }
}
