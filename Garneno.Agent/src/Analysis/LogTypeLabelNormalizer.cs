using System.Text.RegularExpressions;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Shared normalization for LLM-authored log type labels.
/// Applied at cache lookup and dictionary append so equivalent labels map to one
/// <c>Type#</c> across runs and against an imported seed dictionary.
/// </summary>
public static partial class LogTypeLabelNormalizer
{
    /// <summary>
    /// Trims, lowercases, collapses runs of whitespace, hyphen, underscore, dot, slash and colon
    /// into single spaces, and drops a trailing <c>log</c> / <c>logs</c> word. Example: "Auth-Log" → "auth".
    /// </summary>
    public static string NormalizeKey(string? value)
    {
        // Null, empty and whitespace input all map to the empty key.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Lowercasing happens before the separator collapse, so "Auth_Log" and "auth.log" produce
        // the same key.
        var normalized = SeparatorRun()
            .Replace(value.ToLowerInvariant().Trim(), " ")
            .Trim();

        // Only a whole trailing word is dropped, because of the leading space: "syslog" is kept as
        // it is, and "logs" alone stays "logs".
        if (normalized.EndsWith(" logs", StringComparison.Ordinal))
            return normalized[..^5].TrimEnd();
        if (normalized.EndsWith(" log", StringComparison.Ordinal))
            return normalized[..^4].TrimEnd();
        return normalized;
    }

    [GeneratedRegex(@"[\s_.\-/:]+", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex SeparatorRun();
}
