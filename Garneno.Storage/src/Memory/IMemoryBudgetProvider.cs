using Garneno.Storage.Settings;

namespace Garneno.Storage.Memory;

/// <summary>The process-wide memory budget, re-resolved when Settings is saved.</summary>
public interface IMemoryBudgetProvider
{
    MemoryBudget Current { get; }

    void Refresh(AppSettings settings);
}
