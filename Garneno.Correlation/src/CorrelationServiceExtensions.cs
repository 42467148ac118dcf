using Garneno.Core.Analysis;
using Garneno.Core.Models;

namespace Garneno.Correlation;

/// <summary>The session's view of the correlation service.</summary>
public static class CorrelationServiceExtensions
{
    /// <summary>
    /// The windows in which several sources were anomalous together, found by
    /// <see cref="ICorrelationService.FindTemporalClusters"/> over the session's timestamped lines
    /// with the default configuration; each contributor is named by its source's display name (sources
    /// of one name count together).
    /// </summary>
    public static IReadOnlyList<CrossSourceClusterContext> FindCrossSourceClusters(this ICorrelationService service,
        IReadOnlyList<LogLine> lines, IReadOnlyList<LogSource> sources)
    {
        var events = lines.Where(l => l.TimestampUtc is not null)
            .Select(l => new UnifiedEvent(l.Ref, l.TimestampUtc!.Value, l.Severity, l.TemplateId, []))
            .ToList();
        var names = sources.ToDictionary(s => s.Id, s => s.DisplayName);
        return [.. service.FindTemporalClusters(events, CorrelationConfig.Default).Select(c => new CrossSourceClusterContext(
            c.StartUtc, c.EndUtc,
            c.Contributors.GroupBy(kv => names.GetValueOrDefault(kv.Key, kv.Key.ToString()), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Sum(kv => kv.Value), StringComparer.Ordinal),
            c.AnomalyScore))];
    }
}
