using Garneno.Core.Models;

namespace Garneno.Core.Analysis;

/// <summary>
/// The on-disk envelope of one synthesized-playbook cache entry: a positive one carries the
/// playbook and its provenance, a negative one the wire name of its negative class.
/// </summary>
public sealed record SynthesizedPlaybookEntry(
    int SchemaVersion,
    string CacheKey,
    string DetectorLabel,
    DateTimeOffset SynthesizedUtc,
    string SynthesisModelId,
    bool Negative,
    AnalysisPlaybook? Playbook,
    SynthesisProvenance? Provenance,
    string? NegativeClass,
    int? PromptVersion,
    int? RefreshAttemptCount,
    DateTimeOffset? LastRefreshFailureUtc,
    string? RefreshTargetModelId,
    int? RefreshTargetPromptVersion);

/// <summary>Progress of an exhaustive sweep, reported after each batch and once at the end.</summary>
public sealed record ExhaustiveAnalysisProgress(
    int BatchesCompleted,
    int TotalBatches,
    int FindingsAccumulated,
    decimal EstimatedCostUsd,
    string StopReason,
    long InputTokensSoFar,
    long OutputTokensSoFar,
    string? PricingNote = null,
    string? FailureReason = null);

/// <summary>One pass of the model over a session's digest, producing finding cards.</summary>
public interface IFirstPassAnalyzer
{
    Task<FirstPassResult> AnalyzeAsync(SessionContext session, CancellationToken ct = default);
}

/// <summary>The bounded sweep that runs the first pass batch by batch over a whole session.</summary>
public interface IExhaustiveAnalyzer
{
    Task RunAsync(
        SessionContext context,
        ExhaustiveAnalysisSettings settings,
        IProgress<ExhaustiveAnalysisProgress> progress,
        Func<IReadOnlyList<FindingCard>, Task> onBatchComplete,
        CancellationToken ct);
}
