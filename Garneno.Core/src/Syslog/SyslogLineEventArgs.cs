using System.Net;
using Garneno.Core.Models;

namespace Garneno.Core.Syslog;

/// <summary>
/// Payload raised by <see cref="ISyslogListener.LineReceived"/> for every line that arrives on the
/// wire, carrying the sender's address so the caller can track source IPs.
/// </summary>
public sealed class SyslogLineEventArgs(LogLine line, IPAddress? remoteAddress, SyslogTransport transport, string? raw = null)
    : EventArgs
{
    /// <summary>The parsed log line.</summary>
    public LogLine Line { get; } = line;

    /// <summary>
    /// The sender's IP address. <see langword="null"/> when the peer endpoint is unreadable
    /// (for example a UDP datagram whose <c>RemoteEndPoint</c> could not be captured).
    /// </summary>
    public IPAddress? RemoteAddress { get; } = remoteAddress;

    /// <summary>Which transport carried the line.</summary>
    public SyslogTransport Transport { get; } = transport;

    /// <summary>The line as received (priority, stamp and host included); the parsed text when
    /// the raiser held no other.</summary>
    public string Raw { get; } = raw ?? line.Text;
}
