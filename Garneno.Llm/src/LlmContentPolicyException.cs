namespace Garneno.Llm;

/// <summary>
/// Exception thrown when the LLM provider refused to process the request because it
/// violated the provider's content policy / usage guidelines (HTTP 403 with the
/// OpenRouter <c>Content policy violation: the user query violates our usage
/// guidelines</c> body signature).
/// </summary>
/// <remarks>
/// <para>
/// <b>Distinct from <see cref="LlmAuthException"/>:</b> both are HTTP 403, but
/// content-policy refusals classify as <c>LlmErrorKind.ContentPolicy</c> rather than
/// <c>Auth</c>.
/// </para>
/// <para>
/// Carries <see cref="RefusalCategory"/> and <see cref="RefusalExplanation"/> so a
/// user-facing message can name the specific usage-guideline violation.
/// </para>
/// </remarks>
public sealed class LlmContentPolicyException : LlmException
{
    /// <summary>Creates a new <see cref="LlmContentPolicyException"/> with an empty message.</summary>
    public LlmContentPolicyException() : base() { }

    /// <summary>Creates a new <see cref="LlmContentPolicyException"/> with a descriptive message.</summary>
    public LlmContentPolicyException(string message) : base(message) { }

    /// <summary>Creates a new <see cref="LlmContentPolicyException"/> with a message and inner exception.</summary>
    public LlmContentPolicyException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>Creates a new <see cref="LlmContentPolicyException"/> with message and HTTP status code.</summary>
    public LlmContentPolicyException(string message, int statusCode) : base(message, statusCode) { }

    /// <summary>Creates a new <see cref="LlmContentPolicyException"/> with message, status code, and structured refusal fields.</summary>
    public LlmContentPolicyException(string message, int statusCode, string? refusalCategory, string? refusalExplanation)
        : base(message, statusCode)
    {
        // Only this overload fills the refusal fields. Every other constructor leaves both null,
        // so a user-facing message must handle a missing category and a missing explanation.
        RefusalCategory = refusalCategory;
        // Either value may be null even here, because the parameters are nullable.
        RefusalExplanation = refusalExplanation;
    }

    /// <summary>Refusal category reported by the provider.</summary>
    public string? RefusalCategory { get; }

    /// <summary>Provider's human-readable explanation of what triggered the refusal.</summary>
    public string? RefusalExplanation { get; }
}
