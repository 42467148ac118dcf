using System.Globalization;

namespace Garneno.Core.Insights.Observations;

/// <summary>How much of the capture's bytes the single busiest source MAC sent.</summary>
public sealed class TopTalkerConcentrationObservationComputer : IObservationComputer
{
    /// <summary>Byte share of the top sender at which the concentration is a candidate.</summary>
    public const double ReferenceTopShare = 0.50;

    /// <summary>Minimum frames before the concentration is worth reporting.</summary>
    public const long MinFrames = 200;

    public string Id => "top-talker-concentration";

    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);
        if (insights.TotalFrames < MinFrames || insights.TotalBytes == 0 || insights.TopSourceMacs.Count == 0)
        {
            return Array.Empty<CaptureObservation>();
        }

        // TopSourceMacs is read as ranked busiest first, so index 0 is the top sender.
        MacTraffic top = insights.TopSourceMacs[0];
        // For example, 600 of 1,000 bytes gives 0.60, which is above the 0.50 reference share.
        double topShare = (double)top.Bytes / insights.TotalBytes;
        // Coverage drops as more frames come from MACs past the tracking cap. TotalFrames is at
        // least MinFrames here, so Math.Max only guards the call itself.
        double coverage = ObservationSalience.CoverageFromOverflow(insights.UntrackedMacFrames, Math.Max(1, insights.TotalFrames));
        string statement =
            $"{top.Mac} sent {topShare.ToString("P1", CultureInfo.InvariantCulture)} of the capture's bytes " +
            $"({top.Bytes.ToString("N0", CultureInfo.InvariantCulture)} of {insights.TotalBytes.ToString("N0", CultureInfo.InvariantCulture)}).";
        string method =
            "Bytes per source MAC over every Ethernet frame, ranked. " +
            $"{insights.UntrackedMacFrames.ToString("N0", CultureInfo.InvariantCulture)} frames came from MACs past the tracking cap.";
        // The evidence lists at most five senders, in ranked order.
        var evidence = insights.TopSourceMacs.Take(5)
            .Select(m => string.Create(CultureInfo.InvariantCulture, $"{m.Mac}: {m.Bytes:N0} bytes in {m.Frames:N0} frames"))
            .ToArray();

        return new[]
        {
            new CaptureObservation(
                Id,
                ObservationSalience.Score(ObservationSalience.Ratio(topShare, ReferenceTopShare), topShare, coverage),
                statement,
                new ObservationMetric[]
                {
                    new("topTalkerByteShare", topShare, "share"),
                    new("topTalkerBytes", top.Bytes, "bytes"),
                    new("totalBytes", insights.TotalBytes, "bytes"),
                },
                method,
                evidence)
        };
    }
}
