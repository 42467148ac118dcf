using System.Globalization;

namespace Garneno.Core.Insights.Observations;

/// <summary>
/// The largest step in throughput between the first and second part of the capture, split at the
/// bucket where the mean rate changes most.
/// </summary>
public sealed class ThroughputChangePointObservationComputer : IObservationComputer
{
    /// <summary>Relative change of the mean rate at which the step is a candidate (a doubling or a halving).</summary>
    public const double ReferenceRelativeChange = 1.0;

    /// <summary>Minimum buckets on each side of a change point.</summary>
    public const int MinBucketsPerSide = 5;

    public string Id => "throughput-change-point";

    public IReadOnlyList<CaptureObservation> Compute(CaptureInsights insights)
    {
        ArgumentNullException.ThrowIfNull(insights);
        IReadOnlyList<ThroughputBucket> buckets = insights.Timeline.Buckets;
        if (buckets.Count < 2 * MinBucketsPerSide)
        {
            return Array.Empty<CaptureObservation>();
        }

        var prefix = new double[buckets.Count + 1];
        for (var i = 0; i < buckets.Count; i++) prefix[i + 1] = prefix[i] + buckets[i].TotalBytes;

        var bestIndex = -1;
        var bestChange = 0.0;
        double before = 0, after = 0;
        for (var split = MinBucketsPerSide; split <= buckets.Count - MinBucketsPerSide; split++)
        {
            double meanBefore = prefix[split] / split;
            double meanAfter = (prefix[^1] - prefix[split]) / (buckets.Count - split);
            double change = Math.Abs(meanAfter - meanBefore) / Math.Max(1.0, Math.Min(meanBefore, meanAfter));
            if (change > bestChange)
            {
                (bestIndex, bestChange, before, after) = (split, change, meanBefore, meanAfter);
            }
        }
        if (bestIndex < 0)
        {
            return Array.Empty<CaptureObservation>();
        }

        double toMbps = 8.0 / 1_000_000 / insights.Timeline.BucketSeconds;
        string statement =
            $"Throughput {(after > before ? "rose" : "fell")} at {buckets[bestIndex].StartUtc.ToString("u", CultureInfo.InvariantCulture)}: " +
            $"{(before * toMbps).ToString("F2", CultureInfo.InvariantCulture)} Mbps before, {(after * toMbps).ToString("F2", CultureInfo.InvariantCulture)} Mbps after.";
        string method =
            $"Bytes per {insights.Timeline.BucketSeconds.ToString(CultureInfo.InvariantCulture)} s bucket; the split that maximises the change of " +
            $"the mean rate, with at least {MinBucketsPerSide} buckets on each side.";

        return new[]
        {
            new CaptureObservation(
                Id,
                ObservationSalience.Score(
                    ObservationSalience.Ratio(bestChange, ReferenceRelativeChange),
                    Math.Min(1.0, bestChange),
                    insights.Timeline.AttributionComplete ? 1.0 : 0.5),
                statement,
                new ObservationMetric[]
                {
                    new("relativeChange", bestChange, "share"),
                    new("mbpsBefore", before * toMbps, "Mbps"),
                    new("mbpsAfter", after * toMbps, "Mbps"),
                },
                method,
                Array.Empty<string>())
        };
    }
}
