namespace Garneno.Core.Insights;

/// <summary>One static time window's byte totals, by attribution class.</summary>
public sealed record ThroughputBucket(
    DateTimeOffset StartUtc,
    long TotalBytes,
    long ForeignBytes,
    long UnattributedBytes);

/// <summary>
/// The session's byte volume binned into fixed windows of <see cref="BucketSeconds"/> each.
/// </summary>
public sealed record ThroughputTimeline(
    int BucketSeconds,
    IReadOnlyList<ThroughputBucket> Buckets,
    bool AttributionComplete);
