/*
 * Turns the capture's broadcast and multicast counters into one observation. The two classes are
 * summed into group frames and bytes, then divided by the capture totals to get frame and byte
 * shares, plus a per-second rate when the span is positive. The frame share, compared against
 * ReferenceGroupFrameShare, feeds the salience score. The text uses the invariant culture, so
 * numbers format the same on every machine.
 */
namespace Garneno.Core.Insights.Observations;

/// <summary>
/// Computes how much of the capture's traffic is group-addressed (broadcast or multicast), by
/// frames and by bytes.
/// </summary>
public sealed class BroadcastMulticastObservationComputer : IObservationComputer
{
    /// <summary>Share of group-addressed frames at which the observation saturates.</summary>
    public const double ReferenceGroupFrameShare = 0.05;

    public string Id => "broadcast-multicast-rate";

    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);
        if (insights.TotalFrames == 0) return [];

        var groupFrames = insights.Broadcast.Frames + insights.Multicast.Frames;
        var groupBytes = insights.Broadcast.Bytes + insights.Multicast.Bytes;

        var frameShare = (double)groupFrames / insights.TotalFrames;
        // Byte share falls back to 0 when TotalBytes is 0, instead of dividing by zero.
        var byteShare = insights.TotalBytes > 0 ? (double)groupBytes / insights.TotalBytes : 0.0;

        // For example, 600 group frames over a 120 s span give 5.0 frames per second. A zero or
        // negative span gives 0.
        var secondsAggregate = insights.SpanSeconds > 0 ? groupFrames / insights.SpanSeconds : 0.0;

        // The rate clause is left empty when the span is not positive, so the sentence ends right
        // after the byte share.
        var rateClause = insights.SpanSeconds > 0
            ? string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $", averaging {secondsAggregate:F1} such frames per second over the {insights.SpanSeconds:F0} s span")
            : string.Empty;

        var body = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Group-addressed traffic is {frameShare:P2} of frames ({insights.Broadcast.Frames:N0} broadcast + {insights.Multicast.Frames:N0} multicast of {insights.TotalFrames:N0}) and {byteShare:P2} of bytes{rateClause}.");

        var observation = new CaptureObservation(
            Id,
            ObservationSalience.Score(ObservationSalience.Ratio(frameShare, ReferenceGroupFrameShare), frameShare, 1.0),
            body,
            new ObservationMetric[]
            {
                new("groupFrameShare", frameShare, "share"),
                new("groupByteShare", byteShare, "share"),
                new("broadcastFrames", insights.Broadcast.Frames, "count"),
                new("multicastFrames", insights.Multicast.Frames, "count"),
                new("groupFramesPerSecond", secondsAggregate, "count")
            },
            "Exact: the destination MAC of every frame with an Ethernet header was classified by its broadcast address and group bit, with no sampling and no bounded table involved. Frame share and byte share are reported separately: group-addressed traffic is frame-numerous and byte-light, and either number alone reads the mix differently.",
            Array.Empty<string>());

        // The result always holds exactly one observation once TotalFrames is non-zero.
        return new[] { observation };
    }
}
