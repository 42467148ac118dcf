using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Garneno.Privacy.Generators;

/// <summary>
/// Fiction usernames carry the <c>user-</c> root: <c>EXAMPLE\user-n</c> for domain accounts,
/// <c>user-n@example.com</c> for e-mail-style logins, else <c>user-n</c> (n = 0–999999).
/// <see cref="IsFictionUsername"/> names the exact root shape (optional <c>EXAMPLE\</c>, tail 1–6
/// digits, optional <c>@example.com|.org|.net</c>).
/// </summary>
/// <remarks>
/// Username fictions deliberately KEEP the <c>user-</c> root: the detector's fiction reservation
/// matches that root.
/// </remarks>
public sealed partial class UsernameGenerator : IGenerator
{
    public TokenType Type => TokenType.Username;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>Fake-collision perturb: the numeric tail after <c>user-</c> steps forward, wrapping
    /// 999999 → 0, so it stays within the reservation's 1–6 digits.</summary>
    internal static string PerturbCollidingFake(string fake)
    {
        // Every minted form contains "user-", so IndexOf never returns -1 here.
        var digitsStart = fake.IndexOf("user-", StringComparison.Ordinal) + "user-".Length;
        var digitsEnd = digitsStart;
        while (digitsEnd < fake.Length && char.IsAsciiDigit(fake[digitsEnd])) digitsEnd++;

        // Leading zeros are dropped when the value is reformatted; 999999 + 1 wraps to 0, which is
        // still 1-6 digits.
        var next = (int.Parse(fake[digitsStart..digitsEnd], NumberStyles.None, CultureInfo.InvariantCulture) + 1) % 1_000_000;
        return string.Create(CultureInfo.InvariantCulture, $"{fake[..digitsStart]}{next}{fake[digitsEnd..]}");
    }

    private static string Mint(string original, int seed)
    {
        // Full range 0–999999, not zero-padded.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        // Reads the first 4 digest bytes little- or big-endian according to platform byte order; a
        // modulus of 1_000_000 gives 0-999999.
        var n = BitConverter.ToUInt32(digest, 0) % 1_000_000;
        // A backslash anywhere marks a domain account, and it takes precedence over '@'.
        return original.Contains('\\', StringComparison.Ordinal)
            ? string.Create(CultureInfo.InvariantCulture, $"EXAMPLE\\user-{n}")
            : original.IndexOf('@', StringComparison.Ordinal) is > 0 and var at && at < original.Length - 1
                ? string.Create(CultureInfo.InvariantCulture, $"user-{n}@example.com")
                : string.Create(CultureInfo.InvariantCulture, $"user-{n}");
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        return IsFictionUsername(candidate);
    }

    /// <summary>True iff <paramref name="candidate"/> is exactly the Username fiction root shape the
    /// detector reservation admits: optional <c>EXAMPLE\</c>, <c>user-</c>, 1–6 digits, optional
    /// <c>@example.com|.org|.net</c> (a <c>user-###.com/.org/.net</c> subdomain such as
    /// <c>user-888.org.evil.example</c> is NOT this shape and stays detectable).</summary>
    [GeneratedRegex(@"^(?:EXAMPLE\\)?user-\d{1,6}(?:@example\.(?:com|org|net))?$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex FictionUsernameRegex();

    public static bool IsFictionUsername(string candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return FictionUsernameRegex().IsMatch(candidate);
    }
}
