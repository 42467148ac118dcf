namespace Garneno.Core.Models;

/// <summary>One time bucket of the session timeline: line counts per source and per severity, and its top templates.</summary>
public sealed record TimelineBucket(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    IReadOnlyDictionary<Guid, int> PerSourceCount,
    IReadOnlyDictionary<Severity, int> SeverityBreakdown,
    IReadOnlyList<int> TopTemplateIds);
