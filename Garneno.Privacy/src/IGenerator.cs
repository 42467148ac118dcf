namespace Garneno.Privacy;


/// <summary>Generates a deterministic, realistic-looking replacement for an original value.</summary>
public interface IGenerator
{
    TokenType Type { get; }

    /// <summary>
    /// Produces a deterministic, realistic-looking replacement: the same value and seed always give
    /// the same fake.
    /// </summary>
    /// <param name="original">The value being replaced.</param>
    /// <param name="seed">A deterministic seed; the same inputs always produce the same fake.</param>
    string Generate(string original, int seed);

    /// <param name="candidate">A candidate token text.</param>
    /// <returns><c>true</c> if the token overlaps a fiction reserved by any active rule set.</returns>
    bool IsReservedForFiction(string candidate);

    /// <summary>
    /// The candidate for a given zero-based attempt.
    /// </summary>
    /// <remarks>
    /// Attempt zero is <see cref="Generate"/> itself; any later attempt <i>replaces</i> the seed,
    /// so a generator whose answer depends on nothing else does not repeat its first candidate.
    /// </remarks>
    public string GenerateCandidate(string original, int seed, int attempt)
    {
        // Attempt zero passes the seed through unchanged, so that candidate always equals
        // Generate's result.
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);
        // Later attempts mix the attempt number into the seed and use it in place of the original
        // seed, so each attempt gets a separate seed from the same inputs.
        return attempt == 0 ? Generate(original, seed)
            : Generate(original, FakePool.CandidateSeed(seed, attempt));
    }

    /// <summary>
    /// The pool of candidates <see cref="GenerateCandidate"/> can produce for
    /// <paramref name="original"/>.
    /// </summary>
    /// <remarks>
    /// The default is <see cref="FakePool.Rehashed"/>; a generator with a wider or narrower pool
    /// overrides this.
    /// </remarks>
    public FakePool CandidatePool(string original)
    {
        // The default pool does not depend on the original; the argument is checked only so that
        // every implementation keeps the same precondition.
        ArgumentNullException.ThrowIfNull(original);
        return FakePool.Rehashed;
    }

    /// <summary>
    /// The span a candidate for <paramref name="original"/> fills exactly, where the candidate is
    /// not the original's length; <c>default(<see cref="Range"/>)</c> when it is.
    /// </summary>
    /// <remarks>
    /// Lets an adapter place a candidate without reconstructing the generator's length-preservation
    /// arithmetic. A generator whose candidates change length overrides this.
    /// </remarks>
    public Range VerbatimRange(string original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // The default range is empty, which says candidates keep the original's length.
        return default;
    }
}
