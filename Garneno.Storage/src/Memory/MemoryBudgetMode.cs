namespace Garneno.Storage.Memory;

/// <summary>How the memory budget is derived: 70% of RAM less a 4 GB floor, a percent of RAM, or a fixed GB figure.</summary>
public enum MemoryBudgetMode
{
    Auto,
    Percent,
    Absolute,
}
