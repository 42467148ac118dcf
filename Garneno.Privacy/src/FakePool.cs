namespace Garneno.Privacy;

/// <summary>
/// The set of distinct candidate fakes a single request can resolve to.
/// </summary>
/// <param name="Name">
/// The substrate that reported the bound, or null for one this library owns.
/// </param>
/// <param name="Size">The number of distinct candidates.</param>
public readonly record struct FakePool(string? Name, int Size)
{
    /// <summary>
    /// Candidates placed past a pool's own when no substrate reports a bound.
    /// </summary>
    public const int RehashedBudget = 32;

    /// <summary>The pool a generator without a substrate reports.</summary>
    public static FakePool Rehashed { get; } = new(null, RehashedBudget);

    /// <summary>
    /// A candidate's seed, given the seed that produced the pool's earlier candidates.
    /// </summary>
    /// <remarks>
    /// Attempt zero is the seed itself.
    /// </remarks>
    internal static int CandidateSeed(int seed, int attempt) =>
        // -1640531527 is the golden-ratio constant as an int32, computed unchecked so the
        // overflow is intended rather than a build-setting accident.
        unchecked(seed ^ (attempt * (int)0x9E3779B9));
}
