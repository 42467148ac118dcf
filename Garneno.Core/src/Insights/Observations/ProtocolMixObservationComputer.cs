/*
 * Summarises which ethertypes appear and what fraction of frames fall outside IPv4, IPv6 and ARP.
 * Compute needs at least 200 total frames and a non-empty ethertype histogram. It sums the frames
 * of every row whose ethertype is outside those three and divides by TotalFrames. It takes the
 * first histogram row as the leader and adds a TCP/UDP split when any IPv4 transport segments
 * exist. The score compares the uncommon share with a 5% reference and scales it by coverage
 * derived from frames that arrived after the ethertype table filled.
 */
using System.Globalization;

namespace Garneno.Core.Insights.Observations;

/// <summary>
/// Which link-layer and transport protocols appear on the wire, and how much of the capture falls outside the expected
/// mix. Counted from every frame that parses as Ethernet II, independently of the transport tables, so a busy non-IP
/// link is reported rather than folded into "mostly TCP".
/// </summary>
public sealed class ProtocolMixObservationComputer : IObservationComputer
{
    public const double ReferenceUncommonShare = 0.05;

    /// <summary>
    /// Checked against TotalFrames rather than against the histogram sum or the transport counts.
    /// </summary>
    public const long MinFrames = 200L;

    public string Id => "protocol-mix";

    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);

        CaptureProtocolStatistics statistics = insights.ProtocolStatistics;
        // The non-empty check is what lets EtherTypes[0] be read below without a bounds failure.
        if (insights.TotalFrames < MinFrames || statistics.EtherTypes.Count == 0)
        {
            return [];
        }

        // Everything that is neither IPv4 nor IPv6 nor ARP — LACP, STP, LLDP, LLC and other control traffic.
        long uncommonFrames = 0L;
        foreach (EtherTypeFrameCount entry in statistics.EtherTypes)
        {
            // These are the standard ethertypes for IPv4, ARP and IPv6. Example: 1,000 frames with
            // 30 LLDP and 20 STP give 50 uncommon frames, a share of 0.05, which equals the
            // reference.
            if (entry.EtherType is not 0x0800 and not 0x0806 and not 0x86DD)
            {
                uncommonFrames += entry.Frames;
            }
        }

        // The denominator is all frames, so frames folded past the table cap still count toward
        // the total even though they belong to no row.
        double uncommonShare = (double)uncommonFrames / insights.TotalFrames;
        // Treated as the leader, so the histogram must arrive ordered by descending frame count.
        EtherTypeFrameCount top = statistics.EtherTypes[0];
        double topShare = (double)top.Frames / insights.TotalFrames;

        // The split is left out entirely when there are no IPv4 TCP or UDP segments, for example
        // on a link that is all IPv6 or all non-IP.
        string ipSummary = statistics.TcpSegments + statistics.UdpSegments > 0L
            ? $" IPv4 transport splits {statistics.TcpSegments.ToString("N0", CultureInfo.InvariantCulture)} TCP / {statistics.UdpSegments.ToString("N0", CultureInfo.InvariantCulture)} UDP segments."
            : string.Empty;
        // While any frame overflowed, the distinct count may be low, so the narrative prefixes it
        // with "At least".
        bool folded = statistics.EtherTypeOverflowFrames > 0L;
        string distinctPhrase = $"{(folded ? "At least " : string.Empty)}{statistics.EtherTypes.Count} distinct "
            + $"{(statistics.EtherTypes.Count == 1 ? "ethertype appears" : "ethertypes appear")}";

        string narrative = $"{distinctPhrase}; {top.Label} leads with {top.Frames.ToString("N0", CultureInfo.InvariantCulture)} frames ({topShare.ToString("P2", CultureInfo.InvariantCulture)}), "
            + $"and {uncommonShare.ToString("P2", CultureInfo.InvariantCulture)} of frames ({uncommonFrames.ToString("N0", CultureInfo.InvariantCulture)}) carry an ethertype outside IPv4, IPv6 and ARP.{ipSummary}";

        string basis =
            $"Ethertype read from every frame with an Ethernet header, after skipping 802.1Q/802.1ad tags, from a table capped at {64} distinct values; "
            + $"{statistics.EtherTypeOverflowFrames.ToString("N0", CultureInfo.InvariantCulture)} frames arrived past that cap, and while any did the distinct count is a floor rather than a census. "
            + "Transport counts are IPv4 only — an IPv6-carried TCP segment is in the ethertype histogram but in neither transport count.";

        var evidence = new List<string>();
        // Up to six rows are listed. The x4 format prints the ethertype as four lowercase hex
        // digits, for example 0x0806.
        foreach (var entry in statistics.EtherTypes.Take(6))
        {
            evidence.Add(string.Create(CultureInfo.InvariantCulture,
                $"ethertype 0x{entry.EtherType:x4} {entry.Label} — {entry.Frames.ToString("N0", CultureInfo.InvariantCulture)} frames ({((double)entry.Frames / insights.TotalFrames).ToString("P2", CultureInfo.InvariantCulture)})"));
        }

        var metrics = new ObservationMetric[]
        {
            new("distinctEtherTypes", statistics.EtherTypes.Count, "count"),
            new("uncommonEtherTypeShare", uncommonShare, "share"),
            new("uncommonEtherTypeFrames", uncommonFrames, "count"),
            new("topEtherTypeShare", topShare, "share"),
            new("tcpSegments", statistics.TcpSegments, "count"),
            new("udpSegments", statistics.UdpSegments, "count"),
        };

        // Overflow frames measured against total frames reduce coverage, and the uncommon share
        // serves as both the ratio input and the magnitude.
        return [new CaptureObservation(Id,
            ObservationSalience.Score(ObservationSalience.Ratio(uncommonShare, ReferenceUncommonShare), uncommonShare, ObservationSalience.CoverageFromOverflow(statistics.EtherTypeOverflowFrames, insights.TotalFrames)),
            narrative, metrics, basis, evidence)];
    }
}
