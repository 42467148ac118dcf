using Garneno.Llm.Attachments;

namespace Garneno.Llm;

/// <summary>
/// Exception thrown when an attached file is invalid, unreadable, or too large.
/// The host catches this and translates it into its own user-facing error reply.
/// </summary>
public sealed class LlmAttachmentException : LlmException
{
    /// <summary>The filename of the rejected attachment.</summary>
    public string FileName { get; } = string.Empty;

    /// <summary>Creates a new <see cref="LlmAttachmentException"/> with an empty message.</summary>
    public LlmAttachmentException() : base() { }

    /// <summary>Creates a new <see cref="LlmAttachmentException"/> with a descriptive message.</summary>
    public LlmAttachmentException(string message) : base(message) { }

    /// <summary>Creates a new <see cref="LlmAttachmentException"/> with a message and an inner exception.</summary>
    public LlmAttachmentException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>
    /// Creates a new <see cref="LlmAttachmentException"/> with a typed rejection reason and message.
    /// </summary>
    public LlmAttachmentException(AttachmentRejectionReason reason, string fileName, string message)
        : base(message)
    {
        // Only the two reason-taking constructors set Reason and FileName. The others leave Reason
        // at the enum's default value and FileName empty, so a consumer matching on Reason cannot
        // tell them apart from a rejection with that default reason.
        Reason = reason;
        FileName = fileName;
    }

    /// <summary>
    /// Creates a new <see cref="LlmAttachmentException"/> with a typed rejection reason,
    /// message, and inner exception.
    /// </summary>
    public LlmAttachmentException(AttachmentRejectionReason reason, string fileName, string message, Exception innerException)
        : base(message, innerException)
    {
        // Same assignments as the reason-only overload. The inner exception passes to the base
        // class unchanged.
        Reason = reason;
        FileName = fileName;
    }

    /// <summary>
    /// Typed cause of this rejection — the structured signal downstream consumers
    /// pattern-match on instead of parsing <see cref="Exception.Message"/>.
    /// </summary>
    public AttachmentRejectionReason Reason { get; }
}
