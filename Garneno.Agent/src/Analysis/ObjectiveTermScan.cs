using System.Text;
using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Extracts literal terms from a reviewer skill's OBJECTIVE and reorders First Pass chunks to surface those
/// terms first — an ordering-only pre-filter. Not a gate: <see cref="Reorder"/> returns the
/// input plan unchanged when the objective has no extractable terms or when no chunk in the plan matches any
/// term, so the existing zero-confidence / competing-reading gate behavior is preserved.
/// </summary>
public static class ObjectiveTermScan
{
    /// <summary>
    /// Zero-confidence note shown to a reviewer whose objective yields at least one literal term that matches
    /// nothing in this corpus (AC: "Unmatched terms surface a note to the reviewer rather than a silent empty
    /// result"). Phrased so the reviewer learns that LILA's matching is meaning-based, not exact-text.
    /// </summary>
    public const string ZeroHitNote =
        "Note: none of the objective's literal terms appear in this corpus' template/entity inventory; "
        + "LILA's match is based on meaning, not exact text.";

    // Anchored to the shortest realistic literal signal (4xx/5xx codes are 3 chars; "500"/"404" qualify).
    private const int MinTermLength = 3;

    // Common prose/log-discussion words that would otherwise dominate every objective's literal-term set
    // (e.g. "find errors" -> ["find"] alone) without carrying any log-specific signal. Deliberately small and
    // conservative — terms must still be >= 3 chars after filtering, so genuine log tokens like "timeout",
    // "deadlock", "500", "rate-limit" are unaffected.
    private static readonly HashSet<string> Stoplist = new(StringComparer.Ordinal)
    {
        "error", "errors", "fail", "fails", "failed", "failing", "failure", "failures",
        "issue", "issues", "problem", "problems", "warning", "warnings", "log", "logs",
        "file", "files", "line", "lines", "event", "events",
        "the", "and", "for", "with", "since", "after", "before", "when", "then", "this",
        "that", "these", "those", "from", "into", "onto", "over", "under", "not", "are",
        "was", "were", "been", "being", "have", "has", "had", "does", "did", "doesn",
        "didn", "can", "cannot", "cant", "won", "wont", "why", "what", "where", "which",
        "who", "how", "all", "any", "some", "every", "each", "one", "two", "per", "but",
        "get", "gets", "getting", "keep", "keeps", "keeping", "user", "users", "around", "about", "still",
    };

    /// <summary>
    /// Extracts candidate literal terms from <paramref name="objective"/>: quoted phrases plus
    /// remaining prose tokens, at least three characters long (AC-1). Distinct case-insensitive terms only
    /// (invariant: no duplicates). Returns an empty sequence for a blank/whitespace objective (invariant: blank
    /// objective -> empty terms -> no reordering).
    /// </summary>
    public static IReadOnlyList<string> ExtractTerms(string objective)
    {
        if (string.IsNullOrWhiteSpace(objective))
        {
            return Array.Empty<string>();
        }

        // Lowercasing once here makes the ordinal seen set and the lowercase stoplist behave
        // case-insensitively, so "Timeout" and "timeout" collapse to one term.
        var lower = objective.ToLowerInvariant();
        var terms = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Quoted phrases: content between each matched pair of quote marks, masked out of the remaining prose.
        var quotes = new[] { '"', '“', '”' };
        var remainder = new StringBuilder(lower.Length);
        var start = 0;
        while (start < lower.Length)
        {
            var openIndex = lower.IndexOfAny(quotes, start);
            if (openIndex < 0)
            {
                remainder.Append(lower, start, lower.Length - start);
                break;
            }

            // Any of the three quote marks can close any other, so a phrase opened with a curly
            // quote may close on a straight one; a third, lone quote is left in the prose and
            // later trimmed off its token.
            var closeIndex = lower.IndexOfAny(quotes, openIndex + 1);
            if (closeIndex < 0)
            {
                // Unmatched trailing quote: keep the rest as prose.
                remainder.Append(lower, start, lower.Length - start);
                break;
            }

            // The quoted span is replaced by a single space so the words on either side of it stay
            // separate tokens instead of fusing, e.g. `see"500"now` yields "see" and "now" rather
            // than "seenow".
            remainder.Append(lower, start, openIndex - start).Append(' ');
            var phrase = lower[(openIndex + 1)..closeIndex].Trim();
            // Quoted phrases skip the stoplist, so a quoted "error" is still a term; the shared
            // seen set also keeps a later prose token equal to a phrase from being added twice.
            if (phrase.Length >= MinTermLength && seen.Add(phrase))
            {
                terms.Add(phrase);
            }

            start = closeIndex + 1;
        }

        // Prose tokens: split the unquoted remainder on whitespace, strip surrounding punctuation, minimum length, and
        // drop common stopwords (see Stoplist) that carry no log-specific objective signal on their own.
        var tokens = remainder.ToString().Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var raw in tokens)
        {
            // Trimming happens after the split, so a token like "(500)," becomes "500" before the
            // length and stoplist checks; inner hyphens survive, so "rate-limit" stays one token.
            var token = raw.Trim('.', ',', ';', '!', '?', '(', ')', '[', ']', '{', '}', '\'', '"', '‘', '’', '“', '”', '—', '-');
            if (token.Length >= MinTermLength && !Stoplist.Contains(token) && seen.Add(token))
            {
                terms.Add(token);
            }
        }

        return terms;
    }

    /// <summary>
    /// Counts how many times <paramref name="terms"/> hit the slice's template/entity inventory
    /// (case-insensitive substring). Returns distinct matched terms (contributes to "reordering decision
    /// determinable" per AC-1/AC-3: an empty input slice yields 0) and total hit count.
    /// </summary>
    public static (int MatchedTerms, int TotalHits) CountMatches(
        SessionContext slice,
        IReadOnlyList<string> terms)
    {
        ArgumentNullException.ThrowIfNull(slice);
        ArgumentNullException.ThrowIfNull(terms);

        // Both reporting and reordering go through MatchTerms, so the counts shown always agree
        // with the ordering decision.
        var (matchedTerms, totalHits) = MatchTerms(slice, terms);
        return (matchedTerms.Count, totalHits);
    }

    private static (HashSet<string> MatchedTerms, int TotalHits) MatchTerms(
        SessionContext slice,
        IReadOnlyList<string> terms)
    {
        var matchedTerms = new HashSet<string>(StringComparer.Ordinal);
        var totalHits = 0;
        foreach (var term in terms)
        {
            // A term counts once per template or entity it appears in, not once per occurrence
            // inside a pattern; two templates containing "timeout" give 2 hits but one matched
            // term.
            foreach (var template in slice.Templates)
            {
                if (template.Pattern.Contains(term, StringComparison.OrdinalIgnoreCase))
                {
                    matchedTerms.Add(term);
                    totalHits++;
                }
            }

            foreach (var entity in slice.Entities)
            {
                if (entity.Value.Contains(term, StringComparison.OrdinalIgnoreCase))
                {
                    matchedTerms.Add(term);
                    totalHits++;
                }
            }
        }

        return (matchedTerms, totalHits);
    }

    /// <summary>
    /// Reorders <paramref name="plan"/> so chunks containing objective-matching terms appear first.
    /// Reading-order trace CONFIG-EXT-0001 element 11 ("before"): the plan layout(s) current at this
    /// orchestration step, i.e. the chunk list produced by the existing First Pass planner.
    /// Reading-order trace CONFIG-EXT-0001 element 11 ("after"): the same chunk list (same element count,
    /// same chunk ids) reordered so objective-matching chunks come first, or the same list unchanged when
    /// the objective has no extractable terms or nothing to match.
    /// </summary>
    public static ObjectiveScanResult Reorder(
        IReadOnlyList<FirstPassChunk> plan, string objective)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var terms = ExtractTerms(objective);
        if (terms.Count == 0)
        {
            // AC-3 / invariant: blank objective or terms that match nothing leave element 11 unchanged.
            return new ObjectiveScanResult(plan, 0, 0, 0, 0, 0);
        }

        // One entry per chunk in plan order; the reorder is a permutation of this array, so no
        // chunk is ever dropped or duplicated.
        var scanned = new (FirstPassChunk Chunk, int OriginalIndex, int DistinctTermsMatched, int TotalHits)[plan.Count];
        var overallMatchedTerms = new HashSet<string>(StringComparer.Ordinal);
        var overallTotalHits = 0;
        for (var index = 0; index < plan.Count; index++)
        {
            var chunk = plan[index];
            // Each chunk is matched against its own context slice, so a term hit in several chunks
            // adds to every one of them and to the overall total.
            var (matched, hits) = MatchTerms(chunk.Context, terms);
            scanned[index] = (chunk, index, matched.Count, hits);
            overallTotalHits += hits;
            overallMatchedTerms.UnionWith(matched);
        }

        var hitBearingCount = scanned.Count(s => s.DistinctTermsMatched > 0);
        // The term count is still reported here, so NoLiteralMatches becomes true and the caller
        // can show ZeroHitNote.
        if (hitBearingCount == 0)
        {
            // AC-2: the objective's terms match nothing in this corpus. Reorder nothing; the brief should carry
            // a "not found" note (see ZeroHitNote) rather than change gate behavior.
            return new ObjectiveScanResult(plan, terms.Count, 0, 0, 0, 0);
        }

        // Stable, deterministic: hit-bearing chunks first (most matched terms, then most total hits, then original
        // order); non-hit chunks after, in their original relative order. Never sorts on anything time- or
        // identity-derived (the natural-sort fix must stay intact).
        var reordered = scanned
            .OrderBy(s => s.DistinctTermsMatched > 0 ? 0 : 1)
            .ThenByDescending(s => s.DistinctTermsMatched)
            .ThenByDescending(s => s.TotalHits)
            .ThenBy(s => s.OriginalIndex)
            .Select(s => s.Chunk)
            .ToArray();

        // Counts positions whose chunk changed, not chunks that moved by themselves; promoting the
        // last of four chunks to the front shifts all four, giving 4.
        var groupsMoved = 0;
        for (var index = 0; index < plan.Count; index++)
        {
            // Reference comparison works because reordered holds the very chunk instances from
            // plan, only in a different order.
            if (!ReferenceEquals(plan[index], reordered[index]))
            {
                groupsMoved++;
            }
        }

        // When every hit-bearing chunk is already at the front in rank order, the original plan
        // instance is returned so callers see no change.
        if (groupsMoved == 0)
        {
            return new ObjectiveScanResult(
                plan, terms.Count, overallMatchedTerms.Count, overallTotalHits, hitBearingCount, 0);
        }

        return new ObjectiveScanResult(
            reordered, terms.Count, overallMatchedTerms.Count, overallTotalHits, hitBearingCount, groupsMoved);
    }
}

/// <summary>
/// Result of <see cref="ObjectiveTermScan.Reorder"/>: the (possibly) reordered First Pass chunk plan plus
/// scan/reorder metadata.
/// </summary>
public sealed record ObjectiveScanResult(
    IReadOnlyList<FirstPassChunk> Plan,
    int TermCount,
    int MatchedTermCount,
    int TotalHits,
    int HitBearingGroupCount,
    int GroupsMoved)
{
    /// <summary>
    /// False when no terms were extracted at all, so a blank objective does not trigger the
    /// zero-hit note.
    /// </summary>
    public bool NoLiteralMatches => TermCount > 0 && MatchedTermCount == 0;
}
