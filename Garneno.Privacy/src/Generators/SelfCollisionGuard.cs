namespace Garneno.Privacy.Generators;

/// <summary>
/// The two guards every fake generator shares: salted retry and a perturb fallback (a fake that
/// still equals the original → deterministic local mutation), kept in one place so the
/// generators cannot drift apart.
/// </summary>
internal static class SelfCollisionGuard
{
    internal const int MaxSaltedRetries = 4;

    private const string LowerHexAlphabet = "0123456789abcdef";

    /// <summary>First probe at <paramref name="seed"/>, then up to 4 re-salted probes (seed+1…+4),
    /// then <paramref name="perturbCollidingFake"/> — the deterministic last resort: a fake cannot
    /// match the original across a flipped character.</summary>
    internal static string EnsureNotIdentity(string original, int seed, Func<string, int, string> mint, Func<string, string> perturbCollidingFake)
    {
        var fake = mint(original, seed);
        // Probes seed, then seed+1 through seed+4; the fake minted at seed+4 is checked once more
        // after the loop.
        for (var attempt = 1; attempt <= MaxSaltedRetries; attempt++)
        {
            if (!string.Equals(fake, original, StringComparison.Ordinal)) return fake;
            // int addition can wrap at int.MaxValue outside a checked context; the wrapped seed is
            // still deterministic.
            fake = mint(original, seed + attempt);
        }

        // Only when all five probes equal the original does the perturb step run.
        return string.Equals(fake, original, StringComparison.Ordinal) ? perturbCollidingFake(fake) : fake;
    }

    /// <summary>Flips the low bit of one hex digit: <c>0↔1 2↔3 … e↔f</c>, case preserved — so the
    /// mutation stays in-alphabet and never collides back.</summary>
    internal static char FlipLowHexBit(char hexDigit)
    {
        // Uri.FromHex accepts either case and returns 0-15; XOR 1 pairs 0↔1 … e↔f, so the index
        // stays within the 16-char alphabet.
        var lower = LowerHexAlphabet[Uri.FromHex(hexDigit) ^ 1];
        // The mapping keeps the case, so an uppercase body stays uppercase.
        return char.IsAsciiLetterUpper(hexDigit) ? char.ToUpperInvariant(lower) : lower;
    }
}
