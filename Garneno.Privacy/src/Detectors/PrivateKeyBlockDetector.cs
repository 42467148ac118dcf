using System.Text;
using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects PEM private-key blocks, from the <c>-----BEGIN … PRIVATE KEY-----</c> line through the
/// matching END line. A block cut off before its END line is reported through its last line of
/// key material. The generator's synthetic blocks are reserved and never reported.
/// </summary>
public sealed class PrivateKeyBlockDetector : IDetector
{
    /// <summary>The text every synthetic block body starts with.</summary>
    private const string FictionDeclaration = "GARNENO SYNTHETIC PRIVATE KEY";

    public TokenType Type => TokenType.PrivateKeyBlock;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        var next = 0;
        foreach (Match begin in Roundtrip.PrivateKeyHeaderPattern().Matches(content))
        {
            if (begin.Index < next) continue;
            var endMarker = $"-----END {begin.Groups["label"].Value}-----";
            var bodyStart = begin.Index + begin.Length;
            var end = content.IndexOf(endMarker, bodyStart, StringComparison.Ordinal);
            end = end >= 0 ? end + endMarker.Length : EndOfKeyMaterial(content, bodyStart);
            next = end;
            var block = content[begin.Index..end];
            if (!IsFictionBlock(block))
                yield return new TokenMatch(TokenType.PrivateKeyBlock, block, begin.Index, block.Length, 0.99f);
        }
    }

    /// <summary>The end of the run of base64 and PEM-header lines after a BEGIN line without an END.</summary>
    private static int EndOfKeyMaterial(string content, int bodyStart)
    {
        var end = bodyStart;
        var lineStart = bodyStart;
        while (lineStart < content.Length)
        {
            var lineEnd = content.IndexOf('\n', lineStart);
            if (lineEnd < 0) lineEnd = content.Length;
            var line = content.AsSpan(lineStart, lineEnd - lineStart).Trim();
            if (lineStart > bodyStart && (line.IsEmpty || line.ContainsAnyExcept("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=:,- ")))
                break;
            end = lineStart + content.AsSpan(lineStart, lineEnd - lineStart).TrimEnd().Length;
            lineStart = lineEnd + 1;
        }

        return end;
    }

    /// <summary>True when <paramref name="candidate"/>'s body decodes to the synthetic-key declaration.</summary>
    public static bool IsFictionBlock(string candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var bodyStart = candidate.IndexOf('\n', StringComparison.Ordinal) + 1;
        var bodyEnd = candidate.IndexOf("-----END", StringComparison.Ordinal);
        if (bodyStart <= 0 || bodyEnd < bodyStart) return false;
        var base64 = string.Concat(candidate[bodyStart..bodyEnd].Where(c => !char.IsWhiteSpace(c)));
        var bytes = new byte[base64.Length];
        return Convert.TryFromBase64String(base64, bytes, out var written)
            && Encoding.UTF8.GetString(bytes, 0, written).StartsWith(FictionDeclaration, StringComparison.Ordinal);
    }
}
