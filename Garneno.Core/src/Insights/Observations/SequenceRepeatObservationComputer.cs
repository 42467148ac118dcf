/*
 * Turns capture-wide TCP protocol statistics into at most one observation about segments that fail
 * to advance their flow direction's highest sequence end. Compute skips small samples, then
 * derives the repeat share over tracked segments, the same count over all TCP segments, and a
 * coverage figure from overflowed flows. It combines these into a salience score, a statement, a
 * method note and named metrics.
 */
using System.Globalization;

namespace Garneno.Core.Insights.Observations;

public sealed class SequenceRepeatObservationComputer : IObservationComputer
{

    // The share of arriving TCP segments carrying no new sequence space —
    // retransmissions and reordered-late or duplicated segments, which
    // both fail to push the flow direction's highest observed sequence
    // end — at which the shape is a candidate. Steady, full-speed
    // transfers live near the floor; loss and reordering push past it.
    public const double ReferenceRepeatShare = 0.02;

    /// <summary>
    /// Minimum count of sequence-tracked segments before any observation is produced; at 499
    /// Compute returns an empty list.
    /// </summary>
    public const long MinTrackedSegments = 500;

    public string Id => "tcp-sequence-repeats";

    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);

        CaptureProtocolStatistics statistics = insights.ProtocolStatistics;

        // Besides skipping thin samples, this guard keeps the denominator on the next line at
        // least 500, so it is never zero.
        if (statistics.SequenceTrackedSegments < MinTrackedSegments)
        {
            return Array.Empty<CaptureObservation>();
        }

        // Example: 15 repeats among 500 tracked segments gives 0.03, above the 0.02 reference.
        double repeatShare = (double)statistics.RepeatedSequenceSegments
            / statistics.SequenceTrackedSegments;
        // TcpSegments is a separate, wider base, so this share cannot exceed repeatShare when it
        // includes every tracked segment; it falls back to 0 when no TCP segments were seen.
        double repeatShareOfAll = statistics.TcpSegments > 0
            ? (double)statistics.RepeatedSequenceSegments / statistics.TcpSegments
            : 0;
        // The base is tracked plus overflowed segments, kept at least 1; e.g. 900 tracked and 100
        // overflow passes 100 against 1,000.
        double coverage = ObservationSalience.CoverageFromOverflow(
            statistics.FlowOverflowSegments,
            Math.Max(1, statistics.SequenceTrackedSegments
                + statistics.FlowOverflowSegments));

        string statement =
            $"{repeatShare.ToString("P2", CultureInfo.InvariantCulture)} of " +
            $"sequence-consuming TCP segments ({statistics.RepeatedSequenceSegments.ToString("N0", CultureInfo.InvariantCulture)} of " +
            $"{statistics.SequenceTrackedSegments.ToString("N0", CultureInfo.InvariantCulture)}) do not advance their flow " +
            "direction's highest observed sequence end — the " +
            "retransmission-or-reorder shape.";

        string method =
            "Per flow direction the accumulator keeps one number, the highest sequence end seen; segments that fail " +
            "to pass it are counted. Pure ACKs are excluded (they consume no sequence space). The shape does not " +
            "separate a retransmission from a reordered segment or from the same segment recorded twice — that " +
            "separation needs per-segment history the bounded state deliberately does not keep. Flow table cap " +
            $"{131072.ToString("N0", CultureInfo.InvariantCulture)}; " +
            $"{statistics.FlowOverflowSegments.ToString("N0", CultureInfo.InvariantCulture)} segments arrived on " +
            "conversations past the cap and are outside this rate.";

        // Score receives the repeat share as a ratio to ReferenceRepeatShare, plus the all-segment
        // share and coverage, for the single observation.
        return new[]
        {
            new CaptureObservation(
                Id,
                ObservationSalience.Score(
                    ObservationSalience.Ratio(repeatShare, ReferenceRepeatShare),
                    repeatShareOfAll,
                    coverage),
                statement,
                new ObservationMetric[]
                {
                    new("repeatShare", repeatShare, "share"),
                    new("repeatedSegments", statistics.RepeatedSequenceSegments, "count"),
                    new("sequenceTrackedSegments", statistics.SequenceTrackedSegments, "count"),
                    new("repeatShareOfAllTcpSegments", repeatShareOfAll, "share"),
                    new("untrackedSegments", statistics.FlowOverflowSegments, "count"),
                },
                method,
                Array.Empty<string>())
        };
    }
}
