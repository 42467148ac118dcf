using System;

namespace Garneno.App.Commands;

/// <summary>
/// Subsequence fuzzy match for the command palette: every query character
/// must appear in the candidate, in order, case-insensitively. Higher score = better match:
/// early first match, contiguous runs, and word-start hits (after a separator such as the
/// <c>:</c> in "View: Restart the app") score higher. Internal — UI-layer matching only,
/// nothing Core consumes.
/// </summary>
internal static class CommandPaletteFuzzyMatcher
{
    private const int WordStartBonus = 3;
    private const int ContiguousBonus = 4;
    private const int FirstMatchEarlyBonusCap = 8;

    /// <summary>Score <paramref name="query"/> against <paramref name="candidate"/>, or null when it is not a subsequence.</summary>
    public static int? Score(string query, string candidate)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(candidate);
        if (query.Length == 0) return 0;

        int score = 0;
        int from = 0;
        // -2 keeps the first match, even at index 0, from counting as contiguous.
        int previousMatchIndex = -2;
        int firstMatchIndex = -1;
        foreach (char ch in query)
        {
            int index = IndexOfIgnoreCase(candidate, ch, from);
            if (index < 0) return null;
            score += 1;
            if (index == previousMatchIndex + 1) score += ContiguousBonus;
            // Letters and digits are word characters, so a hit just after ':' or a space counts as
            // a word start.
            if (index == 0 || !char.IsLetterOrDigit(candidate[index - 1])) score += WordStartBonus;
            if (firstMatchIndex < 0) firstMatchIndex = index;
            previousMatchIndex = index;
            // Greedy: each query char takes its earliest match after the previous one, which is
            // not always the highest-scoring alignment.
            from = index + 1;
        }

        // Up to 8 points for an early first hit; "vr" on "View: Restart" scores 1+3, then 1+3,
        // plus 8 = 16.
        return score + Math.Max(0, FirstMatchEarlyBonusCap - firstMatchIndex);
    }

    private static int IndexOfIgnoreCase(string haystack, char needle, int from)
    {
        // Per-char invariant upper-casing; letters whose case mapping changes length are not
        // matched.
        char target = char.ToUpperInvariant(needle);
        for (int i = from; i < haystack.Length; i++)
        {
            if (char.ToUpperInvariant(haystack[i]) == target) return i;
        }
        return -1;
    }
}
