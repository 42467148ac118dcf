using System;
using System.Collections.ObjectModel;

namespace Garneno.App.ViewModels;

/// <summary>
/// Session-scoped, in-memory registry of recent search strings.
/// Deliberately a plain class — no persistence, no store, no DB, no file I/O:
/// search text is never written to disk, since search strings are log content.
/// The only surface is this instance's <see cref="Entries"/> collection,
/// ordered most recently used first.
/// </summary>
public sealed class SearchHistory
{
    public const int Capacity = 20;

    /// <summary>
    /// Fixed privacy note surfaced by the History header, so the user is told
    /// out loud that the history is never persisted.
    /// </summary>
    public static string StorageNote => "Kept in memory only — never written to disk.";

    public ObservableCollection<string> Entries { get; } = new();

    /// <summary>
    /// Records a submitted query as the newest entry. Re-submitting a query
    /// already present promotes it to the head rather than duplicating it;
    /// blank/whitespace input is ignored outright. All mutations go through
    /// <see cref="ObservableCollection{T}"/>'s own Insert/Move/RemoveAt so a
    /// bound repeater re-renders.
    /// </summary>
    public void Record(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return;
        }

        // Matching is ordinal and case-sensitive, so "Error" and "error" are kept as two entries.
        var existing = IndexOf(query);
        if (existing >= 0)
        {
            // Already at the head: nothing moves and no change notification is raised.
            if (existing == 0)
            {
                return;
            }

            // Move keeps the count unchanged, so the capacity trim below is only needed after an
            // insert.
            Entries.Move(existing, 0);
            return;
        }

        Entries.Insert(0, query);
        // Trims from the tail so the oldest entries fall off; with Capacity 20, the 21st distinct
        // query drops the last one.
        while (Entries.Count > Capacity)
        {
            Entries.RemoveAt(Entries.Count - 1);
        }
    }

    /// <summary>
    /// Steps a highlighted-candidate index by <paramref name="offset"/> over
    /// the current entry set, clamped to the last entry. <c>-1</c> means "none
    /// highlighted"; an empty set always yields <c>-1</c>. A backward step at
    /// index 0 collapses back to <c>-1</c>.
    /// </summary>
    public int Step(int index, int offset)
    {
        if (Entries.Count == 0)
        {
            return -1;
        }

        // Positive overruns clamp to the last entry, e.g. index 18 plus offset 5 with 20 entries
        // yields 19.
        var next = index + offset;
        // Any step below zero, not just from index 0, returns to "none highlighted" instead of
        // wrapping.
        if (next < 0)
        {
            return -1;
        }

        return Math.Min(next, Entries.Count - 1);
    }

    private int IndexOf(string query)
    {
        for (var i = 0; i < Entries.Count; i++)
        {
            if (string.Equals(Entries[i], query, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }
}
