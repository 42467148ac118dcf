namespace Garneno.Core.Models;

/// <summary>The kind of one transcript turn; the second names are the same kinds as other callers spell them.</summary>
public enum ChatTranscriptKind
{
    Answer,
    User,
    Notice,

    Assistant = Answer,
    UserMessage = User,
    SystemNotice = Notice,
    AssistantNote = Notice,
}
