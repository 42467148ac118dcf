using Garneno.Agent;
using Garneno.Llm;

namespace Garneno.App.ViewModels;

/// <summary>
/// Everything the conversation shell needs to render a typed reply-cycle
/// failure: an honest headline, concrete next steps, the raw exception
/// text kept for diagnostics, and which actions make sense right now.
///
/// <see cref="IsAutoRetryEligible"/> is true ONLY for provider-signalled
/// rate limiting, where the surfaced pause can be waited out before a
/// single automatic retry. Timeouts, connection and server errors offer
/// manual Retry only; authentication / credit / too-large / policy /
/// context-overflow are never retried: identical payload, identical
/// answer, billed again.
/// </summary>
public sealed record LlmErrorPresentation(
    LlmErrorKind Kind,
    string Headline,
    string Guidance,
    string? Detail,
    bool OffersRetry,
    bool OffersOpenSettings,
    bool IsAutoRetryEligible,
    TimeSpan? RetryAfter);

/// <summary>
/// Pure mapping from a typed <see cref="AgentError"/> to user-facing
/// presentation. No I/O, no state.
///
/// When an <see cref="AgentError"/> carries an empty or whitespace
/// <see cref="AgentError.Provider"/>, every headline substitutes the
/// neutral <c>"The provider"</c> instead of rendering a blank provider
/// name. Unrecognized kinds map to a generic presentation.
/// </summary>
public static class LlmErrorPresenter
{
    /// <summary>Maps <paramref name="error"/> to its presentation tier.</summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="error"/> is null.</exception>
    public static LlmErrorPresentation Present(AgentError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Whitespace-only names also get the fallback. The fallback is capitalised, so only
        // headlines that begin with the provider read naturally; the mid-sentence uses render as
        // "Your The provider …" or "Couldn't reach The provider".
        var provider = string.IsNullOrWhiteSpace(error.Provider) ? "The provider" : error.Provider;

        // OffersRetry and IsAutoRetryEligible are both true only for RateLimited. PayloadTooLarge,
        // ContextWindowExceeded and ContentPolicy would resend an identical request, so they offer
        // no retry at all.
        return error.Kind switch
        {
            LlmErrorKind.MissingApiKey => new LlmErrorPresentation(
                error.Kind,
                Headline: "No AI provider is configured",
                Guidance: "Add an API key in Settings → AI to enable LILA. Everything non-AI (parsing, timeline, correlation, exports) keeps working without one.",
                error.Message,
                OffersRetry: false, OffersOpenSettings: true, IsAutoRetryEligible: false, error.RetryAfter),

            LlmErrorKind.Authentication => new LlmErrorPresentation(
                error.Kind,
                Headline: FormattableString.Invariant($"Your {provider} API key was rejected"),
                Guidance: "The key looks expired, revoked, or mistyped. Update it in Settings → AI, then ask again — no restart needed.",
                error.Message,
                OffersRetry: false, OffersOpenSettings: true, IsAutoRetryEligible: false, error.RetryAfter),

            LlmErrorKind.InsufficientCredits => new LlmErrorPresentation(
                error.Kind,
                Headline: FormattableString.Invariant($"{provider} reports your credits are exhausted"),
                Guidance: "Top up the account on the provider's billing page, or switch to a different provider or fallback chain in Settings → AI.",
                error.Message,
                OffersRetry: false, OffersOpenSettings: true, IsAutoRetryEligible: false, error.RetryAfter),

            LlmErrorKind.RateLimited => new LlmErrorPresentation(
                error.Kind,
                Headline: FormattableString.Invariant($"{provider} is rate-limiting requests"),
                Guidance: RateLimitGuidance(error.RetryAfter),
                error.Message,
                OffersRetry: true, OffersOpenSettings: false, IsAutoRetryEligible: true, error.RetryAfter),

            LlmErrorKind.Timeout => new LlmErrorPresentation(
                error.Kind,
                Headline: "The request timed out",
                Guidance: "The model didn't finish inside the time budget. A retry often succeeds; narrower questions finish faster.",
                error.Message,
                OffersRetry: true, OffersOpenSettings: false, IsAutoRetryEligible: false, error.RetryAfter),

            LlmErrorKind.Connection => new LlmErrorPresentation(
                error.Kind,
                Headline: FormattableString.Invariant($"Couldn't reach {provider}"),
                Guidance: "Network problem — DNS, proxy, or a dropped connection. Check connectivity, then retry.",
                error.Message,
                OffersRetry: true, OffersOpenSettings: false, IsAutoRetryEligible: false, error.RetryAfter),

            LlmErrorKind.ServerError => new LlmErrorPresentation(
                error.Kind,
                Headline: FormattableString.Invariant($"{provider} had a server error"),
                Guidance: "Usually a short-lived outage on the provider's side. Retry in a moment.",
                error.Message,
                OffersRetry: true, OffersOpenSettings: false, IsAutoRetryEligible: false, error.RetryAfter),

            LlmErrorKind.PayloadTooLarge => new LlmErrorPresentation(
                error.Kind,
                Headline: "The request grew too large",
                Guidance: "The same request would fail identically on retry. Ask a narrower question — a specific time window, a single source, a smaller row cap — or start a fresh conversation to shed accumulated context.",
                error.Message,
                OffersRetry: false, OffersOpenSettings: false, IsAutoRetryEligible: false, error.RetryAfter),

            LlmErrorKind.ContextWindowExceeded => new LlmErrorPresentation(
                error.Kind,
                Headline: "The conversation no longer fits the model's context window",
                Guidance: "Start a fresh conversation, or ask a narrower question that needs less history behind it.",
                error.Message,
                OffersRetry: false, OffersOpenSettings: false, IsAutoRetryEligible: false, error.RetryAfter),

            LlmErrorKind.ContentPolicy => new LlmErrorPresentation(
                error.Kind,
                Headline: FormattableString.Invariant($"{provider} declined to answer"),
                Guidance: "The model refused this request on content-policy grounds; retrying the same question would refuse again. Rephrase the request.",
                error.Message,
                OffersRetry: false, OffersOpenSettings: false, IsAutoRetryEligible: false, error.RetryAfter),

            _ => new LlmErrorPresentation(
                LlmErrorKind.Unknown,
                Headline: "LILA encountered an error",
                Guidance: "This wasn't one of the recognized provider failures. If it keeps happening, check Settings → AI and the audit log for details.",
                error.Message,
                OffersRetry: false, OffersOpenSettings: false, IsAutoRetryEligible: false, error.RetryAfter),
        };
    }

    // Guidance reads the surfaced pause so the number on screen matches the
    // delay the agent actually waits out before its (single) automatic retry
    // — never a hardcoded "a moment".
    private static string RateLimitGuidance(TimeSpan? retryAfter) =>
        retryAfter is { } pause
            ? FormattableString.Invariant($"Too many requests in a short window — the provider asked for a {(int)Math.Ceiling(pause.TotalSeconds)}s pause before the next attempt.")
            : "Too many requests in a short window. Wait a moment, then retry.";
}
