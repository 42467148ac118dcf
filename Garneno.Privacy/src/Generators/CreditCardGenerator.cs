using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Garneno.Privacy.Detectors;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A Luhn-valid fake card number under the <c>4111</c> test prefix, which the detector never
/// reports. The original's length and its separators stay where they were.
/// </summary>
public sealed class CreditCardGenerator : IGenerator
{
    private const string TestPrefix = "4111";

    public TokenType Type => TokenType.CreditCard;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>The collision fallback: the digit before the check digit steps forward, and the
    /// check digit is recomputed.</summary>
    internal static string PerturbCollidingFake(string fake)
    {
        var digits = DigitsOf(fake);
        var body = digits[..^2] + (char)('0' + (digits[^2] - '0' + 1) % 10);
        return Lay(fake, body + CheckDigit(body));
    }

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        var count = Math.Max(DigitsOf(original).Length, TestPrefix.Length + 2);
        var body = new StringBuilder(TestPrefix, count);
        for (var i = 0; body.Length < count - 1; i++)
        {
            body.Append((char)('0' + digest[i % digest.Length] % 10));
        }

        var digits = body.ToString();
        return Lay(original, digits + CheckDigit(digits));
    }

    /// <summary>The Luhn check digit that completes <paramref name="body"/>.</summary>
    private static char CheckDigit(string body)
    {
        for (var c = '0'; c <= '9'; c++)
        {
            if (CreditCardDetector.PassesLuhn(body + c)) return c;
        }

        throw new InvalidOperationException("Every digit string has a Luhn check digit.");
    }

    /// <summary>Writes <paramref name="digits"/> over the digit positions of <paramref name="shape"/>.</summary>
    private static string Lay(string shape, string digits)
    {
        var result = new StringBuilder(shape.Length);
        var next = 0;
        foreach (var c in shape)
        {
            result.Append(char.IsAsciiDigit(c) && next < digits.Length ? digits[next++] : c);
        }

        return result.Append(digits.AsSpan(next)).ToString();
    }

    private static string DigitsOf(string value) => string.Concat(value.Where(char.IsAsciiDigit));

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        var digits = DigitsOf(candidate);
        return digits.StartsWith(TestPrefix, StringComparison.Ordinal) && CreditCardDetector.PassesLuhn(digits);
    }
}
