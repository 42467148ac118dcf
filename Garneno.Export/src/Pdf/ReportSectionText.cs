using Garneno.Core.Models;

namespace Garneno.Export;

/// <summary>
/// Display-ready text helpers shared by every report generator.
/// These helpers own the small pieces of report prose that come from
/// loose report fields (the title fallback, the prepared-by/for byline,
/// the usage tables) so they read identically in every format.
/// </summary>
internal static class ReportSectionText {
    /// <summary>
    /// Fallback title used when a report has no title of its own.
    /// </summary>
    public const string DefaultTitle = "Garneno Analysis Report";

    /// <summary>The report's own title, or <see cref="DefaultTitle"/> when
    /// none was set.</summary>
    public static string EffectiveTitle(SessionReport report) =>
        string.IsNullOrWhiteSpace(report.Title) ? DefaultTitle : report.Title;

    /// <summary>
    /// The "who did this analysis" block of the cover sheet. Only
    /// non-empty fields are joined, so a sparse identity never leaves
    /// stray separators in the document.
    /// </summary>
    public static string PreparedBy(ReportIdentity? identity) => identity is null
        ? string.Empty
        : JoinNonEmpty(identity.Name, identity.Title, identity.Company,
                       identity.Email, identity.Phone);

    /// <summary>The "this analysis is for" block of the cover sheet.</summary>
    public static string PreparedFor(ReportEngagement? engagement) => engagement is null
        ? string.Empty
        : JoinNonEmpty(engagement.Customer, engagement.Reference, engagement.Description);

    /// <summary>
    /// Token-usage table rows — identical figures for every format,
    /// straight off <see cref="ReportUsage"/>'s own fields.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> UsageRows(ReportUsage usage) => [
        ("Input tokens", usage.InputTokens.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
        ("Output tokens", usage.OutputTokens.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
        ("Cached input tokens", usage.CachedInputTokens.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
        ("Total tokens", usage.TotalTokens.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
    ];

    /// <summary>
    /// Estimated-cost table rows off a STORED <see cref="ReportCostEstimate"/>:
    /// one per-model priced line, then the total. Empty when no estimate was
    /// computed. The dollar figures are DERIVED, non-authoritative — the
    /// token rows above are the record.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> CostRows(ReportUsage usage) {
        // A null estimate means none was computed, so the cost table is left out entirely rather
        // than showing zero rows.
        ReportCostEstimate? c = usage.EstimatedCost;
        if (c is null) {
            return [];
        }
        // Capacity is one row per priced model plus the closing total row.
        var rows = new List<(string, string)>(c.PerModel.Count + 1);
        foreach (ReportCostLine line in c.PerModel) {
            rows.Add(($"Estimated cost ({line.Model})", FormatUsd(line.EstimatedUsd)));
        }
        // The total always comes last, after every per-model line.
        rows.Add(("Estimated total cost", FormatUsd(c.TotalUsd)));
        return rows;
    }

    /// <summary>
    /// The non-authoritative-derivation note for the estimated-cost
    /// section, plus the unpriced-models caveat when a model had no rate.
    /// </summary>
    public static string CostNote(ReportUsage usage) {
        // Without a stored estimate there is no cost section, so no note either.
        ReportCostEstimate? c = usage.EstimatedCost;
        if (c is null) {
            return string.Empty;
        }
        // The invariant culture keeps the catalog date as yyyy-MM-dd whatever the host culture,
        // e.g. 2-digit month and day.
        var note = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Dollar figures are estimates derived at report time from per-model token usage and {c.SourceLabel} rates dated {c.CatalogUpdatedUtc:yyyy-MM-dd}. Token counts are the authoritative usage record.");
        // Unpriced models are listed so the reader knows the total understates usage for them.
        if (c.UnpricedModels.Count > 0) {
            note += string.Create(System.Globalization.CultureInfo.InvariantCulture, $" No catalog rate for: {string.Join(", ", c.UnpricedModels)} — excluded from the estimate.");
        }
        return note;
    }

    /// <summary>
    /// Amounts above zero but under half a cent would round to "~$0.00"; e.g. 0.004 shows "&lt;
    /// $0.01", while 0.005 shows "~$0.01" and zero shows "~$0.00".
    /// </summary>
    private static string FormatUsd(decimal usd) => usd > 0m && usd < 0.005m
        ? "< $0.01"
        : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"~${usd:F2}");

    /// <summary>
    /// Blank and whitespace-only parts are dropped, so ("Ann", "", "Acme") joins to "Ann, Acme" and
    /// all-blank input gives an empty string.
    /// </summary>
    private static string JoinNonEmpty(params string[] parts) =>
        string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
}
