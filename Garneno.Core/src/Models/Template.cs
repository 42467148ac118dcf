/*
 * Record bundling a pattern with its occurrence count, sample lines and source ids; severity may
 * be null.
 */
namespace Garneno.Core.Models;

public sealed record Template(
    int Id,
    string Pattern,
    int OccurrenceCount,
    IReadOnlyList<LineRef> SampleLines,
    Severity? Severity,
    IReadOnlySet<Guid> SourceIds);
