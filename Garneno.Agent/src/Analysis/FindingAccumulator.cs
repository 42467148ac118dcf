using Garneno.Core.Models;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Accumulates every <see cref="FindingCard"/> an analysis run produces
/// and consolidates near-duplicates as it goes.
///
/// Consolidation collapses only near-identical cards: same
/// <see cref="FindingCard.Scope"/> AND the same normalized title, OR — for the
/// same scope — a title whose trigram-Jaccard similarity is at least
/// <see cref="NearDuplicateThreshold"/>. Cards below that threshold are never merged,
/// so every distinct finding survives. Citations are NOT unioned: a
/// <see cref="LineRef"/> carries no verifiable text here, so a merge keeps whichever
/// record has the richer body and the higher severity rather than guessing which
/// citations still match. A duplicate's citations are simply discarded
/// in favour of the survivor's.
/// </summary>
/// <remarks>
/// Not thread-safe.
/// </remarks>
internal sealed class FindingAccumulator
{
    /// <summary>
    /// Title similarity is the trigram-set Jaccard ratio, so 0.8 means at least four of every five
    /// distinct trigrams across both titles are shared; anything lower stays a separate card.
    /// </summary>
    private const double NearDuplicateThreshold = 0.8;

    /// <summary>
    /// Holds the current survivor for each (scope, normalized title) key; a merge replaces the
    /// value under the held key, never adds a key.
    /// </summary>
    private readonly Dictionary<(CardScope, string), FindingCard> _index = new();
    private readonly List<(CardScope Scope, string Normalized)> _order = new();
    /// <summary>
    /// Trigram sets are stored once per accepted key so each later comparison reuses them instead
    /// of re-shingling held titles.
    /// </summary>
    private readonly Dictionary<(CardScope Scope, string Normalized), HashSet<string>> _trigrams = new();

    /// <summary>Every card accepted so far, in the order first accepted — deterministic.</summary>
    /// <remarks>
    /// <see cref="_order"/> records exactly one key per accepted card, and a rejected
    /// near-duplicate <see cref="KeepRicher"/>-merges into an existing entry without ever
    /// appending a new one, so the keys here are pairwise distinct — every accepted card
    /// appears exactly once. Built on demand rather than tracked as a separate list.
    /// </remarks>
    public IReadOnlyList<FindingCard> AllCards =>
        [.. _order.Select(key => _index[key])];

    /// <summary>How many cards survived consolidation so far.</summary>
    public int Count => _order.Count;

    /// <summary>
    /// Ingests a batch of cards, returning how many were accepted as distinct (a card
    /// that consolidates into an existing one is not counted — so a zero return means the
    /// batch added nothing new).
    /// </summary>
    public (int Added, IReadOnlyList<FindingCard> Accepted) Ingest(IReadOnlyList<FindingCard> batch)
    {
        ArgumentNullException.ThrowIfNull(batch);

        List<FindingCard> accepted = new();
        foreach (FindingCard card in batch)
        {
            if (TryAdd(card))
            {
                accepted.Add(card);
            }
        }

        return (accepted.Count, accepted);
    }

    /// <summary>Adds a card unless it consolidates into one already held; returns whether it was added.</summary>
    private bool TryAdd(FindingCard card)
    {
        string normalized = Normalize(card.Title);
        (CardScope Scope, string Normalized) exactKey = (card.Scope, normalized);
        // An exact (scope, normalized title) match merges into the held card and is not counted as
        // added.
        if (_index.TryGetValue(exactKey, out FindingCard? existingExact))
        {
            _index[exactKey] = KeepRicher(existingExact, card);
            return false;
        }

        // Same-scope near duplicate — compare against every held card of the same scope.
        HashSet<string> incomingTrigrams = Trigrams(normalized);
        // Scans in acceptance order, so when several held cards clear the threshold the earliest
        // accepted one absorbs the incoming card. Each card is compared against all same-scope
        // cards held, so the cost grows quadratically with the number of cards.
        foreach ((CardScope Scope, string Normalized) existingKey in _order)
        {
            if (existingKey.Scope != card.Scope)
            {
                continue;
            }

            double similarity = JaccardSimilarity(incomingTrigrams, _trigrams[existingKey]);
            if (similarity >= NearDuplicateThreshold)
            {
                (CardScope, string) mergeKey = existingKey;
                _index[mergeKey] = KeepRicher(_index[mergeKey], card);
                return false;
            }
        }

        // The index, order list and trigram cache gain the same key together; AllCards and the
        // near-duplicate scan rely on all three staying in step.
        _index[exactKey] = card;
        _order.Add(exactKey);
        _trigrams[exactKey] = incomingTrigrams;
        return true;
    }

    /// <summary>
    /// Of two consolidated cards keep the one better worth showing — the longer (richer)
    /// body — with the higher severity of the two. Deterministic (ties go to the held one).
    /// </summary>
    private static FindingCard KeepRicher(FindingCard held, FindingCard incoming)
    {
        // A null body counts as length 0, and on equal lengths the held card is kept.
        FindingCard keeper = (incoming.MarkdownBody?.Length ?? 0) > (held.MarkdownBody?.Length ?? 0)
            ? incoming
            : held;

        // The greater enum value wins, so a merge can raise the survivor's severity but never
        // lower it.
        FindingSeverity severity = held.Severity > incoming.Severity ? held.Severity : incoming.Severity;
        // A copy is made only when the severity changes, and its icon is regenerated so glyph and
        // severity still agree.
        return keeper.Severity == severity
            ? keeper
            : keeper with { Severity = severity, Icon = FindingSeverityDisplay.GlyphFor(severity) };
    }

    /// <summary>Case-insensitive, whitespace-trimmed title for blocking exact and near-duplicate grouping.</summary>
    private static string Normalize(string title) => (title ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>The distinct 3-character shingles of a (short) normalized title.</summary>
    private static HashSet<string> Trigrams(string normalized)
    {
        HashSet<string> grams = new(StringComparer.Ordinal);
        // A title shorter than three characters becomes its own single gram. An empty title yields
        // an empty set, which scores 0 against everything, so such cards merge only through the
        // exact key.
        if (normalized.Length < 3)
        {
            if (normalized.Length > 0)
            {
                grams.Add(normalized);
            }

            return grams;
        }

        // For example, "disk full" yields "dis", "isk", "sk ", "k f", " fu", "ful", "ull".
        for (int i = 0; i + 3 <= normalized.Length; i++)
        {
            grams.Add(normalized.Substring(i, 3));
        }

        return grams;
    }

    private static double JaccardSimilarity(HashSet<string> left, HashSet<string> right)
    {
        if (left.Count == 0 || right.Count == 0)
        {
            return 0d;
        }

        int intersection = 0;
        foreach (string gram in left)
        {
            if (right.Contains(gram))
            {
                intersection++;
            }
        }

        // For example, 6 and 8 trigrams sharing 5 give a union of 9 and a similarity of 5/9 ≈
        // 0.56, below the threshold.
        int union = left.Count + right.Count - intersection;
        return union == 0 ? 0d : (double)intersection / union;
    }
}
