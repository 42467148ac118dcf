using Garneno.Core.Insights;
using Garneno.Core.Models;

namespace Garneno.Core.Analysis;

/// <summary>
/// What a session holds, as the analyses and panels read it: its sources, the mined templates and
/// entities, the timeline, the cross-source anomaly clusters and causal lead-ins (when correlation
/// ran), the sampling basis (when the body was sampled), the shared entities, the capture insights
/// and the user's objective.
/// </summary>
public sealed record SessionContext(
    Guid SessionId,
    IReadOnlyList<LogSource> Sources,
    IReadOnlyList<Template> Templates,
    IReadOnlyList<Entity> Entities,
    IReadOnlyList<TimelineBucket> Timeline,
    IReadOnlyList<CrossSourceClusterContext> CrossSourceClusters,
    SampleBasis? SampleBasis,
    IReadOnlyList<EntityKey>? SharedEntities,
    IReadOnlyList<CausalCandidateContext>? CausalCandidates,
    IReadOnlyList<SourceCaptureInsights>? CaptureInsights,
    string? UserObjective);

/// <summary>How many lines the body held and how many the working sample kept.</summary>
public sealed record SampleBasis(int TotalLines, int SampleLines);

/// <summary>A window in which several sources were anomalous together: each contributor's event count and the combined score.</summary>
public sealed record CrossSourceClusterContext(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    IReadOnlyDictionary<string, int> ContributorEventCounts,
    double AnomalyScore);

/// <summary>An earlier event in one source that may have led to the symptom under study.</summary>
public sealed record CausalCandidateContext(
    string SourceName,
    DateTimeOffset TimestampUtc,
    string Text,
    int EventCount);
