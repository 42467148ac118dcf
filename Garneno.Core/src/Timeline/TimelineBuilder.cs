using Garneno.Core.Models;

namespace Garneno.Core.Timeline;

/// <summary>Groups a session's timestamped lines into fixed-width time buckets.</summary>
public interface ITimelineBuilder
{
    /// <summary>
    /// One bucket per <paramref name="bucketSize"/> window that holds at least one timestamped
    /// line, in time order; lines without a timestamp are left out.
    /// </summary>
    IReadOnlyList<TimelineBucket> Build(IEnumerable<LogLine> lines, TimeSpan bucketSize);
}

/// <inheritdoc />
public sealed class TimelineBuilder : ITimelineBuilder
{
    /// <summary>How many of a bucket's most frequent templates it names.</summary>
    public const int TopTemplateCount = 5;

    public IReadOnlyList<TimelineBucket> Build(IEnumerable<LogLine> lines, TimeSpan bucketSize)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(bucketSize, TimeSpan.Zero);

        var buckets = new SortedDictionary<long, (Dictionary<Guid, int> Sources, Dictionary<Severity, int> Severities, Dictionary<int, int> Templates)>();
        foreach (var line in lines)
        {
            if (line.TimestampUtc is not { } ts)
                continue;
            // Floor to the bucket start (ticks count from year 1, so they are never negative).
            long start = ts.UtcTicks - ts.UtcTicks % bucketSize.Ticks;
            if (!buckets.TryGetValue(start, out var bucket))
            {
                bucket = (new(), new(), new());
                buckets[start] = bucket;
            }

            bucket.Sources[line.Ref.SourceId] = bucket.Sources.GetValueOrDefault(line.Ref.SourceId) + 1;
            if (line.Severity is { } severity)
                bucket.Severities[severity] = bucket.Severities.GetValueOrDefault(severity) + 1;
            if (line.TemplateId is { } templateId)
                bucket.Templates[templateId] = bucket.Templates.GetValueOrDefault(templateId) + 1;
        }

        var result = new List<TimelineBucket>(buckets.Count);
        foreach (var (start, bucket) in buckets)
        {
            var startUtc = new DateTimeOffset(start, TimeSpan.Zero);
            var top = bucket.Templates
                .OrderByDescending(t => t.Value).ThenBy(t => t.Key)
                .Take(TopTemplateCount).Select(t => t.Key).ToArray();
            result.Add(new TimelineBucket(startUtc, startUtc + bucketSize, bucket.Sources, bucket.Severities, top));
        }

        return result;
    }
}
