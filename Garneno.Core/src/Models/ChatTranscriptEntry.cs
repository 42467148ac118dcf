namespace Garneno.Core.Models;

/// <summary>
/// One persistable, timestamped chat transcript line. <see cref="Kind"/>
/// distinguishes the type of entry.
/// </summary>
public sealed record ChatTranscriptEntry(
    DateTimeOffset TimestampUtc,
    string Role,
    string Content,
    ChatTranscriptKind Kind = ChatTranscriptKind.Answer);
