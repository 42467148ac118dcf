using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A fake phone number in the North American 555 area code, where the exchange and
/// the <c>01</c>XX subscriber range are fictional.
/// </summary>
public sealed class PhoneGenerator : IGenerator, IPoolWalk
{
    // The 100 subscriber ordinals 00 through 99 after the fixed 555-010 head.
    private const int SubscriberPool = 100;

    /// <inheritdoc />
    public TokenType Type => TokenType.Phone;

    /// <inheritdoc />
    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>
    /// The fake for <paramref name="attempt"/>: the generated fake itself for attempt
    /// zero, otherwise the pool candidate that many ordinals further on.
    /// </summary>
    public string GenerateCandidate(string original, int seed, int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);
        string first = Generate(original, seed);
        // Attempt zero must return the same result as Generate, so the pool walk starts from that
        // fake.
        return attempt == 0 ? first : ((IPoolWalk)this).CandidateAfter(first, attempt);
    }

    string IPoolWalk.CandidateAfter(string first, int attempt)
    {
        int ordinal = int.Parse(first[^2..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
        // Reducing attempt modulo 100 first keeps the sum from overflowing for large attempts.
        // Ordinal 97 with attempt 5 gives 2.
        int next = (ordinal + attempt % SubscriberPool) % SubscriberPool;
        // "D2" keeps two digits, so ordinal 2 is written as "02" and the string length is
        // unchanged.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{first[..^2]}{next:D2}");
    }

    /// <summary>
    /// The pool of fakes in the original's style: e164 for a "+" original,
    /// otherwise the separator the original reads with.
    /// </summary>
    public FakePool CandidatePool(string original)
    {
        ArgumentNullException.ThrowIfNull(original);

        // A leading plus selects the e164 pool regardless of any separators that follow.
        if (original.StartsWith('+'))
        {
            return new FakePool("+1555010", SubscriberPool);
        }

        return InferSeparator(original) switch
        {
            ' ' => new FakePool("555 010 ", SubscriberPool),
            '.' => new FakePool("555.010.", SubscriberPool),
            _ => new FakePool("555-010-", SubscriberPool),
        };
    }

    /// <summary>
    /// The collision fallback: the next ordinal in the pool, wrapping at 100,
    /// deterministic in the fake.
    /// </summary>
    internal static string PerturbCollidingFake(string fake)
    {
        int ordinal = int.Parse(fake[^2..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
        // Ordinal 99 wraps to 00, so the result always stays inside the hundred-number pool.
        ordinal = (ordinal + 1) % SubscriberPool;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{fake[..^2]}{ordinal:D2}");
    }

    private static string Mint(string original, int seed)
    {
        // Only the first digest byte is used, reduced modulo 100. "D4" then pads it to four
        // digits, so 42 becomes "0042".
        int subscriber = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{seed}|{original}")))[0] % SubscriberPool;
        char separator = InferSeparator(original);

        // The original's separator style is carried over - an e164 "+1..." original
        // gets an e164 fake, a dotted original a dotted fake.
        return original.StartsWith('+')
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"+1555010{subscriber:D4}")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"555{separator}010{separator}{subscriber:D4}");
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);

        // The structural test is applied to the eleven-digit form with a leading
        // "1" as well as to the ten-digit form.
        StringBuilder digits = new StringBuilder(15);
        foreach (char c in candidate)
        {
            if (char.IsAsciiDigit(c))
            {
                digits.Append(c);
            }
        }

        string digitString = digits.ToString();
        // An eleven-digit string that starts with 1 is treated as country code plus number, so "+1
        // 555..." and "555..." are judged alike.
        string national = digitString.Length == 11 && digitString[0] == '1' ? digitString[1..] : digitString;

        // National digits three and four must be "01", which matches the fixed 010 head after 555.
        return national.Length == 10
            && national.StartsWith("555", StringComparison.Ordinal)
            && national[3] == '0'
            && national[4] == '1';
    }

    // The first separator the original uses - a dash, a dot or a space. No
    // separator at all - a bare ten-digit or e164 run - falls back to the dash.
    private static char InferSeparator(string original)
    {
        foreach (char c in original)
        {
            if (c is '-' or '.' or ' ')
            {
                // The first separator found wins. "555.010-0042" therefore counts as dotted.
                return c;
            }
        }

        return '-';
    }
}
