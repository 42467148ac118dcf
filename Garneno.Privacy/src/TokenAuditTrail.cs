using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Garneno.Privacy;

/// <summary>
/// Thread-safe collector of every <see cref="TokenAuditEntry"/> produced
/// during tokenization. The audit trail answers "what exactly did you see,
/// exactly how, and where?" — the artifact an operator reads when reconciling
/// an inline tokenization against a downstream log/SIEM.
/// </summary>
/// <remarks>
/// <para>
/// <b>Raw-content contract — read this before wiring the trail to anything
/// attached.</b> Each entry carries the exact <see cref="TokenAuditEntry.OriginalValue"/>
/// (PII!). The trail itself never writes the artifact anywhere on its own — it is
/// in-process state. Serializing <see cref="ToJson"/> to a file produces a
/// document that needs the same handling rules as the raw log it was generated
/// from (access control, retention, redaction in code reviews, etc.). Requiring
/// an explicit <c>ToJson()</c> call to move the artifact off the local heap is
/// what keeps "an audit entry exists in memory" from silently turning into
/// "raw PII is now hitting your telemetry pipeline".
/// </para>
/// </remarks>
public sealed class TokenAuditTrail
{
    /// <summary>
    /// A bag keeps no insertion order and nothing here removes entries, so both exports re-sort by
    /// DetectedAt and the trail only grows.
    /// </summary>
    private readonly ConcurrentBag<TokenAuditEntry> _entries = [];

    /// <summary>Number of audit entries on record.</summary>
    public int Count => _entries.Count;

    /// <summary>Creates an empty audit trail.</summary>
    public TokenAuditTrail()
    {
    }

    /// <summary>
    /// Record a single tokenization finding. May be called from any worker
    /// thread; the underlying <see cref="ConcurrentBag{T}"/> handles concurrent
    /// producers without a lock.
    /// </summary>
    public void Record(TokenAuditEntry entry)
    {
        // Rejecting null here means the sort keys and field reads in both exports never meet a
        // null entry.
        ArgumentNullException.ThrowIfNull(entry);
        _entries.Add(entry);
    }

    /// <summary>
    /// Read-only snapshot of every entry currently on record, in no particular
    /// order.
    /// </summary>
    public IReadOnlyList<TokenAuditEntry> Snapshot()
        => Array.AsReadOnly(_entries.ToArray());

    /// <summary>
    /// JSON of the trail sorted by <see cref="TokenAuditEntry.DetectedAt"/>.
    /// The sort makes the serialization order independent of producer thread
    /// interleaving, which helps an analyst diffing two exports.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(
        _entries.OrderBy(e => e.DetectedAt).ToList(),
        AuditJsonContext.Default.ListTokenAuditEntry);

    /// <summary>
    /// Operator-readable text dump. One line per detection, oriented for a
    /// terminal scrollback session. Long values are truncated with an
    /// ellipsis so one long URL-credentials string or a 600-byte PEM block
    /// doesn't destroy the column layout — operators wanting the full raw
    /// spans should use <see cref="ToJson"/>.
    /// </summary>
    public string ToSummaryText()
    {
        // Sorting takes one copy of the bag, so the empty check and every row describe the same
        // moment while other threads keep recording. Entries with equal DetectedAt keep the bag's
        // enumeration order, which can vary between runs.
        var entries = _entries.OrderBy(e => e.DetectedAt).ToList();
        if (entries.Count == 0)
        {
            return "No tokenizations recorded.";
        }

        var sb = new StringBuilder();
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"{"Type",-14} {"Original",-32} {"Fake",-32} {"Conf",6}"));
        // 86 dashes: the four column widths plus the three single-space separators.
        sb.AppendLine(new string('-', 14 + 1 + 32 + 1 + 32 + 1 + 6));
        foreach (var entry in entries)
        {
            var typeLabel = entry.CustomPatternName is null
                ? entry.Type.ToString()
                : string.Create(CultureInfo.InvariantCulture, $"Custom:{entry.CustomPatternName}");
            // Values over 30 characters become their first 27 plus "...", exactly 30, which fits
            // the 32-wide column; a value of exactly 30 prints whole.
            var originalTrunc = entry.OriginalValue.Length > 30
                ? string.Concat(entry.OriginalValue.AsSpan(0, 27), "...")
                : entry.OriginalValue;
            var fakeTrunc = entry.FakeValue.Length > 30
                ? string.Concat(entry.FakeValue.AsSpan(0, 27), "...")
                : entry.FakeValue;
            // P0 scales by 100 and rounds to a whole percent; under the invariant culture a
            // confidence of 0.87 prints as "87 %".
            sb.AppendLine(string.Create(
                CultureInfo.InvariantCulture,
                $"{typeLabel,-14} {originalTrunc,-32} {fakeTrunc,-32} {entry.Confidence,5:P0}"));
        }

        return sb.ToString();
    }
}
