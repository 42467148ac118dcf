using Garneno.Core.Models;

namespace Garneno.Correlation;

/// <summary>A dense burst of log activity within a time window.</summary>
public sealed record TemporalCluster(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    IReadOnlyDictionary<Guid, int> Contributors,
    int AnomalyScore);
