/*
 * Runs a state machine that builds an AI summary of the findings, with every mutable field guarded
 * by one lock. Triggers come in through RequestGenerationAsync. Manual refreshes and completed
 * passes generate at once, while append triggers either mark the summary stale or arm a debounce
 * timer that starts generation later. GenerateAsync snapshots the inputs through InputProvider and
 * runs the synthesizer off-thread. It keeps the outcome only if the epoch is unchanged, then
 * replays one trigger that was queued while it ran.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Garneno.Agent.Analysis;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Models;
using Garneno.Llm;

namespace Garneno.App.Services;

public sealed class FindingsSummaryCoordinator : IFindingsSummaryCoordinator
{
    /// <summary>
    /// Each further qualifying append restarts this delay, so a burst of findings produces one
    /// generation two seconds after the last of them.
    /// </summary>
    internal static readonly TimeSpan AppendDebounce = TimeSpan.FromSeconds(2);

    private readonly Func<IFindingsSummarySynthesizer> _synthesizerFactory;
    private readonly IAiAvailabilityService _aiAvailability;
    private readonly IAuditLog _auditLog;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Guards every mutable field below; SummaryChanged is raised and the synthesizer is awaited
    /// outside it.
    /// </summary>
    private readonly Lock _gate = new();

    private FindingsSummaryState _state = FindingsSummaryState.None;
    private FindingsSummary? _current;
    private string? _staleReason;
    private string? _failureReason;
    private SessionDigest? _currentDigest;
    /// <summary>
    /// Ids of the cards the current summary was built from or restored against; append triggers
    /// count any card outside this set as new.
    /// </summary>
    private HashSet<string> _baselineIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Stale reason recorded during a generation; a successful result then lands in Stale instead
    /// of Fresh.
    /// </summary>
    private string? _staleWhileGenerating;
    /// <summary>
    /// Holds at most one queued trigger; a later trigger overwrites an earlier one.
    /// </summary>
    private (FindingsSummaryTrigger Trigger, string Pass)? _pendingWhileGenerating;
    private CancellationTokenSource? _generationCts;
    private ITimer? _debounceTimer;
    /// <summary>
    /// Incremented by Reset; a generation compares it before and after its await and discards its
    /// result on a mismatch.
    /// </summary>
    private int _epoch;
    /// <summary>
    /// Pass name handed to the debounced generation; the last qualifying append before the timer
    /// fires wins.
    /// </summary>
    private string _pendingDebouncePass = "dump-merge";

    public FindingsSummaryCoordinator(
        Func<IFindingsSummarySynthesizer> synthesizerFactory,
        IAiAvailabilityService aiAvailability,
        IAuditLog auditLog,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(synthesizerFactory);
        ArgumentNullException.ThrowIfNull(aiAvailability);
        ArgumentNullException.ThrowIfNull(auditLog);
        ArgumentNullException.ThrowIfNull(timeProvider);

        _synthesizerFactory = synthesizerFactory;
        _aiAvailability = aiAvailability;
        _auditLog = auditLog;
        _timeProvider = timeProvider;

        // Both events share one handler, which re-reads IsAvailable, so it does not matter which
        // event fired; Dispose unsubscribes both.
        _aiAvailability.AvailabilityChanged += OnAvailabilityMaybeChanged;
        _aiAvailability.KeyLifecycleChanged += OnAvailabilityMaybeChanged;
    }

    /// <summary>
    /// When unset or returning null, generation returns early and digest refresh and restore
    /// proceed with no snapshot.
    /// </summary>
    public Func<FindingsSummaryInputSnapshot>? InputProvider { get; set; }

    /// <summary>
    /// While it returns true, a manual refresh is ignored.
    /// </summary>
    public Func<bool>? PassInFlightProvider { get; set; }

    public event EventHandler? SummaryChanged;

    public FindingsSummaryState State { get { lock (_gate) return _state; } }
    public FindingsSummary? Current { get { lock (_gate) return _current; } }
    public string? StaleReason { get { lock (_gate) return _staleReason; } }
    public string? FailureReason { get { lock (_gate) return _failureReason; } }
    public SessionDigest? CurrentDigest { get { lock (_gate) return _currentDigest; } }

    public async Task RequestGenerationAsync(FindingsSummaryTrigger trigger, string triggerPass, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(triggerPass);
        // Read once before locking, so every branch below decides on the same value.
        bool aiAvailable = _aiAvailability.IsAvailable;
        int appendNotify = 0;
        bool unavailableCleared = false;

        lock (_gate)
        {
            // While generating, only manual and pass-completed triggers are queued; append
            // triggers are dropped here.
            if (_state == FindingsSummaryState.Generating)
            {
                if (trigger is FindingsSummaryTrigger.ManualRefresh or FindingsSummaryTrigger.PassCompleted)
                    _pendingWhileGenerating = (trigger, triggerPass);
                return;
            }

            switch (trigger)
            {
                case FindingsSummaryTrigger.ManualRefresh:
                    // Manual refresh regenerates only from Stale or Failed, with AI available and
                    // no pass running; in every other case it does nothing.
                    if ((_state == FindingsSummaryState.Stale || _state == FindingsSummaryState.Failed) &&
                        aiAvailable && !(PassInFlightProvider?.Invoke() ?? false))
                        break;
                    return;
                case FindingsSummaryTrigger.PassCompleted:
                    // A completed pass supersedes any pending debounce, so the timer is cancelled
                    // before generating directly.
                    _debounceTimer?.Dispose();
                    _debounceTimer = null;
                    if (!aiAvailable)
                    {
                        // Without AI the state becomes AiUnavailable with both reasons cleared,
                        // and the caller only raises SummaryChanged.
                        SetStateLocked(FindingsSummaryState.AiUnavailable, null, null);
                        unavailableCleared = true;
                        break;
                    }
                    break;
                case FindingsSummaryTrigger.AppendThreshold:
                    if (!aiAvailable)
                    {
                        SetStateLocked(FindingsSummaryState.AiUnavailable, null, null);
                        unavailableCleared = true;
                        break;
                    }
                    FindingsSummaryInputSnapshot? snap = InputProvider?.Invoke();
                    if (snap is null) return;
                    // Counts snapshot cards missing from the baseline. For example, baseline {a,b}
                    // and snapshot {a,b,c,d} with d above Info gives newCount 2 and
                    // hasErrorOrCritical true, so the debounce is armed.
                    int newCount = 0;
                    bool hasErrorOrCritical = false;
                    foreach (FindingCard c in snap.Cards)
                    {
                        if (!_baselineIds.Contains(c.Id))
                        {
                            newCount++;
                            hasErrorOrCritical |= c.Severity > FindingSeverity.Info;
                        }
                    }
                    if (newCount == 0) return;
                    // For example, three new Info cards only mark the summary stale with delta 3;
                    // five or more new cards, or any card above Info, arm the debounce instead.
                    if (!hasErrorOrCritical && newCount < 5)
                    {
                        appendNotify = newCount;
                        break;
                    }
                    _pendingDebouncePass = triggerPass;
                    // One-shot timer; Change restarts the countdown instead of creating a second
                    // timer.
                    if (_debounceTimer is null)
                        _debounceTimer = _timeProvider.CreateTimer(OnDebounceElapsed, null, AppendDebounce, Timeout.InfiniteTimeSpan);
                    else
                        _debounceTimer.Change(AppendDebounce, Timeout.InfiniteTimeSpan);
                    return;
                default:
                    return;
            }
        }

        if (unavailableCleared)
        {
            RaiseChanged();
            return;
        }
        if (appendNotify > 0)
        {
            MarkStale("new findings since last summary", appendNotify);
            return;
        }
        // Reached only by a manual refresh that passed its checks or by a pass completing with AI
        // available.
        await GenerateAsync(triggerPass, ct).ConfigureAwait(true);
    }

    public void MarkStale(string reason, int findingsDelta)
    {
        ArgumentNullException.ThrowIfNull(reason);
        bool changed = false;
        lock (_gate)
        {
            if (_state == FindingsSummaryState.Generating)
            {
                // During generation the reason is only stored; GenerateAsync applies it if the
                // synthesis succeeds.
                _staleWhileGenerating = reason;
                changed = true;
            }
            else if (_current is not null && _state != FindingsSummaryState.AiUnavailable)
            {
                // Requires an existing summary; with none, or with AI unavailable, nothing changes
                // and nothing is logged.
                SetStateLocked(FindingsSummaryState.Stale, reason, null);
                changed = true;
            }
        }
        if (!changed) return;
        // The audit write is started without being awaited, so MarkStale returns at once.
        _auditLog.AppendAsync(new AuditEntry(_timeProvider.GetUtcNow(), "findings-summary", "stale-marked", "findings-summary",
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["reason"] = reason,
                ["findings_delta"] = findingsDelta.ToString(CultureInfo.InvariantCulture),
            }), CancellationToken.None);
        RaiseChanged();
    }

    /// <summary>
    /// Recomputes only the digest and leaves state unchanged; a null snapshot clears the digest.
    /// </summary>
    public void RefreshDigest()
    {
        FindingsSummaryInputSnapshot? snap = InputProvider?.Invoke();
        lock (_gate)
        {
            _currentDigest = snap is null ? null : SessionDigestCalculator.Compute(snap.Cards, snap.Sources);
        }
        RaiseChanged();
    }

    /// <summary>
    /// Adopts a saved summary and compares its fingerprint with one computed from the current
    /// cards: equal gives Fresh, otherwise Stale. With no snapshot the computed fingerprint is
    /// null, so the state is Fresh only if the summary's fingerprint is null too.
    /// </summary>
    public void Restore(FindingsSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        FindingsSummaryInputSnapshot? snap = InputProvider?.Invoke();
        SessionDigest? digest = snap is null ? null : SessionDigestCalculator.Compute(snap.Cards, snap.Sources);
        string? fingerprint = snap is null || digest is null ? null : FindingsFingerprint.Compute(snap.Cards, digest.Blockers);

        lock (_gate)
        {
            _current = summary;
            _currentDigest = digest;
            // Later append triggers count new cards relative to the restored summary.
            _baselineIds = snap is null ? new HashSet<string>(StringComparer.Ordinal) : [.. snap.Cards.Select(static c => c.Id)];
            if (string.Equals(fingerprint, summary.FindingsFingerprint, StringComparison.Ordinal))
                SetStateLocked(FindingsSummaryState.Fresh, null, null);
            else
                SetStateLocked(FindingsSummaryState.Stale, "session changed since this summary", null);
        }
        RaiseChanged();
    }

    public void Reset()
    {
        lock (_gate)
        {
            // Bumped first so a generation that finishes later sees a mismatch and keeps the None
            // state set here.
            _epoch++;
            _generationCts?.Cancel();
            _generationCts?.Dispose();
            _generationCts = null;
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            _current = null;
            _currentDigest = null;
            _baselineIds.Clear();
            _staleWhileGenerating = null;
            _pendingWhileGenerating = null;
            SetStateLocked(FindingsSummaryState.None, null, null);
        }
        RaiseChanged();
    }

    /// <summary>
    /// Stops pending work without changing state or raising SummaryChanged.
    /// </summary>
    public void Dispose()
    {
        _aiAvailability.AvailabilityChanged -= OnAvailabilityMaybeChanged;
        _aiAvailability.KeyLifecycleChanged -= OnAvailabilityMaybeChanged;
        lock (_gate)
        {
            _generationCts?.Cancel();
            _generationCts?.Dispose();
            _generationCts = null;
            _debounceTimer?.Dispose();
            _debounceTimer = null;
        }
    }

    private async Task GenerateAsync(string triggerPass, CancellationToken ct)
    {
        FindingsSummaryInputSnapshot? snap = InputProvider?.Invoke();
        if (snap is null) return;
        SessionDigest digest = SessionDigestCalculator.Compute(snap.Cards, snap.Sources);
        // DispatchPendingTrigger compares against this value and skips a queued trigger when the
        // findings are unchanged.
        string generatedFromFingerprint = FindingsFingerprint.Compute(snap.Cards, digest.Blockers);

        int epoch;
        CancellationTokenSource cts;
        FindingsSummaryState previousState;
        string? previousStaleReason;
        string? previousFailureReason;
        lock (_gate)
        {
            // Re-checked under the lock, because the caller's check happened before the lock was
            // released and the snapshot was taken.
            if (_state == FindingsSummaryState.Generating) return;
            epoch = _epoch;
            // Saved so that a cancellation can restore the earlier state and its reasons.
            previousState = _state;
            previousStaleReason = _staleReason;
            previousFailureReason = _failureReason;
            _currentDigest = digest;
            _staleWhileGenerating = null;
            _pendingWhileGenerating = null;
            // Linked, so either the caller's token or Reset/Dispose cancelling _generationCts
            // stops the synthesizer.
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _generationCts = cts;
            SetStateLocked(FindingsSummaryState.Generating, null, null);
        }
        RaiseChanged();

        var input = new FindingsSummaryInput(digest, snap.Sources, snap.Cards, snap.Alignment, snap.Objective, triggerPass);
        try
        {
            IFindingsSummarySynthesizer synthesizer = _synthesizerFactory();
            // ConfigureAwait(false) lets the rest run on a pool thread, which is why RaiseChanged
            // marshals to the UI thread.
            FindingsSummaryOutcome outcome = await Task.Run(() => synthesizer.SynthesizeAsync(input, cts.Token), cts.Token).ConfigureAwait(false);

            (FindingsSummaryTrigger Trigger, string Pass)? pending = null;
            lock (_gate)
            {
                // A Reset during the await changed the epoch, so the result is discarded; the
                // finally block still runs.
                if (_epoch != epoch) return;
                if (outcome.Summary is { } summary)
                {
                    _current = summary;
                    // The baseline is the set of cards the summary was built from, so cards added
                    // during generation still count as new afterwards.
                    _baselineIds = [.. snap.Cards.Select(static c => c.Id)];
                    // A queued trigger is taken only on success; failures and cancellations drop
                    // it.
                    pending = _pendingWhileGenerating;
                    _pendingWhileGenerating = null;
                    if (_staleWhileGenerating is { } staleWhile)
                        SetStateLocked(FindingsSummaryState.Stale, staleWhile, null);
                    else
                        SetStateLocked(FindingsSummaryState.Fresh, null, null);
                }
                else
                {
                    _pendingWhileGenerating = null;
                    SetStateLocked(FindingsSummaryState.Failed, null, outcome.SkipReason ?? "The summary generation was skipped.");
                }
            }
            // Dispatched after the lock is released.
            if (pending is { } p)
                DispatchPendingTrigger(p.Trigger, p.Pass, generatedFromFingerprint);
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                if (_epoch != epoch) return;
                _pendingWhileGenerating = null;
                // Cancellation returns to the state held before generation, for example Stale with
                // its reason.
                SetStateLocked(previousState, previousStaleReason, previousFailureReason);
            }
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            lock (_gate)
            {
                if (_epoch != epoch) return;
                _pendingWhileGenerating = null;
                SetStateLocked(FindingsSummaryState.Failed, null, ex.Message);
            }
        }
        finally
        {
            lock (_gate)
            {
                // Clears the field only if it still refers to this run's source, since Reset or
                // Dispose may already have replaced or nulled it.
                if (ReferenceEquals(_generationCts, cts))
                    _generationCts = null;
            }
            cts.Dispose();
            // Raised on every exit, including a result discarded after Reset.
            RaiseChanged();
        }
    }

    /// <summary>
    /// Drops the queued trigger when the current fingerprint equals the one the finished summary
    /// was built from.
    /// </summary>
    private void DispatchPendingTrigger(FindingsSummaryTrigger trigger, string triggerPass, string generatedFromFingerprint)
    {
        FindingsSummaryInputSnapshot? snap = InputProvider?.Invoke();
        if (snap is null) return;
        SessionDigest digest = SessionDigestCalculator.Compute(snap.Cards, snap.Sources);
        string currentFingerprint = FindingsFingerprint.Compute(snap.Cards, digest.Blockers);
        if (string.Equals(currentFingerprint, generatedFromFingerprint, StringComparison.Ordinal))
            return;

        // If no card lies outside the new baseline, the change came from existing cards, so the
        // summary is marked stale instead of regenerated.
        if (trigger == FindingsSummaryTrigger.AppendThreshold)
        {
            int newCount = 0;
            lock (_gate)
            {
                foreach (FindingCard c in snap.Cards)
                    if (!_baselineIds.Contains(c.Id)) newCount++;
            }
            if (newCount == 0)
            {
                MarkStale("findings changed while the summary was generating", 0);
                return;
            }
        }

        // Not awaited; RequestGenerationAsync re-applies its own rules to the trigger, and the
        // local function swallows its exceptions.
        _ = RequestPendingAsync();

        async Task RequestPendingAsync()
        {
            try
            {
                await RequestGenerationAsync(trigger, triggerPass, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
            {
            }
        }
    }

    /// <summary>
    /// Timer callback: under the lock it disposes the one-shot timer and reads the pass, then
    /// starts generation without awaiting it.
    /// </summary>
    private void OnDebounceElapsed(object? state)
    {
        string pass;
        lock (_gate)
        {
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            pass = _pendingDebouncePass;
        }
        _ = GenerateDebouncedAsync();

        async Task GenerateDebouncedAsync()
        {
            try
            {
                await GenerateAsync(pass, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
            {
            }
        }
    }

    /// <summary>
    /// Regaining AI moves AiUnavailable to Stale when a summary exists, or to None otherwise;
    /// losing AI moves Fresh, Stale or Failed to AiUnavailable. Generating and None are left alone.
    /// </summary>
    private void OnAvailabilityMaybeChanged(object? sender, EventArgs e)
    {
        bool available = _aiAvailability.IsAvailable;
        bool changed = false;
        lock (_gate)
        {
            if (available && _state == FindingsSummaryState.AiUnavailable)
            {
                SetStateLocked(_current is null ? FindingsSummaryState.None : FindingsSummaryState.Stale,
                    _current is null ? null : "AI became available", null);
                changed = true;
            }
            else if (!available && _state is FindingsSummaryState.Fresh or FindingsSummaryState.Stale or FindingsSummaryState.Failed)
            {
                SetStateLocked(FindingsSummaryState.AiUnavailable, null, null);
                changed = true;
            }
        }
        if (changed) RaiseChanged();
    }

    /// <summary>
    /// The caller must hold _gate; this method raises nothing.
    /// </summary>
    private void SetStateLocked(FindingsSummaryState state, string? staleReason, string? failureReason)
    {
        _state = state;
        _staleReason = staleReason;
        _failureReason = failureReason;
    }

    /// <summary>
    /// Invokes directly on the UI thread and posts to it otherwise, since generation continuations
    /// run on pool threads.
    /// </summary>
    private void RaiseChanged()
    {
        if (Dispatcher.UIThread.CheckAccess())
            SummaryChanged?.Invoke(this, EventArgs.Empty);
        else
            Dispatcher.UIThread.Post(() => SummaryChanged?.Invoke(this, EventArgs.Empty));
    }
}
