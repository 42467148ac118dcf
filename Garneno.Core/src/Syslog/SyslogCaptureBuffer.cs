namespace Garneno.Core.Syslog;

/// <summary>
/// Keeps the most recent received syslog lines in memory, bounded by a line count and an
/// approximate byte size; the oldest lines are evicted first.
/// </summary>
public sealed class SyslogCaptureBuffer : ISyslogCaptureBuffer
{
    private const int PerLineOverheadBytes = 64;

    private readonly Lock _gate = new();
    private readonly Queue<(SyslogLineEventArgs Line, long Bytes)> _lines = new();
    private int _maxLines;
    private long _maxBytes;
    private long _bufferedBytes;
    private long _totalReceived;
    private bool _hasWrapped;

    /// <remarks><paramref name="timeProvider"/> is accepted for the container's registration; the ring keeps no clock.</remarks>
    public SyslogCaptureBuffer(ISyslogListener listener, TimeProvider timeProvider, int maxLines, long maxBytes)
    {
        ArgumentNullException.ThrowIfNull(listener);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxLines);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        _maxLines = maxLines;
        _maxBytes = maxBytes;
        listener.LineReceived += (_, e) => Add(e);
    }

    public int Count { get { lock (_gate) return _lines.Count; } }

    public long TotalReceived => Interlocked.Read(ref _totalReceived);

    public bool HasWrapped { get { lock (_gate) return _hasWrapped; } }

    public int MaxLines { get { lock (_gate) return _maxLines; } }

    public long MaxBytes { get { lock (_gate) return _maxBytes; } }

    public long BufferedBytes { get { lock (_gate) return _bufferedBytes; } }

    public IReadOnlyList<SyslogLineEventArgs> Snapshot()
    {
        lock (_gate)
            return _lines.Select(l => l.Line).ToArray();
    }

    public void UpdateCaps(int maxLines, long maxBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxLines);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        lock (_gate)
        {
            _maxLines = maxLines;
            _maxBytes = maxBytes;
            Evict();
        }
    }

    private void Add(SyslogLineEventArgs line)
    {
        long bytes = PerLineOverheadBytes + 2L * line.Line.Text.Length;
        Interlocked.Increment(ref _totalReceived);
        lock (_gate)
        {
            _lines.Enqueue((line, bytes));
            _bufferedBytes += bytes;
            Evict();
        }
    }

    /// <summary>Drops the oldest lines beyond the caps; the newest line always stays. Caller holds the lock.</summary>
    private void Evict()
    {
        while (_lines.Count > 1 && (_lines.Count > _maxLines || _bufferedBytes > _maxBytes))
        {
            _bufferedBytes -= _lines.Dequeue().Bytes;
            _hasWrapped = true;
        }
    }
}
