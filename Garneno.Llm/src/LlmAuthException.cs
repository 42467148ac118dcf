namespace Garneno.Llm;

/// <summary>
/// Exception thrown when an LLM provider rejects the API credential (401/403).
/// </summary>
public sealed class LlmAuthException : LlmException
{
    /// <summary>Creates a new <see cref="LlmAuthException"/> with an empty message.</summary>
    public LlmAuthException() : base() { }

    /// <summary>Creates a new <see cref="LlmAuthException"/> with a descriptive message.</summary>
    public LlmAuthException(string message) : base(message) { }

    /// <summary>Creates a new <see cref="LlmAuthException"/> with a message and inner exception.</summary>
    public LlmAuthException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>Creates a new <see cref="LlmAuthException"/> with a message and HTTP status code (e.g. 401/403).</summary>
    public LlmAuthException(string message, int statusCode) : base(message, statusCode) { }
}
