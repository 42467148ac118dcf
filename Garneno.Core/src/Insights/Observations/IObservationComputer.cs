namespace Garneno.Core.Insights.Observations;

/// <summary>Derives the observations of one kind from a capture's roll-up; empty when there is nothing to say.</summary>
public interface IObservationComputer
{
    string Id { get; }

    IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights);
}
