/*
 * Reports when one transport destination port carries an outsized share of IPv4 TCP/UDP segments.
 * Compute returns nothing below 200 segments or with no tracked ports. Otherwise it treats the
 * first TopDestinationPorts row as the busiest and divides its count by all TCP plus UDP segments.
 * It then builds a narrative, a basis text, up to five evidence rows and a metrics list, and
 * returns one observation. The score compares the share with the 0.5 reference and scales it by
 * coverage taken from the port-table overflow count.
 */
using System.Globalization;

namespace Garneno.Core.Insights.Observations;

/// <summary>
/// One transport destination port carrying an outsized share of the frames that reference one. Ephemeral source ports
/// are not counted, so a client-heavy capture concentrates on the ports the server is addressed on.
/// </summary>
public sealed class PortConcentrationObservationComputer : IObservationComputer
{
    /// <summary>
    /// Sits at the structural ceiling the basis text describes: when both directions of a single
    /// service are counted, only the client-to-server half lands on that service's port.
    /// </summary>
    public const double ReferenceTopPortShare = 0.5;

    /// <summary>
    /// Compared against the combined TCP and UDP segment count, not against total frames.
    /// </summary>
    public const long MinSegments = 200L;

    public string Id => "port-concentration";

    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);

        CaptureProtocolStatistics statistics = insights.ProtocolStatistics;
        // This denominator includes segments whose port arrived after the table filled and so has
        // no row. Example: 150 TCP + 60 UDP = 210 passes the 200 floor; 150 + 40 = 190 returns an
        // empty list.
        long transportSegments = statistics.TcpSegments + statistics.UdpSegments;
        if (transportSegments < MinSegments || statistics.TopDestinationPorts.Count == 0)
        {
            return [];
        }

        // Safe to index because the guard above rejects an empty list. The narrative and metrics
        // are only right if the list is ordered by descending segment count.
        PortFrameCount top = statistics.TopDestinationPorts[0];
        double share = (double)top.Segments / transportSegments;
        // Take(3) copes with fewer than three rows, and the narrative prints Math.Min(3, Count) to
        // match. Example: rows of 500, 300 and 100 out of 2,000 segments give a share of 0.25 and
        // a top-three share of 0.45.
        double topThreeShare = (double)statistics.TopDestinationPorts.Take(3).Sum(p => p.Segments) / transportSegments;

        // When overflow is non-zero the wording is hedged, because an untracked port could be
        // busier than this row.
        string lead = statistics.PortOverflowSegments > 0L
            ? "The busiest transport destination port among those tracked is"
            : "The busiest transport destination port is";

        // Once ports have arrived past the cap there are segments in the denominator with no row, so a port first
        // seen after the cap — however busy on its own — holds no row.
        string overflowNote = statistics.PortOverflowSegments > 0L
            ? " The port table filled at its " + 4096.ToString("N0", CultureInfo.InvariantCulture)
                + "-pair cap and " + statistics.PortOverflowSegments.ToString("N0", CultureInfo.InvariantCulture)
                + " segments (" + ((double)statistics.PortOverflowSegments / transportSegments).ToString("P1", CultureInfo.InvariantCulture) + ") carry a port with no row, "
                + "so a port first seen after the cap holds no row however busy it is."
            : string.Empty;
        string narrative = $"{lead} {top.Protocol} {top.Port} "
            + $"with {share.ToString("P1", CultureInfo.InvariantCulture)} of IPv4 TCP/UDP segments ({top.Segments.ToString("N0", CultureInfo.InvariantCulture)} of {transportSegments.ToString("N0", CultureInfo.InvariantCulture)}); "
            + $"the top {Math.Min(3, statistics.TopDestinationPorts.Count)} tracked ports together hold {topThreeShare.ToString("P1", CultureInfo.InvariantCulture)}." + overflowNote;

        string basis =
            $"Destination port counted per IPv4 TCP/UDP segment from a table capped at {4096.ToString("N0", CultureInfo.InvariantCulture)} distinct "
            + $"protocol/port pairs; {statistics.PortOverflowSegments.ToString("N0", CultureInfo.InvariantCulture)} segments arrived past that cap and sit in the denominator but in no row. "
            + "Ephemeral source ports are not counted, so a client-heavy capture concentrates on the ports it was addressed TO — and since both directions are counted, "
            + "a capture carrying a single service concentrates only its client-to-server half on that service's port, which puts a structural ceiling near half "
            + "the segments on any one port.";

        // Each row's percentage uses the same denominator as the headline share, so the rows can
        // be compared with it directly.
        var evidence = new List<string>();
        foreach (var port in statistics.TopDestinationPorts.Take(5))
        {
            evidence.Add(string.Create(CultureInfo.InvariantCulture,
                $"{port.Protocol} {port.Port} — {port.Segments.ToString("N0", CultureInfo.InvariantCulture)} segments ({((double)port.Segments / transportSegments).ToString("P2", CultureInfo.InvariantCulture)})"));
        }

        var metrics = new ObservationMetric[]
        {
            new("topPortSegmentShare", share, "share"),
            new("topPort", top.Port, "count"),
            new("topPortSegments", top.Segments, "count"),
            new("topThreePortShare", topThreeShare, "share"),
            new("transportSegments", transportSegments, "count"),
        };

        // The share is passed both as the input to Ratio and as the magnitude. Overflow segments
        // measured against all transport segments lower the coverage.
        return [new CaptureObservation(Id, ObservationSalience.Score(ObservationSalience.Ratio(share, ReferenceTopPortShare), share, ObservationSalience.CoverageFromOverflow(statistics.PortOverflowSegments, transportSegments)), narrative, metrics, basis, evidence)];
    }
}
