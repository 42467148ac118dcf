using System.Collections.Concurrent;

namespace Garneno.Core.Syslog;

/// <summary>
/// One row of the syslog Source tab: a distinct sender address, how many log lines it has produced,
/// and when it was first and last heard from. A snapshot — it does not track further activity.
/// </summary>
public sealed record SyslogSourceStat(
    string Address,
    long Count,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    SyslogTransport LastTransport);
