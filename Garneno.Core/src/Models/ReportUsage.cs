/*
 * Records token counts with an optional cost estimate; TotalTokens adds input and output only, not
 * the cached input count.
 */
namespace Garneno.Core.Models;

public sealed record ReportUsage(long InputTokens, long OutputTokens, long CachedInputTokens = 0)
{
    public long TotalTokens => InputTokens + OutputTokens;

    public ReportCostEstimate? EstimatedCost { get; init; }
}
