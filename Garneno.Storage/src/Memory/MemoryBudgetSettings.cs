using Garneno.Storage.Settings;

namespace Garneno.Storage.Memory;

/// <summary>
/// Resolves the budget from settings. Split out of <see cref="MemoryBudgetResolver"/> so that
/// stays testable without a settings store.
/// </summary>
public static class MemoryBudgetSettings
{
    /// <summary>
    /// RAM is passed in rather than probed here, so the caller decides how often detection runs.
    /// </summary>
    public static MemoryBudget Resolve(AppSettings settings, long physicalRamBytes)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Percent, absolute and floor values go through unvalidated; the resolver clamps or
        // replaces bad ones.
        return MemoryBudgetResolver.Resolve(
            physicalRamBytes,
            ParseMode(settings.MemoryBudgetMode),
            settings.MemoryBudgetPercent,
            settings.MemoryBudgetAbsoluteGb,
            settings.MemoryReserveFloorGib);
    }

    /// <summary>
    /// Parses the stored mode. Any value that is not recognised—including null—is <see cref="MemoryBudgetMode.Auto"/>:
    /// an unreadable setting must degrade to the sane default.
    /// </summary>
    public static MemoryBudgetMode ParseMode(string? mode) => mode?.ToLowerInvariant() switch
    {
        "percent" => MemoryBudgetMode.Percent,
        "absolute" => MemoryBudgetMode.Absolute,
        _ => MemoryBudgetMode.Auto,
    };
}
