/*
 * Defines an immutable value type that carries one logged event's timing, process, operation,
 * path, result and detail values.
 */
namespace Garneno.Core.Parsing;

/// <summary>
/// As a record struct, two instances are equal only when every member matches by value.
/// </summary>
internal readonly record struct ProcmonPmlEvent(
    long Ordinal,
    ulong FileTime,
    DateTimeOffset? TimestampUtc,
    string? ProcessName,
    uint? Pid,
    uint Tid,
    uint EventClass,
    string? Operation,
    string? Path,
    uint ResultCode,
    string? Result,
    ulong Duration,
    string? Detail,
    string? Error,
    bool HeaderUnreadable,
    bool DetailUndecoded);
