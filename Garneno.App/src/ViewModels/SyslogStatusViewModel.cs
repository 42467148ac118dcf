using System.Globalization;
using Garneno.Core.Audit;
using Garneno.Core.Syslog;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;

namespace Garneno.App.ViewModels;

/// <summary>
/// Owns the live-syslog listener UI state. Extracted from the main window view-model; it
/// performs no network I/O of its own — the bare UDP/TCP receive loops live in the listener.
/// This VM holds the *operational* state: bind status / chip text, line counter, capture +
/// analyse, and the per-settings-apply lifecycle (idempotency + serialisation of concurrent
/// applies), and — when a disk spool is wired — the spool-session lifecycle, the
/// cap-reached/fault UX and "Save stream…".
/// </summary>
public sealed partial class SyslogStatusViewModel : ObservableObject, IDisposable
{
    private const string BindFailedAction = "bind-failed";
    private const string AnalyzeFailedAction = "analyze-failed";
    private const string SpoolStartedAction = "spool-started";
    private const string SpoolStoppedAction = "spool-stopped";
    private const string SpoolCapReachedAction = "spool-cap-reached";
    private const string SpoolStartFailedAction = "spool-start-failed";
    private const string SpoolSavedAction = "spool-saved";
    private const string SpoolSaveFailedAction = "spool-save-failed";

    private const long BytesPerMib = 1024L * 1024;

    private readonly ISyslogListener _syslogListener;
    private readonly ISyslogCaptureBuffer _captureBuffer;
    private readonly TimeProvider _timeProvider;
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task> _analyzeLoader;
    private readonly ILogger _logger;
    private readonly string? _captureDirectoryOverride;
    private readonly Action<string>? _warningSink;
    private readonly IAuditLog? _auditLog;
    /// <summary>Optional Save-as dialog host; null disables the Save stream command.</summary>
    private readonly Services.IFileDialogService? _fileDialog;

    // The listener raises LineReceived on its receive-loop thread; one Post per line on a
    // wire-rate stream would flood the UI queue. The handler only bumps an atomic pending
    // counter and schedules at most one UI-thread drain, which applies the whole batch to the
    // (UI-bound) Syslog line-count property in a single dispatch. Keep this handler
    // allocation-light and non-throwing — it is invoked synchronously on the listener's
    // receive-loop thread.
    private long _pendingUiLineCount;
    private int _uiDrainQueued;

    // UI-thread-compared snapshot of the HasCapturedLines value last surfaced, so the
    // AnalyzeCapturedCommand can-execute toggle and HasCapturedLines notification are
    // raised exactly when the buffer crosses 0 ↔ 1 (transitions only).
    private bool _lastHasCapturedLines;

    // Applied-state tracker: the (udp, tcp) ports the listener is currently running on. Lets
    // ApplySyslogSettingsAsync no-op when the persisted settings don't actually change them
    // (the Settings flyout fires per keystroke) and reconcile when they do.
    private (int Udp, int Tcp)? _appliedPorts;

    // Applied-state tracker for the spool: the (enabled, cap bytes) the current/last-started
    // session was begun with; null before any session starts. Compared on each apply so a
    // per-keystroke apply doesn't churn new session directories.
    private (bool Enabled, long CapBytes)? _appliedSpool;

    // Once a session's cap-reached warning has been surfaced, drop further noise until it's
    // cleared (a new session resets this).
    private bool _spoolCapWarned;

    // Snapshot of the listener's last-known bind state, diffed raise-on-change the same way
    // HasCapturedLines is: SyslogBindFailed / SyslogBindPartial / SyslogLiveStatus /
    // SyslogChipVisible are only notified when these change.
    private SyslogBindState _bindState;
    private IReadOnlyList<SyslogBindFailure> _bindFailures = Array.Empty<SyslogBindFailure>();

    // Dedupe for the messagebox-warning sink so a stubborn (EACCES / port-in-use) failure that
    // re-notifies doesn't spam the user with repeated messageboxes — only fire when the
    // (failure endpoints, state) signature actually changes.
    private string? _warnedBindSignature;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyslogLiveStatus))]
    private long _syslogLineCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyslogLiveStatus))]
    [NotifyPropertyChangedFor(nameof(SyslogChipVisible))]
    private bool _syslogListening;

    // Serialises ApplySyslogSettingsAsync against itself so an overlapping per-keystroke fire
    // can't interleave bind/close/spool sequences.
    private readonly SemaphoreSlim _applyGate = new(initialCount: 1, maxCount: 1);

    // UI-thread-compared snapshot of CanSaveStream (derived from the IO-thread-mutated
    // spooler's BytesWritten) so the Save stream command can-execute toggle and CanSaveStream
    // notification are raised exactly when the eligibility flips (transitions only).
    private bool _lastCanSaveStream;

    [ObservableProperty]
    private string _saveStreamStatus = string.Empty;

    public SyslogStatusViewModel(
        ISyslogListener syslogListener,
        ISyslogCaptureBuffer captureBuffer,
        TimeProvider timeProvider,
        Func<IReadOnlyList<string>, CancellationToken, Task> analyzeLoader,
        ILogger? logger = null,
        string? captureDirectory = null,
        Action<string>? warningSink = null,
        IAuditLog? auditLog = null,
        ISyslogSourceTracker? sourceTracker = null,
        ISyslogDiskSpooler? diskSpooler = null,
        string? spoolRoot = null,
        Services.IFileDialogService? fileDialog = null)
    {
        ArgumentNullException.ThrowIfNull(syslogListener);
        ArgumentNullException.ThrowIfNull(captureBuffer);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(analyzeLoader);

        _syslogListener = syslogListener;
        _captureBuffer = captureBuffer;
        _timeProvider = timeProvider;
        _analyzeLoader = analyzeLoader;
        _logger = logger ?? NullLogger.Instance;
        _captureDirectoryOverride = captureDirectory;
        _warningSink = warningSink;
        _auditLog = auditLog;
        _fileDialog = fileDialog;
        SourceTrackerForGuards = sourceTracker;
        SpoolerForGuards = diskSpooler;
        SpoolRootForGuards = spoolRoot;

        // Subscribed for the view-model's lifetime; the handler runs on the listener's receive
        // thread.
        _syslogListener.LineReceived += OnSyslogLineReceived;
        if (diskSpooler is not null)
        {
            // Both handlers marshal to the UI thread before touching state.
            diskSpooler.SessionCapReached += OnSpoolCapReached;
            diskSpooler.SessionFaulted += OnSpoolFaulted;
        }
    }

    /// <summary>The wired source tracker (null when none is wired), surfaced read-only so a
    /// test can assert the reset-on-apply behaviour without reflecting an encapsulated field.</summary>
    public ISyslogSourceTracker? SourceTrackerForGuards { get; }

    /// <summary>Optional disk spooler; null when none is wired.</summary>
    public ISyslogDiskSpooler? SpoolerForGuards { get; }

    /// <summary>Spool root used to derive per-session directories; null disables spooling.</summary>
    public string? SpoolRootForGuards { get; }

    public bool SyslogBindFailed => _bindState == SyslogBindState.Failed;
    public bool SyslogBindPartial => _bindState == SyslogBindState.Partial;

    public string SyslogLiveStatus
    {
        get
        {
            if (SyslogBindFailed)
            {
                // Failed takes priority over every other status, including a stopped listener that
                // still holds a capture.
                return string.Create(CultureInfo.InvariantCulture, $"syslog · failed to bind {FormatFailedEndpoints()} — try a port ≥1024 or run elevated");
            }

            if (!SyslogListening)
            {
                // The capture outlives a stop, so the stopped status still reports what is
                // buffered.
                if (_captureBuffer.Count > 0)
                {
                    // A capture survives a receiver toggle — surface it so analysis of the
                    // stopped capture stays discoverable.
                    return _captureBuffer.HasWrapped
                        ? string.Create(CultureInfo.InvariantCulture, $"syslog stopped · {_captureBuffer.TotalReceived:N0} received · last {_captureBuffer.Count:N0} buffered")
                        : string.Create(CultureInfo.InvariantCulture, $"syslog stopped · {_captureBuffer.Count:N0} lines buffered");
                }

                return "syslog (idle)";
            }

            // When the listener is up the chip shows the running capture identity. Once the
            // ring wraps, TotalReceived now exceeds Count (buffered) — showing SyslogLineCount
            // first would give the impossible "82 lines · 250 received · last 250 buffered".
            var live = _captureBuffer.HasWrapped
                ? string.Create(CultureInfo.InvariantCulture, $"⏺ syslog · {_captureBuffer.TotalReceived:N0} received · last {_captureBuffer.Count:N0} buffered")
                : string.Create(CultureInfo.InvariantCulture, $"⏺ syslog · {SyslogLineCount:N0} lines");
            // A partial bind keeps the live text and appends the failed endpoints.
            return SyslogBindPartial
                ? string.Create(CultureInfo.InvariantCulture, $"{live} · {FormatFailedEndpoints()} failed to bind — try a port ≥1024 or run elevated")
                : live;
        }
    }

    public bool HasCapturedLines => _captureBuffer.Count > 0;

    // The chip is visible while the listener runs, after a bind failure, or while a stopped
    // listener still holds a capture — not merely while running, so the stop/wrap/analyze
    // status doesn't vanish with the toggle-off.
    public bool SyslogChipVisible => SyslogListening || HasCapturedLines || SyslogBindFailed;

    /// <summary>Applies the persisted syslog settings to the live listener: Enabled on (or with
    /// a changed port) starts/restarts it on the configured ports; off stops it. (The bare
    /// UDP/TCP socket I/O lives in the listener — this method only drives lifecycle.)</summary>
    public async Task ApplySyslogSettingsAsync(AppSettings settings, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ct.ThrowIfCancellationRequested();

        // Resumes on the captured context, so the core apply and the property notifications it
        // raises run on the caller's thread.
        await _applyGate.WaitAsync(ct).ConfigureAwait(true);
        try
        {
            await ApplySyslogSettingsCoreAsync(settings).ConfigureAwait(true);
        }
        finally
        {
            // Released in finally so a throwing apply doesn't block every later apply.
            _applyGate.Release();
        }
    }

    public void Dispose()
    {
        // Only the gate is released; the LineReceived and spooler event subscriptions are left as
        // they are.
        _applyGate.Dispose();
    }

    private async Task ApplySyslogSettingsCoreAsync(AppSettings settings)
    {
        if (settings.SyslogEnabled)
        {
            var requested = (UdpPort: settings.SyslogUdpPort, TcpPort: settings.SyslogTcpPort);
            // The listener restarts when it isn't running (for example after a bind failure) or
            // when either port differs from the applied pair; otherwise only the spool is
            // reconciled.
            if (!_syslogListener.IsListening || _appliedPorts != requested)
            {
                if (_syslogListener.IsListening)
                {
                    await _syslogListener.StopAsync().ConfigureAwait(true);
                    // The old session is flushed & closed before the new one begins — a
                    // port change must not interleave two sessions into one spool directory.
                    await EndSpoolSessionAsync().ConfigureAwait(true);
                }

                await _syslogListener.StartAsync(
                        requested.UdpPort,
                        requested.TcpPort,
                        sourceId: Guid.NewGuid(),
                        yearHint: _timeProvider.GetUtcNow().Year,
                        CancellationToken.None)
                    .ConfigureAwait(true);
                // Recorded even if the start bound nothing, so a repeated apply with the same
                // ports retries the start only because IsListening is still false.
                _appliedPorts = requested;
                SyslogListening = _syslogListener.IsListening;
                RefreshBindState();
                // Spool and source tracker are touched only when something bound; with a full bind
                // failure no spool session is begun.
                if (SyslogListening)
                {
                    // A fresh listener session is starting — reset the source tracker so
                    // switching endpoints on a running listener starts the source count
                    // from zero (the no-op reapply path keeps the settled set on purpose).
                    SourceTrackerForGuards?.Reset();
                    await ReconcileSpoolSessionAsync(settings).ConfigureAwait(true);
                }
            }
            else
            {
                await ReconcileSpoolSessionAsync(settings).ConfigureAwait(true);
            }
        }
        else
        {
            // StopAsync runs even when the listener isn't listening, so disabling is the same
            // sequence whatever the prior state.
            await _syslogListener.StopAsync().ConfigureAwait(true);

            await EndSpoolSessionAsync().ConfigureAwait(true);
            _appliedPorts = null;
            SyslogListening = false;

            RefreshBindState();
        }
    }

    // Disk-spool session lifecycle. All of it no-ops when no spooler is wired.

    /// <summary>Applies the persisted spool settings against the running listener: (re)begin a
    /// session with a fresh session directory when the spool is enabled, has a root, and the
    /// (enabled, cap) tuple changed; otherwise flush-close any active session. Idempotent on
    /// settings no-ops, since it runs more often than the ports check and must not churn
    /// session directories.</summary>
    private async Task ReconcileSpoolSessionAsync(AppSettings settings)
    {
        if (SpoolerForGuards is null)
        {
            return;
        }

        // Negative caps clamp to zero, and zero is treated as an unlimited cap by the audit text.
        // Example: 512 MiB gives 536870912 bytes; the multiply is done in long so large MiB values
        // don't overflow int.
        var capBytes = Math.Max(0, settings.SyslogSpoolCapMib) * BytesPerMib;
        var wantActive = settings.SyslogSpoolEnabled && SpoolRootForGuards is not null;

        if (!wantActive)
        {
            await EndSpoolSessionAsync().ConfigureAwait(true);
            return;
        }

        // The applied tuple is compared as well as IsActive, so a session ended by a fault or by
        // the cap path with _appliedSpool cleared is re-begun on the next pass.
        if (SpoolerForGuards.IsActive && _appliedSpool == (true, capBytes))
        {
            // Same (enabled, cap): the keystroke no-op.
            return;
        }

        // Re-begin: a cap change is a new session by design — the cap bounds the live capture
        // set, and a new cap should not retroactively bill the previous session.
        await EndSpoolSessionAsync().ConfigureAwait(true);
        BeginSpoolSession(capBytes);
    }

    /// <summary>Begins a spool session in a fresh, per-session directory under the spool root
    /// (<c>&lt;root&gt;/capture-yyyyMMdd-HHmmssfff</c>, suffixed on the off-chance the resolution
    /// collides); audits <see cref="SpoolStartedAction"/> on success, a
    /// <see cref="SpoolStartFailedAction"/> warning on a start IO error —
    /// the listener keeps running with the RAM ring as the safety net.</summary>
    private void BeginSpoolSession(long capBytes)
    {
        try
        {
            var sessionStamp = _timeProvider.GetUtcNow()
                .ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture);
            var directory = Path.Combine(SpoolRootForGuards!, $"capture-{sessionStamp}");
            // Starts at suffix 2, so a collision yields capture-<stamp>-2, then -3, until an
            // unused name is found.
            for (var suffix = 2; Directory.Exists(directory); suffix++)
            {
                directory = Path.Combine(SpoolRootForGuards!, $"capture-{sessionStamp}-{suffix}");
            }

            SpoolerForGuards!.BeginSession(directory, capBytes);
            // Recorded only after BeginSession succeeds, so a failed start leaves the spool
            // unapplied and the next reconcile retries.
            _appliedSpool = (true, capBytes);
            _spoolCapWarned = false;
            AppendSpoolStartedAudit(capBytes, directory);
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            // With no root wired the log gets an empty directory name.
            LogSpoolStartFailed(_logger, SpoolRootForGuards ?? string.Empty, ex);
            var message = string.Create(CultureInfo.InvariantCulture,
                $"Syslog disk spooling failed to start ({ex.Message}). Reception continues and the RAM ring still captures, but nothing is being written to disk.");
            _warningSink?.Invoke(message);
            // The exception type name is the audit detail, so the row carries no path or message
            // text.
            AppendAudit(SpoolStartFailedAction, message, ex.GetType().Name);
        }
    }

    private void AppendSpoolStartedAudit(long capBytes, string directory)
    {
        // A zero cap shows as unlimited; otherwise whole MiB, e.g. 1073741824 bytes → 1,024 MiB.
        var cap = capBytes == 0
            ? "unlimited"
            : string.Create(CultureInfo.InvariantCulture, $"{capBytes / BytesPerMib:N0} MiB");
        AppendAudit(
            SpoolStartedAction,
            string.Create(CultureInfo.InvariantCulture, $"Syslog disk spool session started (cap: {cap})"),
            directory);
    }

    private async Task EndSpoolSessionAsync()
    {
        // Cleared first, even when no session is active, so the next reconcile always treats the
        // spool as not yet applied.
        _appliedSpool = null;
        var spooler = SpoolerForGuards;
        if (spooler?.IsActive != true)
        {
            return;
        }

        // Read before EndSessionAsync because the stopped audit needs the directory of the session
        // being closed; the byte and segment counts are read afterwards.
        var directory = spooler.ActiveDirectory;
        await spooler.EndSessionAsync().ConfigureAwait(true);
        AppendAudit(
            SpoolStoppedAction,
            string.Create(CultureInfo.InvariantCulture,
                $"Syslog disk spool session stopped ({spooler.BytesWritten:N0} bytes across {spooler.SegmentCount} segment(s), {spooler.DroppedLineCount:N0} line(s) dropped)"),
            directory ?? string.Empty);
    }

    /// <summary>Spool hit its byte budget: disk capture stopped cleanly. Surfaced once via the
    /// warning sink + an audit row; the RAM ring keeps capturing the most recent lines.</summary>
    private void OnSpoolCapReached(object? sender, SyslogSpoolCapReachedEventArgs e)
    {
        // Spooler events are raised off the UI thread; the state below is read and written only
        // inside the posted callback.
        Dispatcher.UIThread.Post(() =>
        {
            // Once per session: BeginSpoolSession resets the flag.
            if (_spoolCapWarned)
            {
                return;
            }

            _spoolCapWarned = true;
            var message = string.Create(CultureInfo.InvariantCulture, $"Syslog disk spool reached its cap — disk capture stopped after {e.BytesWritten:N0} bytes. New lines are still received (and counted as dropped from the spool); the RAM ring keeps the most recent. Raise the spool cap to keep more on disk.");
            LogSpoolCapReachedSurfaced(_logger, message);
            _warningSink?.Invoke(message);
            AppendAudit(SpoolCapReachedAction, message, e.Directory);
        });
    }

    /// <summary>Spool hit a mid-session disk error (disk spooling stopped, reception continues).
    /// Surface it, clear the applied state so the next reconcile pass (apply or listener-start)
    /// re-begins a fresh session, audit.</summary>
    private void OnSpoolFaulted(object? sender, SyslogSpoolFaultedEventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Force re-reconcile: every apply / listener-start pass re-tries BeginSession —
            // a disk hiccup must not strand spooling off until an app restart.
            _appliedSpool = null;
            var message = string.Create(CultureInfo.InvariantCulture, $"Syslog disk spooling stopped on a disk error ({e.Reason}) after {e.BytesWritten:N0} bytes. Reception continues and the RAM ring still captures; the segments written so far are intact, and spooling retries on the next listener start or settings apply.");
            LogSpoolFaultSurfaced(_logger, message);
            _warningSink?.Invoke(message);
            // A fault is audited under the stopped action, with the reason as the detail.
            AppendAudit(SpoolStoppedAction, message, e.Reason);
        });
    }

    /// <summary>Re-reads the listener's bind state and (raise-on-change) surfaces any change,
    /// then drives a single user-facing warning on Failed/Partial. Idempotent — re-notifying
    /// the same unchanged stuck state is a no-op so a repeated failure doesn't re-raise.</summary>
    private void RefreshBindState()
    {
        var newState = _syslogListener.BindState;
        var newFailures = _syslogListener.BindFailures;
        // Cover both the state transition AND failure-endpoint changes (a Partial whose failed
        // endpoints change would otherwise leave the chip + the warning sink keyed only to the
        // state).
        var raise = newState != _bindState || !newFailures.SequenceEqual(_bindFailures);
        _bindState = newState;
        _bindFailures = newFailures;

        if (raise)
        {
            OnPropertyChanged(nameof(SyslogBindFailed));
            OnPropertyChanged(nameof(SyslogBindPartial));
            OnPropertyChanged(nameof(SyslogLiveStatus));
            OnPropertyChanged(nameof(SyslogChipVisible));
        }

        // Leaving Failed/Partial clears the signature, so a later recurrence of the same failure
        // warns again.
        if (newState is not (SyslogBindState.Failed or SyslogBindState.Partial))
        {
            _warnedBindSignature = null;
            return;
        }

        var endpoints = FormatFailedEndpoints();
        // The signature pairs state with endpoints, so Partial → Failed on the same endpoints is
        // still warned.
        var signature = string.Create(CultureInfo.InvariantCulture, $"{newState}|{endpoints}");
        if (string.Equals(signature, _warnedBindSignature, StringComparison.Ordinal))
        {
            return;
        }

        _warnedBindSignature = signature;
        // Anything but Failed reaching here is Partial, given the guard above.
        var userMessage = newState != SyslogBindState.Failed
            ? string.Create(CultureInfo.InvariantCulture, $"Live syslog is only partially listening — {endpoints} failed to bind. Pick a port ≥1024 in Settings → Syslog, or run Garneno elevated (ports below 1024 are privileged).")
            : string.Create(CultureInfo.InvariantCulture, $"Live syslog failed to bind {endpoints} — the listener is NOT receiving. Pick a port ≥1024 in Settings → Syslog, or run Garneno elevated (ports below 1024 are privileged).");
        LogBindFailureSurfaced(_logger, userMessage);
        _warningSink?.Invoke(userMessage);
        AppendAudit(BindFailedAction, userMessage, endpoints);
    }

    private string FormatFailedEndpoints() =>
        string.Join(", ", _bindFailures.Select(f => string.Create(CultureInfo.InvariantCulture, $"{f.Transport} :{f.Port}")));

    private void AppendAudit(string action, string subject, string detail)
    {
        if (_auditLog is null)
        {
            return;
        }

        var entry = new AuditEntry(
            _timeProvider.GetUtcNow(),
            "syslog",
            action,
            subject,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["detail"] = detail,
            });
        // The returned task is not awaited, so the audit write finishes, or fails, after this
        // method returns.
        _auditLog.AppendAsync(entry, CancellationToken.None);
    }

    /// <summary>
    /// The chip's "⏺ syslog · N lines" toggle is the single user-visible signal that a capture
    /// is being accumulated silently. This handler must stay allocation-light and non-throwing:
    /// it is invoked synchronously on the listener's receive-loop thread.
    /// </summary>
    private void OnSyslogLineReceived(object? sender, SyslogLineEventArgs e)
    {
        Interlocked.Increment(ref _pendingUiLineCount);
        // Only the 0 → 1 transition posts, so at most one drain is outstanding however many lines
        // arrive before the UI thread runs it.
        if (Interlocked.Exchange(ref _uiDrainQueued, 1) == 0)
        {
            Dispatcher.UIThread.Post(DrainLineCountOnUiThread);
        }
    }

    // The analysed snapshot is taken strictly before the first await, so a capture buffer
    // reset while the write is in flight doesn't change what is analysed.
    [RelayCommand(CanExecute = nameof(HasCapturedLines))]
    private async Task AnalyzeCapturedAsync(CancellationToken ct)
    {
        try
        {
            // Taken before any await, so later lines or a buffer reset don't change what is
            // written.
            var snapshot = _captureBuffer.Snapshot();
            // An empty buffer writes no file and doesn't call the loader.
            if (snapshot.Count == 0)
            {
                return;
            }

            var directory = _captureDirectoryOverride
                ?? Path.Combine(Path.GetTempPath(), "garneno-syslog-capture");
            // CreateDirectory makes any missing folders and does nothing if the folder already
            // exists.
            Directory.CreateDirectory(directory);

            var now = _timeProvider.GetUtcNow();
            var fileName = string.Create(
                CultureInfo.InvariantCulture,
                $"syslog-capture-{now:yyyyMMdd-HHmmssfff}-{snapshot.Count}lines.log");
            var materializedPath = Path.Combine(directory, fileName);

            var lines = new string[snapshot.Count];
            for (var i = 0; i < snapshot.Count; i++)
            {
                lines[i] = snapshot[i].Raw;
            }

            await File.WriteAllLinesAsync(materializedPath, lines, ct).ConfigureAwait(true);
            LogCaptureMaterialized(_logger, snapshot.Count, materializedPath);

            // The loader receives the written file path, not the lines themselves.
            await _analyzeLoader(new[] { materializedPath }, ct).ConfigureAwait(true);
        }
        // Swallow only the cancellation path; a real write or load failure must surface.
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            LogAnalyzeCaptureFailed(_logger, ex);
            var message = string.Create(CultureInfo.InvariantCulture, $"Analyze received syslog failed ({ex.Message}). The captured lines are still buffered — fix the cause and run the action again.");
            _warningSink?.Invoke(message);
            // The capture buffer isn't cleared on failure, so the action can be run again on the
            // same lines.
            AppendAudit(AnalyzeFailedAction, message, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Both a dialog host and at least one written byte are needed; a null spooler makes the lifted
    /// comparison false.
    /// </summary>
    public bool CanSaveStream => _fileDialog is not null && SpoolerForGuards?.BytesWritten > 0;

    /// <summary>Call when the spooler's written byte count may have changed, so the
    /// SaveStreamCommand is re-evaluated without the UI thread polling continuously.</summary>
    public void RefreshSpoolGate()
    {
        var canSaveNow = CanSaveStream;
        // Change-only notification keeps repeated calls cheap.
        if (canSaveNow == _lastCanSaveStream)
        {
            return;
        }

        _lastCanSaveStream = canSaveNow;
        OnPropertyChanged(nameof(CanSaveStream));
        SaveStreamCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Copies the active spool session's segments, raw and in order, into one capture file the
    /// user picks via the injected <see cref="Services.IFileDialogService"/>, seeded with a
    /// timestamped default file name. The source segments are snapshots taken by
    /// <see cref="ISyslogDiskSpooler.SnapshotSegments"/>, so the live writer's active segment
    /// may keep appending while this copies; an unterminated tail of the final segment is
    /// trimmed. An audit row (<see cref="SpoolSavedAction"/>) records the export.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveStream))]
    private async Task SaveStreamAsync(CancellationToken ct)
    {
        var spooler = SpoolerForGuards;
        if (spooler is null || _fileDialog is null)
        {
            return;
        }

        try
        {
            // Make the snapshot as complete as possible before copying.
            await spooler.FlushAsync().ConfigureAwait(true);

            // Taken before the dialog opens, so bytes written while the user picks a file aren't
            // copied.
            var segments = spooler.SnapshotSegments();
            var defaultFileName = string.Create(
                CultureInfo.InvariantCulture,
                $"syslog-capture-{_timeProvider.GetUtcNow():yyyyMMdd-HHmmss}.log");
            var fileTypes = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Log files")
                {
                    Patterns = new[] { "*.log" },
                },
                new Avalonia.Platform.Storage.FilePickerFileType("All files")
                {
                    Patterns = new[] { "*" },
                },
            };
            var destination = await _fileDialog
                .SaveFileAsync("Save syslog stream", defaultFileName, fileTypes, ct)
                .ConfigureAwait(true);
            // A cancelled dialog returns null or empty and ends quietly.
            if (string.IsNullOrEmpty(destination))
            {
                return;
            }

            var copiedBytes = await CopySegmentsAsync(segments, destination!, ct).ConfigureAwait(true);
            SaveStreamStatus = string.Create(
                CultureInfo.InvariantCulture,
                $"Saved {copiedBytes:N0} bytes ({segments.Count} segment(s)) to {destination}");
            LogSpoolSaved(_logger, copiedBytes, segments.Count, destination!);
            // The status text doubles as the audit subject, so the row and the UI match.
            AppendAudit(SpoolSavedAction, SaveStreamStatus, destination!);
        }
        // Swallow cancellation only.
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            LogSpoolSaveFailed(_logger, ex);
            var message = string.Create(
                CultureInfo.InvariantCulture,
                $"Save syslog stream failed ({ex.Message}). The spooled capture on disk is untouched — fix the cause and save again.");
            _warningSink?.Invoke(message);
            AppendAudit(SpoolSaveFailedAction, message, ex.GetType().Name);
        }
    }

    private static async Task<long> CopySegmentsAsync(
        IReadOnlyList<SyslogSpoolSegmentSnapshot> segments,
        string destinationPath,
        CancellationToken ct)
    {
        // Segments are copied in order up to each snapshot's length. In the final segment the
        // end of the last '\n' is tracked so an unterminated trailing line can be trimmed.
        long total = 0;
        long lastNewlineEndInFinalSegment = -1;
        var buffer = new byte[80 * 1024];
        // FileMode.Create truncates an existing file at the destination.
        var destination = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 64 * 1024,
            options: FileOptions.Asynchronous);
        // Disposal happens only after SetLength and FlushAsync below, so the trim lands before the
        // handle closes.
        await using var destinationScope = destination.ConfigureAwait(false);

        for (var segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
        {
            var segment = segments[segmentIndex];
            // With no segments the loop doesn't run and an empty file is produced.
            var isFinalSegment = segmentIndex == segments.Count - 1;
            // ReadWrite sharing lets the spooler keep writing the active segment while it is read.
            var source = new FileStream(
                segment.Path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                bufferSize: 64 * 1024,
                options: FileOptions.SequentialScan | FileOptions.Asynchronous);
            await using var sourceScope = source.ConfigureAwait(false);

            long remaining = segment.Length;
            while (remaining > 0)
            {
                // The request never exceeds the bytes still owed to this segment, so a writer
                // appending to the live segment after the snapshot cannot leak extra bytes into
                // the copy; the cast is bounded by the 80 KiB buffer.
                var request = (int)Math.Min(buffer.Length, remaining);
                var read = await source.ReadAsync(buffer.AsMemory(0, request), ct).ConfigureAwait(false);
                // A file shorter than its snapshot length ends the segment early rather than
                // looping forever; the copy then continues with the next segment.
                if (read == 0)
                {
                    break;
                }

                if (isFinalSegment)
                {
                    var lastNewlineInChunk = buffer.AsSpan(0, read).LastIndexOf((byte)'\n');
                    if (lastNewlineInChunk >= 0)
                    {
                        // Absolute offset in the destination just past the newline. Example: total
                        // 163840 before this chunk and a newline at chunk index 9 gives 163850,
                        // the length the file is cut back to.
                        lastNewlineEndInFinalSegment = total + lastNewlineInChunk + 1;
                    }
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                total += read;
                remaining -= read;
            }
        }

        // Trim the final segment's unterminated bytes only if a newline exists; otherwise keep
        // its contents verbatim (it could be the only content there is — e.g. a single long
        // line mid-write at save time).
        if (lastNewlineEndInFinalSegment >= 0 && lastNewlineEndInFinalSegment < total)
        {
            destination.SetLength(lastNewlineEndInFinalSegment);
            total = lastNewlineEndInFinalSegment;
        }

        await destination.FlushAsync(ct).ConfigureAwait(false);
        return total;
    }

    /// <summary>
    /// UI-thread side of the coalescing handoff: apply the receive thread's pending line count
    /// to the UI-bound Syslog line count (one dispatch per batch, not per line) and surface a
    /// HasCapturedLines 0 ↔ 1 edge.
    /// </summary>
    private void DrainLineCountOnUiThread()
    {
        // The queued flag is cleared before the pending count is taken, so a line arriving between
        // the two either lands in this batch or queues a fresh drain; clearing it after the
        // exchange could strand an increment with no drain scheduled.
        Volatile.Write(ref _uiDrainQueued, 0);
        var pending = Interlocked.Exchange(ref _pendingUiLineCount, 0);
        if (pending > 0)
        {
            // The add runs on the UI thread only, so the generated property can be raised without
            // locking.
            SyslogLineCount += pending;
        }

        // The 0 ↔ 1 edge is checked on every drain, even with no pending lines, so a buffer that
        // empties is also surfaced.
        var nowHasCapturedLines = _captureBuffer.Count > 0;
        if (nowHasCapturedLines != _lastHasCapturedLines)
        {
            _lastHasCapturedLines = nowHasCapturedLines;
            OnPropertyChanged(nameof(HasCapturedLines));
            OnPropertyChanged(nameof(SyslogChipVisible));
            AnalyzeCapturedCommand.NotifyCanExecuteChanged();
        }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "Syslog capture materialized: {LineCount} line(s) → {Path}")]
    private static partial void LogCaptureMaterialized(ILogger logger, int lineCount, string path);

    [LoggerMessage(EventId = 2, Level = LogLevel.Error, Message = "Analyze-received-syslog action failed")]
    private static partial void LogAnalyzeCaptureFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning, Message = "Syslog bind failure surfaced to user: {Message}")]
    private static partial void LogBindFailureSurfaced(ILogger logger, string message);

    [LoggerMessage(EventId = 4, Level = LogLevel.Error, Message = "Syslog disk spool session failed to start in {Directory}")]
    private static partial void LogSpoolStartFailed(ILogger logger, string directory, Exception ex);

    [LoggerMessage(EventId = 5, Level = LogLevel.Warning, Message = "Syslog spool cap-reached surfaced to user: {Message}")]
    private static partial void LogSpoolCapReachedSurfaced(ILogger logger, string message);

    [LoggerMessage(EventId = 6, Level = LogLevel.Warning, Message = "Syslog spool fault surfaced to user: {Message}")]
    private static partial void LogSpoolFaultSurfaced(ILogger logger, string message);

    [LoggerMessage(EventId = 7, Level = LogLevel.Information, Message = "Syslog stream saved: {CopiedBytes} byte(s) across {SegmentCount} segment(s) → {Destination}")]
    private static partial void LogSpoolSaved(ILogger logger, long copiedBytes, int segmentCount, string destination);

    [LoggerMessage(EventId = 8, Level = LogLevel.Error, Message = "Save-syslog-stream action failed")]
    private static partial void LogSpoolSaveFailed(ILogger logger, Exception ex);
}
