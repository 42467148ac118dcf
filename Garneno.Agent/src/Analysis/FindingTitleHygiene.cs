using System.Buffers;
using System.Text.RegularExpressions;
using Garneno.Core.Investigation;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Repairs degenerate finding titles before the report is rendered.
///
/// The synthesis prompt asks for "a concise headline", but the contract is
/// otherwise unpoliced: a noisy model returns filler ("No", "Yes") or emits a
/// single sentence ~5× the intended length. Because the report opens every
/// finding with "<b>{title}:</b> {body}", a filler title produces output such as
/// "<b>No:</b> the table doesn't reportedly hold more than
/// 15,000 rows per span type."
///
/// Titles come off the model token-by-token, so a length cap cannot be a blind
/// Substring — that would cut mid-word ("…exacerbate the lo."). The truncation
/// is word-boundary aware via <see cref="TokenizerSafeCut"/>.
/// </summary>
internal static partial class FindingTitleHygiene
{
    /// <summary>
    /// Short enough to read as a headline rather than the sentence the body
    /// opens with.
    /// </summary>
    private const int MaxTitleLength = 120;

    private const int MaxBodyFallbackLength = 80;
    private const string DefaultTitle = "Finding";

    // Whole titles, not substrings — "none of the above" must not be judged
    // degenerate just because it starts with "none".
    private static readonly string[] FillerWords = ["no", "yes", "none", "n/a", "na", "ok", "okay", "unknown"];

    public static string Repair(string? title, string id, string? markdownBody)
    {
        var cleaned = Clean(title);
        if (!IsDegenerate(cleaned))
        {
            return cleaned;
        }

        // Order matters: the id slug is preferred over the body's first sentence, and DefaultTitle
        // is used only when both are null.
        if (HumanizeIdSlug(id) is { } fromSlug)
        {
            return fromSlug;
        }

        if (FirstSentenceOf(markdownBody) is { } fromBody)
        {
            return fromBody;
        }

        return DefaultTitle;
    }

    internal static string Clean(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        var span = title.AsSpan().Trim();
        // Leading bullets, quotes or dashes are stripped up to the first letter or digit, so "-
        // No" cleans to "No" and is then caught as filler.
        while (span.Length > 0 && !char.IsLetterOrDigit(span[0]))
        {
            span = span[1..];
        }

        // Runs of whitespace, including newlines, collapse to single spaces before the length
        // check, so the cap counts visible characters.
        var collapsed = WhitespaceRun().Replace(span.ToString(), " ").Trim();

        return collapsed.Length <= MaxTitleLength
            ? collapsed
            : TruncateAtWordBoundary(collapsed, MaxTitleLength);
    }

    internal static bool IsDegenerate(string cleaned)
    {
        // Anything under three characters is rejected, which also covers the empty string Clean
        // returns for null or whitespace input.
        if (cleaned.Length < 3)
        {
            return true;
        }

        // Punctuation-only, e.g. "---".
        bool hasLetterOrDigit = false;
        foreach (var c in cleaned)
        {
            if (char.IsLetterOrDigit(c))
            {
                hasLetterOrDigit = true;
                break;
            }
        }

        if (!hasLetterOrDigit)
        {
            return true;
        }

        // Trailing punctuation is dropped only for the filler comparison, so "No." and "OK!" count
        // as filler while the returned title keeps its punctuation.
        var core = cleaned.TrimEnd('.', '!', '?', ':', ';', ',');
        foreach (var filler in FillerWords)
        {
            if (string.Equals(core, filler, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string? HumanizeIdSlug(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        var spaced = WhitespaceRun().Replace(id.Trim().Replace('-', ' ').Replace('_', ' '), " ").Trim();
        // The slug goes through the same degeneracy test as a title, so an id like "n-a" or "ok"
        // falls through to the body.
        if (spaced.Length == 0 || IsDegenerate(spaced))
        {
            return null;
        }

        // Sentence-case only slugs that came out lowercase; anything that
        // already starts in another case stays as-is.
        return char.IsLower(spaced[0])
            ? string.Create(spaced.Length, spaced, static (dst, src) =>
            {
                src.AsSpan().CopyTo(dst);
                dst[0] = char.ToUpperInvariant(dst[0]);
            })
            : spaced;
    }

    private static string? FirstSentenceOf(string? markdownBody)
    {
        if (string.IsNullOrWhiteSpace(markdownBody))
        {
            return null;
        }

        // Strip leading markup, or the fallback is a line of hashes.
        var prose = markdownBody.Trim()
            .TrimStart('#', '>', '-', ' ')
            .Replace("*", string.Empty, StringComparison.Ordinal)
            .Replace("`", string.Empty, StringComparison.Ordinal)
            .Replace('_', ' ');
        prose = WhitespaceRun().Replace(prose, " ").Trim();
        if (prose.Length == 0)
        {
            return null;
        }

        var sentenceEnd = prose.Length;
        for (var i = 0; i < prose.Length; i++)
        {
            // A terminator counts only at the end or before whitespace, so "v1.2" or "e.g" inside
            // a word does not end the sentence early.
            if (prose[i] is '.' or '!' or '?' &&
                (i + 1 == prose.Length || char.IsWhiteSpace(prose[i + 1])))
            {
                sentenceEnd = i;
                break;
            }
        }

        // Emphasis markers can survive the prefix trim, and they are removed again after cutting.
        var candidate = prose[..sentenceEnd].Trim().TrimEnd('*', '`');
        if (candidate.Length > MaxBodyFallbackLength)
        {
            candidate = TruncateAtWordBoundary(candidate, MaxBodyFallbackLength);
        }

        return IsDegenerate(candidate) ? null : candidate;
    }

    private static string TruncateAtWordBoundary(string text, int maxLength)
    {
        // Search starts at maxLength - 1 so the cut index, and with it the kept prefix, stays
        // below maxLength before "…" is appended.
        var cut = text.LastIndexOf(' ', maxLength - 1);
        // A space in the first half would throw away more than half the text, so that case also
        // goes to the name-aware cut, e.g. max 120 with the last space at 40.
        if (cut < maxLength / 2)
        {
            // No usable space — never land inside a dotted asset name either.
            cut = TokenizerSafeCut.FindCutWithinNames(text, maxLength);
        }

        return text[..cut].TrimEnd() + "…";
    }

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex WhitespaceRun();
}
