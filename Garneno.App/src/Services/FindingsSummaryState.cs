namespace Garneno.App.Services;

/// <summary>
/// Explicit AI state contract for the Findings Summary surface.
///
/// States:
/// None          — no summary has been generated yet
/// Generating    — a background pass is running
/// Fresh         — summary is current and corresponds to the latest finished pass
/// Stale         — findings changed since the last summary; AI has not been re-run
/// Failed        — the last AI run ended in an error
/// AiUnavailable — no API key or provider is reachable; chip shows AI offline
/// </summary>
public enum FindingsSummaryState
{
    /// <summary>
    /// None is the resting state before any pass; AiUnavailable is kept apart from Failed because
    /// no run was attempted.
    /// </summary>
    None,
    Generating,
    Fresh,
    Stale,
    Failed,
    AiUnavailable,
}
