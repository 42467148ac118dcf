using System;

namespace Garneno.Core.Parsing;

/// <summary>
/// The fields of a NetScaler audit line: the <c>NSIP</c>, the timestamp, and the body fields
/// <c>Host</c>, <c>PacketEngine</c>, <c>Partition</c>, <c>Feature</c>, <c>EventClass</c>,
/// <c>MessageId</c> and the message text.
/// </summary>
public readonly record struct NetScalerAuditFields(
    string Nsip,
    DateTimeOffset TimestampUtc,
    string Host,
    string PacketEngine,
    string Partition,
    string Feature,
    string EventClass,
    long MessageId,
    string Message);
