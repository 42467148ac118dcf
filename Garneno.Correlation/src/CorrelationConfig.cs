using System;

namespace Garneno.Correlation;

/// <summary>
/// Immutable configuration for the correlation pipeline.
/// All durations are bucketed to quantize timestamps and reduce noise.
/// </summary>
public sealed record CorrelationConfig(
    TimeSpan BucketWidth,
    double SigmaThreshold,
    TimeSpan CoincidenceWindow,
    int MinContributingSources)
{
    /// <summary>Sensible defaults: 1-minute buckets, 3-sigma significance.</summary>
    public static CorrelationConfig Default { get; } = new(
        BucketWidth: TimeSpan.FromMinutes(1),
        SigmaThreshold: 3.0,
        CoincidenceWindow: TimeSpan.FromMinutes(1),
        MinContributingSources: 2);
}
