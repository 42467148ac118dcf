using Garneno.Workflows.GlobalProtect;

namespace Garneno.App.Operations;

/// <summary>
/// Imports a GlobalProtect TSF archive(s) through the canonical
/// <c>Garneno.Workflows.GlobalProtect.TsfCollectionWorkflow</c> (Verify →
/// Extract → RunGpParser ⇒ done) into an import-owned temp root, then hands
/// the parser's output directory to the viewer index. Behind an interface
/// so the import flow's branch/cleanup logic can be unit-tested with a stub
/// instead of actually running the extraction tool.
/// </summary>
public interface ITsfImporter
{
    /// <summary>
    /// <paramref name="progress"/> forwards the engine's own stage progress
    /// unchanged (no re-invented percentages); the caller owns any
    /// UI-thread-marshaling (e.g. an <c>IProgress&lt;T&gt;</c> created on the
    /// dispatcher, or a synchronous cross-thread state write posted afterward).
    /// </summary>
    Task<TsfImportResult> ImportAsync(
        string tsfPath,
        TsfExtractOptions? options = null,
        IProgress<OperationProgress<TsfImportStage>>? progress = null,
        CancellationToken ct = default);
}

/// <summary>
/// The import pipeline's four working stages, followed by the terminal
/// <see cref="Done"/> and <see cref="Failed"/> states.
/// </summary>
public enum TsfImportStage
{
    /// <summary>
    /// Verifying, Extracting and Parsing are the workflow's own stages; Indexing is the hand-off of
    /// the parser's output to the viewer index. Declaration order is the order the stages are
    /// reported in.
    /// </summary>
    Verifying,
    Extracting,
    Indexing,
    Parsing,
    Done,
    Failed,
}
