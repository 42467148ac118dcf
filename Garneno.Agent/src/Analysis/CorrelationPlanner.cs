using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

public static class CorrelationPlanner
{
    // Cap 6 directed links: bounds the synthesis payload to a planner-picked handful rather
    // than the full cross-product of shipped pairings.
    public const int MaxLinks = 6;

    /// <summary>
    /// Returns null when fewer than two distinct keys are present or no declared edge links two
    /// present playbooks; otherwise returns at most MaxLinks links.
    /// </summary>
    public static CorrelationPlan? Plan(IReadOnlyList<AnalysisPlaybook> presentPlaybooks)
    {
        ArgumentNullException.ThrowIfNull(presentPlaybooks);

        // A pairing needs at least two distinct playbooks present this run; with fewer there's
        // nothing to correlate, so skip the whole plan payload.
        var byKey = new Dictionary<string, AnalysisPlaybook>(StringComparer.Ordinal);
        foreach (var playbook in presentPlaybooks)
        {
            // Duplicate keys collapse to the last playbook listed, so the count below is of
            // distinct keys.
            byKey[playbook.Key] = playbook;
        }
        if (byKey.Count < 2)
        {
            return null;
        }

        // Collect candidate links from each present playbook's declared edges, keeping only
        // edges whose target is also present this run, deduplicated by the unordered pair with
        // the higher-strength edge winning (ties broken by ordinal key comparison).
        var candidates = new Dictionary<(string A, string B), Candidate>();
        foreach (var playbook in byKey.Values)
        {
            foreach (var edge in playbook.CorrelatesWith)
            {
                // Edges to playbooks absent this run, and self-edges, never become links.
                if (!byKey.TryGetValue(edge.TargetKey, out var target)
                    || string.Equals(playbook.Key, edge.TargetKey, StringComparison.Ordinal))
                {
                    continue;
                }

                var pair = CanonicalPair(playbook.Key, edge.TargetKey);
                var candidate = new Candidate(
                    new CorrelationLink(
                        FromKey: playbook.Key,
                        FromDisplay: playbook.DisplayName,
                        ToKey: target.Key,
                        ToDisplay: target.DisplayName,
                        Pivots: edge.Pivots,
                        Relationship: edge.Relationship),
                    edge.Strength);

                // A->B and B->A share one pair key, so both directions compete here. Example: both
                // at strength 3 keeps A->B, since "A" orders before "B".
                if (!candidates.TryGetValue(pair, out var incumbent) || Prefer(candidate, incumbent))
                {
                    candidates[pair] = candidate;
                }
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Rank by strength descending, then take the fixed cap; ties broken by the pair's keys
        // ordinally so the chosen set is stable run to run.
        var linkList = candidates.Values
            .OrderByDescending(static c => c.Strength)
            .ThenBy(static c => c.Link.FromKey, StringComparer.Ordinal)
            .ThenBy(static c => c.Link.ToKey, StringComparer.Ordinal)
            .Take(MaxLinks)
            .Select(static c => c.Link)
            .ToList();

        // Dedupe the pivot fields the picked links name, in first-seen order, for synthesis to
        // bracket evidence by.
        var pivotFields = new List<string>();
        var seenPivots = new HashSet<string>(StringComparer.Ordinal);
        foreach (var link in linkList)
        {
            foreach (var pivot in link.Pivots)
            {
                // Blank pivots are dropped; a pivot named by several links is kept once, at its
                // first position in rank order.
                if (!string.IsNullOrWhiteSpace(pivot) && seenPivots.Add(pivot))
                {
                    pivotFields.Add(pivot);
                }
            }
        }

        return new CorrelationPlan(linkList, pivotFields);
    }

    // Canonical orientation for the dedupe key: the same unordered pair resolves to one entry
    // regardless of which playbook declared the edge first.
    private static (string A, string B) CanonicalPair(string a, string b)
        => string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);

    /// <summary>
    /// True when the candidate should replace the incumbent: higher strength first, then lower
    /// ordinal FromKey, then lower ToKey.
    /// </summary>
    private static bool Prefer(Candidate candidate, Candidate incumbent)
    {
        if (candidate.Strength != incumbent.Strength)
        {
            return candidate.Strength > incumbent.Strength;
        }
        var fromOrder = string.CompareOrdinal(candidate.Link.FromKey, incumbent.Link.FromKey);
        if (fromOrder != 0)
        {
            return fromOrder < 0;
        }
        return string.CompareOrdinal(candidate.Link.ToKey, incumbent.Link.ToKey) < 0;
    }

    private readonly record struct Candidate(CorrelationLink Link, int Strength);
}
