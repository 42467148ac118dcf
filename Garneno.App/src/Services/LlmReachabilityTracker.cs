using System.Globalization;
using Garneno.Llm;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

/// <summary>
/// Thread-safe implementation of <see cref="ILlmReachabilityTracker"/>.
/// Backed by a single <see cref="System.Threading.Lock"/> that serialises
/// state-flips so subscribers see a coherent <see cref="StateChanged"/>
/// stream.
/// </summary>
/// <remarks>
/// <para>
/// The reachability flag only flips to <c>false</c> on transport, auth,
/// rate-limit, server or credits-exhausted signals. Content-policy refusals,
/// context overflows, missing configuration and any exception outside the
/// <see cref="LlmException"/> hierarchy (including
/// <see cref="OperationCanceledException"/>) are ignored.
/// </para>
/// <para>
/// Heal is immediate on success. A failure older than
/// <see cref="UnreachableStickyWindow"/> no longer counts: once the window
/// has lapsed, <see cref="IsReachable"/> reports <c>true</c> again.
/// </para>
/// </remarks>
public sealed partial class LlmReachabilityTracker : ILlmReachabilityTracker
{
    /// <summary>
    /// How long the most recent failure keeps <see cref="IsReachable"/> at
    /// <c>false</c>. Once the last failure is older than this, the tracker
    /// reports reachable again even without a success observation.
    /// </summary>
    public static readonly TimeSpan UnreachableStickyWindow = TimeSpan.FromMinutes(5);

    private readonly System.Threading.Lock _gate = new();
    private readonly TimeProvider _clock;
    private readonly ILogger<LlmReachabilityTracker> _logger;

    private bool _isReachable = true;
    private string? _lastFailureReason;
    private DateTimeOffset? _lastSuccessUtc;
    private DateTimeOffset? _lastFailureUtc;

    public LlmReachabilityTracker(TimeProvider clock, ILogger<LlmReachabilityTracker> logger)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        _clock = clock;
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsReachable
    {
        get
        {
            // The reported value is computed on read and _isReachable is left untouched, so no
            // StateChanged is raised when the window lapses.
            using (_gate.EnterScope())
            {
                // Expired failure: once the last failure is older than the
                // sticky window, report reachable again.
                if (!_isReachable && _lastFailureUtc is { } f &&
                    _clock.GetUtcNow() - f > UnreachableStickyWindow)
                    return true;
                // A success timestamp plays no part here; only the failure's age can override the
                // stored flag.
                return _isReachable;
            }
        }
    }

    /// <inheritdoc />
    public string? LastFailureReason
    {
        get
        {
            using (_gate.EnterScope())
                return _lastFailureReason;
        }
    }

    /// <inheritdoc />
    public DateTimeOffset? LastSuccessUtc
    {
        get
        {
            using (_gate.EnterScope())
                return _lastSuccessUtc;
        }
    }

    /// <inheritdoc />
    public DateTimeOffset? LastFailureUtc
    {
        get
        {
            using (_gate.EnterScope())
                return _lastFailureUtc;
        }
    }

    /// <inheritdoc />
    public event EventHandler? StateChanged;

    /// <inheritdoc />
    public event EventHandler<LlmOutcomeEventArgs>? OutcomeObserved;

    /// <inheritdoc />
    public void MarkReachable()
    {
        // Events are raised only after the lock is released, so a subscriber that reads the
        // tracker's properties re-enters the gate without deadlocking.
        var transitioned = false;
        using (_gate.EnterScope())
        {
            // A success while already reachable is not a transition: StateChanged stays quiet, but
            // OutcomeObserved still fires for every success.
            transitioned = !_isReachable;
            _isReachable = true;
            _lastFailureReason = null;
            _lastSuccessUtc = _clock.GetUtcNow();
        }

        if (transitioned)
        {
            LogReachabilityRestored(_logger);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        OutcomeObserved?.Invoke(this, LlmOutcomeEventArgs.ForSuccess());
    }

    /// <inheritdoc />
    public void MarkFailure(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        // Exceptions the tracker does not surface leave the state untouched.
        var classified = TryClassifyOutcome(ex);
        if (classified is null)
            return;

        var (kind, retryAfter) = classified.Value;
        var reason = FormatFailureReason(kind, retryAfter);
        bool transitioned;
        using (_gate.EnterScope())
        {
            // A failure also counts as a transition when the reason text changes while already
            // unreachable, e.g. "LLM unreachable" becoming "Rate-limited (retry in 30s)", so
            // subscribers can refresh the displayed reason.
            transitioned = _isReachable || !string.Equals(_lastFailureReason, reason, StringComparison.Ordinal);
            _isReachable = false;
            _lastFailureReason = reason;
            // Every failure restarts the sticky window, so repeated failures keep IsReachable
            // false until five minutes pass with no new failure.
            _lastFailureUtc = _clock.GetUtcNow();
        }

        if (transitioned)
        {
            LogReachabilityLost(_logger, reason, ex.GetType().Name);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        OutcomeObserved?.Invoke(this, LlmOutcomeEventArgs.ForFailure(kind, retryAfter));
    }

    /// <summary>
    /// Maps an exception to the operator-facing failure reason. Returns
    /// <c>null</c> for any exception the tracker should not surface.
    /// </summary>
    internal static string? ClassifyFailureReason(Exception ex) =>
        TryClassifyOutcome(ex) is { } classified ? FormatFailureReason(classified.Kind, classified.RetryAfter) : null;

    /// <summary>
    /// Pure-functional mapper used by <see cref="MarkFailure"/> and
    /// <see cref="ClassifyFailureReason"/>. Returns <c>null</c> for
    /// exceptions that must not flip the reachability flag (content-policy
    /// refusals, context overflows, missing configuration, cancellations and
    /// anything outside the <see cref="LlmException"/> hierarchy).
    /// </summary>
    internal static (DegradedReason Kind, TimeSpan? RetryAfter)? TryClassifyOutcome(Exception ex)
    {
        // ContentPolicy / ContextOverflow first — the endpoint is
        // demonstrably answering, so they must not flip the flag.
        switch (ex)
        {
            // These two cases must stay ahead of the LlmException case below, which would
            // otherwise treat them as unreachable.
            case LlmContentPolicyException:
            case LlmContextOverflowException:
                return null;

            // Not configured: nothing to reach yet, so not an outage.
            case var _ when LlmNotConfiguredException.AppearsIn(ex):
                return null;

            case LlmTransportException:  return (DegradedReason.Unreachable, null);
            case LlmAuthException:       return (DegradedReason.AuthRejected, null);

            // RetryAfter passes through to both the reason text and OutcomeObserved; a null value
            // yields the plain "Rate-limited" text.
            case LlmRateLimitedException rl: return (DegradedReason.RateLimited, rl.RetryAfter);

            case LlmServerException:     return (DegradedReason.ServerError, null);
            case LlmCreditsExhaustedException: return (DegradedReason.CreditsExhausted, null);

            // Generic LlmException base — treat as unreachable.
            case LlmException:           return (DegradedReason.Unreachable, null);

            // Anything outside the LlmException hierarchy, cancellations included, ends up here
            // and leaves the state untouched.
            default:                     return null;
        }
    }

    /// <summary>
    /// Format the operator-facing reason string.
    /// </summary>
    private static string FormatFailureReason(DegradedReason kind, TimeSpan? retryAfter) => kind switch
    {
        DegradedReason.Unreachable     => "LLM unreachable",
        DegradedReason.AuthRejected    => "LLM authentication failed",
        DegradedReason.RateLimited     => retryAfter is { } ra
                                            ? string.Create(CultureInfo.InvariantCulture, $"Rate-limited (retry in {(int)ra.TotalSeconds}s)")
                                            : "Rate-limited",
        DegradedReason.ServerError     => "LLM server error",
        DegradedReason.CreditsExhausted => "LLM credits exhausted",
        _ => "LLM unreachable",
    };

    // [LoggerMessage] source-gen: the unreachable / restored transitions get
    // stable EventIds and message templates.
    [LoggerMessage(EventId = 1, Level = LogLevel.Information,
        Message = "LLM reachability restored")]
    private static partial void LogReachabilityRestored(ILogger logger);

    /// <summary>
    /// The EventIds are fixed so that log filters and queries can match these transitions.
    /// </summary>
    [LoggerMessage(EventId = 2, Level = LogLevel.Warning,
        Message = "LLM reachability lost: {Reason} ({ExceptionType})")]
    private static partial void LogReachabilityLost(ILogger logger, string reason, string exceptionType);
}
