using System.Globalization;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;

namespace Garneno.Core.Diagnostics;

/// <summary>One timed phase of a load or analysis, as its scope records it in the audit log.</summary>
public sealed record PhaseRecord(
    string PhaseId,
    string? ParentPhaseId,
    string Name,
    double DurationMs,
    int PeakConcurrency,
    IReadOnlyDictionary<string, string> Detail);

/// <summary>
/// Writes structured diagnostics records into audit entries and reads them back: playbook routing
/// (<c>playbook</c>/<c>routed</c>) and timed phases (<c>phase</c>/<c>completed</c>). Every payload value is a
/// string; detail keys of a phase are stored with a <c>detail.</c> prefix.
/// </summary>
public static class AuditPayloadCodec
{
    public const string RoutingCategory = "playbook";
    public const string RoutingAction = "routed";
    public const string PhaseCategory = "phase";
    public const string PhaseAction = "completed";
    private const string DetailPrefix = "detail.";

    public static AuditEntry EncodeRouting(PlaybookRoutingRecord record, DateTimeOffset timestampUtc)
    {
        ArgumentNullException.ThrowIfNull(record);
        var payload = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["trigger"] = record.Trigger,
            ["detector"] = record.DetectorLabel ?? string.Empty,
            ["confidence"] = record.DetectionConfidence.ToString("R", CultureInfo.InvariantCulture),
            ["outcome"] = record.Outcome.ToString(),
            ["reason"] = record.Reason,
        };
        if (record.ResolvedPlaybookKey is { } key)
            payload["playbook"] = key;
        if (record.ResolvedLayer is { } layer)
            payload["layer"] = layer.ToString();
        return new AuditEntry(timestampUtc, RoutingCategory, RoutingAction, record.SourceName, payload);
    }

    /// <summary>The routing record an entry carries; null for any other entry or a damaged payload.</summary>
    public static PlaybookRoutingRecord? TryDecodeRouting(AuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.Category != RoutingCategory || entry.Action != RoutingAction || entry.Payload is not { } p
            || !Enum.TryParse<PlaybookRoutingOutcome>(p.GetValueOrDefault("outcome"), out var outcome)
            || !double.TryParse(p.GetValueOrDefault("confidence"), NumberStyles.Float, CultureInfo.InvariantCulture, out var confidence))
        {
            return null;
        }

        PlaybookLayerKind? layer = Enum.TryParse<PlaybookLayerKind>(p.GetValueOrDefault("layer"), out var parsed) ? parsed : null;
        return new PlaybookRoutingRecord(p.GetValueOrDefault("trigger") ?? string.Empty, entry.Subject,
            p.GetValueOrDefault("detector") ?? string.Empty, confidence, outcome, p.GetValueOrDefault("reason") ?? string.Empty,
            p.GetValueOrDefault("playbook"), layer);
    }

    public static AuditEntry EncodePhase(PhaseRecord record, DateTimeOffset timestampUtc)
    {
        ArgumentNullException.ThrowIfNull(record);
        var payload = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["id"] = record.PhaseId,
            ["ms"] = record.DurationMs.ToString("R", CultureInfo.InvariantCulture),
            ["peak"] = record.PeakConcurrency.ToString(CultureInfo.InvariantCulture),
        };
        if (record.ParentPhaseId is { } parent)
            payload["parent"] = parent;
        foreach (var (key, value) in record.Detail)
            payload[DetailPrefix + key] = value;
        return new AuditEntry(timestampUtc, PhaseCategory, PhaseAction, record.Name, payload);
    }

    /// <summary>The phase an entry carries; null for any other entry or a damaged payload.</summary>
    public static PhaseRecord? TryDecodePhase(AuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.Category != PhaseCategory || entry.Action != PhaseAction || entry.Payload is not { } p
            || p.GetValueOrDefault("id") is not { } id
            || !double.TryParse(p.GetValueOrDefault("ms"), NumberStyles.Float, CultureInfo.InvariantCulture, out var ms)
            || !int.TryParse(p.GetValueOrDefault("peak"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var peak))
        {
            return null;
        }

        var detail = p.Where(pair => pair.Key.StartsWith(DetailPrefix, StringComparison.Ordinal))
            .ToDictionary(pair => pair.Key[DetailPrefix.Length..], pair => pair.Value, StringComparer.Ordinal);
        return new PhaseRecord(id, p.GetValueOrDefault("parent"), entry.Subject, ms, peak, detail);
    }
}
