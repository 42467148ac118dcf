namespace Garneno.Core.Syslog;

/// <summary>The transport a syslog line arrived over.</summary>
public enum SyslogTransport
{
    Udp,
    Tcp,
}

/// <summary>Outcome of the listener's last start; the second names are the same states as the status bar spells them.</summary>
public enum SyslogBindState
{
    Stopped,
    Listening,
    ListeningWithBindFailures,
    TotalBindFailure,

    Partial = ListeningWithBindFailures,
    Failed = TotalBindFailure,
}

/// <summary>One transport that could not bind its port, and why.</summary>
public sealed record SyslogBindFailure(string Transport, int Port, string Reason);

/// <summary>Receives syslog over UDP and TCP and raises each parsed line.</summary>
public interface ISyslogListener : IAsyncDisposable
{
    bool IsListening { get; }

    SyslogBindState BindState { get; }

    IReadOnlyList<SyslogBindFailure> BindFailures { get; }

    event EventHandler<SyslogLineEventArgs>? LineReceived;

    /// <summary>Binds the requested ports (0 skips a transport); <paramref name="yearHint"/> completes year-less timestamps.</summary>
    Task StartAsync(int udpPort, int tcpPort, Guid sourceId, int yearHint, CancellationToken ct);

    Task StopAsync();
}

/// <summary>Per-sender counters of the received syslog stream.</summary>
public interface ISyslogSourceTracker
{
    int TotalSources { get; }

    /// <summary>Lines from senders past the tracking cap.</summary>
    long OverflowedLineCount { get; }

    IReadOnlyList<SyslogSourceStat> Snapshot();

    void Reset();
}

/// <summary>Writes the received syslog stream to size-capped segment files.</summary>
public interface ISyslogDiskSpooler
{
    event EventHandler<SyslogSpoolCapReachedEventArgs>? SessionCapReached;

    event EventHandler<SyslogSpoolFaultedEventArgs>? SessionFaulted;

    bool IsActive { get; }

    string? ActiveDirectory { get; }

    long BytesWritten { get; }

    long DroppedLineCount { get; }

    bool CapReached { get; }

    int SegmentCount { get; }

    long CapBytes { get; }

    string? FaultedReason { get; }

    void BeginSession(string directory, long capBytes);

    Task EndSessionAsync();

    Task FlushAsync();

    IReadOnlyList<SyslogSpoolSegmentSnapshot> SnapshotSegments();
}

/// <summary>The in-memory ring of the most recent received syslog lines.</summary>
public interface ISyslogCaptureBuffer
{
    /// <summary>Lines held now.</summary>
    int Count { get; }

    /// <summary>Lines received since the buffer was created.</summary>
    long TotalReceived { get; }

    /// <summary>Whether older lines have been evicted to respect the caps.</summary>
    bool HasWrapped { get; }

    int MaxLines { get; }

    long MaxBytes { get; }

    /// <summary>Approximate bytes of the held lines.</summary>
    long BufferedBytes { get; }

    /// <summary>The held lines, oldest first.</summary>
    IReadOnlyList<SyslogLineEventArgs> Snapshot();

    /// <summary>Sets new caps, evicting the oldest lines that no longer fit.</summary>
    void UpdateCaps(int maxLines, long maxBytes);
}
