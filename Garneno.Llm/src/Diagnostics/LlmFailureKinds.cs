namespace Garneno.Llm.Diagnostics;

/// <summary>Which LLM failures are tied to the model that failed.</summary>
public static class LlmFailureKinds
{
    /// <summary>True for a failure that another model may not have.</summary>
    public static bool IsFailoverWorthy(Exception exception) =>
        LlmErrorClassifier.ClassifyKind(exception) is LlmErrorKind.RateLimited or LlmErrorKind.Server
            or LlmErrorKind.Timeout or LlmErrorKind.Transport or LlmErrorKind.ContextOverflow
            or LlmErrorKind.RequestTooLarge
        || exception is HttpRequestException;
}
