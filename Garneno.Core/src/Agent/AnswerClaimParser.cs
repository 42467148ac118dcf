using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Garneno.Core.Agent;

/// <summary>
/// Structural parsing of model answer text: extracts inline <c>[Source: N]</c> /
/// <c>[L1-3]</c> / <c>[Source: 3-7]</c> citations, adjacent quote blocks, and
/// uncited quantitative claims so they can be checked mechanically.
/// Pure text transformation — no I/O, never throws on adversarial input.
/// </summary>
public static partial class AnswerClaimParser
{
    /// <summary>Non-citable tag a model may attach to an answer for content outside the corpus.</summary>
    public const string GeneralKnowledgeMarker = "(general knowledge)";

    /// <summary>Non-citable tag prefix a model may attach to an analysis drawn from this conversation's own turns.</summary>
    public const string InferenceMarkerPrefix = "(inference:";

    public static ParsedAnswer Parse(string answer)
    {
        if (string.IsNullOrWhiteSpace(answer))
            return ParsedAnswer.Empty;

        // Input beyond 200000 characters is cut off before splitting, so citation offsets always
        // index into the kept prefix, and the truncation flag lets the caller report it.
        var truncated = answer.Length > 200000;
        var lines = SplitLines(truncated
            ? answer[..200000]
            : answer);
        MarkFencedBlocks(lines);

        var mutableCitations = new List<MutableCitation>();
        var capped = false;
        foreach (var line in lines)
        {
            if (line.InFence)
                continue;
            foreach (var citation in ParseCitations(line))
            {
                // Stops at 200 citations across the whole answer. The break leaves only the inner
                // loop, so the flag check below is needed to end the line loop as well.
                if (mutableCitations.Count >= 200)
                {
                    capped = true;
                    break;
                }
                mutableCitations.Add(citation);
            }
            if (capped)
                break;
        }

        // Quotes must be attached before the immutable list is built, because ParsedCitation
        // exposes no setters.
        AttachQuotes(lines, mutableCitations);

        var citations = new List<ParsedCitation>(mutableCitations.Count);
        foreach (var m in mutableCitations)
        {
            citations.Add(new ParsedCitation(
                m.RawText, m.SourceName, m.LineNumber, m.Offset,
                Cap(m.QuotedText, 2000),
                m.HasUnattributedQuote, m.EndLineNumber));
        }
        // Uncited-claim flagging reparses citations per line and is independent of the
        // 200-citation cap, so lines past the cap still count as cited and are not flagged.
        var unverified = FlagUncitedAssertions(lines, out var uncitedCapped);

        return new ParsedAnswer(citations, unverified, capped, truncated, uncitedCapped);
    }

    /// <summary>
    /// Whitespace normalization for quote comparison: every whitespace run (spaces, tabs,
    /// newlines, NBSP…) collapses to one space, and leading/trailing whitespace is removed.
    /// Everything else — case, punctuation, escapes — is preserved verbatim.
    /// </summary>
    public static string NormalizeWhitespace(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var builder = new StringBuilder(text.Length);
        var pendingSpace = false;
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                // A whitespace run sets the pending space only once text has been written, so
                // leading whitespace vanishes. A trailing run leaves the flag set but is never
                // emitted. For example, "  a \t b  " becomes "a b".
                pendingSpace = builder.Length > 0; // drop leading whitespace
                continue;
            }
            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }
            builder.Append(ch);
        }
        return builder.ToString();
    }

    // --- line model ---

    private sealed class AnswerLine
    {
        public required string Text { get; init; }
        /// <summary>Char offset of the line start.</summary>
        public required int Offset { get; init; }
        public bool InFence { get; set; }
        public bool IsFence { get; set; }
        /// <summary>Index of the fenced block this line belongs to (-1 outside fences).</summary>
        public int FenceBlock { get; set; } = -1;

        public AnswerLine()
        {
        }
    }

    /// <summary>Splits keeping per-line offsets; a trailing newline yields NO phantom empty line.</summary>
    private static List<AnswerLine> SplitLines(string text)
    {
        var lines = new List<AnswerLine>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\n')
                continue;
            // A CRLF pair drops its '\r' only when the '\r' lies inside the current line; a lone
            // "\r\n" line becomes empty text, not a stray '\r'.
            var end = i > start && text[i - 1] == '\r' ? i - 1 : i;
            lines.Add(new AnswerLine { Text = text[start..end], Offset = start });
            start = i + 1;
        }
        // Emits the remainder only when text follows the last newline, or when no newline was seen
        // at all, so "a\n" gives one line while "" and "abc" each give exactly one.
        if (start <= text.Length - 1 || lines.Count == 0)
            lines.Add(new AnswerLine { Text = text[start..], Offset = start });
        return lines;
    }

    private static void MarkFencedBlocks(List<AnswerLine> lines)
    {
        var inFence = false;
        var block = -1;
        foreach (var line in lines)
        {
            if (line.Text.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                line.IsFence = true;
                if (!inFence)
                    block++; // opening fence starts a new block; the matching closing fence shares its id
                line.FenceBlock = block;
                // Fence lines toggle state, so an unclosed opening fence swallows every remaining
                // line into the same block and hides it from citation and claim parsing.
                inFence = !inFence;
                continue;
            }

            if (!inFence)
                continue;
            line.InFence = true;
            line.FenceBlock = block;
        }
    }

    // --- citations ---

    // Bracketed groups only: never strand a bracket. Cheap to scan linearly; the internal
    // parse below decides what counts as a citation.
    [GeneratedRegex(@"\[(?<body>[^\[\]\r\n]{1,240})\]", RegexOptions.ExplicitCapture, 1000)]
    private static partial Regex BracketGroupRegex();

    // One comma-separated citation part inside a bracket; anything inside brackets that does
    // NOT match this shape is ordinary punctuation and is intentionally ignored.
    [GeneratedRegex(@"^\s*(?:(?<src>[^:\r\n]{2,160}?)\s*:\s*)?(?<l>[Ll])?(?<line>\d{1,12})(?:\s*[-–]\s*[Ll]?(?<endline>\d{1,12}))?\s*$", RegexOptions.ExplicitCapture, 1000)]
    private static partial Regex CitationPartRegex();

    /// <summary>
    /// A source name a model may write before a citation number. It must be at least two
    /// characters long and contain an actual letter — punctuation-only text is never a
    /// source name.
    /// </summary>
    private static bool LooksLikeSourceToken(string token)
    {
        if (token.Length < 2)
            return false;
        foreach (var ch in token)
        {
            if (char.IsLetter(ch))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Every valid citation in a line. One bracket group may carry several citations
    /// separated by commas (<c>[A: 3, 9-12]</c>); a source name written once applies to
    /// the following numbers in the same bracket group until another name appears.
    /// </summary>
    private static IEnumerable<MutableCitation> ParseCitations(AnswerLine line)
    {
        foreach (Match group in BracketGroupRegex().Matches(line.Text))
        {
            string? inheritedSource = null;
            foreach (var part in group.Groups["body"].Value.Split(','))
            {
                var trimmed = part.Trim();
                if (trimmed.Length == 0)
                    continue;
                var match = CitationPartRegex().Match(trimmed);
                if (!match.Success)
                    continue;
                var src = match.Groups["src"].Success ? match.Groups["src"].Value.Trim() : null;
                // Names without a letter are noise, never a source.
                if (src is not null && !LooksLikeSourceToken(src))
                    continue;
                // No name, no inherited name and no leading `L`: this is ordinary
                // punctuation in prose (an outline numeral, a range) and must not become
                // a citation at all.
                if (src is null && inheritedSource is null && !match.Groups["l"].Success)
                    continue;
                // Twelve digits always fit in a long, so this fails only on digits that
                // NumberStyles.None rejects. Non-ASCII digits can satisfy \d yet fail here, and
                // the part is then skipped.
                if (!long.TryParse(match.Groups["line"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var lineNumber))
                    continue;
                long? end = null;
                if (match.Groups["endline"].Success
                    && long.TryParse(match.Groups["endline"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var endNumber)
                    && endNumber != lineNumber)
                {
                    // Ranges are normalized so the start is the smaller number: "[L9-3]" yields
                    // LineNumber 3 and EndLineNumber 9. An equal pair such as "[L5-5]" stays a
                    // single-line citation with no end.
                    end = Math.Max(lineNumber, endNumber);
                    lineNumber = Math.Min(lineNumber, endNumber);
                }
                // The inherited name is updated only after the part has passed every check, so a
                // rejected part never changes the source applied to later numbers in the same
                // bracket group.
                inheritedSource = src ?? inheritedSource;
                yield return new MutableCitation
                {
                    RawText = trimmed,
                    SourceName = inheritedSource,
                    LineNumber = lineNumber,
                    Offset = line.Offset + group.Index,
                    EndLineNumber = end,
                };
            }
        }
    }

    // --- quotes ---

    [GeneratedRegex("`(?<quote>[^`\\r\\n]{1,400})`", RegexOptions.ExplicitCapture, 1000)]
    private static partial Regex InlineCodeRegex();

    [GeneratedRegex("[\"“](?<quote>[^\"“”\r\n]{1,400})[\"”]", RegexOptions.ExplicitCapture, 1000)]
    private static partial Regex DoubleQuotedRegex();

    /// <summary>
    /// Attaches quotes to citations BEFORE verification so a wrong quote cannot be
    /// masked by the cited line happening to be non-empty. Two structural forms only:
    /// inline (quotes on a line attach to that line's citations, else to those of the
    /// line directly below or above) or a fenced block adjacent to citations (the fenced
    /// lines pair with the citations in order, when the counts match). Anything else stays
    /// quote-less — existence-only, reported honestly.
    /// </summary>
    private static void AttachQuotes(List<AnswerLine> lines, List<MutableCitation> citations)
    {
        if (citations.Count == 0)
            return;
        var byLine = new Dictionary<int, List<MutableCitation>>();
        foreach (var citation in citations)
        {
            // Citation offsets point at their bracket group, which always lies on the line it was
            // parsed from, so this recovers that line's index.
            var index = LineIndexForOffset(lines, citation.Offset);
            if (!byLine.TryGetValue(index, out var bucket))
            {
                bucket = [];
                byLine[index] = bucket;
            }
            bucket.Add(citation);
        }

        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (line.InFence || line.IsFence)
                continue;
            var inlineQuotes = ExtractInlineQuotes(line.Text);
            if (inlineQuotes.Count == 0)
                continue;
            // Citations on the quote's own line win, then the next line, then the previous line. A
            // blank neighbour stops the search in that direction.
            var targets = Bucket(byLine, index)
                          ?? AdjacentBucket(lines, byLine, index, 1)
                          ?? AdjacentBucket(lines, byLine, index, -1);
            if (targets is not null)
                Pair(inlineQuotes, targets);
        }

        // Fenced evidence block: its non-blank lines pair with the citations on the nearest
        // non-blank line above the OPENING fence — or, failing that, below the closing fence.
        for (var i = 0; i < lines.Count;)
        {
            if (!lines[i].IsFence)
            {
                i++;
                continue;
            }
            var open = i;
            // The loop stops at the next fence line. For an unclosed final fence, close reaches
            // lines.Count and the quotes collected are still paired.
            var close = open + 1;
            var quotes = new List<string>();
            while (close < lines.Count && !lines[close].IsFence)
            {
                if (lines[close].Text.Trim().Length > 0)
                    quotes.Add(lines[close].Text.Trim());
                close++;
            }
            if (quotes.Count > 0)
            {
                // Content above, else content BELOW the closing fence: a quote shown
                // before its `[file:N]` citation still evidences it.
                var targets = PrecedingBucket(lines, byLine, open)
                              ?? FollowingBucket(lines, byLine, close);
                if (targets is not null)
                    Pair(quotes, targets);
            }
            // Skips past the closing fence, so that fence is never mistaken for a new opening
            // fence.
            i = close + 1;
        }
    }

    private static List<MutableCitation>? Bucket(Dictionary<int, List<MutableCitation>> byLine, int index)
        => byLine.TryGetValue(index, out var b) ? b : null;

    /// <summary>
    /// The citations of the line ADJACENT to <paramref name="index"/> (one line away
    /// only); a blank neighbor yields nothing. Direction +1 is preferred by the caller
    /// (a quote evidences the claim that FOLLOWS it).
    /// </summary>
    private static List<MutableCitation>? AdjacentBucket(
        List<AnswerLine> lines, Dictionary<int, List<MutableCitation>> byLine, int index, int direction)
    {
        var neighbor = index + direction;
        if (neighbor < 0 || neighbor >= lines.Count)
            return null;
        return lines[neighbor].Text.Trim().Length == 0 ? null : Bucket(byLine, neighbor);
    }

    /// <summary>The citations on the nearest non-blank line above the opening fence, crossing at most ONE blank line.</summary>
    private static List<MutableCitation>? PrecedingBucket(
        List<AnswerLine> lines, Dictionary<int, List<MutableCitation>> byLine, int openFence)
    {
        // Looks at most two lines up, crossing only one blank line. A non-blank line without
        // citations ends the search with null rather than looking further.
        for (var candidate = openFence - 1; candidate >= 0 && candidate >= openFence - 2; candidate--)
        {
            if (lines[candidate].Text.Trim().Length != 0)
                return Bucket(byLine, candidate);
        }
        return null;
    }

    /// <summary>The citations on the nearest non-blank line BELOW the closing fence, crossing at most ONE blank line — mirrors <see cref="PrecedingBucket"/>.</summary>
    private static List<MutableCitation>? FollowingBucket(
        List<AnswerLine> lines, Dictionary<int, List<MutableCitation>> byLine, int closeFence)
    {
        for (var candidate = closeFence + 1; candidate < lines.Count && candidate <= closeFence + 2; candidate++)
        {
            if (lines[candidate].Text.Trim().Length != 0)
                return Bucket(byLine, candidate);
        }
        return null;
    }

    /// <summary>Pairs quotes with citations: equal counts pair in order, a single quote goes to the first target; otherwise every target without a quote is marked unattributed.</summary>
    private static void Pair(List<string> quotes, List<MutableCitation> targets)
    {
        // Pairing happens in order only when the counts match exactly. Any other count except a
        // single quote leaves QuotedText unset and marks only the citations that still lack a
        // quote.
        if (quotes.Count == targets.Count)
        {
            for (var i = 0; i < quotes.Count; i++)
                AttachOrFlag(targets[i], quotes[i]);
            return;
        }
        if (quotes.Count == 1)
        {
            AttachOrFlag(targets[0], quotes[0]);
            return;
        }
        foreach (var target in targets)
        {
            if (target.QuotedText is null)
                target.HasUnattributedQuote = true;
        }
    }

    /// <summary>
    /// A range citation (`L10-L30`) attests existence only: a quote paired with it can
    /// never be matched to any single line, so it is flagged unattributed and surfaces as
    /// the honest "existence-only" status instead of probing the endpoints.
    /// </summary>
    private static void AttachOrFlag(MutableCitation target, string quote)
    {
        if (target.EndLineNumber is not null)
        {
            target.HasUnattributedQuote = true;
            return;
        }
        // The first quote attached wins. An inline quote paired earlier is not overwritten by a
        // fenced block that targets the same citation later.
        target.QuotedText ??= quote;
    }

    /// <summary>Quotes on a line: a blockquote's whole content, or else inline code spans and double-quoted strings. Inline quotes with fewer than 24 normalized characters are too short to be evidence.</summary>
    private static List<string> ExtractInlineQuotes(string lineText)
    {
        var trimmed = lineText.TrimStart();
        if (trimmed.StartsWith('>'))
        {
            // Whole blockquote content is the quote (no closing quote chars needed).
            var quote = trimmed[1..].Trim();
            // Blockquote content has no minimum length, unlike inline quotes, which need 24
            // characters after normalization.
            return quote.Length > 0 ? [quote] : [];
        }

        var quotes = new List<string>();
        foreach (Match match in InlineCodeRegex().Matches(lineText))
        {
            var quote = match.Groups["quote"].Value.Trim();
            // The length threshold applies to the normalized text, but the stored quote is only
            // trimmed, so it keeps its inner whitespace.
            if (NormalizeWhitespace(quote).Length >= 24)
                quotes.Add(quote);
        }
        // Inline code spans are blanked out before matching double quotes, so a quote mark
        // inside code is never taken as a quote delimiter.
        foreach (Match match in DoubleQuotedRegex().Matches(BlankInlineCodeSpans(lineText)))
        {
            var quote = match.Groups["quote"].Value.Trim();
            if (NormalizeWhitespace(quote).Length >= 24)
                quotes.Add(quote);
        }
        return quotes;
    }

    /// <summary>Replaces every inline-code span, delimiters included, with spaces, preserving indices so double-quote matches still map back onto the original line.</summary>
    private static string BlankInlineCodeSpans(string lineText)
    {
        var spans = InlineCodeRegex().Matches(lineText);
        if (spans.Count == 0)
            return lineText;
        var chars = lineText.ToCharArray();
        foreach (Match span in spans)
        {
            // Spaces replace the code span one for one, so the string keeps its length and every
            // match index still refers to the original line.
            for (var i = span.Index; i < span.Index + span.Length; i++)
                chars[i] = ' ';
        }
        return new string(chars);
    }

    /// <summary>Index of the last line whose start offset is at or before the offset (offsets ascend).</summary>
    private static int LineIndexForOffset(List<AnswerLine> lines, int offset)
    {
        for (var i = lines.Count - 1; i >= 0; i--)
        {
            if (lines[i].Offset <= offset)
                return i;
        }
        // Only reached when the offset lies before the first line's start. Since lines begin at
        // offset 0, real citation offsets never get here.
        return 0;
    }

    // --- uncited claims ---

    [GeneratedRegex(@"\b\d{1,3}(?:,\d{3})+|\b\d+(?:\.\d+)?(?:\s+[A-Za-z][\w-]*){0,3}\s*(?:lines?|entries|entry|events?|errors?|warnings?|failures?|occurrences?|matches|hits|timeouts?|retries|retry|packets?|drops?|resets?|sessions?|connections?|requests?|alerts?|exceptions?|reboots?|restarts?)\b", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex QuantitativeClaimRegex();

    // A bare prose line reference ("disk filled on line 42") carries a fact just like the
    // quantities above, but the number follows the word, so it needs its own pattern.
    [GeneratedRegex(@"\blines?\s+\d{1,12}\b", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex ProseLineReferenceRegex();

    private static List<UnverifiedAssertion> FlagUncitedAssertions(List<AnswerLine> lines, out bool truncated)
    {
        truncated = false;
        var flagged = new List<UnverifiedAssertion>();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.InFence || line.IsFence)
                continue; // fenced content is an attributed quote by construction
            var text = line.Text.Trim();
            // Headings and blockquotes are never flagged as claims. Blockquotes are treated as
            // quoted evidence.
            if (text.Length == 0 || text.StartsWith('#') || text.StartsWith('>'))
                continue;
            if (HasCitation(line))
                continue;
            if (text.Contains(GeneralKnowledgeMarker, StringComparison.OrdinalIgnoreCase)
                || text.Contains(InferenceMarkerPrefix, StringComparison.OrdinalIgnoreCase))
                continue; // allowed, but never a "corpus answer"
            // For example, "3 errors" or "1,024" matches the first pattern, and "line 42" matches
            // the second. A number on its own, such as "42", matches neither and is not flagged.
            if (!QuantitativeClaimRegex().IsMatch(text) && !ProseLineReferenceRegex().IsMatch(text))
                continue;
            // The cap is checked only when a 21st claim is found, so exactly 20 flagged claims do
            // not set the truncation flag.
            if (flagged.Count >= 20)
            {
                truncated = true;
                break;
            }
            // Cap returns null only for null input, so the fallback to an empty string never
            // applies to text that is present.
            flagged.Add(new UnverifiedAssertion(Cap(text, 400) ?? string.Empty, line.Offset));
        }
        return flagged;
    }

    private static bool HasCitation(AnswerLine line)
    {
        // Any citation found makes the whole line count as cited, even if it cites something
        // unrelated to the number on that line.
        foreach (var citation in ParseCitations(line))
            return true;
        return false;
    }

    private static string? Cap(string? text, int max) => text is null || text.Length <= max ? text : text[..max];

    /// <summary>Internal mutable shape so <see cref="AttachQuotes"/> can attach quotes before the immutable <see cref="ParsedCitation"/> list is built.</summary>
    private sealed class MutableCitation
    {
        public required string RawText { get; init; }
        public required string? SourceName { get; init; }
        public required long LineNumber { get; init; }
        public required int Offset { get; init; }
        public string? QuotedText { get; set; }
        public bool HasUnattributedQuote { get; set; }
        public long? EndLineNumber { get; init; }

        public MutableCitation()
        {
        }
    }
}

/// <summary>Convenience classification helpers for an evaluated claim.</summary>
public static class ClaimResolutionExtensions
{
    /// <summary>
    /// True for the honest, weakened outcomes where a supplied quote could not be
    /// compared verbatim — but only where the cited text remains otherwise usable.
    /// A non-readable cited target or range is a real defect and is NOT "quote unchecked";
    /// an unauthorized source or identity mismatch is not either.
    /// </summary>
    public static bool IsQuoteUnchecked(this ClaimResolution resolution)
        => resolution is ClaimResolution.QuoteTextUnavailable
            or ClaimResolution.RangeLinesExist;
}
