namespace Garneno.Llm;

/// <summary>
/// Exception for LLM server errors (5xx). Subclass of <see cref="LlmException"/>
/// carrying the HTTP status code.
/// </summary>
public sealed class LlmServerException : LlmException
{
    /// <summary>
    /// Parameterless, message-only and inner-exception forms leave the status code to whatever
    /// LlmException sets by default; only the status-code overload records one.
    /// </summary>
    public LlmServerException() { }

    public LlmServerException(string message) : base(message) { }

    public LlmServerException(string message, Exception innerException)
        : base(message, innerException) { }

    /// <summary>
    /// Creates an exception with an HTTP status code.
    /// </summary>
    public LlmServerException(string message, int statusCode)
        : base(message, statusCode) { }
}
