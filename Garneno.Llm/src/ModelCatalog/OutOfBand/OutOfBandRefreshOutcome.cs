/*
 * Enumerates the recorded results of one out-of-band catalog refresh cycle: skips, rejections,
 * not-modified responses and ingests.
 */
namespace Garneno.Llm.ModelCatalog.OutOfBand;

/// <summary>One refresh cycle's recorded outcome.</summary>
public enum OutOfBandRefreshOutcome
{
    SkippedAiOff,
    SkippedFresh,
    NotModified,
    Refreshed,
    SkippedOffline,
    RejectedChecksum,
    RejectedCorrupt,
    RejectedSchema,
    RejectedOlderCatalog,
    IngestedCacheWriteFailed,
}
