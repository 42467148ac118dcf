namespace Garneno.Storage.Tiers;

/// <summary>Where a session's lines live: RAM (Flash), a SQLite file (Hybrid) or a DuckDB file (Indexed).</summary>
public enum TierMode
{
    Flash,
    Hybrid,
    Indexed,
}
