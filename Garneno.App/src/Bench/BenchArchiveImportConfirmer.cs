using Garneno.App.Services;

namespace Garneno.App.Bench;

/// <summary>
/// Deterministic confirmer for bench: archive imports from headless runs always confirm.
/// </summary>
internal sealed class BenchArchiveImportConfirmer : IArchiveImportConfirmer
{
    /// <summary>
    /// Ignores the paths and the token, so empty or duplicate path lists are confirmed too and the
    /// call never prompts or blocks.
    /// </summary>
    public Task<bool> ConfirmAsync(
        IReadOnlyList<string> archivePaths,
        CancellationToken ct = default)
    {
        return Task.FromResult(true);
    }
}
