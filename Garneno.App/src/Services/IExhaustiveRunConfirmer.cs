/*
 * Two confirmation steps for an exhaustive run. The first picks a model id from the session
 * context and settings, and that id may be null. The second confirms a run for a model id without
 * a ceiling.
 */
using Garneno.Core.Analysis;

namespace Garneno.App.Services;

public interface IExhaustiveRunConfirmer
{
    Task<string?> PickModelAsync(SessionContext context, ExhaustiveAnalysisSettings settings, CancellationToken ct = default);
    Task<bool> ConfirmRunWithoutCeilingAsync(string modelId, CancellationToken ct = default);
}
