namespace Garneno.Llm;

/// <summary>
/// Raised when a provider rejects a request whose prompt+completion exceed the model's context window
/// (HTTP 400 <c>invalid_request_error</c> "prompt is too long"). Permanent for that prompt — a stage
/// retry or broader fallback chain cannot help — so the conversation loop escalates to stage two and
/// the task runner marks the thread blocked.
/// </summary>
public sealed class LlmRequestTooLargeException : LlmException
{
    /// <summary>
    /// The parameterless form follows the standard exception pattern and carries no status code.
    /// </summary>
    public LlmRequestTooLargeException()
    {
    }

    public LlmRequestTooLargeException(string message) : base(message)
    {
    }

    public LlmRequestTooLargeException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// The status code is stored on the base class; the message-only forms leave it null, so
    /// callers cannot rely on it to detect this case.
    /// </summary>
    public LlmRequestTooLargeException(string message, int statusCode) : base(message, statusCode)
    {
    }
}
