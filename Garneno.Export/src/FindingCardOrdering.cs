using System;
using System.Collections.Generic;
using System.Linq;
using Garneno.Core.Models;

namespace Garneno.Export;

/// <summary>
/// Helpers for computing the ordered list of <see cref="FindingCard"/>
/// instances that should appear in an exported report.
/// </summary>
/// <remarks>
/// Ordering rules:
/// <list type="number">
/// <item>The executive-overview card (Id == "overview") is always first.</item>
/// <item>The issue-alignment card (Id == "issue-alignment") follows it.</item>
/// <item>Remaining finding cards are sorted by <see cref="FindingCard.Severity"/>
/// descending (More severe issues first).</item>
/// </list>
/// </remarks>
internal static class FindingCardOrdering
{
    /// <summary>
    /// Orders the supplied cards for export.
    /// </summary>
    /// <param name="cards">Cards to order.</param>
    /// <returns>Cards in overview → alignment → finding order.</returns>
    internal static IReadOnlyList<FindingCard> Order(IReadOnlyList<FindingCard> cards)
    {
        var orderedCards = new List<FindingCard>();
        // OrderBy is a stable sort, so cards with equal rank keep their input order, including
        // duplicate overview ids and cards of equal severity.
        orderedCards.AddRange(cards.OrderBy(Rank));
        return orderedCards.AsReadOnly();
    }

    private static int Rank(FindingCard card)
    {
        if (string.Equals(card.Id, "overview", StringComparison.OrdinalIgnoreCase))
        {
            // Using int.MinValue keeps the overview first even below the negated severity of any
            // card.
            return int.MinValue;
        }

        if (string.Equals(card.Id, "issue-alignment", StringComparison.OrdinalIgnoreCase))
        {
            // Overview and alignment ids match case-insensitively, so "Overview" is also pinned
            // first.
            return int.MinValue + 1;
        }

        // Negating the severity puts higher severities first under the ascending sort. Severity 3
        // ranks -3, which sorts before severity 1 at -1.
        return -(int)card.Severity;
    }
}
