using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.Core.Models;
using Garneno.Core.Network;
using Garneno.Core.Syslog;

namespace Garneno.App.ViewModels;

/// <summary>
/// The on-demand Syslog Monitor tool: this machine's network
/// surroundings vs live syslog traffic, for plug-in diagnostics.
/// </summary>
public sealed partial class SyslogMonitorPanelViewModel : ObservableObject
{
    /// <summary>How often the pending-line queue is drained into the observable
    /// source table.</summary>
    internal static readonly TimeSpan DrainInterval = TimeSpan.FromMilliseconds(200);

    /// <summary>Display rates recalc at most this often — also the
    /// cheap idle tick so a source that stopped sending decays to 0/s.</summary>
    internal static readonly TimeSpan RateDecayInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Distinct pending-line cap between drains. A flood that exceeds it drops
    /// the oldest pending lines (the tracker's counters already count every
    /// line, so the source table stays accurate).
    /// </summary>
    internal const int PendingCap = 10000;

    private const long BytesPerMib = 1024L * 1024L;

    /// <summary>
    /// Hard ceiling on on-screen tail rows so a flood cannot grow the
    /// collection without bound. Row building stays proportional to the rows
    /// ADMITTED (not the burst size), so the drain tick stays cheap.
    /// </summary>
    internal const int TailRowCap = 2000;

    private readonly ISyslogListener _listener;
    private readonly INetworkBindingsService _networkBindings;
    private readonly TimeProvider _timeProvider;
    private readonly Func<bool, CancellationToken, Task> _applyListenerEnabledAsync;
    private readonly ISyslogSourceTracker? _sourceTracker;
    private readonly ConcurrentQueue<PendingTailLine> _pending = new();
    /// <summary>
    /// Queue length kept with Interlocked by both the receive callback and the drain. It can lag
    /// the queue by in-flight enqueues, including dipping below zero.
    /// </summary>
    private int _pendingCount;
    /// <summary>
    /// Incremented by the receive callback and read and reset on the UI thread, so every access
    /// goes through Interlocked.
    /// </summary>
    private long _droppedAtCap;
    private DispatcherTimer? _drainTimer;

    // Last tracker totals the displayed table was built from, so the drain
    // skips the rebuild when nothing changed.
    private int _lastSourceCount = -1;
    private long _lastLineCount = -1;
    private long _lastOverflowCount = -1;

    // Per-address rate tracking: last (count, timestamp) sample per source so
    // lines/sec is a true interval delta. UTC samples only.
    private readonly Dictionary<string, (long Count, DateTimeOffset AtUtc)> _rateSamples = new(StringComparer.Ordinal);
    /// <summary>
    /// MinValue makes the first decay check due at once.
    /// </summary>
    private DateTimeOffset _lastSourceRefreshUtc = DateTimeOffset.MinValue;
    private bool _bindingsLoadedOnce;
    /// <summary>
    /// This stays false until some source shows a nonzero rate, so no decay rebuilds run before
    /// traffic appears.
    /// </summary>
    private bool _anyRateNonZero;
    /// <summary>
    /// Set by the first attach, which shows what the capture buffer already holds.
    /// </summary>
    private bool _tailSeeded;
    /// <summary>
    /// The lines the first attach took from the capture buffer, so the next drain skips those that
    /// also reached the pending queue; that drain clears it.
    /// </summary>
    private HashSet<LineRef>? _seededRefs;

    /// <summary>
    /// Creates the panel. <paramref name="applyListenerEnabledAsync"/> is the
    /// shell's listener reconcile, invoked by <see cref="ToggleListenerAsync"/>
    /// with the requested on/off state. <paramref name="sourceTracker"/>,
    /// <paramref name="captureBuffer"/> and <paramref name="ringGovernor"/> are
    /// optional (their reads are null-safe) so the panel stays constructible
    /// without them.
    /// </summary>
    public SyslogMonitorPanelViewModel(
        SyslogStatusViewModel status,
        ISyslogListener listener,
        INetworkBindingsService networkBindings,
        TimeProvider timeProvider,
        Func<bool, CancellationToken, Task> applyListenerEnabledAsync,
        ISyslogSourceTracker? sourceTracker = null,
        ISyslogCaptureBuffer? captureBuffer = null,
        ISyslogRingGovernor? ringGovernor = null)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(listener);
        ArgumentNullException.ThrowIfNull(networkBindings);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(applyListenerEnabledAsync);

        Status = status;
        _listener = listener;
        _networkBindings = networkBindings;
        _timeProvider = timeProvider;
        _applyListenerEnabledAsync = applyListenerEnabledAsync;
        _sourceTracker = sourceTracker;
        CaptureBufferForGuards = captureBuffer;
        RingGovernorForGuards = ringGovernor;

        // Each received line is only enqueued here; the 200 ms drain moves it
        // to the screen, so a flood costs the UI one bounded drain per tick.
        _listener.LineReceived += OnLineReceived;
        // The button label follows Status.SyslogListening.
        Status.PropertyChanged += OnStatusPropertyChanged;
    }

    /// <summary>The capture buffer the RAM-ring usage line reads.</summary>
    public ISyslogCaptureBuffer? CaptureBufferForGuards { get; }

    /// <summary>The ring governor the RAM-ring usage line reads its caps from.</summary>
    public ISyslogRingGovernor? RingGovernorForGuards { get; }

    /// <summary>The single listener on/off source of truth for the running app.</summary>
    public SyslogStatusViewModel Status { get; }

    /// <summary>True while the syslog listener is running this session.</summary>
    public bool IsListenerOn => Status.SyslogListening;

    /// <summary>Start for a stopped listener, Stop for a running one.</summary>
    public string ListenerToggleLabel => IsListenerOn ? "Stop listener" : "Start listener";

    /// <summary>This machine's OS hostname.</summary>
    [ObservableProperty]
    private string _hostname = string.Empty;

    /// <summary>One-line bindings summary ("3 interface(s) · captured HH:mm:ss UTC").</summary>
    [ObservableProperty]
    private string _bindingsSummary = string.Empty;

    [ObservableProperty]
    private bool _isRefreshing;

    [ObservableProperty]
    private string _lastError = string.Empty;

    /// <summary>
    /// This machine's resolved interface addresses — always shown, even when
    /// the listener is off, so "what would an appliance point at?" is answered
    /// without starting anything.
    /// </summary>
    public ObservableCollection<SyslogInterfaceRow> InterfaceRows { get; } = new();

    /// <summary>Read-only per-source table, keyed by remote IP.</summary>
    public ObservableCollection<SyslogSourceRow> SourceRows { get; } = new();

    /// <summary>
    /// Live tail rows (UI-thread owned after the drain). The tail's ONLY
    /// append path is <see cref="DrainPending"/> — receive callbacks never
    /// touch the screen.
    /// </summary>
    public ObservableCollection<SyslogTailRow> TailRows { get; } = new();

    /// <summary>
    /// Type-to-filter for the live tail (case-insensitive contains over the
    /// line text and source address). Empty shows everything; non-empty
    /// shows only lines whose captured text OR source address match.
    /// </summary>
    [ObservableProperty]
    private string _filterText = string.Empty;

    /// <summary>
    /// Spool line: off, or on + directory, plus bytes written and segments
    /// once anything was spooled. Rebuilt each drain tick from the Status
    /// surface's live spooler reference.
    /// </summary>
    [ObservableProperty]
    private string _spoolStatusText = string.Empty;

    /// <summary>
    /// Live RAM-ring usage line: current fill, configured cap and effective cap.
    /// </summary>
    [ObservableProperty]
    private string _ramRingUsageText = string.Empty;

    /// <summary>
    /// Persistent disk-spool-cap banner — shown while the spooler reports
    /// its cap reached.
    /// </summary>
    [ObservableProperty]
    private bool _spoolCapBannerVisible;

    [ObservableProperty]
    private string _spoolCapBannerText = string.Empty;

    /// <summary>
    /// Persistent disk-spool I/O-fault banner — shown while the spooler
    /// reports a fault reason, distinct from the cap banner above.
    /// </summary>
    [ObservableProperty]
    private bool _spoolFaultBannerVisible;

    [ObservableProperty]
    private string _spoolFaultBannerText = string.Empty;

    /// <summary>
    /// "Pause" toggles this: while on, new lines keep queueing (counted,
    /// nothing lost) but the tail does not append.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPausedBacklog))]
    private bool _isTailPaused;

    /// <summary>
    /// Pause's reassurance count: lines that arrived while paused and are
    /// still queued. Refreshed on every drain tick; zero while the tail is
    /// running. Bounded by the same pending cap as the queue.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPausedBacklog))]
    [NotifyPropertyChangedFor(nameof(PausedBacklogText))]
    private int _pendingBacklogCount;

    /// <summary>
    /// Total lines the pending queue dropped at its cap since the panel was
    /// last attached or cleared. The tracker's per-source counts are unaffected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTailDrops))]
    [NotifyPropertyChangedFor(nameof(TailDropsText))]
    private long _tailDroppedCount;

    /// <summary>
    /// Running total of lines the disk spool dropped (queue overflow, cap, or
    /// fault), refreshed from the spooler's own counter on every drain tick.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSpoolDrops))]
    [NotifyPropertyChangedFor(nameof(SpoolDroppedText))]
    private long _spoolDroppedCount;

    /// <summary>The on-screen drop indicator.</summary>
    public bool HasTailDrops => TailDroppedCount > 0;

    /// <summary>Plain-words label for the tail-queue drop indicator.</summary>
    public string TailDropsText =>
        string.Create(CultureInfo.InvariantCulture, $"⚠ {TailDroppedCount:N0} oldest pending line(s) dropped — the tail queue hit its cap");

    /// <summary>Mirrors <see cref="HasTailDrops"/> for the spool's drop count.</summary>
    public bool HasSpoolDrops => SpoolDroppedCount > 0;

    /// <summary>Plain-words label for the spool's drop count.</summary>
    public string SpoolDroppedText =>
        string.Create(CultureInfo.InvariantCulture, $"⚠ {SpoolDroppedCount:N0} line(s) NOT written to the disk spool (queue overflow, cap, or fault)");

    /// <summary>The on-screen untracked-overflow indicator (source table full → no row).</summary>
    public bool HasUntrackedOverflow => UntrackedOverflowCount > 0;

    /// <summary>
    /// Total lines that arrived from sources the capped tracker could NOT admit
    /// as a row (overflow bucket). Persistent while any remain — the operator
    /// must always see when a flood hid additional live senders.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUntrackedOverflow))]
    [NotifyPropertyChangedFor(nameof(UntrackedOverflowText))]
    private long _untrackedOverflowCount;

    /// <summary>Plain-words label for the untracked-overflow badge.</summary>
    public string UntrackedOverflowText =>
        string.Create(CultureInfo.InvariantCulture, $"⚠ {UntrackedOverflowCount:N0} line(s) from untracked senders — the distinct-source cap was reached");

    /// <summary>The subtle paused-backlog notice (only while paused with a backlog).</summary>
    public bool ShowPausedBacklog => IsTailPaused && PendingBacklogCount > 0;

    /// <summary>"N newer line(s) — paused".</summary>
    public string PausedBacklogText =>
        string.Create(CultureInfo.InvariantCulture, $"{PendingBacklogCount:N0} newer line(s) — paused");

    /// <summary>
    /// The warning bar about a firewall blocking the listener's ports. Nothing in this version can
    /// tell that one does, so the message stays empty and the bar hidden.
    /// </summary>
    public string FirewallMessage => string.Empty;

    public bool ShowFirewallBanner => FirewallMessage.Length > 0;

    /// <summary>Whether the Status surface currently exposes a spooler.</summary>
    public bool HasSpoolSurface => Status.SpoolerForGuards != null;

    /// <summary>True while the drain timer is running.</summary>
    public bool IsDrainTimerActive => _drainTimer?.IsEnabled ?? false;

    /// <summary>
    /// Shell-wired on tab open: discards stale pending lines, starts the
    /// 200 ms drain timer, and reads bindings once per session. Symmetric
    /// with <see cref="Detach"/>.
    /// </summary>
    public async Task AttachAsync()
    {
        // Stale pending lines from a previous open should not appear on
        // reopen (the tracker still has the per-source counts).
        while (_pending.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _pendingCount);
        }

        // The drop counter is reset together with the queue so the indicator never counts lines
        // from a discarded backlog.
        Interlocked.Exchange(ref _droppedAtCap, 0);
        TailDroppedCount = 0;
        PendingBacklogCount = 0;

        // The listener runs from the program's start, so the first attach shows the newest lines
        // the capture buffer already holds. The ring keeps no arrival time: such a row shows the
        // line's own stamp, or now.
        if (!_tailSeeded && CaptureBufferForGuards is { } capture)
        {
            _tailSeeded = true;
            IReadOnlyList<SyslogLineEventArgs> held = capture.Snapshot();
            _seededRefs = [];
            DateTimeOffset now = _timeProvider.GetUtcNow();
            for (int i = Math.Max(0, held.Count - TailRowCap); i < held.Count; i++)
            {
                PendingTailLine line = ToPending(held[i], held[i].Line.TimestampUtc ?? now);
                _seededRefs.Add(line.Ref);
                TailRows.Add(new SyslogTailRow(line.ReceivedAtUtc, line.Address, line.Transport, line.Text));
            }
        }

        // The timer is created and its handler subscribed only once, so reattaching restarts the
        // same timer without a second Tick subscription.
        if (_drainTimer == null)
        {
            _drainTimer = new DispatcherTimer { Interval = DrainInterval };
            _drainTimer.Tick += OnDrainTick;
        }

        _drainTimer.Start();

        if (!_bindingsLoadedOnce)
        {
            // The flag is set before the await, so an overlapping attach cannot start a second
            // read. It stays set even if the read fails, and later rereads come only from the
            // refresh command.
            _bindingsLoadedOnce = true;
            await RefreshBindingsAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Shell-wired on tab close. The 200 ms drain timer stops while the
    /// Monitor tab is closed so a background flood does no UI-thread work.
    /// <see cref="AttachAsync"/> restarts it.
    /// </summary>
    public void Detach()
    {
        // Only the timer stops here. The LineReceived subscription remains, so lines keep
        // queueing, bounded by PendingCap, until the next attach discards them.
        _drainTimer?.Stop();
    }

    // ------------------------------------------------------------------
    // Panel open (RefreshBindings) + tail controls.
    // ------------------------------------------------------------------

    /// <summary>
    /// Interface re-read. On failure the table keeps its last good rows and
    /// <see cref="LastError"/> says why.
    /// </summary>
    [RelayCommand]
    public async Task RefreshBindingsAsync()
    {
        // A call made while a read is in flight returns at once instead of waiting for that read.
        if (IsRefreshing)
        {
            return;
        }

        IsRefreshing = true;
        LastError = string.Empty;

        try
        {
            // Continuing on the captured context keeps the collection and property updates below
            // on the UI thread.
            NetworkSnapshot snapshot = await _networkBindings.GetCurrentAsync().ConfigureAwait(true);

            // A null or empty hostname is shown as "(unknown)".
            Hostname = string.IsNullOrEmpty(snapshot.Hostname) ? "(unknown)" : snapshot.Hostname;
            // Rows are cleared only after a successful read, so a failed read leaves the previous
            // table in place.
            InterfaceRows.Clear();

            foreach (NetworkInterfaceInfo binding in snapshot.Interfaces)
            {
                InterfaceRows.Add(new SyslogInterfaceRow(binding));
            }

            BindingsSummary = string.Create(
                CultureInfo.InvariantCulture,
                $"{InterfaceRows.Count} interface(s) · captured {snapshot.CapturedAtUtc.UtcDateTime:HH:mm:ss} UTC");
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Net.NetworkInformation.NetworkInformationException)
        {
            // Keep the last good table; surface the reason inline.
            LastError = exception.Message;
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Start/Stop the listener: hands the opposite of the current listening
    /// state to the shell's reconcile, which owns the actual runtime effect.
    /// </summary>
    [RelayCommand]
    private async Task ToggleListenerAsync(CancellationToken ct)
    {
        // The requested state is the inverse of Status at click time, not of the label text.
        bool enable = !Status.SyslogListening;
        LastError = string.Empty;

        try
        {
            await _applyListenerEnabledAsync(enable, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // The window is closing; leave the label to re-read state.
        }
        catch (Exception exception) when (exception is not (StackOverflowException or OutOfMemoryException))
        {
            LastError = $"Could not {(enable ? "start" : "stop")} the syslog listener: {exception.Message}";
        }
        finally
        {
            // Re-read the derived label once the toggle has taken effect.
            OnPropertyChanged(nameof(IsListenerOn));
            OnPropertyChanged(nameof(ListenerToggleLabel));
        }
    }

    [RelayCommand]
    private void PauseTail() => IsTailPaused = !IsTailPaused;

    /// <summary>
    /// "Clear" empties the on-screen table. In-flight queued lines are also
    /// discarded (they would otherwise reappear on the next tick) along with
    /// the cap-drop counter that accounted for them. The listener and the
    /// per-source counters are untouched — Clear is cosmetic.
    /// </summary>
    [RelayCommand]
    private void ClearTail()
    {
        TailRows.Clear();
        // Queued lines are discarded too, because otherwise the next tick would refill the cleared
        // tail.
        while (_pending.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _pendingCount);
        }

        // The counter is zeroed after the queue is emptied, together with the observable counts,
        // so all three show a fresh start.
        Interlocked.Exchange(ref _droppedAtCap, 0);
        TailDroppedCount = 0;
        PendingBacklogCount = 0;
    }

    // ------------------------------------------------------------------
    // Drain (UI-thread 200 ms DispatcherTimer — never O(flood) UI work;
    // the tail and the table both rebuild from bounded snapshots).
    // ------------------------------------------------------------------

    /// <summary>
    /// Drain tick: refresh the source and spool surfaces, then pull pending
    /// lines into the tail (unless paused), keeping at most TailRowCap rows.
    /// Public so tests can drive one tick synchronously.
    /// </summary>
    public void DrainPending()
    {
        RefreshSourceRows();
        RefreshSpoolStatus();
        // The drop count reaches the observable property only here, on the UI thread. The receive
        // callback touches only the raw counter.
        TailDroppedCount = Interlocked.Read(ref _droppedAtCap);

        // While paused the tail does not append; the backlog count reflects
        // what is still queued.
        if (IsTailPaused)
        {
            // The receive callback increments the count only after its enqueue, so a drain can
            // dequeue and decrement first. The count can then read -1 for a moment, and the clamp
            // keeps the backlog at 0 or more.
            PendingBacklogCount = Math.Max(0, Volatile.Read(ref _pendingCount));
            return;
        }

        List<SyslogTailRow>? admitted = null;
        // The filter is read once per tick so every line in this drain is judged by the same text.
        // Lines that fail it are dequeued and discarded, so a later filter change cannot bring
        // them back.
        string filterAtDrain = FilterText;
        while (_pending.TryDequeue(out PendingTailLine line))
        {
            Interlocked.Decrement(ref _pendingCount);

            if (_seededRefs?.Contains(line.Ref) == true)
            {
                continue;
            }

            if (filterAtDrain.Length > 0
                && !line.Text.Contains(filterAtDrain, StringComparison.OrdinalIgnoreCase)
                && !line.Address.Contains(filterAtDrain, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Allocated only once a line passes, so an empty or fully filtered tick leaves
            // TailRows untouched.
            admitted ??= [];
            admitted.Add(new SyslogTailRow(line.ReceivedAtUtc, line.Address, line.Transport, line.Text));
        }

        if (admitted is not null)
        {
            // Appends only, then clip the far end back to TailRowCap. A burst
            // that itself reaches the cap clears and shows only its own
            // newest TailRowCap rows.
            if (admitted.Count >= TailRowCap)
            {
                TailRows.Clear();
                for (int i = admitted.Count - TailRowCap; i < admitted.Count; i++)
                {
                    TailRows.Add(admitted[i]);
                }
            }
            else
            {
                foreach (SyslogTailRow row in admitted)
                {
                    TailRows.Add(row);
                }

                while (TailRows.Count > TailRowCap)
                {
                    TailRows.RemoveAt(0);
                }
            }
        }

        _seededRefs = null;
        // The queue was emptied above, so no backlog remains for the paused notice.
        PendingBacklogCount = 0;
    }

    private void RefreshSourceRows()
    {
        if (_sourceTracker is null)
        {
            return;
        }

        DateTimeOffset now = _timeProvider.GetUtcNow();
        int totalSources = _sourceTracker.TotalSources;
        long overflow = _sourceTracker.OverflowedLineCount;
        long linesReceived = Status.SyslogLineCount;

        // The tracker totals are the observable-change signal; with no new
        // lines the table re-runs only on the rate-decay cadence below, not
        // on every 200 ms tick.
        bool totalsChanged = totalSources != _lastSourceCount || linesReceived != _lastLineCount || overflow != _lastOverflowCount;
        // Idle rebuilds continue only while some source shows a nonzero rate. Once every rate has
        // decayed to 0, ticks with unchanged totals skip all work.
        bool decayTickDue = _anyRateNonZero && (now - _lastSourceRefreshUtc) >= RateDecayInterval;
        if (!totalsChanged && !decayTickDue)
        {
            return;
        }

        _lastSourceCount = totalSources;
        _lastLineCount = linesReceived;
        _lastOverflowCount = overflow;
        _lastSourceRefreshUtc = now;
        // This count updates only when a rebuild runs, which always happens when the overflow
        // total changes.
        UntrackedOverflowCount = overflow;

        IReadOnlyList<SyslogSourceStat> snapshot = _sourceTracker.Snapshot();
        _anyRateNonZero = false;

        List<SyslogSourceRow> rows = new(snapshot.Count);
        var live = new HashSet<string>(snapshot.Count, StringComparer.Ordinal);

        foreach (SyslogSourceStat stat in snapshot)
        {
            live.Add(stat.Address);

            double rate = 0;
            // A source seen for the first time has no baseline and shows 0/s. A timestamp that has
            // not advanced also gives 0 instead of dividing by zero.
            if (_rateSamples.TryGetValue(stat.Address, out var previous) && now > previous.AtUtc)
            {
                // Clamped at 0: a negative delta can only be a stale
                // baseline — never a negative rate.
                long delta = Math.Max(0, stat.Count - previous.Count);
                // For example, a count going from 1500 to 1750 over 0.5 s gives 250 / 0.5 = 500
                // lines/s.
                rate = delta / (now - previous.AtUtc).TotalSeconds;
            }

            // Every rebuild moves the baseline forward, so the next rate covers only the interval
            // since this rebuild.
            _rateSamples[stat.Address] = (stat.Count, now);
            _anyRateNonZero |= rate > 0;

            rows.Add(new SyslogSourceRow(stat, rate));
        }

        // Drop samples for sources no longer in the snapshot. The candidate
        // list is materialized first so _rateSamples is not modified while
        // its own Keys view is being iterated.
        if (_rateSamples.Count > live.Count)
        {
            List<string> stale = _rateSamples.Keys.Where(key => !live.Contains(key)).ToList();
            foreach (string key in stale)
            {
                _rateSamples.Remove(key);
            }
        }

        // The whole table is replaced on each rebuild, bounded by the tracker snapshot's size.
        SourceRows.Clear();
        foreach (SyslogSourceRow row in rows)
        {
            SourceRows.Add(row);
        }
    }

    private void RefreshSpoolStatus()
    {
        Status.RefreshSpoolGate();

        ISyslogDiskSpooler? spooler = Status.SpoolerForGuards;
        // With no spooler exposed, the spool text, drop count and banners keep whatever they last
        // showed.
        if (spooler is not null)
        {
            string? activeDir = spooler.ActiveDirectory;
            string lifecycleLine = activeDir is null
                ? "Disk spool: off"
                : string.Create(CultureInfo.InvariantCulture, $"Disk spool: on — {activeDir}");

            // Nothing spooled yet: show only the lifecycle line; otherwise
            // append the bytes/segments stats.
            SpoolStatusText = spooler.BytesWritten <= 0 && spooler.SegmentCount <= 0
                ? lifecycleLine
                : string.Create(CultureInfo.InvariantCulture,
                    $"{lifecycleLine} · {FormatMb(spooler.BytesWritten)} across {spooler.SegmentCount} segment(s)");
            SpoolDroppedCount = spooler.DroppedLineCount;

            // Cap banner: shown while the spooler reports its cap reached.
            SpoolCapBannerVisible = spooler.CapReached;
            SpoolCapBannerText = spooler.CapReached
                ? string.Create(CultureInfo.InvariantCulture, $"Disk spool stopped at cap {spooler.CapBytes / BytesPerMib:N0} MB — raise it in Settings → Integrations → Syslog; RAM capture continues")
                : string.Empty;

            // Fault banner: a spool I/O fault stopped disk spooling; capture
            // continues in RAM.
            string? fault = spooler.FaultedReason;
            SpoolFaultBannerVisible = fault is not null;
            SpoolFaultBannerText = fault is not null
                ? string.Create(CultureInfo.InvariantCulture, $"Disk spooling stopped: {fault} — capture continues in RAM")
                : string.Empty;
        }

        // RAM-ring line: null-safe — a panel constructed without a capture
        // buffer keeps its prior/empty text.
        ISyslogCaptureBuffer? capture = CaptureBufferForGuards;
        if (capture is not null)
        {
            // The governor's caps when it has recorded positive values,
            // falling back to the buffer's own MaxBytes otherwise.
            long configured = RingGovernorForGuards is { CurrentConfiguredCapBytes: > 0 } governor
                ? governor.CurrentConfiguredCapBytes
                : capture.MaxBytes;
            long effective = RingGovernorForGuards is { CurrentEffectiveCapBytes: > 0 } governor2
                ? governor2.CurrentEffectiveCapBytes
                : capture.MaxBytes;

            RamRingUsageText = string.Create(CultureInfo.InvariantCulture, $"RAM ring: {FormatMb(capture.BufferedBytes)} of {configured / BytesPerMib:N0} MB (effective cap {effective / BytesPerMib:N0} MB)");
        }
    }

    /// <summary>
    /// MB with one decimal under 10 MB, whole MB otherwise — small values
    /// read as a small honest number, not a permanent "0 MB".
    /// </summary>
    private static string FormatMb(long bytes)
    {
        // For example, 5.34 MiB shows "5.3 MB", 0 shows "0 MB", and 15.6 MiB shows "16 MB".
        // Formatting uses the invariant culture, so the separators stay fixed.
        double mb = bytes / (double)BytesPerMib;
        return mb < 10
            ? string.Create(CultureInfo.InvariantCulture, $"{mb:0.#} MB")
            : string.Create(CultureInfo.InvariantCulture, $"{mb:N0} MB");
    }

    private void OnDrainTick(object? sender, EventArgs e) => DrainPending();

    /// <summary>
    /// Receive callback → ONE cheap timestamped enqueue, then the pending cap
    /// (oldest dropped, counted). No UI work.
    /// </summary>
    private void OnLineReceived(object? sender, SyslogLineEventArgs e)
    {
        // The timestamp is taken on receipt, so rows show arrival time even when they reach the
        // tail after a pause.
        _pending.Enqueue(ToPending(e, _timeProvider.GetUtcNow()));

        // The new line is always enqueued first and the oldest one is dequeued, so a flood keeps
        // the newest PendingCap lines. For example, with 10000 queued, the 10001st arrival raises
        // the count to 10001, removes the head, brings the count back to 10000 and adds 1 to the
        // drop total.
        if (Interlocked.Increment(ref _pendingCount) > PendingCap && _pending.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _pendingCount);
            Interlocked.Increment(ref _droppedAtCap);
        }
    }

    private void OnStatusPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only SyslogListening changes reach the button. Other Status changes are ignored.
        if (string.Equals(e.PropertyName, nameof(SyslogStatusViewModel.SyslogListening), StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(IsListenerOn));
            OnPropertyChanged(nameof(ListenerToggleLabel));
        }
    }

    private static PendingTailLine ToPending(SyslogLineEventArgs e, DateTimeOffset receivedAtUtc) => new(
        receivedAtUtc,
        e.RemoteAddress?.ToString() ?? "unknown",
        e.Transport == SyslogTransport.Tcp ? "TCP" : "UDP",
        e.Line.Text,
        e.Line.Ref);

    private readonly record struct PendingTailLine(DateTimeOffset ReceivedAtUtc, string Address, string Transport, string Text, LineRef Ref);
}
