/*
 * Holds a finding card record plus helpers that turn its severity into a display glyph and into
 * and out of lowercase names. WireName and ParseOrDefault agree on the names for Critical,
 * Warning, Notice and Info.
 */
using System.Collections.Generic;

namespace Garneno.Core.Models;

public sealed record FindingCard(
    string Id,
    string Title,
    string Icon,
    string MarkdownBody,
    IReadOnlyList<LineRef> Citations,
    IReadOnlyList<string> SuggestedQuestions,
    ChartSpec? InlineChart,
    CardScope Scope,
    FindingSeverity Severity = FindingSeverity.Info);

public static class FindingSeverityDisplay
{
    /// <summary>
    /// Any severity not listed here, Info included, gets the information glyph.
    /// </summary>
    public static string GlyphFor(FindingSeverity severity) => severity switch
    {
        FindingSeverity.Critical => "❌",
        FindingSeverity.Warning => "⚠",
        FindingSeverity.Notice => "🟡",
        _ => "ℹ",
    };

    /// <summary>
    /// Trims the input and matches it ignoring case, so " Warning " yields Warning. Null, blank or
    /// unknown text such as "error" falls back to Info.
    /// </summary>
    public static FindingSeverity ParseOrDefault(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return FindingSeverity.Info;
        var normalized = value.Trim();
        if (string.Equals(normalized, "critical", System.StringComparison.OrdinalIgnoreCase)) return FindingSeverity.Critical;
        if (string.Equals(normalized, "warning", System.StringComparison.OrdinalIgnoreCase)) return FindingSeverity.Warning;
        if (string.Equals(normalized, "notice", System.StringComparison.OrdinalIgnoreCase)) return FindingSeverity.Notice;
        return FindingSeverity.Info;
    }

    /// <summary>
    /// Any value other than the three named ones is written as "info".
    /// </summary>
    public static string WireName(FindingSeverity severity) => severity switch
    {
        FindingSeverity.Critical => "critical",
        FindingSeverity.Warning => "warning",
        FindingSeverity.Notice => "notice",
        _ => "info",
    };
}
