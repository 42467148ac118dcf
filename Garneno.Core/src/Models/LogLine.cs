namespace Garneno.Core.Models;

/// <summary>
/// Identity of one line within a source.
/// </summary>
public sealed record LineRef(Guid SourceId, long LineNumber);

/// <summary>
/// One line of a source: its reference, the original text, and optional
/// timestamp, severity and template id.
/// </summary>
public sealed record LogLine(
    LineRef Ref,
    string Text,
    DateTimeOffset? TimestampUtc,
    string? TimestampRaw,
    Severity? Severity = null,
    int? TemplateId = null);
