namespace Garneno.App.ViewModels;

// ADR-0208 §1-§2. `MatchedOrdinals` plus an adjustable `Radius`, collapsed
// into maximal ordinal ranges; `WithRadius` sets one radius for every match, `ExpandAround`
// steps a single match's radius by `delta`. Per-match radii live in a private overlay
// dictionary the per-row walk consults, so the parallel (`long[] Ordinals`,
// `HashSet<long> MatchedOrdinals`, `int Radius`) arrays §1 names stay unchanged.
//
// The clamp chain. Step-up stops at `MaxContextRadius` (200) and at file bounds (every
// row `0..LineCount-1` already shown — §4's `AtFileBounds`); step-down stops at radius
// 0 (`AtFloor`). A step that crosses either limit is clamped with `Math.Clamp`.
public sealed class FilteredLineProjection
{
    // ADR-0208 §4: `WithRadius` and `ExpandAround` clamp radii to this ceiling.
    // `Build` defends `radius` with `ArgumentOutOfRangeException.ThrowIfNegative`;
    // there is no hard caller cap above the ceiling.
    public const int MaxContextRadius = 200;

    private readonly long[] _ordinals;
    private readonly HashSet<long> _matches;
    // ADR-0208 §2 per-match overlay. Keys are match ordinals; a missing key reads
    // the projection's `Radius`. `null` when no step has touched any match yet;
    // `ExpandAround` carries it forward and `WithRadius` resets it.
    private readonly IReadOnlyDictionary<long, int>? _perMatchRadius;

    private FilteredLineProjection(long[] ordinals, HashSet<long> matches, int radius, long lineCount, IReadOnlyDictionary<long, int>? perMatchRadius)
    {
        _ordinals = ordinals;
        _matches = matches;
        _perMatchRadius = perMatchRadius;
        Radius = radius;
        LineCount = lineCount;
    }

    public int Count => _ordinals.Length;

    // The list-level radius this projection renders with; matches carrying no
    // overlay entry fall back to it.
    public int Radius { get; }

    // ADR-0208 §3 / §4. The line count at snapshot time — the bound every
    // context-line row lives inside. Clamps the end of each match's window in
    // `Build` and gates `AtFileBounds` in `ExpandAround`. A radius past either
    // edge clamps so every row renders normally.
    public long LineCount { get; }

    // ADR-0208 §2. The projection's matched-ordinal set; the match-navigation
    // handlers read it to locate the match a clicked context row is closest to.
    public IReadOnlyCollection<long> MatchedOrdinals => _matches;

    public static FilteredLineProjection Build(IReadOnlyList<long> matched, int radius, long lineCount)
    {
        ArgumentNullException.ThrowIfNull(matched);
        return Build(matched, radius, lineCount, perMatchRadius: null);
    }

    // ADR-0208 §2. The per-row accessors a `Radius > 0` consumer uses to walk the
    // projection: `OrdinalAt` reads `Ordinals[index]` for the row→source mapping;
    // `IsContextRow` tells context rows from match rows; `IndexOfOrdinal` is the
    // inverse lookup — `-1` when `ordinal` is not in the projection.
    public long OrdinalAt(int index) => _ordinals[index];

    /// <summary>
    /// `index` must be within `0..Count-1`; a row is a context row exactly when its ordinal is not
    /// a match.
    /// </summary>
    public bool IsContextRow(int index) => !_matches.Contains(_ordinals[index]);

    public int IndexOfOrdinal(long ordinal)
    {
        // Valid only because `_ordinals` is kept ascending by both `Build` paths.
        var index = Array.BinarySearch(_ordinals, ordinal);
        return index >= 0 ? index : -1;
    }

    // The navigation handlers' primary lookup, exact-or-none (`IndexOfOrdinal`), falls
    // short once the projection holds another match's context rows: `<` / `>` on a
    // clicked context row needs the cursor's current position. Nearest-row fallback;
    // `-1` on an empty projection.
    public int NearestIndexFor(long ordinal)
    {
        if (_ordinals.Length == 0)
        {
            return -1;
        }

        var exact = Array.BinarySearch(_ordinals, ordinal);
        if (exact >= 0)
        {
            return exact;
        }

        // `BinarySearch` returns the complement of the insertion point on a miss, so `~exact` is
        // the index of the first larger ordinal.
        var insertion = ~exact;
        if (insertion == 0)
        {
            return 0;
        }

        if (insertion >= _ordinals.Length)
        {
            return _ordinals.Length - 1;
        }

        var below = _ordinals[insertion - 1];
        var above = _ordinals[insertion];
        // On a tie the lower row wins. For example, with neighbours 4 and 8, ordinal 6 resolves to
        // the row holding 4.
        return ordinal - below > above - ordinal ? insertion : insertion - 1;
    }

    // ADR-0208 §1 / §8.7. A fresh `Build` over the unchanged match set at the
    // clamped `radius` (matches-only fast path when radius is 0; else the ranged
    // walk with no overlay entries), so the overlay is reset to `null` here —
    // expand-all clears per-match overrides.
    public FilteredLineProjection WithRadius(int radius)
        => Build(SortedMatches(), Math.Clamp(radius, 0, MaxContextRadius), LineCount);

    // ADR-0208 §2 / §8.7. One `ExpandAround(index, delta)` gesture: a fresh
    // projection keeping the list-level `Radius` and carrying the per-match radii
    // overlay, plus the §4 `ContextExpandOutcome`. The row at `index` resolves to
    // its nearest match; an empty projection or an index off-grid returns this
    // projection unchanged with `NoMatchSelected`.
    public (FilteredLineProjection Projection, ContextExpandOutcome Outcome) ExpandAround(int index, int delta)
    {
        // An index outside `0..Count-1` never reaches `_ordinals`, so off-grid gestures return
        // this projection rather than throwing.
        if (_ordinals.Length == 0 || index < 0 || index >= _ordinals.Length)
        {
            return (this, ContextExpandOutcome.NoMatchSelected);
        }

        var match = NearestMatchTo(_ordinals[index]);
        // This copies the overlay rather than mutating the shared one, so the projection returned
        // on the early-exit paths, and any earlier snapshot, keeps its radii.
        var overlay = _perMatchRadius is null
            ? new Dictionary<long, int>()
            : new Dictionary<long, int>(_perMatchRadius);
        var current = overlay.TryGetValue(match, out var explicitRadius) ? explicitRadius : Radius;

        if (delta < 0 && current == 0)
        {
            return (this, ContextExpandOutcome.AtFloor);
        }

        if (delta > 0)
        {
            if (current >= MaxContextRadius)
            {
                return (this, ContextExpandOutcome.AtCeiling);
            }

            // The window is measured at this match's current radius alone; if it already spans row
            // 0 through `LineCount - 1`, widening would add nothing. When `LineCount` is 0 this
            // check is skipped and the step goes ahead.
            var (lo, hi) = WindowFor(match, current, LineCount, perMatchRadius: null);
            if (LineCount > 0 && lo == 0 && hi >= LineCount - 1)
            {
                return (this, ContextExpandOutcome.AtFileBounds);
            }
        }

        var requested = current + delta;
        // Measured before clamping, so a step that overshoots still reports the ceiling. For
        // example, current 198 with delta 5 requests 203, stores 200 and returns `AtCeiling` even
        // though the window grew.
        var hitCeiling = requested > MaxContextRadius;
        // A downward step larger than the current radius lands on 0. For example, current 3 with
        // delta -10 stores 0 and reports `Narrowed`.
        overlay[match] = Math.Clamp(requested, 0, MaxContextRadius);
        // Rebuilds the whole list at the unchanged list-level `Radius`. Only the stepped match's
        // overlay entry differs, so every other match keeps its window.
        var next = Build(SortedMatches(), Radius, LineCount, perMatchRadius: overlay);
        var outcome = hitCeiling
            ? ContextExpandOutcome.AtCeiling
            : delta < 0 ? ContextExpandOutcome.Narrowed : ContextExpandOutcome.Widened;
        return (next, outcome);
    }

    private static FilteredLineProjection Build(IReadOnlyList<long> matched, int radius, long lineCount, IReadOnlyDictionary<long, int>? perMatchRadius)
    {
        // Runs before the empty check, so a negative radius throws even when `matched` is empty.
        ArgumentOutOfRangeException.ThrowIfNegative(radius);
        if (matched.Count == 0)
        {
            return Empty;
        }

        // Duplicate ordinals in `matched` collapse here, so each match produces one window and one
        // row.
        var set = new HashSet<long>();
        foreach (var m in matched)
        {
            set.Add(m);
        }

        var sorted = set.ToArray();
        Array.Sort(sorted);

        // With no radius and no overlay, the rows are exactly the sorted matches, and the ranged
        // walk is skipped.
        if (radius == 0 && perMatchRadius is null)
        {
            return new FilteredLineProjection(sorted, set, 0, lineCount, perMatchRadius: null);
        }

        var rows = new List<long>();
        long currentStart = 0;
        long currentEnd = -1;
        var hasCurrent = false;

        foreach (var match in sorted)
        {
            var (wStart, wEnd) = WindowFor(match, radius, lineCount, perMatchRadius);

            if (!hasCurrent)
            {
                currentStart = wStart;
                currentEnd = wEnd;
                hasCurrent = true;
                continue;
            }

            // Windows that overlap or merely touch fuse into one range. For example, [3..5]
            // followed by [6..8] becomes [3..8], so no ordinal is emitted twice.
            if (wStart <= currentEnd + 1)
            {
                if (wEnd > currentEnd)
                {
                    currentEnd = wEnd;
                }

                continue;
            }

            AppendRange(rows, currentStart, currentEnd);
            currentStart = wStart;
            currentEnd = wEnd;
        }

        AppendRange(rows, currentStart, currentEnd);

        // The list-level radius is stored alongside any overlay, so a later `ExpandAround` falls
        // back to it for matches without an entry.
        return new FilteredLineProjection(rows.ToArray(), set, radius, lineCount, perMatchRadius);
    }

    // A match's context window — `match ± radius` (per-match overlay wins when present),
    // start clamped at 0, end clamped at `LineCount - 1`; a `radius` past the edges
    // renders what exists, so `ExpandAround`'s every-row-shown check holds.
    private static (long Start, long End) WindowFor(long match, int radius, long lineCount, IReadOnlyDictionary<long, int>? perMatchRadius)
    {
        // An overlay entry replaces the list-level radius for this match and is not added to it.
        var r = perMatchRadius is not null && perMatchRadius.TryGetValue(match, out var explicitRadius)
            ? explicitRadius
            : radius;
        var start = Math.Max(0L, match - r);
        var end = match + r;
        // With `LineCount` 0 there is no known last line, so the end is left unclamped.
        return (start, lineCount > 0 ? Math.Min(end, lineCount - 1) : end);
    }

    private static void AppendRange(List<long> rows, long start, long end)
    {
        // Ranges are appended in ascending, non-overlapping order. That keeps `_ordinals` sorted,
        // which the `BinarySearch` lookups depend on.
        for (var ordinal = start; ordinal <= end; ordinal++)
        {
            rows.Add(ordinal);
        }
    }

    private long[] SortedMatches()
    {
        var sorted = _matches.ToArray();
        Array.Sort(sorted);
        return sorted;
    }

    private long NearestMatchTo(long ordinal)
    {
        // The match set is re-sorted on every call, since the `HashSet` holds no order.
        var sorted = SortedMatches();
        var exact = Array.BinarySearch(sorted, ordinal);
        if (exact >= 0)
        {
            return sorted[exact];
        }

        var insertion = ~exact;
        if (insertion == 0)
        {
            return sorted[0];
        }

        if (insertion >= sorted.Length)
        {
            return sorted[^1];
        }

        var below = sorted[insertion - 1];
        var above = sorted[insertion];
        // A context row equidistant from two matches resolves to the earlier match, the same tie
        // rule `NearestIndexFor` uses.
        return ordinal - below > above - ordinal ? above : below;
    }

    public static FilteredLineProjection Empty { get; } = new(
        Array.Empty<long>(),
        new HashSet<long>(),
        radius: 0,
        lineCount: 0,
        perMatchRadius: null);
}
