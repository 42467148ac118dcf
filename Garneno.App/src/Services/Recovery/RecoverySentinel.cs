/*
 * Immutable record of process ID, stamp, session ID and start time, compared by value.
 */
namespace Garneno.App.Services.Recovery;

public sealed record RecoverySentinel(
    int ProcessId,
    string Stamp,
    Guid SessionId,
    DateTimeOffset SessionStartedUtc);
