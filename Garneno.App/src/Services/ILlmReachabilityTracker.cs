namespace Garneno.App.Services;

/// <summary>
/// App-level reachability tracker over LLM call outcomes — a singleton the
/// AI-chat call-site wrapper pushes <c>MarkReachable</c>/<c>MarkFailure</c>
/// to. No persisted stamp: this is shell-transient state, not workspace data.
/// </summary>
public interface ILlmReachabilityTracker
{
    /// <summary>
    /// IsReachable is transient state only; it starts fresh each launch because nothing is
    /// persisted.
    /// </summary>
    bool IsReachable { get; }

    /// <summary>Human-readable reason for the current reachability state
    /// (empty when reachable).</summary>
    string LastFailureReason { get; }

    /// <summary>UTC timestamp of the last successful / failed call, null
    /// if never.</summary>
    DateTimeOffset? LastSuccessUtc { get; }
    /// <summary>
    /// The success and failure timestamps are independent, so the newer one decides which outcome
    /// came last.
    /// </summary>
    DateTimeOffset? LastFailureUtc { get; }

    /// <summary>Fires on any reachability-state transition.</summary>
    event EventHandler? StateChanged;

    /// <summary>Fires for each observed outcome reported through
    /// <see cref="MarkReachable"/>/<see cref="MarkFailure"/>.</summary>
    event EventHandler<LlmOutcomeEventArgs>? OutcomeObserved;

    void MarkReachable();
    /// <summary>
    /// Every failed LLM call is reported here, and OutcomeObserved fires for each one even when the
    /// reachability state does not change.
    /// </summary>
    void MarkFailure(Exception ex);
}
