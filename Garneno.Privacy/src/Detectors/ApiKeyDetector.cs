/*
 * Scans text line by line for AWS access key IDs, tokens after a "Bearer" word, and values
 * assigned to credential-like keywords. Each regex candidate must pass a plausibility check that
 * rejects fixed test prefixes, placeholders and low-entropy strings. Matches are reported with
 * offsets into the whole content. The three passes run independently, so one span can be yielded
 * by more than one of them, for example an AWS key written after "api_key=".
 */
using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// High-precision API key and bearer token detector. AWS access key IDs are anchored to
/// their documented <c>AKIA/ASIA/…</c> prefixes; vendor tokens must be keyword-anchored
/// so that random base64 blobs are not flagged.
/// </summary>
public sealed partial class ApiKeyDetector : IDetector
{
    /// <summary>
    /// The same threshold is shared by both plausibility checks, and candidates scoring below it
    /// are dropped.
    /// </summary>
    private const double MinEntropyBitsPerChar = 3.0;

    /// <summary>
    /// These words only raise confidence from 0.95 to 0.98; a key on a line without them is still
    /// reported.
    /// </summary>
    private static readonly string[] AwsContextWords =
    [
        "aws", "access_key", "access-key", "akid", "credential"
    ];

    public TokenType Type => TokenType.ApiKey;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // DetectCore is an iterator, so its body runs only on enumeration; checking here makes a
        // null argument throw at call time instead.
        return DetectCore(content);
    }

    /// <summary>True when <paramref name="value"/> has enough entropy to be a real AWS access key ID.</summary>
    public static bool IsPlausibleAwsAccessKeyId(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Contains("EXAMPLE", StringComparison.Ordinal))
        {
            return false;
        }

        if (value.StartsWith("AKIAFICT", StringComparison.Ordinal))
        {
            return false;
        }

        // Entropy is taken from index 4 on, skipping the fixed four-letter prefix; a value shorter
        // than four characters throws here, while regex matches are always 20 long.
        return SecretHeuristics.ShannonEntropyBitsPerChar(value.AsSpan(4)) >= MinEntropyBitsPerChar;
    }

    /// <summary>True when <paramref name="value"/> looks like a real opaque secret, not a placeholder.</summary>
    public static bool IsPlausibleSecretValue(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.StartsWith("eyJ", StringComparison.Ordinal))
        {
            return false;
        }

        if (value.StartsWith("lvfict_", StringComparison.Ordinal))
        {
            return false;
        }

        if (SecretHeuristics.LooksLikePlaceholder(value))
        {
            return false;
        }

        return SecretHeuristics.ShannonEntropyBitsPerChar(value.AsSpan()) >= MinEntropyBitsPerChar;
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        var lineStart = 0;
        // Using <= keeps the text after the last '\n': for "ab\ncd" the loop reads "ab", then "cd"
        // from lineStart 3, then stops at lineStart 6. A trailing '\r' from CRLF input stays in
        // the line.
        while (lineStart <= content.Length)
        {
            var lineEnd = content.IndexOf('\n', lineStart);
            if (lineEnd < 0)
            {
                lineEnd = content.Length;
            }

            var line = content[lineStart..lineEnd];

            foreach (Match match in AwsAccessKeyRegex().Matches(line))
            {
                if (!IsPlausibleAwsAccessKeyId(match.Value))
                {
                    continue;
                }

                // Context is judged over the whole line, not only near the match.
                var confidence = SecretHeuristics.ContainsKeyword(line, AwsContextWords) ? 0.98f : 0.95f;
                yield return new TokenMatch(
                    TokenType.ApiKey,
                    match.Value,
                    StartIndex: lineStart + match.Index,
                    Length: match.Length,
                    Confidence: confidence);
            }

            foreach (Match match in BearerTokenRegex().Matches(line))
            {
                // Only the token group is reported, so "Bearer " stays outside the span;
                // IgnoreCase lets "bearer" match too.
                var candidate = match.Groups["tok"];
                if (!IsPlausibleSecretValue(candidate.Value))
                {
                    continue;
                }

                yield return new TokenMatch(
                    TokenType.ApiKey,
                    candidate.Value,
                    StartIndex: lineStart + candidate.Index,
                    Length: candidate.Length,
                    Confidence: 0.9f);
            }

            foreach (Match match in KeywordValueRegex().Matches(line))
            {
                var candidate = match.Groups["val"];
                if (!IsPlausibleSecretValue(candidate.Value))
                {
                    continue;
                }

                yield return new TokenMatch(
                    TokenType.ApiKey,
                    candidate.Value,
                    StartIndex: lineStart + candidate.Index,
                    Length: candidate.Length,
                    Confidence: 0.9f);
            }

            lineStart = lineEnd + 1;
        }
    }

    [GeneratedRegex(@"\b(?:AKIA|ASIA|ABIA|ACCA)[A-Z0-9]{16}\b", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex AwsAccessKeyRegex();

    [GeneratedRegex(@"\bBearer\s+(?<tok>[A-Za-z0-9\-._~+/]{16,512}=*)", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking)]
    private static partial Regex BearerTokenRegex();

    /// <summary>
    /// The keyword must stand as a whole word, then may come a quote, ':' or '=', another optional
    /// quote, and a 16 to 256 character value.
    /// </summary>
    [GeneratedRegex(@"\b(?:api[_-]?key|apikey|x-api-key|secret[_-]?key|client[_-]?secret|access[_-]?token|auth[_-]?token|refresh[_-]?token|private[_-]?token|session[_-]?token|subscription[_-]?key)\b[""']?\s*[:=]\s*[""']?(?<val>[A-Za-z0-9+/=_.\-]{16,256})", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking)]
    private static partial Regex KeywordValueRegex();
}
