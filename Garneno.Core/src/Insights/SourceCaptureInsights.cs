namespace Garneno.Core.Insights;

/// <summary>
/// One source's decoded insights plus the findings the registered detectors raised over them.
/// </summary>
public sealed record SourceCaptureInsights(
    Guid SourceId,
    string SourceName,
    CaptureInsights Insights,
    IReadOnlyList<CaptureIssueFinding> Findings,
    IReadOnlyList<CaptureObservation>? Observations = null)
{
    /// <summary>Ranked observations; empty when the optional parameter defaults to <c>null</c>.</summary>
    public IReadOnlyList<CaptureObservation> RankedObservations => Observations ?? Array.Empty<CaptureObservation>();
}
