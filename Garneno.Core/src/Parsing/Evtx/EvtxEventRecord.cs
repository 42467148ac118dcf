namespace Garneno.Core.Parsing.Evtx;

using System.Collections.Generic;
using NodaTime;

// One decoded event in an EVTX (Windows Vista event log) file: its record id and
// written time, the system fields of the event, and the EventData name/value pairs.
public sealed record EvtxEventRecord(
    long EventRecordId,
    Instant? WrittenTime,
    string? Provider,
    int? EventId,
    byte? Level,
    Instant? TimeCreated,
    string? Channel,
    string? Computer,
    string? ActivityId,
    string? UserId,
    IReadOnlyList<KeyValuePair<string, string>> EventData);
