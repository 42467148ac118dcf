namespace Garneno.Correlation;

/// <summary>A directed graph of template precedence built from log co-occurrence.</summary>
internal sealed class TemplatePrecedenceGraph
{
    // Maps (precedingTemplateId → set of followingTemplateIds with count)
    private readonly Dictionary<int, Dictionary<int, int>> _precedes = new();

    private TemplatePrecedenceGraph() { }

    /// <summary>Build the graph from a unified event stream, ordered by time.</summary>
    public static TemplatePrecedenceGraph Build(
        IReadOnlyCollection<UnifiedEvent> events,
        TimeSpan window)
    {
        ArgumentNullException.ThrowIfNull(events);
        var graph = new TemplatePrecedenceGraph();

        // Events without a template id are dropped, so the non-null asserts below hold. Sorting by
        // time is what lets the inner loop stop at the first event past the window.
        var sorted = events
            .Where(e => e.TemplateId.HasValue)
            .OrderBy(e => e.TimestampUtc)
            .ToList();

        for (int i = 0; i < sorted.Count; i++)
        {
            var from = sorted[i].TemplateId!.Value;
            var fromTime = sorted[i].TimestampUtc;

            for (int j = i + 1; j < sorted.Count; j++)
            {
                // The window is inclusive: with a 5 s window, an event exactly 5 s later still
                // counts and one 5.001 s later ends the scan.
                if (sorted[j].TimestampUtc - fromTime > window) break;

                var to = sorted[j].TemplateId!.Value;
                // Self-edges are skipped, but later events with other templates are still counted.
                if (to == from) continue;

                if (!graph._precedes.TryGetValue(from, out var edges))
                {
                    edges = new Dictionary<int, int>();
                    graph._precedes[from] = edges;
                }

                // Counts every pair inside the window, not just the next event. For a, b, c within
                // the window, a→b, a→c and b→c each get one.
                edges[to] = edges.GetValueOrDefault(to) + 1;
            }
        }

        return graph;
    }

    /// <summary>Returns templates that are likely causes of the given effect template.</summary>
    public IReadOnlyList<int> GetLikelyCauses(int effectTemplateId, int minCooccurrences = 2)
    {
        var causes = new List<int>();
        foreach (var (causeTemplateId, followers) in _precedes)
        {
            // Only the graph's own counts are used. A cause needs at least minCooccurrences preceding
            // occurrences, and an absent edge counts as zero.
            if (followers.GetValueOrDefault(effectTemplateId) >= minCooccurrences)
                causes.Add(causeTemplateId);
        }
        return causes;
    }
}
