namespace Garneno.Llm;

/// <summary>One turn of a conversation: "user" or "assistant", its text and any attachments.</summary>
public sealed record ChatMessage(string Role, string Content, IReadOnlyList<ChatAttachment>? Attachments = null)
{
    public const string UserRole = "user";
    public const string AssistantRole = "assistant";

    public static ChatMessage User(string content, IReadOnlyList<ChatAttachment>? attachments = null)
        => new(UserRole, content, attachments);

    public static ChatMessage Assistant(string content) => new(AssistantRole, content);
}
