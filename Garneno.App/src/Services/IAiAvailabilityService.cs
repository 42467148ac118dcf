namespace Garneno.App.Services;

/// <summary>
/// Presence-only view of whether an AI key is configured for the active
/// provider plus the visible provider/model pair. Drives the entry-point
/// label and tooltip flip. The contract is sync-read + event-driven
/// replacement with one explicit async refresh method.
/// </summary>
public interface IAiAvailabilityService
{
    /// <summary>
    /// IsAvailable only reports that a key is present for the active provider; whether the key
    /// actually works is tracked by KeyLifecycle.
    /// </summary>
    bool IsAvailable { get; }
    /// <summary>
    /// Reason, Provider and Model are read synchronously and replaced as a whole when
    /// AvailabilityChanged fires.
    /// </summary>
    string Reason { get; }
    string Provider { get; }
    string Model { get; }

    /// <summary>
    /// Key-lifecycle state, letting the Chat empty-state card lead with
    /// the dominant reason AI is offline (no key / degraded / validating...)
    /// instead of the generic «AI is not configured» copy.
    /// </summary>
    KeyLifecycleState KeyLifecycle { get; }

    /// <summary>Raised when <see cref="IsAvailable"/> /
    /// <see cref="Reason"/> change as a result of a settings edit
    /// (save, test, remove) or a fresh
    /// <see cref="RefreshAsync(CancellationToken)"/>.</summary>
    event EventHandler? AvailabilityChanged;

    /// <summary>
    /// Raised when <see cref="KeyLifecycle"/> changes (distinct from
    /// <see cref="AvailabilityChanged"/>). Lets the Chat empty-state card
    /// rebind without debouncing the chip's own refresh events.
    /// </summary>
    event EventHandler? KeyLifecycleChanged;

    /// <summary>
    /// Re-pull the availability from the underlying storage. Defensive
    /// against the event-driven path missing a key change originating
    /// outside the app. Returns once the view-model has the new state;
    /// callers can <c>await</c> to know when the chip label has flipped.
    ///
    /// <para>Also reconciles the persisted key-validation stamp
    /// (<see cref="IKeyValidationStampStore"/>) so a key validated in a
    /// previous session shows Valid on relaunch without a Test click.</para>
    /// </summary>
    Task RefreshAsync(CancellationToken ct = default);

    /// <summary>
    /// Signals that validation of the active key started. Called by the
    /// settings surface before the connection test starts so the Chat
    /// empty-state card switches to «Validating saved…». Cleared by
    /// <see cref="ReportKeyValidationEnded"/>.
    /// </summary>
    void ReportKeyValidationStarted();

    /// <summary>
    /// Signals that a validation completed (success OR failure — both
    /// clear validating).
    /// </summary>
    void ReportKeyValidationEnded();

    /// <summary>
    /// Signals that the app directly validated the currently configured
    /// key/model (for example during startup) rather than reading a
    /// persisted stamp.
    /// </summary>
    Task ReportKeyValidatedAsync(CancellationToken ct = default);
}
