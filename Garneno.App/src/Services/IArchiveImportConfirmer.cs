/*
 * Asks for a yes-or-no answer about importing a list of archive paths. The call is asynchronous
 * and can be cancelled.
 */
namespace Garneno.App.Services;

public interface IArchiveImportConfirmer
{
    Task<bool> ConfirmAsync(IReadOnlyList<string> archivePaths, CancellationToken ct = default);
}
