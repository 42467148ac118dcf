namespace Garneno.Core.Audit;

/// <summary>The record of what Garneno did in a session, kept in memory and, for the real log, on disk.</summary>
public interface IAuditLog
{
    /// <summary>Raised after each append.</summary>
    event EventHandler<AuditEntryEventArgs>? EntryAdded;

    /// <summary>A snapshot of the entries held in memory, oldest first.</summary>
    IReadOnlyList<AuditEntry> Entries { get; }

    /// <summary>The file the current session is written to; null while there is none.</summary>
    string? CurrentSessionFilePath { get; }

    /// <summary>Starts a new session segment.</summary>
    void BeginSession(Guid sessionId);

    Task AppendAsync(AuditEntry entry, CancellationToken cancellationToken = default);

    /// <summary>The held entries as a Markdown document.</summary>
    string RenderMarkdown();
}

/// <summary>Counters of a log whose in-memory mirror is bounded.</summary>
public interface IAuditCaptureDiagnostics
{
    event EventHandler<AuditEntriesTrimmedEventArgs>? EntriesTrimmed;

    long TotalAppended { get; }

    /// <summary>Entries evicted from the mirror since the session began.</summary>
    long SessionTrimmed { get; }

    long ApproximateMirrorBytes { get; }

    int MirrorCapacity { get; }
}

/// <summary>Bounds of the audit log: mirror size, session files kept, and their maximum age.</summary>
public sealed record AuditMemoryPolicy(int MirrorMaxEntries, int RetentionSessions, int RetentionDays)
{
    public static AuditMemoryPolicy Default { get; } = new(10_000, 10, 30);
}

/// <summary>An audit log that records nothing, for consumers built without one.</summary>
public sealed class NoOpAuditLog : IAuditLog
{
    public static NoOpAuditLog Instance { get; } = new();

    public event EventHandler<AuditEntryEventArgs>? EntryAdded { add { } remove { } }

    public IReadOnlyList<AuditEntry> Entries => [];

    public string? CurrentSessionFilePath => null;

    public void BeginSession(Guid sessionId) { }

    public Task AppendAsync(AuditEntry entry, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public string RenderMarkdown() => string.Empty;
}
