using Garneno.Core.Models;

namespace Garneno.App.Services;

/// <summary>
/// Pure cold-start selection logic. Given the pass-0 snapshot and the enricher's current
/// cards, returns the pass-0 cards when the current set holds at least one card not seen
/// in pass 0, and <see langword="null"/> otherwise (including when pass 0 is empty).
/// Testable without the UI or model.
/// </summary>
public static class InitialFindingsSelector
{
    public static IReadOnlyList<FindingCard>? SelectInitialCards(
        IReadOnlyList<FindingCard> firstPassCards,
        IReadOnlyList<FindingCard> currentCards)
    {
        ArgumentNullException.ThrowIfNull(firstPassCards);
        ArgumentNullException.ThrowIfNull(currentCards);

        if (firstPassCards.Count == 0)
        {
            return null;
        }

        // Ordinal comparison, so ids that differ only by case or culture rules count as different
        // cards.
        var firstPassIds = new HashSet<string>(
            firstPassCards.Select(c => c.Id), StringComparer.Ordinal);
        // Only new ids count. A current set that is a subset of pass 0, or the same set, returns
        // null.
        return currentCards.Any(c => !firstPassIds.Contains(c.Id))
            ? firstPassCards
            : null;
    }
}
