using Garneno.Core.Models;
using Garneno.Core.Sessions;

namespace Garneno.Storage.Tiers;

/// <summary>
/// Picks the default Flash/Indexed tier from total ingested bytes and line count, with DuckDB availability and flash-capacity fallback semantics.
/// </summary>
public static class SessionStoreFactory
{
    /// <summary>5 GB threshold above which Indexed (DuckDB) is preferred when flash is insufficient but native DB exists.</summary>
    private const long IndexedThresholdBytes = 5L * 1024 * 1024 * 1024;

    public static async Task<TierSelection> CreateAsync(
        Guid sessionId,
        long totalBytes,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<LogLine> lines,
        IReadOnlyList<Template> templates,
        IReadOnlyList<Entity> entities,
        string memoryTierSetting = "auto",
        string memoryBudgetSetting = "auto",
        long flashCeilingBytes = 500L * 1024 * 1024,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(entities);

        var budgetParsed = ParseBudgetBytes(memoryBudgetSetting);
        // An explicit tier setting skips the size-based weighing, but an Indexed request can still
        // drop to Hybrid in ResolveFallback.
        var requested = ParseRequestedTier(totalBytes, lines.Count, memoryTierSetting, budgetParsed, flashCeilingBytes);
        var (actual, reason) = ResolveFallback(requested);

        ISessionStore store;
        if (actual == TierMode.Flash)
        {
            try
            {
                store = await FlashSessionStore.CreateAsync(sessionId, sources, lines, templates, entities,
                    EffectiveFlashCeiling(budgetParsed, flashCeilingBytes), ct).ConfigureAwait(false);
            }
            catch (FlashCapacityExceededException)
            {
                // A Flash store that overflows its ceiling during load is rebuilt as Hybrid, and
                // the reason records the change; the requested tier keeps reporting Flash.
                actual = TierMode.Hybrid;
                reason = TierFallbackReason.FlashCapacityExceeded;
                store = await HybridSessionStore.CreateAsync(sessionId, sources, lines, templates, entities, ct: ct).ConfigureAwait(false);
            }
        }
        else if (actual == TierMode.Indexed)
        {
            // Unlike the byte budget, this passes the setting's text to the database as its memory
            // limit, and null means no limit is set.
            var duckLimit = ToDuckDbMemoryLimit(memoryBudgetSetting);
            store = await IndexedSessionStore.CreateAsync(sessionId, sources, lines, templates, entities, duckLimit, ct).ConfigureAwait(false);
        }
        else
        {
            store = await HybridSessionStore.CreateAsync(sessionId, sources, lines, templates, entities, ct: ct).ConfigureAwait(false);
        }

        return new TierSelection(store, requested, actual, reason);
    }

    /// <summary>
    /// Effective in-memory ceiling for Auto/Flash decisions: smallest of the flash ceiling and the user's budget.
    /// </summary>
    private static long EffectiveFlashCeiling(long? budgetBytes, long flashCeilingBytes)
    {
        // A user budget can only lower the ceiling; for example, 1GB against the 500 MB default
        // still leaves 500 MB.
        return budgetBytes.HasValue ? Math.Min(flashCeilingBytes, budgetBytes.Value) : flashCeilingBytes;
    }

    /// <summary>
    /// Pure tier weighing: Flash if projected in-RAM cost fits under effective ceiling; else Indexed if total bytes exceed threshold; else Hybrid.
    /// </summary>
    public static TierMode SelectAutoTier(long totalBytes, long totalLineCount, long? budgetBytes = null, long flashCeilingBytes = 500L * 1024 * 1024)
    {
        var ceiling = EffectiveFlashCeiling(budgetBytes, flashCeilingBytes);
        // The projection, not the raw byte count, is compared with the ceiling, so a file under
        // the ceiling can still miss Flash.
        var projectedInRam = FlashSessionStore.ProjectInRamBytes(totalBytes, totalLineCount);
        if (projectedInRam <= ceiling)
        {
            return TierMode.Flash;
        }
        // Indexed is chosen only above 5 GB; data too large for Flash but under the threshold goes
        // to Hybrid.
        if (totalBytes > IndexedThresholdBytes)
        {
            return TierMode.Indexed;
        }
        return TierMode.Hybrid;
    }

    private static TierMode ParseRequestedTier(long totalBytes, long totalLineCount, string setting, long? budgetBytes, long flashCeilingBytes)
    {
        // Matching ignores case, and any unrecognised value, such as "auto", falls through to
        // automatic selection.
        return setting.ToUpperInvariant() switch
        {
            "FLASH" => TierMode.Flash,
            "HYBRID" => TierMode.Hybrid,
            "INDEXED" => TierMode.Indexed,
            _ => SelectAutoTier(totalBytes, totalLineCount, budgetBytes, flashCeilingBytes),
        };
    }

    /// <summary>Parses the user's memory budget setting into a nullable byte value; returns null for "auto" or unrecognized values.</summary>
    private static long? ParseBudgetBytes(string setting)
    {
        // Only these fixed steps are recognised, and any other text means no budget, leaving the
        // flash ceiling alone.
        return setting.ToUpperInvariant() switch
        {
            "512MB" => 512L * 1024 * 1024,
            "1GB" => 1024L * 1024 * 1024,
            "2GB" => 2048L * 1024 * 1024,
            "4GB" => 4096L * 1024 * 1024,
            "8GB" => 8192L * 1024 * 1024,
            _ => (long?)null,
        };
    }

    private static string? ToDuckDbMemoryLimit(string setting)
    {
        return setting.ToUpperInvariant() switch
        {
            "512MB" => "512MB",
            "1GB" => "1GB",
            "2GB" => "2GB",
            "4GB" => "4GB",
            "8GB" => "8GB",
            _ => null,
        };
    }

    private static (TierMode Actual, TierFallbackReason Reason) ResolveFallback(TierMode requested)
    {
        // A requested Indexed tier, whether explicit or automatic, falls back to Hybrid when the
        // native database library cannot be loaded.
        if (requested == TierMode.Indexed && !IndexedSessionStore.IsNativeLibraryAvailable())
        {
            return (TierMode.Hybrid, TierFallbackReason.NativeLibraryUnavailable);
        }

        return (requested, TierFallbackReason.None);
    }
}

/// <summary>
/// The concrete store for a new session and the tier actually chosen (which may have fallen back).
/// </summary>
public sealed record TierSelection(ISessionStore Store, TierMode RequestedTier, TierMode ActualTier, TierFallbackReason FallbackReason) : IAsyncDisposable
{
    /// <summary>
    /// Disposing the selection disposes the store it holds, so the caller owns the store through
    /// this record.
    /// </summary>
    public ValueTask DisposeAsync() => Store.DisposeAsync();
}
