using Garneno.Core.Analysis;
using Garneno.Core.Models;

namespace Garneno.App.Services.Recovery;

/// <summary>
/// The in-memory shape the operator worked with before a restart.
/// </summary>
public sealed record RecoverySnapshot(
    int Version,
    DateTimeOffset SavedUtc,
    string Objective,
    IReadOnlyList<RecoverySource> Sources,
    IReadOnlyList<FindingCard> Findings,
    AnalysisProvenance Provenance,
    FindingsSummary? Summary = null)
{
    /// <summary>Bumped on any breaking shape change.</summary>
    public const int CurrentVersion = 1;
}

/// <summary>
/// One loaded source as stored in a snapshot; records compare by value, so entries with identical
/// fields count as equal.
/// </summary>
public sealed record RecoverySource(Guid SourceId, string DisplayName, string OriginalPath, string Format);
