/*
 * Builds short display lines describing how an analysis was classified: a headline with the
 * dominant playbook, a list of contributing playbooks, and a cross-source chain. Each method
 * returns an empty string when there is nothing to show.
 */
using System.Globalization;
using Garneno.Core.Analysis;

namespace Garneno.Export;

internal static class AnalysisLensText
{
    /// <summary>
    /// A null or unlisted layer yields an empty string, which Headline treats as having no layer
    /// word.
    /// </summary>
    public static string ResolvedByWord(PlaybookLayerKind? layer) => layer switch
    {
        PlaybookLayerKind.LocalOverride => "your edit",
        PlaybookLayerKind.FirstPartySynced => "synced",
        PlaybookLayerKind.BuiltInUpstream => "built-in",
        PlaybookLayerKind.AutoDerived => "auto-derived",
        _ => string.Empty,
    };

    public static string Headline(AnalysisProvenance provenance)
    {
        var family = string.IsNullOrWhiteSpace(provenance.DominantDisplayName)
            ? "specialized playbook"
            : provenance.DominantDisplayName;
        var resolvedBy = ResolvedByWord(provenance.ResolvedBy);
        // With version 3: no layer word gives "v3", the synced layer gives "synced, v3", and the
        // synced layer without a version gives "synced". With neither, the headline has no
        // parentheses.
        var version = resolvedBy.Length == 0 && provenance.DominantPlaybookVersion is { } v
            ? string.Create(CultureInfo.InvariantCulture, $"v{v}")
            : resolvedBy.Length == 0
                ? string.Empty
                : provenance.DominantPlaybookVersion is { } v2
                    ? string.Create(CultureInfo.InvariantCulture, $"{resolvedBy}, v{v2}")
                    : resolvedBy;
        return version.Length == 0
            ? $"Analyzed as: {family}"
            : $"Analyzed as: {family} ({version})";
    }

    public static string ContributingList(AnalysisProvenance provenance)
    {
        // Empty unless at least two playbooks contributed.
        return provenance.ContributingPlaybooks.Count <= 1
            ? string.Empty
            : string.Join(", ", provenance.ContributingPlaybooks);
    }

    public static string ChainLine(AnalysisProvenance provenance)
    {
        var plan = provenance.CorrelationPlan;
        if (plan?.Links is not { Count: > 0 })
        {
            return string.Empty;
        }

        var nodes = new List<string>();
        // Links are read as one path: only the first link's source is added, then each target, so
        // links A→B and B→C give "A → B → C".
        foreach (var link in plan.Links)
        {
            if (nodes.Count == 0)
            {
                nodes.Add(link.FromDisplay);
            }

            nodes.Add(link.ToDisplay);
        }

        var chain = string.Join(" → ", nodes);
        var pivots = plan.SharedPivots.Count > 0
            ? $" on {string.Join(", ", plan.SharedPivots)}"
            : string.Empty;
        return $"Cross-source chain: {chain}{pivots}";
    }
}
