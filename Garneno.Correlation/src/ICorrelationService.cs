using Garneno.Core.Models;

namespace Garneno.Correlation;

/// <summary>Finds relationships across multiple log sources.</summary>
public interface ICorrelationService
{
    /// <summary>Merge one or more sources' events into a single time-sorted stream.</summary>
    IReadOnlyList<UnifiedEvent> GetUnifiedStream(IReadOnlyCollection<UnifiedEvent> events);

    /// <summary>Group events by time proximity into temporal clusters.</summary>
    IReadOnlyList<TemporalCluster> FindTemporalClusters(
        IReadOnlyCollection<UnifiedEvent> events,
        CorrelationConfig config);

    /// <summary>Extract entities that appear in multiple distinct sources.</summary>
    IReadOnlyList<EntityKey> GetSharedEntities(
        IReadOnlyCollection<UnifiedEvent> events,
        int minSources = 2);

    /// <summary>Find events likely to have caused the symptom event.</summary>
    IReadOnlyList<CausalCandidate> FindCausalCandidates(
        IReadOnlyCollection<UnifiedEvent> events,
        DateTimeOffset symptomUtc,
        TimeSpan lookback = default,
        int maxResults = 10);
}
