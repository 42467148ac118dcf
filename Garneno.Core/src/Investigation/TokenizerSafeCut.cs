using System;

namespace Garneno.Core.Investigation;

/// <summary>
/// Tokenizer-safe edit boundaries for text that must be split without fusing lexical tokens.
/// </summary>
/// <remarks>
/// DNS labels and hostnames are LDH tokens (<c>A-Za-z0-9-.</c>). A character cut between two adjacent LDH
/// characters would turn one token into two, so cuts are moved to a token boundary. When the text cannot
/// be cut at a boundary without dropping a run longer than the maximum DNS name length, cutting at the
/// limit is the only bounded-output option, and the residual split is the accepted degrade.
/// </remarks>
public static class TokenizerSafeCut
{
    /// <summary>
    /// Placeholder for an elided oversized LDH token. It starts and ends with non-LDH characters, so it has
    /// no adjacency with surrounding LDH text.
    /// </summary>
    public const string ElidedTokenPlaceholder = "[long token elided]";

    /// <summary>
    /// Longest textual DNS name (no valid DNS name exceeds 253 characters); an LDH run longer than this is
    /// an oversized token.
    /// </summary>
    public const int MaxDnsNameLength = 253;

    /// <summary>
    /// Returns the text length when the text fits in <paramref name="maxLength"/>; otherwise a cut index
    /// within <c>[0, <paramref name="maxLength"/>]</c> that never separates two adjacent
    /// <see cref="IsLdh"/> characters. The cut moves left until it reaches a token boundary or the start of
    /// the text.
    /// </summary>
    public static int FindCut(string text, int maxLength)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfNegative(maxLength);

        if (text.Length <= maxLength)
        {
            return text.Length;
        }

        // Here text.Length > maxLength, so text[cut] is always in range.
        var cut = maxLength;

        // If the whole prefix is one LDH run, the cut reaches 0 and nothing is kept.
        while (cut > 0 && IsLdh(text[cut - 1]) && IsLdh(text[cut]))
        {
            cut--;
        }

        return cut;
    }

    /// <summary>
    /// <see cref="FindCut"/> plus the recovery for an oversized LDH token: when the cut had to move left of
    /// <paramref name="maxLength"/> and the LDH run starting at the cut is no longer than
    /// <see cref="MaxDnsNameLength"/>, the cut stays at the token boundary. A longer run is an oversized
    /// token; cutting at the budget is the only bounded-output option, and the residual split is the
    /// accepted degrade.
    /// </summary>
    public static int FindCutWithinNames(string text, int maxLength)
    {
        var cut = FindCut(text, maxLength);

        // The text either fits whole, or the cut did not have to move, so there is no token to
        // measure.
        if (cut == text.Length || cut == maxLength)
        {
            return cut;
        }

        var extended = maxLength;
        // Scanning at most MaxDnsNameLength + 1 characters from the cut is enough to tell whether
        // the run exceeds the limit. The scan starts at maxLength because every character from cut
        // up to it is already known to be LDH.
        var runEnd = Math.Min(text.Length, cut + MaxDnsNameLength + 1);

        while (extended < runEnd && IsLdh(text[extended]))
        {
            extended++;
        }

        // For example, with cut 5, a run ending at 300 measures 295 and exceeds 253, so the cut
        // falls back to maxLength and splits the token.
        return extended - cut <= MaxDnsNameLength ? cut : maxLength;
    }

    public static bool IsLdh(char c) => char.IsAsciiLetterOrDigit(c) || c is '-' or '.';
}
