namespace Garneno.Core.Syslog;

/// <summary>
/// Raised by <see cref="SyslogLineSpool"/> the moment it falls silent on a disk failure, distinct
/// from it simply filling up at <see cref="SyslogSpoolCapReachedEventArgs"/>.
/// </summary>
/// <remarks>
/// A full disk is a condition the user asked the budget to bound, so that toast would be noise; a
/// fault is something the user has done nothing to deserve, and leaving it unsaid is what lets a
/// compliance archive silently lose the evidence it exists to hold. Fires once — the spool stops
/// trying on the way out.
/// </remarks>
public sealed class SyslogSpoolFaultedEventArgs(string directory, string reason, long bytesWritten)
    : EventArgs
{
    /// <summary>The directory the spool segments live in.</summary>
    public string Directory { get; } = directory;

    /// <summary>A human-readable description of the failure, for the toast and the log.</summary>
    public string Reason { get; } = reason;

    /// <summary>Bytes accepted before the fault stopped further writes.</summary>
    public long BytesWritten { get; } = bytesWritten;
}
