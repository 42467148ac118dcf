namespace Garneno.Agent.Analysis;

/// <summary>
/// The composed summary user turn, together with whether it was compacted and how many
/// items were kept in full detail, clustered, and counted in total.
/// </summary>
public sealed record ComposedSummaryTurn(
    string UserTurn,
    bool WasCompacted,
    int FullDetailCount,
    int ClusteredCount,
    int TotalCount);
