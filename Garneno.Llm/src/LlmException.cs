namespace Garneno.Llm;

/// <summary>
/// Failure of an LLM provider call. <see cref="StatusCode"/> carries the transport-level HTTP status
/// when the failure maps to one (rate limit, auth, network), so callers — and tests — can branch on the
/// cause without parsing the message. It stays null for failures that are not HTTP-shaped.
/// </summary>
public class LlmException : Exception
{
    /// <summary>
    /// The parameterless and message-only forms exist for the standard exception pattern and carry
    /// no status code.
    /// </summary>
    public LlmException()
    {
    }

    public LlmException(string message) : base(message)
    {
    }

    public LlmException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Only this overload sets StatusCode; every other constructor leaves it null, so passing a
    /// code is what marks a failure as HTTP-shaped.
    /// </summary>
    public LlmException(string message, int statusCode) : base(message)
    {
        this.StatusCode = statusCode;
    }

    /// <summary>
    /// The HTTP status code that produced this exception, or null when the failure was not HTTP-shaped.
    /// </summary>
    public int? StatusCode { get; }
}
