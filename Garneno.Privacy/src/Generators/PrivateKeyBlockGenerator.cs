using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Garneno.Privacy.Detectors;

namespace Garneno.Privacy.Generators;

/// <summary>
/// Emits a PEM block that is unmistakably NOT a real key.
/// Preserved shape: the original block's BEGIN label (fallback <c>PRIVATE KEY</c>) and the matching
/// <c>-----END &lt;label&gt;-----</c>. Replaced: every byte of the body.
/// The body is base64 of ASCII data no PEM parser accepts:
/// <code>GARNENO SYNTHETIC PRIVATE KEY // NOT A REAL KEY // &lt;32 uppercase hex = first 128 bits of
/// SHA-256(seed|original)&gt;////...</code> — padded with <c>/</c> to exactly 144 bytes and wrapped at
/// 64 columns. Same seed + same original → identical block.
/// </summary>
public sealed partial class PrivateKeyBlockGenerator : IGenerator
{
    /// <summary>
    /// 36 base64 groups of 3 bytes each give 48 base64 characters per group set; the prefix (50
    /// chars) plus 32 hex digits is 82 bytes, so the body is padded with 62 '/' to reach 144 bytes,
    /// which encodes to exactly 192 base64 chars with no '=' padding.
    /// </summary>
    private const int BodyByteLength = 36 * 4;
    /// <summary>
    /// 192 base64 chars split into exactly three full 64-char lines.
    /// </summary>
    private const int Base64LineLength = 64;
    private const string DeclarationPrefix = "GARNENO SYNTHETIC PRIVATE KEY // NOT A REAL KEY // ";

    /// <summary>
    /// A PEM BEGIN line for a private key. The captured label is the key-type designator from the
    /// BEGIN line (e.g. <c>"OPENSSH PRIVATE KEY"</c>), reused to label the fake block
    /// (<c>-----BEGIN &lt;label&gt;-----</c> … <c>-----END &lt;label&gt;-----</c>).
    /// </summary>
    [GeneratedRegex(@"-----BEGIN (?<label>[A-Z ]{0,24}PRIVATE KEY(?: BLOCK)?)-----",
        RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex BeginLabelRegex();

    public TokenType Type => TokenType.PrivateKeyBlock;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        // Empty input is rejected above, so the collision guard always receives a non-empty
        // original.
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>
    /// The private-key BEGIN header is kept verbatim — the header alone leaks nothing secret; the
    /// material that follows it is what gets replaced. Values without such a header yield the
    /// default range.
    /// </summary>
    public Range VerbatimRange(string original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // NonBacktracking keeps the match linear even on long or hostile input.
        var begin = BeginLabelRegex().Match(original);
        return begin.Success
            ? new Range(begin.Index, begin.Index + begin.Length)
            : default;
    }

    /// <summary>
    /// Makes a colliding fake differ from <c>original</c>: flip the low bit of the LAST hex char of
    /// the declaration body — still in the alphabet (case preserved) — and recompose the block under
    /// the same label.
    /// </summary>
    internal static string PerturbCollidingFake(string fake)
    {
        // Assumes a block produced by Compose, so the BEGIN line, the single '\n' after it and the
        // END marker are all present.
        const int labelStart = 11;                                     // "-----BEGIN ".Length
        var labelEnd = fake.IndexOf("-----", labelStart, StringComparison.Ordinal);
        var label = fake[labelStart..labelEnd];
        // The first '\n' in a composed block ends the BEGIN line; the label itself contains no
        // newline.
        var bodyStart = fake.IndexOf('\n', StringComparison.Ordinal) + 1; // body starts after the begin line's \n
        var bodyEnd = fake.IndexOf("-----END", StringComparison.Ordinal);
        // Line breaks are removed before decoding; the decoded body is the 144-byte padded
        // declaration.
        var base64 = fake[bodyStart..bodyEnd].Replace("\n", string.Empty, StringComparison.Ordinal);
        var body = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        // The 32 hex chars always sit right after the fixed prefix; the '/' padding follows them.
        var hex = body[DeclarationPrefix.Length..(DeclarationPrefix.Length + 32)];
        var flipped = SelfCollisionGuard.FlipLowHexBit(hex[^1]);
        // Flipping one hex digit changes the body bytes and so the base64, which means the result
        // can no longer equal the original.
        return Compose(label, string.Concat(hex.AsSpan(0, hex.Length - 1), flipped.ToString()));
    }

    /// <summary>Same seed + same original → same PEM block (idempotent); distinct material otherwise.</summary>
    private static string Mint(string original, int seed)
    {
        // "seed|original" with invariant culture keeps the digest stable across machines; for
        // example, seed 7 hashes the text "7|-----BEGIN ...".
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        var match = BeginLabelRegex().Match(original);
        // A value without a recognizable BEGIN line still gets a well-formed block under the
        // generic label.
        var keyLabel = match.Success ? match.Groups["label"].Value : "PRIVATE KEY";
        // Only the first 16 of the 32 digest bytes are used, giving 32 uppercase hex chars.
        return Compose(keyLabel, Convert.ToHexString(digest.AsSpan(0, 16)));
    }

    private static string Compose(string keyLabel, string hex)
    {
        var body = (DeclarationPrefix + hex).PadRight(BodyByteLength, '/');
        var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
        // 320 covers the 192-char body, three newlines and two header lines with a label of up to
        // about 36 chars.
        var sb = new StringBuilder(320);
        sb.Append("-----BEGIN ").Append(keyLabel).Append("-----\n");
        for (var i = 0; i < base64.Length; i += Base64LineLength) // 64-char lines: divisible by 4, no internal base64 '=' pad
        {
            sb.Append(base64.AsSpan(i, Math.Min(Base64LineLength, base64.Length - i))).Append('\n');
        }
        sb.Append("-----END ").Append(keyLabel).Append("-----");
        return sb.ToString();
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        return PrivateKeyBlockDetector.IsFictionBlock(candidate);
    }
}
