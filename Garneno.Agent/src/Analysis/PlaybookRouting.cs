/*
 * Resolves each loaded source to a playbook through the registry, then picks as dominant the
 * playbook whose sources add up to the most lines. The dominant playbook supplies the prompt
 * addendum, display name, version and guidance record. When a correlation plan is requested, the
 * guidance also carries a plan built from every distinct playbook present across the sources. If
 * no source resolves to a playbook, only the per-source resolutions come back and every dominant
 * field is null.
 */
using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>
/// The playbook each source resolved to, and the dominant one — the playbook covering the most
/// lines — whose addendum and guidance the first pass runs under.
/// </summary>
public sealed record PlaybookRoutingResult(
    IReadOnlyList<PlaybookResolution> PerSource,
    string? DominantAddendum,
    string? DominantDisplayName,
    PlaybookLayerKind? DominantResolvedBy,
    int? DominantVersion,
    AnalysisGuidance? Guidance);

/// <summary>Routes the loaded sources to analysis playbooks by their detected types.</summary>
public static class PlaybookRouting
{
    public static PlaybookRoutingResult Resolve(
        IAnalysisPlaybookRegistry registry,
        IReadOnlyList<(string Name, string? Subtype, double Confidence, long LineCount)> sources,
        double confidenceThreshold,
        bool composeCorrelationPlan)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(sources);

        // One resolution per source, kept in the order of sources, so index i matches sources[i]
        // in the dominant query below. A source with no detected subtype gets a null-playbook
        // resolution without asking the registry.
        var perSource = sources
            .Select(s => s.Subtype is null
                ? new PlaybookResolution(null, "no detected type")
                : registry.Resolve(s.Subtype, s.Confidence, confidenceThreshold))
            .ToList();

        // Line counts are summed per playbook key, so playbook A on sources of 500 and 300 lines
        // (800) beats playbook B on one source of 700. GroupBy keeps first-seen order and
        // OrderByDescending is stable, so on a tie the earlier group wins. The group's first
        // resolution is the one kept, and its ResolvedBy is the one reported.
        var dominant = perSource
            .Select((resolution, i) => (resolution, lines: sources[i].LineCount))
            .Where(x => x.resolution.Playbook is not null)
            .GroupBy(x => x.resolution.Playbook!.Key, StringComparer.Ordinal)
            .OrderByDescending(g => g.Sum(x => x.lines))
            .Select(g => g.First().resolution)
            .FirstOrDefault();
        if (dominant?.Playbook is not { } playbook)
        {
            return new PlaybookRoutingResult(perSource, null, null, null, null, null);
        }

        var present = perSource.Where(r => r.Playbook is not null).Select(r => r.Playbook!)
            .DistinctBy(p => p.Key, StringComparer.Ordinal).ToList();
        var guidance = new AnalysisGuidance(
            playbook.Key,
            playbook.DisplayName,
            playbook.KnownIssues,
            playbook.CorrelationHints,
            playbook.SeverityPriors,
            playbook.SuggestedFollowUps,
            composeCorrelationPlan ? CorrelationPlanner.Plan(present) : null);
        return new PlaybookRoutingResult(perSource, playbook.PromptAddendum, playbook.DisplayName, dominant.ResolvedBy, playbook.Version, guidance);
    }
}
