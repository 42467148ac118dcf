namespace Garneno.Core.Syslog;

/// <summary>
/// Raised by <see cref="SyslogLineSpool"/> the moment it stops accepting data because its byte
/// budget (<see cref="SyslogLineSpool.MaxBytes"/>) is exhausted.
/// </summary>
/// <remarks>
/// Fires once per cap hit — the spool clears its running hash on the way out, so this cannot
/// re-fire while it stays capped. It is the consumer's one-shot handle to learn that data is now
/// being discarded without having to poll; <c>AppViewModel</c> uses it to pull the log tab to the
/// front once per syslog run.
/// </remarks>
public sealed class SyslogSpoolCapReachedEventArgs(string directory, long bytesWritten) : EventArgs
{
    /// <summary>The directory the spool segments live in.</summary>
    public string Directory { get; } = directory;

    /// <summary>Bytes accepted before the cap stopped further writes.</summary>
    public long BytesWritten { get; } = bytesWritten;
}
