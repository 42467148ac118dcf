/*
 * Writes text to the clipboard and reports the outcome as a boolean.
 */
namespace Garneno.App.Services;

public interface IClipboardService
{
    Task<bool> SetTextAsync(string text, CancellationToken cancellationToken = default);
}
