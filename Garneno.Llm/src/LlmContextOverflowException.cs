namespace Garneno.Llm;

/// <summary>
/// Exception thrown when the input exceeds the model's context window
/// (HTTP 400 with override-context hint).
/// </summary>
public sealed class LlmContextOverflowException : LlmException
{
    /// <summary>Creates a new <see cref="LlmContextOverflowException"/> with an empty message.</summary>
    public LlmContextOverflowException() : base() { }

    /// <summary>Creates a new <see cref="LlmContextOverflowException"/> with a descriptive message.</summary>
    public LlmContextOverflowException(string message) : base(message) { }

    /// <summary>Creates a new <see cref="LlmContextOverflowException"/> with a message and inner exception.</summary>
    public LlmContextOverflowException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>Creates a new <see cref="LlmContextOverflowException"/> with a message and status code.</summary>
    public LlmContextOverflowException(string message, int statusCode) : base(message, statusCode) { }
}
