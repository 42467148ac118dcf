/*
 * Immutable value record for one log source, holding positional file metadata and time range plus
 * init-only detection, origin and session details that callers set through object initializers or
 * with-expressions.
 */
using System;

namespace Garneno.Core.Models;

public sealed record LogSource(
    Guid Id,
    string FilePath,
    string DisplayName,
    string Format,
    long ByteLength,
    long LineCount,
    SourceTimezone Timezone,
    DateTimeOffset? TimeRangeStartUtc,
    DateTimeOffset? TimeRangeEndUtc)
{
    /// <summary>
    /// Init-only properties left unset keep their defaults, so the strings are null, confidence is
    /// zero, and Origin and AddedAtUtc hold their type defaults.
    /// </summary>
    public string? DetectedSubtype { get; init; }
    public double DetectionConfidence { get; init; }
    public string? DetectedSubtypeDescription { get; init; }

    public SourceOrigin Origin { get; init; }
    public string? RequestedPath { get; init; }
    public string? ParentArchivePath { get; init; }
    public DateTimeOffset AddedAtUtc { get; init; }
    public int SessionGeneration { get; init; }
    public Guid? DuplicateOfSourceId { get; init; }
}
