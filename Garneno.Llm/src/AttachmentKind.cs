namespace Garneno.Llm;

/// <summary>
/// Kind of content attached to a chat turn.
/// </summary>
public enum AttachmentKind
{
    /// <summary>
    /// Text is the zero value, so an unset kind reads as Text.
    /// </summary>
    Text,
    Image,
    Pdf
}
