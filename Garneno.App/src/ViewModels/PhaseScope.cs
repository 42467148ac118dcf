using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;

namespace Garneno.App.ViewModels;

/// <summary>
/// One timed phase of a load or analysis (type detection, first pass, dump populate…): started as
/// a root or as a child of another phase, it collects string details and, when disposed, appends
/// its <see cref="PhaseRecord"/> (name, parent, duration, details) to the audit log, where the
/// load bench and the diagnostics read the phase tree back.
/// </summary>
public sealed class PhaseScope : IDisposable
{
    private readonly TimeProvider _time;
    private readonly IAuditLog _auditLog;
    private readonly long _started;
    private readonly Dictionary<string, string> _detail = new(StringComparer.Ordinal);
    private bool _disposed;

    private PhaseScope(string name, string? parentPhaseId, TimeProvider time, IAuditLog auditLog)
    {
        Name = name;
        ParentPhaseId = parentPhaseId;
        _time = time;
        _auditLog = auditLog;
        _started = time.GetTimestamp();
    }

    public string PhaseId { get; } = Guid.NewGuid().ToString("N");

    public string? ParentPhaseId { get; }

    public string Name { get; }

    public static PhaseScope StartRoot(string name, TimeProvider time, IAuditLog auditLog)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(auditLog);
        return new PhaseScope(name, null, time, auditLog);
    }

    public PhaseScope StartChild(string name) => new(name, PhaseId, _time, _auditLog);

    public void SetDetail(string key, string value) => _detail[key] = value;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        var record = new PhaseRecord(
            PhaseId, ParentPhaseId, Name, _time.GetElapsedTime(_started).TotalMilliseconds, PeakConcurrency: 1,
            new Dictionary<string, string>(_detail, StringComparer.Ordinal));
        // Not awaited: a phase ends inside the work it times and must not wait for the write.
        _ = _auditLog.AppendAsync(AuditPayloadCodec.EncodePhase(record, _time.GetUtcNow()));
    }
}
