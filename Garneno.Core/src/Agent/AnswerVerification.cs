namespace Garneno.Core.Agent;

/// <summary>
/// The answer-grounding check result: the verdict on each
/// <c>[T:n]</c> citation marker against what its row actually says, plus the
/// quote-candidate phrases the answer contains that match no retrieved (or
/// non-cited) row — surfaced honestly rather than counted as coverage.
/// </summary>
public sealed record AnswerVerification(
    IReadOnlyList<VerifiedClaim> Claims,
    IReadOnlyList<UnverifiedAssertion> UnverifiedAssertions,
    bool CitationsTruncated,
    bool AnswerTruncated,
    bool AssertionsTruncated = false)
{
    /// <summary>
    /// Every list is empty and every flag false, so HasAnything and HasProblems are both false.
    /// </summary>
    public static AnswerVerification Empty { get; } = new(
        Array.Empty<VerifiedClaim>(), Array.Empty<UnverifiedAssertion>(), false, false);

    // A claim that is "verified" only because the grounding check never
    // examined its quote counts as an unchecked quote, not as a confirmed find.
    public int VerifiedCount => Claims.Count(c => c.Verdict == ClaimVerdict.Verified && !c.Resolution.IsQuoteUnchecked());
    /// <summary>
    /// Counted regardless of verdict, so a claim can also appear in MismatchCount or
    /// UnresolvedCount, and the counts need not add up to Claims.Count.
    /// </summary>
    public int UncheckedQuoteCount => Claims.Count(c => c.Resolution.IsQuoteUnchecked());
    public int MismatchCount => Count(ClaimVerdict.Mismatch);
    public int UnresolvedCount => Count(ClaimVerdict.Unresolved);

    /// <summary>
    /// A truncation flag alone makes this true, even with no claims or assertions.
    /// </summary>
    public bool HasAnything => Claims.Count > 0 || UnverifiedAssertions.Count > 0
                               || CitationsTruncated || AnswerTruncated || AssertionsTruncated;

    // Anything short of a fully confirmed, complete check is a problem:
    // mismatches, unresolved or unchecked quotes, assertions citing no row,
    // and any truncation.
    public bool HasProblems => MismatchCount > 0 || UnresolvedCount > 0
                                || UncheckedQuoteCount > 0
                                || UnverifiedAssertions.Count > 0
                                || CitationsTruncated || AnswerTruncated
                                || AssertionsTruncated;

    /// <summary>
    /// Unlike VerifiedCount, this ignores whether the quote was checked.
    /// </summary>
    private int Count(ClaimVerdict verdict) => Claims.Count(c => c.Verdict == verdict);
}
