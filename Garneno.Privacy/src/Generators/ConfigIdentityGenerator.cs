using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// An opaque stand-in <c>cfgobj-&lt;14 hex&gt;</c> for a configuration identity (certificate
/// subject or serial, object name) that no detector recognises.
/// </summary>
public sealed class ConfigIdentityGenerator : IGenerator
{
    public TokenType Type => TokenType.ConfigIdentity;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>Flips the low bit of the last hex digit.</summary>
    internal static string PerturbCollidingFake(string fake) => fake[..^1] + SelfCollisionGuard.FlipLowHexBit(fake[^1]);

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|cfg|{original}")));
        return "cfgobj-" + Convert.ToHexStringLower(digest.AsSpan(0, 7));
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        return Roundtrip.ConfigObjectIdPattern().IsMatch(candidate);
    }
}
