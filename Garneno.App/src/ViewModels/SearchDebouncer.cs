using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garneno.App.ViewModels;

/// <summary>
/// Cancel-and-restart debouncer for the findings search: every
/// <see cref="Schedule"/> supersedes the previous pending request, so only
/// the latest schedule's action ever runs — it fires once the delay elapses
/// without another schedule arriving.
/// <para>
/// Two guards: (a) a monotonic generation counter stamped at schedule time —
/// if a delay that wasn't cancelled in time still completes, its generation
/// no longer matches the current one, so it exits without running the action;
/// (b) the delay observes the schedule's own token, so when a newer schedule
/// cancels the source the pending delay ends immediately rather than running
/// the full delay out.
/// </para>
/// </summary>
internal sealed class SearchDebouncer
{
    private readonly Lock _gate = new();
    private CancellationTokenSource? _cts;
    private long _generation;

    /// <summary>
    /// The task that will eventually run (or already has run) the most
    /// recently scheduled action. <see cref="Task.CompletedTask"/> until the
    /// first <see cref="Schedule"/> call.
    /// </summary>
    public Task InFlight { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Schedules <paramref name="action"/> to run after <paramref name="delay"/>
    /// on <paramref name="clock"/>, first cancelling any earlier pending
    /// schedule. The continuation stays on the captured SynchronizationContext,
    /// so callers that schedule from the UI thread get the action there too.
    /// </summary>
    public void Schedule(TimeSpan delay, TimeProvider clock, Action action)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(action);

        // Created outside the lock; each schedule owns its own source and RunAsync disposes it.
        var runCts = new CancellationTokenSource();
        long generation;
        lock (_gate)
        {
            // Cancelling the previous source and bumping the generation happen together under the
            // lock, so two concurrent schedules cannot both see themselves as current.
            _cts?.Cancel();
            _cts = runCts;
            generation = ++_generation;
        }

        InFlight = RunAsync(delay, clock, action, generation, runCts);
    }

    /// <summary>
    /// Cancels any pending schedule without scheduling a replacement.
    /// </summary>
    public void CancelPending()
    {
        lock (_gate)
        {
            // The generation is not bumped here; an already elapsed delay is still stopped by the
            // generation check only if a newer schedule followed.
            _cts?.Cancel();
        }
    }

    private async Task RunAsync(TimeSpan delay, TimeProvider clock, Action action, long generation, CancellationTokenSource cts)
    {
        // Dispose what Schedule created — not whichever token happens to be
        // current at finally-time, so a superseded schedule's source is still
        // released even though a newer one replaced _cts meanwhile.
        var ownedCts = cts;
        try
        {
            // A zero or negative delay skips the wait, and the action runs synchronously within
            // Schedule unless superseded first.
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, clock, cts.Token).ConfigureAwait(true);
            }

            // Checked after the delay because cancellation may arrive too late to interrupt it; a
            // stale generation exits silently.
            if (Volatile.Read(in _generation) != generation)
            {
                return;
            }

            action();
        }
        catch (OperationCanceledException) when (cts.Token.IsCancellationRequested)
        {
            // Superseded by a later Schedule or an explicit CancelPending —
            // expected, not an error.
        }
        finally
        {
            lock (_gate)
            {
                // Clears the field only if no newer schedule replaced it, so a finishing older run
                // never drops a live source.
                if (ReferenceEquals(_cts, cts))
                {
                    _cts = null;
                }
            }

            ownedCts?.Dispose();
        }
    }
}
