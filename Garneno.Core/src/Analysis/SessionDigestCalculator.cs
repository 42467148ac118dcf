/*
 * Reduces finished-session cards and source states to fixed counts with no model input. Compute
 * makes one pass over the cards to tally severities, cross-source scope and distinct cited
 * sources. It then emits severity buckets in a fixed Critical-to-Info order and lists each skipped
 * or partially read source as a blocker.
 */
using Garneno.Core.Models;

namespace Garneno.Core.Analysis;

/// <summary>
/// Computes the deterministic session digest from cards + file states.
/// Disk-pure: the inputs are already persisted evidence; no model output.
/// Severities are ordered Critical..Info (most severe first), mirroring
/// the finding-summary header's blocker ordering.
/// </summary>
public static class SessionDigestCalculator
{
    public static SessionDigest Compute(
        IReadOnlyList<FindingCard> cards,
        IReadOnlyList<DigestSourceInfo> sources)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(sources);

        var sevCounts = new Dictionary<FindingSeverity, int>();
        int cross = 0;
        var filesWithFindings = new HashSet<Guid>();

        foreach (var c in cards)
        {
            sevCounts[c.Severity] = sevCounts.GetValueOrDefault(c.Severity) + 1;
            if (c.Scope == CardScope.CrossSource) cross++;
            // Distinct source ids across all citations, so a source cited by several cards counts
            // once, and a card with no citations adds nothing.
            foreach (var cite in c.Citations)
                filesWithFindings.Add(cite.SourceId);
        }

        var severityCounts = new List<SeverityCount>();
        foreach (var sev in new[]
        {
            FindingSeverity.Critical, FindingSeverity.Warning,
            FindingSeverity.Notice, FindingSeverity.Info,
        })
        {
            // Empty buckets are dropped, so two Warning cards and one Info card give exactly
            // [Warning 2, Info 1].
            if (sevCounts.TryGetValue(sev, out int c) && c > 0)
                severityCounts.Add(new SeverityCount(sev, c));
        }

        var blockers = new List<DigestBlocker>();
        foreach (var s in sources)
        {
            // The third argument is true only for an admitted-but-partial source; a source both
            // unadmitted and partial gets the "partially read" fallback with false.
            if (!s.Admitted || s.Partial)
            {
                blockers.Add(new DigestBlocker(
                    s.DisplayName,
                    s.BlockerReason ?? (s.Partial ? "partially read" : "skipped"),
                    s.Admitted && s.Partial));
            }
        }

        // TotalFiles counts every source, cited or not.
        return new SessionDigest(
            TotalFindings: cards.Count,
            SeverityCounts: severityCounts,
            CrossSourceFindings: cross,
            FilesWithFindings: filesWithFindings.Count,
            TotalFiles: sources.Count,
            Blockers: blockers);
    }
}
