using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// Fake wallet addresses under the detector's fixture prefixes: an Ethereum address becomes
/// <c>0xf1c7</c> + 36 hex digits, a Bitcoin address <c>1FictLV</c> + base58 characters of the
/// original's length.
/// </summary>
public sealed class CryptoWalletGenerator : IGenerator
{
    private const string Base58Alphabet = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";
    private const string BtcFictionPrefix = "1FictLV";
    private const string EthFictionPrefix = "0xf1c7";

    public TokenType Type => TokenType.CryptoWallet;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>The collision fallback: the last character steps to the next one in its alphabet.</summary>
    internal static string PerturbCollidingFake(string fake)
    {
        if (fake.StartsWith(EthFictionPrefix, StringComparison.Ordinal))
            return fake[..^1] + SelfCollisionGuard.FlipLowHexBit(fake[^1]);
        return fake[..^1] + Base58Alphabet[(Base58Alphabet.IndexOf(fake[^1], StringComparison.Ordinal) + 1) % Base58Alphabet.Length];
    }

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        if (original.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return EthFictionPrefix + Convert.ToHexStringLower(digest)[..36];

        var fake = new StringBuilder(BtcFictionPrefix);
        for (var i = 0; fake.Length < Math.Max(original.Length, 26); i++)
        {
            fake.Append(Base58Alphabet[digest[i % digest.Length] % Base58Alphabet.Length]);
        }

        return fake.ToString();
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        return candidate.StartsWith(BtcFictionPrefix, StringComparison.Ordinal)
            || candidate.StartsWith(EthFictionPrefix, StringComparison.OrdinalIgnoreCase);
    }
}
