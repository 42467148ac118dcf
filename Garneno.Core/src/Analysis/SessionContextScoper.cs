using Garneno.Core.Models;

namespace Garneno.Core.Analysis;

/// <summary>
/// Restricts a <see cref="SessionContext"/> to a subset of sources — the building block for
/// per-source analyst views (the investigation drilling into one log while keeping the other as
/// context). It trims the structural facts only: templates keep just the kept sources' appearances
/// (a template that appears in no kept source is dropped), entities keep just their
/// kept-source spread, the shared-entity list and the timeline keep only kept-source facts. It never
/// adds a cluster the context did not already hold. Same total function of (context, source set) in
/// ⇒ same scoped context out.
/// </summary>
public static class SessionContextScoper
{
    /// <param name="sourceIds">Source ids to keep; sources not in the set are dropped with everything that
    /// belonged *only* to them.</param>
    public static SessionContext ScopeTo(SessionContext context, IReadOnlySet<Guid> sourceIds)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(sourceIds);

        // The source order of the context is preserved; ids in the set that match no source are
        // ignored.
        var sources = context.Sources.Where(s => sourceIds.Contains(s.Id)).ToList();
        // Cross-source-anomaly clusters hold source *names* (not ids); scope them by name too.
        var keptNames = new HashSet<string>(sources.Select(s => s.DisplayName), StringComparer.Ordinal);

        var templates = new List<Template>();
        foreach (var template in context.Templates)
        {
            var keptAppearances = new HashSet<Guid>();
            foreach (var id in template.SourceIds.Where(sourceIds.Contains)) { keptAppearances.Add(id); }
            // A template with no kept appearance is dropped entirely, and its id is then excluded
            // from the timeline's top templates.
            if (keptAppearances.Count > 0) { templates.Add(template with { SourceIds = keptAppearances }); }
        }
        var keptTemplateIds = new HashSet<int>();
        foreach (var id in templates.Select(t => t.Id)) { keptTemplateIds.Add(id); }

        var entities = new List<Entity>();
        foreach (var entity in context.Entities)
        {
            var kv = entity.PerSourceCounts.Where(kvPair => sourceIds.Contains(kvPair.Key)).ToDictionary(kvPair => kvPair.Key, kvPair => kvPair.Value);
            // The total is recomputed from the kept counts alone, so {x:4, y:6} scoped to x gives
            // 4, not 10.
            if (kv.Count > 0) { entities.Add(entity with { PerSourceCounts = kv, TotalOccurrences = kv.Values.Sum() }); }
        }

        var timeline = new List<TimelineBucket>();
        foreach (var bucket in context.Timeline)
        {
            var kv = bucket.PerSourceCount.Where(kvPair => sourceIds.Contains(kvPair.Key)).ToDictionary(kvPair => kvPair.Key, kvPair => kvPair.Value);
            // Top templates are filtered against the kept template ids, so a bucket can stay with
            // an empty TopTemplateIds while its per-source counts remain.
            if (kv.Count > 0) { timeline.Add(bucket with { PerSourceCount = kv, TopTemplateIds = [.. bucket.TopTemplateIds.Where(keptTemplateIds.Contains)] }); }
        }

        // A cross-source-anomaly cluster trims to the kept sources' contributions; a cluster with no
        // contributors left is dropped.
        var clusters = new List<CrossSourceClusterContext>();
        foreach (var c in context.CrossSourceClusters)
        {
            var kv = c.ContributorEventCounts.Where(kvPair => keptNames.Contains(kvPair.Key)).ToDictionary(kvPair => kvPair.Key, kvPair => kvPair.Value, StringComparer.Ordinal);
            // AnomalyScore is rebuilt as the sum of the kept contributors' event counts, so with
            // counts {a:3, b:5} and only a kept, the score becomes 3.
            if (kv.Count > 0) { clusters.Add(c with { ContributorEventCounts = kv, AnomalyScore = kv.Values.Sum() }); }
        }

        // The multi-source view's shared entities are restricted to those still spanning ≥2 kept
        // sources.
        IReadOnlyList<EntityKey>? sharedEntities = null;
        if (context.SharedEntities is not null)
        {
            // Spread counts only kept-source entries, because dropped sources were already
            // filtered out of every entity's PerSourceCounts above.
            var spread = entities.ToDictionary(e => e.Key, e => e.PerSourceCounts.Count);
            var trimmed = new List<EntityKey>();
            // An entity that appeared in two sources but only one is kept drops out here; an
            // entity missing from the kept entities also fails TryGetValue.
            trimmed.AddRange(context.SharedEntities.Where(k => spread.TryGetValue(k, out var n) && n >= 2));
            sharedEntities = trimmed.AsReadOnly();
        }

        // Causal candidates scope to their kept *source* — a lead-in about a dropped source
        // cannot exist in the narrower view.
        IReadOnlyList<CausalCandidateContext>? candidates = null;
        if (context.CausalCandidates is not null)
        {
            var trimmed = new List<CausalCandidateContext>();
            trimmed.AddRange(context.CausalCandidates.Where(c => keptNames.Contains(c.SourceName)));
            candidates = trimmed.AsReadOnly();
        }

        return new SessionContext(context.SessionId, sources, templates, entities, timeline, clusters, context.SampleBasis, sharedEntities, candidates, null, null);
    }
}
