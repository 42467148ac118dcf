/*
 * Keeps audit entries in an in-memory list behind one lock, so appends, snapshots and rendering
 * from different threads see a consistent list. AppendAsync stores the entry, notifies EntryAdded
 * subscribers outside the lock and completes synchronously, while RenderMarkdown turns the session
 * id and entries into a header plus one bullet per entry.
 */
using System.Globalization;
using System.Text;
using Garneno.Core.Audit;

namespace Garneno.App.Bench;

/// <summary>
/// Deterministic in-memory <see cref="IAuditLog"/> for bench: BeginSession,
/// AppendAsync, EntryAdded, and RenderMarkdown — no disk.
/// </summary>
internal sealed class BenchAuditLog : IAuditLog
{
    private readonly Lock _gate = new();
    private readonly List<AuditEntry> _entries = [];
    private Guid _sessionId;

    /// <inheritdoc />
    public event EventHandler<AuditEntryEventArgs>? EntryAdded;

    /// <inheritdoc />
    public IReadOnlyList<AuditEntry> Entries
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so callers can enumerate it while other threads keep appending.
                return [.. _entries];
            }
        }
    }

    /// <inheritdoc />
    public string? CurrentSessionFilePath => null;

    /// <inheritdoc />
    public void BeginSession(Guid sessionId)
    {
        lock (_gate)
        {
            // Only labels the rendered header; entries already stored are kept, not cleared.
            _sessionId = sessionId;
        }
    }

    /// <inheritdoc />
    public Task AppendAsync(AuditEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_gate)
        {
            _entries.Add(entry);
        }

        try
        {
            // Handlers run after the lock is released, and a throwing handler is swallowed so the
            // append still counts as done.
            EntryAdded?.Invoke(this, new AuditEntryEventArgs(entry));
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // Subscriber failure does not block the async chain.
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public string RenderMarkdown()
    {
        var sb = new StringBuilder();
        lock (_gate)
        {
            // Header count and entry lines are read under the same lock, so they always agree.
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"# Bench audit log (session {_sessionId}, {_entries.Count} entries)");
            foreach (var e in _entries)
            {
                sb.AppendLine(CultureInfo.InvariantCulture,
                    $"- {e.TimestampUtc:O} [{e.Category}/{e.Action}] {e.Subject}");
            }
        }

        return sb.ToString();
    }
}
