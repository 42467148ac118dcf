using Garneno.Core.Models;

namespace Garneno.Core.Agent;

/// <summary>Checks the citations of an answer against the evidence of a case. Each citation
/// is resolved to a source and line and, where a quote was given and the line's text is
/// available, the quote is compared with that text.</summary>
public sealed class ClaimVerifier
{
    /// <summary>Prefix of the marker the ingest layer writes in place of redacted text.</summary>
    public const string RedactionMarker = "[REDACTED-";

    private readonly IClaimEvidenceSource _evidence;

    public ClaimVerifier(IClaimEvidenceSource evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        _evidence = evidence;
    }

    public AnswerVerification Verify(string answer)
    {
        var parsed = AnswerClaimParser.Parse(answer);
        // An answer with nothing parsed still counts as non-empty when any truncation flag is set,
        // so the caller learns that the input was cut.
        if (parsed.Citations.Count == 0
            && parsed.UnverifiedAssertions.Count == 0
            && !parsed.CitationsTruncated
            && !parsed.AnswerTruncated
            && !parsed.AssertionsTruncated)
        {
            return AnswerVerification.Empty;
        }

        var sources = _evidence.Sources;
        var byName = BuildNameIndex(sources);
        // With one source, a citation that names no source is taken to mean that source. With none
        // or several, it stays unresolved.
        var soleSource = sources.Count == 1 ? sources[0] : null;

        var claims = new List<VerifiedClaim>(parsed.Citations.Count);
        foreach (var citation in parsed.Citations)
            claims.Add(VerifyOne(citation, byName, soleSource));

        return new AnswerVerification(
            claims,
            parsed.UnverifiedAssertions,
            parsed.CitationsTruncated,
            parsed.AnswerTruncated,
            parsed.AssertionsTruncated);
    }

    /// <summary>Maps every name a source can be cited by to that source. A name shared by
    /// two different sources is dropped, so it resolves to nothing rather than to a guess.</summary>
    private static Dictionary<string, LogSource> BuildNameIndex(IReadOnlyList<LogSource> sources)
    {
        // The comparison ignores case on both maps. "App.log" and "app.LOG" are one key, and a
        // clash between them counts as ambiguity.
        var index = new Dictionary<string, LogSource>(StringComparer.OrdinalIgnoreCase);
        var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in sources)
        {
            foreach (var key in NameKeys(source))
            {
                // A source can give the same key twice (its display name and its file name may
                // agree). Comparing by Id keeps that from marking the key ambiguous.
                if (index.TryGetValue(key, out var existing))
                {
                    if (existing.Id != source.Id)
                        ambiguous.Add(key);
                }
                else
                {
                    index[key] = source;
                }
            }
        }

        // The ambiguous keys are removed only after every source has been seen. Removing one as
        // soon as it clashed would let a third source add it back.
        foreach (var key in ambiguous)
            index.Remove(key);

        return index;
    }

    private static IEnumerable<string> NameKeys(LogSource source)
    {
        var display = source.DisplayName;
        if (!string.IsNullOrWhiteSpace(display))
        {
            var trimmed = display.Trim();
            yield return trimmed;

            var withoutExtension = Path.GetFileNameWithoutExtension(trimmed);
            // This key is skipped when it adds nothing: a name with no extension, or a name like
            // ".log" whose stem is empty.
            if (withoutExtension.Length > 0 && !string.Equals(withoutExtension, trimmed, StringComparison.Ordinal))
                yield return withoutExtension;
        }

        if (!string.IsNullOrWhiteSpace(source.FilePath))
        {
            // Only the last segment of the path is used, so a citation is matched by file name and
            // never by directory.
            var fileName = Path.GetFileName(source.FilePath.Trim());
            if (fileName.Length > 0)
                yield return fileName;
        }
    }

    private VerifiedClaim VerifyOne(ParsedCitation citation, Dictionary<string, LogSource> byName, LogSource? soleSource)
    {
        LogSource source;
        var sourceName = citation.SourceName;
        if (!string.IsNullOrEmpty(sourceName))
        {
            // An unknown name never falls back to the sole source, even when only one source
            // exists.
            if (!byName.TryGetValue(sourceName.Trim(), out source!))
                return Unresolved(citation, ClaimResolution.UnknownSource);
        }
        else if (soleSource is not null)
        {
            source = soleSource;
        }
        else
        {
            return Unresolved(citation, ClaimResolution.AmbiguousSource);
        }

        if (citation.EndLineNumber is long endLine)
        {
            // For a range, only the start is checked against 1 and only the end against LineCount.
            // Any quote on a range is never compared with text.
            if (citation.LineNumber < 1 || endLine > source.LineCount)
                return Unresolved(citation, ClaimResolution.LineOutOfRange, source);

            var rangeResolution = citation.HasUnattributedQuote
                ? ClaimResolution.QuoteUnattributed
                : ClaimResolution.RangeLinesExist;
            return Existence(citation, rangeResolution, new LineRef(source.Id, citation.LineNumber), source);
        }

        if (citation.LineNumber < 1 || citation.LineNumber > source.LineCount)
            return Unresolved(citation, ClaimResolution.LineOutOfRange, source);

        var reference = new LineRef(source.Id, citation.LineNumber);

        var quote = citation.QuotedText;
        if (string.IsNullOrEmpty(quote))
        {
            var resolution = citation.HasUnattributedQuote
                ? ClaimResolution.QuoteUnattributed
                : ClaimResolution.LineExists;
            return Existence(citation, resolution, reference, source);
        }

        // The redaction check runs before the length and text checks, so a redacted quote is never
        // compared with the line. Its text stands for suppressed evidence, not for what the line
        // says.
        if (quote.Contains(RedactionMarker, StringComparison.Ordinal))
            return Existence(citation, ClaimResolution.QuoteRedacted, reference, source);

        // The quote and the line are both normalized by the same method, so a quote still matches
        // when only its spacing differs from the line's.
        var normalizedQuote = AnswerClaimParser.NormalizeWhitespace(quote);
        // A quote this short could match by chance. For example, "error" (5 chars) is under the
        // limit of 8, so only the line's existence is confirmed.
        if (normalizedQuote.Length < ClaimVerificationLimits.MinCheckableQuoteLength)
            return Existence(citation, ClaimResolution.QuoteTooShort, reference, source);

        // The raw line text is fetched only after every cheaper check has passed.
        if (!_evidence.TryGetLineText(source.Id, citation.LineNumber, out var lineText))
            return Existence(citation, ClaimResolution.QuoteTextUnavailable, reference, source);

        var normalizedLine = AnswerClaimParser.NormalizeWhitespace(lineText);
        if (QuoteAppearsIn(normalizedQuote, normalizedLine))
            return new VerifiedClaim(citation, ClaimVerdict.Verified, ClaimResolution.QuoteMatched, reference, source.DisplayName, null);

        return new VerifiedClaim(
            citation,
            ClaimVerdict.Mismatch,
            ClaimResolution.QuoteMismatched,
            reference,
            source.DisplayName,
            Truncate(lineText, ClaimVerificationLimits.MaxQuoteChars));
    }

    /// <summary>A quote containing an ellipsis matches when its pieces appear in the line in
    /// order; any other quote must appear in the line as a whole.</summary>
    private static bool QuoteAppearsIn(string quote, string actual)
    {
        // Splits on both the single ellipsis character and three dots, so either form can join the
        // pieces. Empty and blank pieces are dropped; a quote made only of dots yields no pieces
        // and falls to the whole-quote test below.
        var pieces = quote.Split(
            new[] { "…", "..." },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (pieces.Length <= 1)
            return actual.Contains(pieces.Length == 1 ? pieces[0] : quote, StringComparison.Ordinal);

        var position = 0;
        foreach (var piece in pieces)
        {
            if (piece.Length == 0)
                continue;

            var found = actual.IndexOf(piece, position, StringComparison.Ordinal);
            if (found < 0)
                return false;
            // The next search starts after the end of this piece, so the pieces must appear in
            // order and without overlap. For example, "open…closed" matches "open file, closed"
            // but not "closed, open".
            position = found + piece.Length;
        }
        return true;
    }

    private static VerifiedClaim Existence(ParsedCitation citation, ClaimResolution resolution, LineRef reference, LogSource source) =>
        new(citation, ClaimVerdict.Verified, resolution, reference, source.DisplayName, null);

    private static VerifiedClaim Unresolved(ParsedCitation citation, ClaimResolution resolution, LogSource? source = null) =>
        new(citation, ClaimVerdict.Unresolved, resolution, null, source?.DisplayName, null);

    private static string Truncate(string text, int max) =>
        text.Length > max ? text.Substring(0, max) : text;
}

/// <summary>The verified-clean level assigned to one parsed, resolvable citation.</summary>
public enum ClaimVerdict
{
    /// <summary>Evidence exists for this citation: the line exists and, when a checkable quote was given and the line's text was available, the quote matched the line's text (white-space-normalized, case-sensitive).</summary>
    Verified,
    /// <summary>The named source and line resolve, but the quoted text does not appear on that line. Only possible when the line's text was available and a checkable quote was given; otherwise only existence is confirmed.</summary>
    Mismatch,
    /// <summary>Not checkable: the source name is ambiguous or unknown, or the line is out of range. NEVER "refuted" — the report simply has nothing to check the quote against.</summary>
    Unresolved,
}

/// <summary>Sub-reason for a <see cref="ClaimVerdict"/> — lets callers tell a full match from an existence-only verification.</summary>
public enum ClaimResolution
{
    /// <summary>Source + line both resolve; no quote was given, so only existence is confirmed.</summary>
    LineExists,
    /// <summary>The line's text was fetched and the quote is found in it (after white-space normalization).</summary>
    QuoteMatched,
    /// <summary>The line resolves, but the verifier has no access to its text — so the quote cannot be checked, only existence. Still <see cref="ClaimVerdict.Verified"/>.</summary>
    QuoteTextUnavailable,
    /// <summary>The line's text was fetched and the quote is NOT in it.</summary>
    QuoteMismatched,
    /// <summary>A source name was given but matches nothing in this case.</summary>
    UnknownSource,
    /// <summary>No source name, but the case has more than one source — the claim never said which.</summary>
    AmbiguousSource,
    /// <summary>The line number is below 1 or beyond the source's <see cref="LogSource.LineCount"/>.</summary>
    LineOutOfRange,
    /// <summary>A quote was given but is under <see cref="ClaimVerificationLimits.MinCheckableQuoteLength"/> after normalization. Verified as existence-only; this sub-reason tells a renderer to flag the substring check as weak rather than a real match.</summary>
    QuoteTooShort,
    /// <summary>Only an unattributed quote stands with the citation (<see cref="ParsedCitation.HasUnattributedQuote"/>), so no quote was checked against the line. Verified as existence-only.</summary>
    QuoteUnattributed,
    /// <summary>The quote contains the ingest layer's <c>[REDACTED-…]</c> marker. An existence-only verification: the quoted text is suppressed evidence.</summary>
    QuoteRedacted,
    /// <summary>A cited line range (<c>…:L1-L2</c>) starts at or after line 1 and ends within the source. Verified as existence-only.</summary>
    RangeLinesExist,
}

/// <summary>Hard limits for verified answers.</summary>
public static class ClaimVerificationLimits
{
    public const int MaxAnswerChars = 200_000;
    public const int MaxCitations = 200;
    public const int MaxUnverifiedAssertions = 20;

    /// <summary>The shortest quote the prompt tells the model to use as an
    /// <em>inline</em> proof.</summary>
    public const int MinInlineQuoteLength = 24;
    /// <summary>Below this (after normalization) a quote is too short to be checked by
    /// substring reliably — an existence-only verification, flagged as weak
    /// (<see cref="ClaimResolution.QuoteTooShort"/>).</summary>
    public const int MinCheckableQuoteLength = 8;
    /// <summary>The most characters of a line's actual text a mismatch report carries.</summary>
    public const int MaxQuoteChars = 2_000;
    public const int MaxAssertionChars = 400;
}

/// <summary>The read-only slice of evidence the verifier needs: which sources exist and what
/// their lines say.</summary>
public interface IClaimEvidenceSource
{
    IReadOnlyList<LogSource> Sources { get; }

    /// <summary>The RAW line text (no normalization — that is left to the caller),
    /// or <c>false</c> when it cannot be produced honestly: unknown
    /// source, line beyond the source's length, or text no longer available.</summary>
    bool TryGetLineText(Guid sourceId, long lineNumber, out string text);
}
