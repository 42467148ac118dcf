using System.Globalization;

namespace Garneno.Core.Insights.Observations;

/// <summary>
/// Handshake balance: SYNs that get no SYN-ACK (refused, filtered or lost connection attempts)
/// and the RST share of all TCP segments.
/// </summary>
public sealed class TcpFlagBalanceObservationComputer : IObservationComputer
{
    /// <summary>Share of SYNs left without a SYN-ACK at which the shape is a candidate.</summary>
    public const double ReferenceUnansweredSynShare = 0.10;

    /// <summary>Minimum SYNs before the balance is worth reporting.</summary>
    public const long MinSynSegments = 50;

    public string Id => "tcp-flag-balance";

    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);
        CaptureProtocolStatistics statistics = insights.ProtocolStatistics;
        if (statistics.SynSegments < MinSynSegments)
        {
            return Array.Empty<CaptureObservation>();
        }

        long unanswered = Math.Max(0, statistics.SynSegments - statistics.SynAckSegments);
        double unansweredShare = (double)unanswered / statistics.SynSegments;
        double rstShare = statistics.TcpSegments > 0 ? (double)statistics.RstSegments / statistics.TcpSegments : 0;
        string statement =
            $"{unansweredShare.ToString("P1", CultureInfo.InvariantCulture)} of connection attempts " +
            $"({unanswered.ToString("N0", CultureInfo.InvariantCulture)} of {statistics.SynSegments.ToString("N0", CultureInfo.InvariantCulture)} SYNs) " +
            $"saw no SYN-ACK; RSTs are {rstShare.ToString("P2", CultureInfo.InvariantCulture)} of TCP segments.";
        string method =
            "Counted from the TCP flags of every segment: SYN without ACK, SYN with ACK, RST and FIN. A SYN-ACK " +
            "is not matched to its own SYN, so retransmitted SYNs count as unanswered attempts.";

        return new[]
        {
            new CaptureObservation(
                Id,
                ObservationSalience.Score(
                    ObservationSalience.Ratio(unansweredShare, ReferenceUnansweredSynShare),
                    ObservationSalience.LogMagnitude(unanswered),
                    1.0),
                statement,
                new ObservationMetric[]
                {
                    new("unansweredSynShare", unansweredShare, "share"),
                    new("synSegments", statistics.SynSegments, "count"),
                    new("synAckSegments", statistics.SynAckSegments, "count"),
                    new("rstSegments", statistics.RstSegments, "count"),
                    new("finSegments", statistics.FinSegments, "count"),
                },
                method,
                Array.Empty<string>())
        };
    }
}
