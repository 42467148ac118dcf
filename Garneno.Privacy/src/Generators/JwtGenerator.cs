using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A fake, unsigned-looking JWT whose header declares <c>{"alg":"none","typ":"FICT"}</c>, whose
/// payload names a hash-derived <c>fict-</c> subject and whose signature is hash hex.
/// </summary>
public sealed class JwtGenerator : IGenerator
{
    private static readonly string FictionHeader = Base64Url.EncodeToString("{\"alg\":\"none\",\"typ\":\"FICT\"}"u8);

    public TokenType Type => TokenType.Jwt;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>Flips the low bit of the signature's last hex digit.</summary>
    internal static string PerturbCollidingFake(string fake) => fake[..^1] + SelfCollisionGuard.FlipLowHexBit(fake[^1]);

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes($"{{\"sub\":\"fict-{Convert.ToHexStringLower(digest.AsSpan(0, 6))}\"}}"));
        return $"{FictionHeader}.{payload}.{Convert.ToHexStringLower(digest.AsSpan(6, 16))}";
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        return candidate.StartsWith(FictionHeader + ".", StringComparison.Ordinal);
    }
}
