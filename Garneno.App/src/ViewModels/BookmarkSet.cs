using System.Collections.Generic;

namespace Garneno.App.ViewModels;

/// <summary>
/// The bookmarked rows of one analysis tab: the distinct <b>stream ordinals</b> of the events a
/// maintainer pinned while reading the evidence. An in-memory markers layer, private to that
/// tab and never written to the evidence file — supportability does not depend on it, so a
/// bookmark that never saves is a convenience loss, not a chain gap. Ordinals, not row
/// references, are the identity on purpose: they survive the view-state page refetch around a
/// zoom or a filter, they are the stable name a finding would cite, and the same file read
/// twice pins the same rows (a fresh ingest takes fresh ids, so the id is no identity at all).
/// </summary>
public sealed class BookmarkSet
{
    // The empty set IS the no-bookmarks state, bit for bit — no "has any" flag lives beside it.
    private readonly SortedSet<long> _ordinals = new();

    /// <summary>
    /// Enumerates in ascending ordinal order, because the backing set is sorted; callers see the
    /// live set, not a copy.
    /// </summary>
    public IReadOnlyCollection<long> Ordinals => _ordinals;

    public int Count => _ordinals.Count;

    /// <summary>Pin the row if it is not pinned, unpin it if it is; returns whether it ended up pinned.</summary>
    public bool Toggle(long ordinal) =>
        !_ordinals.Remove(ordinal) && _ordinals.Add(ordinal);

    public bool Contains(long ordinal) => _ordinals.Contains(ordinal);

    /// <summary>
    /// The smallest bookmark ordinal STRICTLY greater than <paramref name="from"/> — from below
    /// the stream's first bookmark is the first one. Null on an empty set. The caller maps the
    /// ordinal to a grid row against the current page, and the ROW to a page.
    /// </summary>
    public long? Next(long from)
    {
        // Without this guard the wrap-around below would read Min on an empty set.
        if (_ordinals.Count == 0)
        {
            return null;
        }

        // Ascending order makes the first ordinal above the start point the nearest one.
        foreach (var ordinal in _ordinals)
        {
            if (ordinal > from)
            {
                return ordinal;
            }
        }

        // Nothing lies past the start point, so the search wraps to the first bookmark; with a
        // single bookmark at or past it, that same bookmark comes back.
        return _ordinals.Min;
    }

    /// <summary>
    /// The largest bookmark ordinal STRICTLY less than <paramref name="from"/> — above the
    /// stream's last bookmark is the last one. Null on an empty set.
    /// </summary>
    public long? Previous(long from)
    {
        if (_ordinals.Count == 0)
        {
            return null;
        }

        // Keeps the last ordinal seen below the start point; ascending order means the final value
        // held is the nearest one.
        long? inclusive = null;
        foreach (var ordinal in _ordinals)
        {
            // An ordinal equal to the start point is excluded, so stepping back from a pinned row
            // never returns that row.
            if (ordinal >= from)
            {
                break;
            }

            inclusive = ordinal;
        }

        // Nothing lies below the start point, so the search wraps to the last bookmark.
        return inclusive ?? _ordinals.Max;
    }

    public void Clear() => _ordinals.Clear();
}
