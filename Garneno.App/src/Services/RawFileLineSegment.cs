namespace Garneno.App.Services;

/// <summary>One entry of <see cref="RawFileLineIndex"/>: where a line (or, for an over-long
/// line, one piece of it) sits in the file, its 1-based line number, and whether it continues
/// the line of the segment before it.</summary>
public readonly record struct RawFileLineSegment(long Offset, long Length, long LineNumber, bool IsContinuation);
