namespace Garneno.Core.Audit;

/// <summary>
/// One audit record: when, the area (<c>llm</c>, <c>chat</c>, <c>file</c>, …), what happened, to
/// what, and optional string details.
/// </summary>
public sealed record AuditEntry(
    DateTimeOffset TimestampUtc,
    string Category,
    string Action,
    string Subject,
    IReadOnlyDictionary<string, string>? Payload = null);

/// <summary>Raised for each entry appended to an <see cref="IAuditLog"/>.</summary>
public sealed class AuditEntryEventArgs(AuditEntry entry) : EventArgs
{
    public AuditEntry Entry { get; } = entry;
}

/// <summary>Raised when the bounded in-memory mirror evicts its oldest entries.</summary>
public sealed class AuditEntriesTrimmedEventArgs(IReadOnlyList<AuditEntry> removedEntries) : EventArgs
{
    /// <summary>The evicted entries, oldest first.</summary>
    public IReadOnlyList<AuditEntry> RemovedEntries { get; } = removedEntries;

    public int RemovedCount => RemovedEntries.Count;
}

/// <summary>One row of the audit-log panel.</summary>
public sealed class AuditEntryRow(AuditEntry entry)
{
    public AuditEntry Entry { get; } = entry;

    public string TimestampUtc { get; } = entry.TimestampUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    public string Category => Entry.Category;

    public string Action => Entry.Action;

    public string Subject => Entry.Subject;

    /// <summary>The payload as <c>key=value</c> pairs.</summary>
    public string Details { get; } = entry.Payload is { Count: > 0 } payload
        ? string.Join("; ", payload.Select(p => $"{p.Key}={p.Value}"))
        : string.Empty;
}
