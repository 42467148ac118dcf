using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// Fake API keys the detector recognises as fiction: an AWS access key ID becomes
/// <c>AKIAFICT</c> + 12 uppercase hex (still 20 characters), any other key <c>lvfict_</c> + lowercase
/// hex of the original's length (at least 16 characters).
/// </summary>
public sealed class ApiKeyGenerator : IGenerator
{
    private const string AwsFictionPrefix = "AKIAFICT";
    private const string FictionPrefix = "lvfict_";

    public TokenType Type => TokenType.ApiKey;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>Flips the low bit of the last hex digit, case preserved.</summary>
    internal static string PerturbCollidingFake(string fake) => fake[..^1] + SelfCollisionGuard.FlipLowHexBit(fake[^1]);

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        if (Roundtrip.AwsAccessKeyPattern().IsMatch(original))
        {
            return AwsFictionPrefix + Convert.ToHexString(digest.AsSpan(0, 6));
        }

        // 64 hex digits are available; a longer original gets a 64-digit body.
        var length = Math.Clamp(original.Length - FictionPrefix.Length, 16, 64);
        return FictionPrefix + Convert.ToHexStringLower(digest)[..length];
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        return candidate.StartsWith(AwsFictionPrefix, StringComparison.Ordinal) || candidate.StartsWith(FictionPrefix, StringComparison.Ordinal);
    }
}
