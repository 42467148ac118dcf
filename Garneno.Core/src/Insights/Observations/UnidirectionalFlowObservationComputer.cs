using System.Globalization;

namespace Garneno.Core.Insights.Observations;

/// <summary>Conversations seen in one direction only — asymmetric routing, a one-sided span port, or traffic nobody answers.</summary>
public sealed class UnidirectionalFlowObservationComputer : IObservationComputer
{
    /// <summary>Share of one-way flows at which the shape is a candidate.</summary>
    public const double ReferenceOneWayShare = 0.25;

    /// <summary>Minimum tracked flows before the share is worth reporting.</summary>
    public const int MinTrackedFlows = 20;

    public string Id => "unidirectional-flows";

    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);
        CaptureProtocolStatistics statistics = insights.ProtocolStatistics;
        // Fewer than MinTrackedFlows flows yields no observation. This check also keeps
        // TrackedFlows nonzero for the division below.
        if (statistics.TrackedFlows < MinTrackedFlows)
        {
            return Array.Empty<CaptureObservation>();
        }

        // For example, 5 one-way flows out of 20 gives 0.25, exactly the reference share.
        double oneWayShare = (double)statistics.OneWayFlows / statistics.TrackedFlows;
        // Coverage compares the segments that overflowed the flow table against all TCP and UDP
        // segments. Math.Max keeps the denominator at least 1 when the capture has neither.
        double coverage = ObservationSalience.CoverageFromOverflow(statistics.FlowOverflowSegments,
            Math.Max(1, statistics.TcpSegments + statistics.UdpSegments));
        string statement =
            $"{oneWayShare.ToString("P1", CultureInfo.InvariantCulture)} of conversations " +
            $"({statistics.OneWayFlows.ToString("N0", CultureInfo.InvariantCulture)} of {statistics.TrackedFlows.ToString("N0", CultureInfo.InvariantCulture)}) " +
            "carried packets in one direction only.";
        string method =
            "A flow is the unordered address/port/protocol pair; each records which directions it was seen in. " +
            $"{statistics.FlowOverflowSegments.ToString("N0", CultureInfo.InvariantCulture)} segments arrived past the flow table cap and are outside this share.";

        // This observation carries no evidence lines, only metrics.
        return new[]
        {
            new CaptureObservation(
                Id,
                ObservationSalience.Score(
                    ObservationSalience.Ratio(oneWayShare, ReferenceOneWayShare),
                    oneWayShare,
                    coverage),
                statement,
                new ObservationMetric[]
                {
                    new("oneWayShare", oneWayShare, "share"),
                    new("oneWayFlows", statistics.OneWayFlows, "count"),
                    new("trackedFlows", statistics.TrackedFlows, "count"),
                    new("untrackedSegments", statistics.FlowOverflowSegments, "count"),
                },
                method,
                Array.Empty<string>())
        };
    }
}
