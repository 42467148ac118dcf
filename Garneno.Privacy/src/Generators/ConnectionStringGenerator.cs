using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// Replaces a connection-string password with <c>LvFict-</c> + 8 hex digits, which the detector
/// reserves as fiction. A quoted original keeps its quotes.
/// </summary>
public sealed class ConnectionStringGenerator : IGenerator
{
    private const string FictionPrefix = "LvFict-";

    public TokenType Type => TokenType.ConnectionString;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>Flips the low bit of the last hex digit, inside any closing quote.</summary>
    internal static string PerturbCollidingFake(string fake)
    {
        var last = fake[^1] is '"' or '\'' ? fake.Length - 2 : fake.Length - 1;
        return string.Concat(fake.AsSpan(0, last), SelfCollisionGuard.FlipLowHexBit(fake[last]).ToString(), fake.AsSpan(last + 1));
    }

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        var fake = FictionPrefix + Convert.ToHexStringLower(digest.AsSpan(0, 4));
        return Quote(original) is { } quote ? quote + fake + quote : fake;
    }

    private static char? Quote(string value) =>
        value.Length >= 2 && value[0] is '"' or '\'' && value[^1] == value[0] ? value[0] : null;

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        return candidate.TrimStart('"', '\'').StartsWith(FictionPrefix, StringComparison.Ordinal);
    }
}
