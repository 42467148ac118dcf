using System.Globalization;

namespace Garneno.Core.Insights.Observations;

/// <summary>
/// Frames that agree with another frame recorded nearby on the first bytes of the frame and the wire length — bounded
/// by the repeat window, so this is a lower bound by construction. The 64-byte prefix reaches through the Ethernet,
/// IPv4 and TCP headers, so two segments line up when addressing, ports and sequence number agree — duplicate
/// segments and keepalives carry that agreement.
/// </summary>
public sealed class FrameRepetitionObservationComputer : IObservationComputer
{
    /// <summary>
    /// Reference repeat share for the score: a 10% repeat share gives a ratio of 1.
    /// </summary>
    public const double ReferenceRepeatShare = 0.10;

    /// <summary>
    /// Fixed coverage discount, because the window can never see a repeat farther back than its
    /// ring, whatever the capture holds.
    /// </summary>
    public const double WindowCoverage = 0.7;

    public const long MinFrames = 1000L;

    public string Id => "near-window-frame-repeats";

    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);

        CaptureProtocolStatistics statistics = insights.ProtocolStatistics;
        // Below 1,000 examined frames the share is too coarse to report; this also keeps the
        // division below from ever having a zero denominator.
        if (statistics.RepeatWindowFrames < MinFrames)
        {
            return [];
        }

        // Example: 150 repeats among 10,000 examined frames gives 1.50%, a ratio of 0.15 against
        // the reference.
        double repeatShare = (double)statistics.RepeatedFrames / statistics.RepeatWindowFrames;

        string narrative =
            $"{repeatShare.ToString("P2", CultureInfo.InvariantCulture)} of frames ({statistics.RepeatedFrames.ToString("N0", CultureInfo.InvariantCulture)} of {statistics.RepeatWindowFrames.ToString("N0", CultureInfo.InvariantCulture)}) "
            + $"repeat the first {64} bytes and wire length of another frame recorded within the preceding {4096.ToString("N0", CultureInfo.InvariantCulture)} frames.";

        string basis =
            $"A ring of the last {4096.ToString("N0", CultureInfo.InvariantCulture)} fingerprints — bounded by construction, and blind to a repeat separated by more frames than that, so the "
            + $"share is a LOWER bound. {64} bytes reach through Ethernet, IPv4 and TCP headers into the first payload bytes, so matched "
            + "frames share addressing, ports and sequence numbers. Byte-identical keepalives, beacons and repeated payloads match on their own merits; the count is of "
            + "prefix matches inside a window and of nothing else.";

        var metrics = new ObservationMetric[]
        {
            new("repeatShare", repeatShare, "share"),
            new("repeatedFrames", statistics.RepeatedFrames, "count"),
            new("framesExamined", statistics.RepeatWindowFrames, "count"),
            new("windowFrames", 4096d, "count"),
        };

        return [new CaptureObservation(Id, ObservationSalience.Score(ObservationSalience.Ratio(repeatShare, ReferenceRepeatShare), repeatShare, WindowCoverage), narrative, metrics, basis, [])];
    }
}
