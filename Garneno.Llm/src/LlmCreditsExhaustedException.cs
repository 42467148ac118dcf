namespace Garneno.Llm;

/// <summary>
/// Exception thrown when the LLM provider account has insufficient credits (HTTP 402).
/// </summary>
public sealed class LlmCreditsExhaustedException : LlmException
{
    /// <summary>Creates a new <see cref="LlmCreditsExhaustedException"/> with an empty message.</summary>
    public LlmCreditsExhaustedException() : base() { }

    /// <summary>Creates a new <see cref="LlmCreditsExhaustedException"/> with a descriptive message.</summary>
    public LlmCreditsExhaustedException(string message) : base(message) { }

    /// <summary>Creates a new <see cref="LlmCreditsExhaustedException"/> with a message and inner exception.</summary>
    public LlmCreditsExhaustedException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>Creates a new <see cref="LlmCreditsExhaustedException"/> with a message and status code.</summary>
    public LlmCreditsExhaustedException(string message, int statusCode) : base(message, statusCode) { }
}
