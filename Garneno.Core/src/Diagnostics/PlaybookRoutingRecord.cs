using Garneno.Core.Analysis;

namespace Garneno.Core.Diagnostics;

/// <summary>
/// One row of the playbook-routing diagnostic report — explains how a single route
/// attempt mapped onto a playbook.
/// </summary>
/// <param name="Trigger">
/// How the routing attempt was initiated. Typical values: <c>"open"</c>,
/// <c>"replay"</c>, <c>"apply"</c>, <c>"bundleAnalysis"</c>, <c>"fallbackAnalysis"</c>,
/// and event-level routings classified via
/// <see cref="PlaybookFoundationEvidence.TriggerKind"/>.
/// </param>
/// <param name="SourceName">Display name of the source being analyzed.</param>
/// <param name="DetectorLabel">
/// Human-readable detector label (e.g. "IIS W3C", "Chromium browser history").
/// </param>
/// <param name="DetectionConfidence">
/// In [0, 1]. The detection threshold the router consulted.
/// </param>
/// <param name="Outcome">Routing decision point.</param>
/// <param name="Reason">Human-readable explanation.</param>
/// <param name="ResolvedPlaybookKey">
/// Playbook key that handled the source.
/// </param>
/// <param name="ResolvedLayer">
/// Layer that produced the resolution. <c>null</c> when no resolution occurred.
/// </param>
public sealed record PlaybookRoutingRecord(
    string Trigger,
    string SourceName,
    string DetectorLabel,
    double DetectionConfidence,
    PlaybookRoutingOutcome Outcome,
    string Reason,
    string? ResolvedPlaybookKey,
    PlaybookLayerKind? ResolvedLayer);
