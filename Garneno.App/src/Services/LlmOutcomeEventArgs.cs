namespace Garneno.App.Services;

/// <summary>The outcome of one LLM call as the reachability tracker observed it: a success, or a
/// failure with its kind and, for a rate limit, how long the server asked to wait.</summary>
public sealed class LlmOutcomeEventArgs : EventArgs
{
    private LlmOutcomeEventArgs(bool success, DegradedReason? failureKind, TimeSpan? retryAfter)
    {
        Success = success;
        FailureKind = failureKind;
        RetryAfter = retryAfter;
    }

    public bool Success { get; }

    public DegradedReason? FailureKind { get; }

    public TimeSpan? RetryAfter { get; }

    public static LlmOutcomeEventArgs ForSuccess() => new(true, null, null);

    public static LlmOutcomeEventArgs ForFailure(DegradedReason kind, TimeSpan? retryAfter) => new(false, kind, retryAfter);
}
