using Garneno.Core.Models;

namespace Garneno.Core.Agent;

/// <summary>One <c>[source:line]</c> citation found in an answer, with the quote attached to it.</summary>
public sealed record ParsedCitation(
    string RawText,
    string? SourceName,
    long LineNumber,
    int Offset,
    string? QuotedText,
    bool HasUnattributedQuote,
    long? EndLineNumber);

/// <summary>A factual-looking answer line that cites nothing, and where it starts.</summary>
public sealed record UnverifiedAssertion(string Text, int Offset);

/// <summary>The citations and uncited assertions of one answer, and whether any list was cut.</summary>
public sealed record ParsedAnswer(
    IReadOnlyList<ParsedCitation> Citations,
    IReadOnlyList<UnverifiedAssertion> UnverifiedAssertions,
    bool CitationsTruncated,
    bool AnswerTruncated,
    bool AssertionsTruncated)
{
    public static ParsedAnswer Empty { get; } = new([], [], false, false, false);
}

/// <summary>The verdict on one citation: the line it resolved to, in which source, and the line's text on a mismatch.</summary>
public sealed record VerifiedClaim(
    ParsedCitation Citation,
    ClaimVerdict Verdict,
    ClaimResolution Resolution,
    LineRef? Reference,
    string? ResolvedSourceName,
    string? ActualText);
