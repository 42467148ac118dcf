/*
 * Reads clipboard text asynchronously. The result is nullable, so callers must handle a missing
 * value.
 */
namespace Garneno.App.Services;

public interface IClipboardReader
{
    Task<string?> TryGetTextAsync(CancellationToken cancellationToken = default);
}
