/*
 * Confirms a load that is described by its file count and total byte size.
 */
namespace Garneno.App.Services;

public interface ILargeLoadConfirmer
{
    Task<bool> ConfirmAsync(int fileCount, long totalBytes, CancellationToken ct = default);
}
