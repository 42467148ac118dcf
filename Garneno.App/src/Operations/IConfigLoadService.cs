using Garneno.Config;

namespace Garneno.App.Operations;

/// <summary>
/// Imports <see cref="ConfigLoadRequest"/>s through the shared config store. The contract lives in its
/// own file so the view model depends on the capability without pulling the importer into that file.
/// </summary>
public interface IConfigLoadService
{
    /// <summary>The session's devices, inspectable as they appear or change.</summary>
    IConfigSessionStore Store { get; }

    /// <summary>
    /// Progress and cancellation are optional; a caller that passes neither gets the default token,
    /// which can never be cancelled.
    /// </summary>
    Task<ConfigLoadResult> LoadAsync(
        IReadOnlyList<ConfigLoadRequest> requests,
        IProgress<ConfigImportProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
