namespace Garneno.Core.Analysis;

/// <summary>
/// How an exhaustive (every-template) analysis runs: the batch size asked for, the cost ceiling,
/// how many batches without new findings stop it, the output budget per batch, and whether it may
/// run with no ceiling.
/// </summary>
public sealed record ExhaustiveAnalysisSettings(
    bool Enabled,
    int PreferredBatchSize,
    decimal CostCeilingUsd,
    int DiminishingReturnsBatches = 2,
    int MaxOutputTokensPerBatch = 2048,
    bool AllowRunWithoutCeiling = false)
{
    /// <summary>The batch size used: the preferred size, at least one.</summary>
    public int BatchSize => Math.Max(1, PreferredBatchSize);
}
