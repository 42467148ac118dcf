/*
 * Scores each template by how far its busiest time bucket rises above its average bucket, in
 * standard deviations, across the time range covered by the timestamped lines. The two-argument
 * ComputeZScores finds that range, gets a bucket width from ChooseBucketSize and passes it to the
 * three-argument overload. That overload counts each template's lines per bucket, then ZScore
 * reduces each count array to one number. Each given template gets an entry, set to 0.0 by
 * SeedZeros when no line has a timestamp or the range fits in one bucket.
 */
using Garneno.Core.Models;

namespace Garneno.Analytics;

public static class AnomalyDetector
{
    /// <summary>
    /// Pick a bucket size that gives the z-score calculation enough buckets to be
    /// stable without making the per-template arrays huge.
    /// </summary>
    public static TimeSpan ChooseBucketSize(TimeSpan span)
    {
        // Each limit is inclusive, so a span of exactly 24 hours gets 5-minute buckets, which the
        // three-argument overload turns into 288 + 1 = 289 buckets.
        if (span <= TimeSpan.FromHours(1))   return TimeSpan.FromMinutes(1);
        if (span <= TimeSpan.FromHours(24))  return TimeSpan.FromMinutes(5);
        if (span <= TimeSpan.FromDays(7))    return TimeSpan.FromHours(1);
        return TimeSpan.FromDays(1);
    }

    public static IReadOnlyDictionary<int, double> ComputeZScores(
        IReadOnlyList<LogLine> lines,
        IReadOnlyList<Template> templates)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(templates);

        DateTimeOffset? min = null, max = null;
        foreach (var line in lines)
        {
            if (line.TimestampUtc is not { } t) continue;
            if (min is null || t < min) min = t;
            if (max is null || t > max) max = t;
        }

        if (min is null || max is null)
            return SeedZeros(templates);

        // A zero span, where all timestamps are equal, gets 1-minute buckets and then a single
        // bucket, so the scores all come back zero.
        var bucket = ChooseBucketSize(max.Value - min.Value);
        return ComputeZScores(lines, templates, bucket);
    }

    public static IReadOnlyDictionary<int, double> ComputeZScores(
        IReadOnlyList<LogLine> lines,
        IReadOnlyList<Template> templates,
        TimeSpan bucketSize)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(templates);
        if (bucketSize <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(bucketSize), "Bucket size must be positive.");

        if (templates.Count == 0)
            return new Dictionary<int, double>();

        DateTimeOffset? min = null, max = null;
        foreach (var line in lines)
        {
            if (line.TimestampUtc is not { } t) continue;
            if (min is null || t < min) min = t;
            if (max is null || t > max) max = t;
        }

        if (min is null || max is null)
            return SeedZeros(templates);

        var bucketTicks = bucketSize.Ticks;
        var startTicks  = min.Value.UtcTicks;
        // The +1 gives the latest timestamp a bucket of its own. For example, 10:00 to 10:59:30
        // with 1-minute buckets gives 59 + 1 = 60 buckets.
        var bucketCount = (int)((max.Value.UtcTicks - startTicks) / bucketTicks + 1);
        // With one bucket there is no spread to measure.
        if (bucketCount < 2) return SeedZeros(templates);

        var counters = new Dictionary<int, int[]>(templates.Count);
        foreach (var t in templates) counters[t.Id] = new int[bucketCount];

        foreach (var line in lines)
        {
            if (line.TemplateId is not { } tid) continue;
            if (line.TimestampUtc is not { } ts) continue;
            // Lines whose template id is not among the given templates are not counted.
            if (!counters.TryGetValue(tid, out var buckets)) continue;
            var idx = (int)((ts.UtcTicks - startTicks) / bucketTicks);
            if (idx < 0 || idx >= bucketCount) continue;
            buckets[idx]++;
        }

        var result = new Dictionary<int, double>(templates.Count);
        foreach (var t in templates)
            result[t.Id] = ZScore(counters[t.Id]);
        return result;
    }

    private static Dictionary<int, double> SeedZeros(IReadOnlyList<Template> templates)
    {
        var d = new Dictionary<int, double>(templates.Count);
        foreach (var t in templates) d[t.Id] = 0.0;
        return d;
    }

    private static double ZScore(int[] buckets)
    {
        if (buckets.Length < 2) return 0.0;

        long sum = 0;
        int peak = 0;
        for (int i = 0; i < buckets.Length; i++)
        {
            sum += buckets[i];
            if (buckets[i] > peak) peak = buckets[i];
        }
        // A template with no counted lines scores 0 rather than dividing by zero later.
        if (sum == 0) return 0.0;

        var mean = (double)sum / buckets.Length;
        double varSum = 0;
        for (int i = 0; i < buckets.Length; i++)
        {
            var d = buckets[i] - mean;
            varSum += d * d;
        }
        // This is the population deviation, dividing by n. For example, [0,0,4,0] has mean 1 and
        // variance 12/4 = 3, so std ≈ 1.732 and the score is (4−1)/1.732 ≈ 1.73.
        var std = Math.Sqrt(varSum / buckets.Length);
        // Equal counts in every bucket give no spread, so the score is 0.
        if (std < 1e-9) return 0.0;

        return (peak - mean) / std;
    }
}
