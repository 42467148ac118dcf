using System.Globalization;
using System.Text.Json;
using Garneno.Core.Audit;
using Garneno.Llm;
using Garneno.Llm.ModelCatalog;
using Garneno.Llm.Pricing;
namespace Garneno.App.ViewModels;

/// <summary>
/// Display-ready wrapper around one <see cref="AuditEntry"/> for the activity log. Surfaces the
/// fields the activity log needs — time, model, tokens, cost, duration, status — formatted once
/// up front so the Avalonia <c>DataGrid</c> binds plain string/numeric properties with no
/// converters. The entry is also rendered as indented JSON for the row's payload view.
/// </summary>
/// <remarks>
/// <para>
/// Token totals are the authoritative unit; dollar cost is a derived estimate — the cost cell
/// carries an explicit "est." caption and a tooltip naming the pricing catalog's source and date.
/// Cost is computed from the central <see cref="CatalogPricingResolver"/> when the row is built.
/// </para>
/// <para>
/// Token fields default to 0 when the payload doesn't record them or they don't parse. Cost
/// stays 0 (rendered as a blank cell) when the row has no model or the model is missing from the
/// embedded catalog.
/// </para>
/// </remarks>
public sealed class ActivityRowViewModel
{
    /// <summary>
    /// Built once per process and shared by every row, so the catalog is loaded a single time; each
    /// row's cost resolves against the same rates and source label.
    /// </summary>
    private static readonly CatalogPricingResolver PricingResolver =
        new(new ModelCatalogLoader());

    /// <summary>
    /// Shared options instance so every row's payload JSON is indented the same way without
    /// building new options per row.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Tooltip explaining that the cost column is an estimate derived from observed token
    /// usage; the figure is not a billing record. Names the pricing source and the catalog's
    /// update date.
    /// </summary>
    public static string CostTooltipText { get; } = string.Create(
        CultureInfo.InvariantCulture,
        $"Estimated cost derived from per-model token usage ({PricingSourceLabel}, {PricingCatalogUpdatedUtc:yyyy-MM-dd}). Tokens are the authoritative unit.");

    internal static string PricingSourceLabel => PricingResolver.SourceLabel;

    internal static DateTimeOffset PricingCatalogUpdatedUtc => PricingResolver.CatalogUpdatedUtc;

    public ActivityRowViewModel(AuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Entry = entry;

        // Shown in the viewer's local time zone with the current culture, while the tooltip below
        // keeps UTC with invariant formatting so the two can be compared across machines.
        TimeDisplay = entry.TimestampUtc
            .LocalDateTime
            .ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture);
        TimeTooltip = string.Create(
            CultureInfo.InvariantCulture,
            $"{entry.TimestampUtc.UtcDateTime:yyyy-MM-dd HH:mm:ss.fff} UTC");

        // The payload may lack any key; every lookup below tolerates absence and falls back to an
        // empty string or 0.
        IReadOnlyDictionary<string, string> payload = entry.Payload;

        Provider = GetPayloadValue(payload, "provider") ?? string.Empty;
        Purpose = GetPayloadValue(payload, "purpose") ?? string.Empty;
        Model = ResolveModel(entry, payload);
        InputTokens = TryParseLong(GetPayloadValue(payload, "input_tokens"));
        OutputTokens = TryParseLong(GetPayloadValue(payload, "output_tokens"));
        DurationMs = TryParseLong(GetPayloadValue(payload, "duration_ms"));
        StopReason = GetPayloadValue(payload, "stop_reason") ?? string.Empty;
        ExceptionType = GetPayloadValue(payload, "exception_type") ?? string.Empty;
        // Parsed as long and then cast, so a value above int range wraps rather than failing; a
        // missing or non-numeric value becomes 0 hops.
        FallbackHops = (int)TryParseLong(GetPayloadValue(payload, "fallback_hops"));

        // Outcome must be derived before the status text, which switches on it; an exception type
        // marks the row failed even when the action is not "error".
        Outcome = DeriveOutcome(entry.Action, ExceptionType, FallbackHops);
        StatusDisplay = BuildStatusDisplay(Outcome, entry.Action, ExceptionType, FallbackHops, StopReason, payload);

        // Cached input tokens feed only the cost estimate and are not surfaced as a column.
        long cachedInputTokens = TryParseLong(GetPayloadValue(payload, "cached_input_tokens"));
        CostUsd = ComputeCost(Model, InputTokens, OutputTokens, cachedInputTokens);

        // Zero counts render as blank cells, so a row whose payload omits tokens shows nothing
        // rather than "↑ 0".
        TokensInDisplay = InputTokens > 0 ? string.Create(CultureInfo.CurrentCulture, $"↑ {InputTokens:N0}") : string.Empty;
        TokensOutDisplay = OutputTokens > 0 ? string.Create(CultureInfo.CurrentCulture, $"↓ {OutputTokens:N0}") : string.Empty;
        // Invariant culture keeps the dollar figure's decimal point fixed, e.g. 0.01234 renders as
        // "~$0.0123 est." regardless of locale; the tooltip is null whenever the cell is blank.
        CostDisplay = CostUsd > 0 ? string.Create(CultureInfo.InvariantCulture, $"~${CostUsd:F4} est.") : string.Empty;
        CostTooltip = CostUsd > 0 ? CostTooltipText : null;
        DurationDisplay = DurationMs > 0 ? string.Create(CultureInfo.CurrentCulture, $"{DurationMs:N0} ms") : string.Empty;

        PayloadJson = SerializeRow(entry);
    }

    public AuditEntry Entry { get; }

    public string Action => Entry.Action;

    public string Subject => Entry.Subject;

    public string TimeDisplay { get; }

    public string TimeTooltip { get; }

    public string Provider { get; }

    public string Purpose { get; }

    public string Model { get; }

    public long InputTokens { get; }

    public long OutputTokens { get; }

    public long DurationMs { get; }

    public string StopReason { get; }

    public string ExceptionType { get; }

    public int FallbackHops { get; }

    public double CostUsd { get; }

    public ActivityOutcome Outcome { get; }

    public string StatusDisplay { get; }

    public string TokensInDisplay { get; }

    public string TokensOutDisplay { get; }

    public string CostDisplay { get; }

    public string? CostTooltip { get; }

    public string DurationDisplay { get; }

    public string PayloadJson { get; }

    private static string? GetPayloadValue(
        IReadOnlyDictionary<string, string> payload,
        string key) => payload is null
            ? null
            : payload.TryGetValue(key, out string? value)
                ? value
                : null;

    private static long TryParseLong(string? value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
            ? parsed
            : 0L;

    private static string ResolveModel(
        AuditEntry entry,
        IReadOnlyDictionary<string, string> payload)
    {
        // Prefer the explicit payload keys, falling back to the subject ("model via provider").
        string? requested = GetPayloadValue(payload, "requested_model");
        // An empty requested_model is treated as absent so the next source is tried.
        if (requested is { Length: > 0 })
        {
            return requested;
        }

        string? toModel = GetPayloadValue(payload, "to_model");
        if (toModel is { Length: > 0 })
        {
            return toModel;
        }

        ReadOnlySpan<char> subject = entry.Subject.AsSpan();
        // A subject such as "m1 via p1" yields "m1"; a subject starting with " via " (separator at
        // 0) or lacking it is returned whole.
        int separator = subject.IndexOf(" via ".AsSpan(), StringComparison.Ordinal);
        return separator > 0 ? subject[..separator].ToString() : entry.Subject;
    }

    private static ActivityOutcome DeriveOutcome(string action, string exceptionType, int hops)
    {
        // Failure wins over fallback: a row that both fell back and recorded an exception reports
        // Failed.
        if (string.Equals(action, "error", StringComparison.Ordinal) || exceptionType.Length > 0)
        {
            return ActivityOutcome.Failed;
        }

        if (string.Equals(action, "fallback", StringComparison.Ordinal) || hops > 0)
        {
            return ActivityOutcome.Retried;
        }

        return ActivityOutcome.Succeeded;
    }

    private static string BuildStatusDisplay(
        ActivityOutcome outcome,
        string action,
        string exceptionType,
        int hops,
        string stopReason,
        IReadOnlyDictionary<string, string> payload)
    {
        switch (outcome)
        {
            case ActivityOutcome.Failed:
                return exceptionType.Length > 0
                    ? string.Create(CultureInfo.InvariantCulture, $"✗ {exceptionType}")
                    : "✗ failed";

            // This guarded case must stay above the unguarded Retried case, otherwise fallback
            // rows would show a hop count instead of their reason.
            case ActivityOutcome.Retried when string.Equals(action, "fallback", StringComparison.Ordinal):
            {
                string? reason = GetPayloadValue(payload, "reason");
                return string.IsNullOrEmpty(reason)
                    ? "↻ fallback"
                    : string.Create(CultureInfo.InvariantCulture, $"↻ {reason}");
            }

            // Reached for retried rows whose action is not "fallback", i.e. hops > 0; 1 gives "↻ 1
            // retry", 2 gives "↻ 2 retries".
            case ActivityOutcome.Retried:
            {
                string plural = hops == 1 ? "retry" : "retries";
                return string.Create(CultureInfo.InvariantCulture, $"↻ {hops} {plural}");
            }

            default:
                return string.IsNullOrEmpty(stopReason) ? "✓" : string.Create(CultureInfo.InvariantCulture, $"✓ {stopReason}");
        }
    }

    /// <summary>
    /// Computes the estimated dollar cost for a row from the catalog rates for its model,
    /// passing the input, output and cached input token counts to the cost estimator. Returns
    /// <c>0.0</c> (rendered as a blank cell) when the row has no model or the model is missing
    /// from the catalog.
    /// </summary>
    private static double ComputeCost(string? model, long inputTokens, long outputTokens, long cachedInputTokens)
    {
        if (string.IsNullOrEmpty(model))
        {
            return 0d;
        }

        // Catalog lookup is keyed by the lower-cased wire id, so display-form or mixed-case model
        // names still resolve.
        string normalised = ModelIdConventions.ToWireId(model).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalised))
        {
            return 0d;
        }

        ModelRates? rates = PricingResolver.Resolve(normalised);
        // An unknown model yields 0, which the constructor renders as a blank cost cell rather
        // than "$0".
        return rates is null
            ? 0d
            : (double)CostEstimator.EstimateUsd(inputTokens, outputTokens, cachedInputTokens, rates);
    }

    /// <summary>
    /// Renders the indented JSON block for the row: timestamp (round-trip format, invariant
    /// culture), category, action, subject and the payload dictionary, in that order.
    /// </summary>
    private static string SerializeRow(AuditEntry entry) =>
        JsonSerializer.Serialize(
            new
            {
                at = entry.TimestampUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
                category = entry.Category,
                action = entry.Action,
                subject = entry.Subject,
                payload = entry.Payload,
            },
            PayloadJsonOptions);
}
