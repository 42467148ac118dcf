/*
 * Holds the current Findings Summary together with its state, stale and failure reasons, and
 * session digest, and exposes SummaryChanged as its change event. Generation is requested with a
 * trigger and an optional pass name. Staleness is marked with a reason and a findings delta, and
 * Restore or Reset replaces or clears the summary.
 */
using Garneno.Core.Analysis;

namespace Garneno.App.Services;

/// <summary>Owns the Findings Summary and its <see cref="FindingsSummaryState"/>.</summary>
public interface IFindingsSummaryCoordinator
{
    FindingsSummaryState State { get; }
    FindingsSummary? Current { get; }
    string? StaleReason { get; }
    string? FailureReason { get; }
    SessionDigest? CurrentDigest { get; }

    event EventHandler? SummaryChanged;

    Task RequestGenerationAsync(FindingsSummaryTrigger trigger, string? triggerPass, CancellationToken ct);
    void MarkStale(string reason, int findingsDelta);
    void RefreshDigest();
    void Restore(FindingsSummary summary);
    void Reset();
}
