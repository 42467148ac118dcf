/*
 * Scans each line for BTC-style and Ethereum-style addresses. A BTC candidate is reported when it
 * lacks the fixture prefix and its base58check checksum holds. An Ethereum candidate needs its
 * shape, no fixture prefix, and either a wallet word on the line or the assumption of context made
 * through DetectAssumingContext. Both public methods share one core and differ only in that flag,
 * which has no effect on BTC matches.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects legacy BTC addresses (base58check) and Ethereum addresses (0x-prefixed hex, only
/// with wallet context on the line). Test corpus fixtures are exempt via
/// <see cref="BtcFictionPrefix"/> / <see cref="EthFictionPrefix"/>.
/// </summary>
public sealed partial class CryptoWalletDetector : IContextGatedDetector
{
    /// <summary>
    /// A character's position gives its base58 value, so '1' is 0 and '2' is 1; the set matches the
    /// character class in BtcRegex.
    /// </summary>
    private const string Base58Alphabet = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";
    private const string BtcFictionPrefix = "1FictLV";
    private const string EthFictionPrefix = "0xf1c7";

    private static readonly string[] EthContextWords =
    [
        "eth", "ethereum", "wallet", "address", "transaction", "transfer", "erc20", "web3",
        "balance", "tx"
    ];

    public TokenType Type => TokenType.CryptoWallet;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content, assumeContext: false);
    }

    public IEnumerable<TokenMatch> DetectAssumingContext(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content, assumeContext: true);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content, bool assumeContext)
    {
        var lineStart = 0;
        while (lineStart <= content.Length)
        {
            var lineEnd = content.IndexOf('\n', lineStart);
            if (lineEnd < 0)
            {
                lineEnd = content.Length;
            }

            var line = content[lineStart..lineEnd];

            foreach (Match match in BtcRegex().Matches(line))
            {
                // The BTC fixture prefix is compared case-sensitively, while the Ethereum one
                // below ignores case.
                if (!match.Value.StartsWith(BtcFictionPrefix, StringComparison.Ordinal)
                    && PassesBase58Check(match.Value))
                {
                    yield return new TokenMatch(
                        TokenType.CryptoWallet,
                        match.Value,
                        StartIndex: lineStart + match.Index,
                        Length: match.Length,
                        Confidence: 0.95f);
                }
            }

            // This is reset per line and filled at most once, only when a non-fixture Ethereum
            // match appears, so other lines never scan for keywords.
            bool? hasKeyword = null;
            foreach (Match match in EthRegex().Matches(line))
            {
                if (match.Value.StartsWith(EthFictionPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                hasKeyword ??= assumeContext || SecretHeuristics.ContainsKeyword(line, EthContextWords);
                if (hasKeyword.Value)
                {
                    yield return new TokenMatch(
                        TokenType.CryptoWallet,
                        match.Value,
                        StartIndex: lineStart + match.Index,
                        Length: match.Length,
                        Confidence: 0.85f);
                }
            }

            lineStart = lineEnd + 1;
        }
    }

    /// <summary>
    /// True when <paramref name="address"/> decodes from base58 to a 25-byte version, hash and
    /// checksum whose checksum is the first four bytes of the payload's double SHA-256.
    /// </summary>
    private static bool PassesBase58Check(string address)
    {
        var value = System.Numerics.BigInteger.Zero;
        foreach (var c in address)
        {
            var digit = Base58Alphabet.IndexOf(c, StringComparison.Ordinal);
            if (digit < 0) return false;
            // The number is built most significant digit first: for example, "21" gives 1 × 58 + 0
            // = 58.
            value = value * 58 + digit;
        }

        var body = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        // Each leading '1' stands for a leading zero byte that the number itself drops.
        var leadingZeros = address.Length - address.TrimStart('1').Length;
        // A payload is 1 version byte, 20 hash bytes and 4 checksum bytes, so any other decoded
        // size fails before hashing.
        if (leadingZeros + body.Length != 25) return false;
        var bytes = new byte[25];
        // The new array starts zeroed, so the skipped leading bytes hold the zeros that the
        // leading '1' characters stand for.
        body.CopyTo(bytes, leadingZeros);
        // The checksum is the first four bytes of SHA-256 applied twice to the 21-byte version and
        // hash.
        var checksum = SHA256.HashData(SHA256.HashData(bytes.AsSpan(0, 21)));
        return checksum.AsSpan(0, 4).SequenceEqual(bytes.AsSpan(21, 4));
    }

    /// <summary>
    /// Candidates are 25 to 35 characters starting with '1' or '3', bounded by word boundaries on
    /// both sides.
    /// </summary>
    [GeneratedRegex(@"\b[13][1-9A-HJ-NP-Za-km-z]{24,34}\b", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex BtcRegex();

    [GeneratedRegex(@"\b0x[0-9a-fA-F]{40}\b", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex EthRegex();
}
