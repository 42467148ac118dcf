using Garneno.Storage.Settings;

namespace Garneno.Storage.Memory;

/// <summary>The default <see cref="IMemoryBudgetProvider"/>—holds the current budget and re-resolves it when Settings is saved.</summary>
/// <remarks>
/// Resolves once at construction (reads physical RAM exactly once) and again on each
/// <see cref="Refresh"/>.
/// </remarks>
public sealed class MemoryBudgetProvider : IMemoryBudgetProvider
{
    private readonly long physicalRamBytes;
    /// <summary>
    /// Volatile means a Refresh on one thread is seen by readers of Current on another thread
    /// without a lock.
    /// </summary>
    private volatile MemoryBudget current;

    public MemoryBudgetProvider(IPhysicalMemoryProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);

        // RAM is probed only here, so a later Refresh reuses this figure rather than probing the
        // machine again.
        physicalRamBytes = probe.GetTotalPhysicalBytes();
        // Until the first Refresh, the budget comes from the factory settings.
        current = MemoryBudgetSettings.Resolve(AppSettings.CreateDefault(), physicalRamBytes);
    }

    public MemoryBudget Current => current;

    public void Refresh(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        current = MemoryBudgetSettings.Resolve(settings, physicalRamBytes);
    }
}
