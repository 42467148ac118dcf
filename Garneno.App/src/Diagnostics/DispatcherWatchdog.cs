using System.Diagnostics;
using System.Globalization;
using Garneno.Core.Audit;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garneno.App.Diagnostics;

/// <summary>
/// Liveness probe: once per <see cref="DispatcherWatchdogOptions.PingIntervalSeconds"/>
/// the watchdog's own timer-pump thread posts a no-op through the single
/// <see cref="IUiThreadHeartbeat"/> gateway and records when it left. The
/// UI thread answers through the same gateway and the probe measures
/// the round trip. An unanswered ping that outlives
/// <see cref="DispatcherWatchdogOptions.StallThresholdSeconds"/> is logged
/// exactly once per stall as <c>dispatcher-stall</c> — carrying managed
/// thread count, ThreadPool pending depth, and CPU — and a recovery line
/// follows when the answer lands. No ping is posted while one is
/// outstanding: a frozen dispatcher must not accumulate queued events.
/// </summary>
internal sealed partial class DispatcherWatchdog : IHostedService, IDisposable
{
    private readonly ILogger<DispatcherWatchdog> logger;
    private readonly TimeProvider time;
    private readonly IUiThreadHeartbeat heartbeat;
    internal IAuditLog? AuditLogForComposition { get; }
    private readonly TimeSpan interval;
    private readonly TimeSpan stallThreshold;
    private readonly bool disabled;

    // Ping and CPU state below is touched only under gate. The probe
    // thread drives Pump; the dispatcher's answer arrives via OnEcho.
    private readonly Lock gate = new();
    private CancellationTokenSource? stopCts;
    private Task? loop;
    private PeriodicTimer? tickTimer;
    private int disposed;

    private bool pingOutstanding;
    private DateTimeOffset pingSentAt;
    private bool inStall;

    private TimeSpan lastTotalCpu;
    private DateTimeOffset lastSampleWall;
    private bool hasPriorCpuSample;
    private double lastCpuPct;      // process CPU across all cores (0–100)
    private double lastOneCorePct;  // process CPU on a single-core basis

    public DispatcherWatchdog(
        ILogger<DispatcherWatchdog> logger,
        TimeProvider time,
        IOptions<DispatcherWatchdogOptions> options,
        IUiThreadHeartbeat heartbeat,
        IAuditLog? auditLog = null,
        DiagnosticsCapturePolicy? capturePolicy = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(heartbeat);

        this.logger = logger;
        this.time = time;
        this.heartbeat = heartbeat;
        AuditLogForComposition = auditLog;

        int pingSeconds = options.Value.PingIntervalSeconds;
        bool captureAllowed = (capturePolicy ?? DiagnosticsCapturePolicy.Standard).CaptureEnabled;
        // A zero or negative interval, or a capture policy that forbids capture, turns the
        // watchdog off entirely. Start and Stop then return at once, and the interval is parked at
        // infinite.
        disabled = pingSeconds <= 0 || !captureAllowed;
        interval = disabled ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(pingSeconds);
        // Clamped so a stall can never be declared before one full ping interval has passed.
        // Stalls are only judged on a tick anyway. With a 5 s interval and a 3 s threshold, the
        // threshold becomes 5 s.
        int thresholdSeconds = Math.Max(options.Value.StallThresholdSeconds, pingSeconds);
        stallThreshold = TimeSpan.FromSeconds(thresholdSeconds);
    }

    /// <summary>
    /// Starts the probe loop on its own scheduler-backed task instead of
    /// Avalonia's dispatcher via DispatcherTimer. Under an actual hang the
    /// dispatcher is the one thing guaranteed not to be servicing timers.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (disabled)
        {
            return Task.CompletedTask;
        }

        // A second start while the loop exists is a no-op and does not arm a second timer.
        if (loop is not null)
        {
            return Task.CompletedTask;
        }

        stopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        tickTimer = new PeriodicTimer(interval, time);
        // CancellationToken.None lets Task.Run always start RunAsync. Cancellation is observed
        // inside the loop through stopCts instead.
        loop = Task.Run(() => RunAsync(stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the probe loop and waits for it to drain, observing the
    /// host's own cancellation token so an over-deadline host can abort
    /// the wait. A loop that faulted has already logged it; shutdown only
    /// observes it.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (disabled || stopCts is null || loop is null)
        {
            return;
        }

        try
        {
            // CancelAsync runs registered callbacks. The filter keeps cancellation exceptions out
            // of this catch.
            await stopCts.CancelAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Already-disposed CTS at shutdown is benign.
        }

        try
        {
            // The wait honours the host's token, so a host past its deadline stops waiting even if
            // the loop has not finished.
            await loop.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Either the host's own deadline elapsed during the wait, or
            // the loop saw our cancel and exited its cancel-aware await.
            // No diagnostic to add here.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogLoopShutdownFault(ex);
        }
    }

    public void Dispose()
    {
        // The exchange makes Dispose idempotent even when it is called from two threads at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        try
        {
            stopCts?.Cancel();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Already-canceled dispose during shutdown is benign.
        }

        // The source is disposed after cancelling so the loop sees cancellation before the token
        // goes away.
        stopCts?.Dispose();
        stopCts = null;
        // Disposing the timer also makes a pending WaitForNextTickAsync return false.
        tickTimer?.Dispose();
        tickTimer = null;
        loop = null;
    }

    /// <summary>
    /// One probe tick, called from the watchdog's own timer-pump thread —
    /// never from the UI. First it samples process CPU. Then, under gate:
    /// a ping still outstanding past the stall threshold declares the
    /// stall (exactly once); otherwise a new ping is posted unless one is
    /// outstanding. The post goes to the heartbeat gateway, never the
    /// dispatcher. Internal so a test drives a tick with a fake clock and
    /// virtual heartbeat gateway instead of racing a real timer.
    /// </summary>
    internal void Pump()
    {
        Action? ping = null;
        using (gate.EnterScope())
        {
            DateTimeOffset now = time.GetUtcNow();
            SampleCpuLocked(now);

            if (pingOutstanding)
            {
                TimeSpan unanswered = now - pingSentAt;
                // inStall makes the stall record fire once. Later ticks during the same stall see
                // it set and only return. The flag is cleared only by OnEcho.
                if (!inStall && unanswered >= stallThreshold)
                {
                    inStall = true;
                    RecordStallLocked(now, unanswered);
                }

                // While a ping is unanswered, no new one is posted. A frozen dispatcher therefore
                // holds at most one probe, however many ticks pass.
                return;
            }

            pingOutstanding = true;
            pingSentAt = now;
            // Only the delegate is captured here. The post itself happens below, once the lock is
            // released.
            ping = OnEcho;
        }

        // Posted outside the lock so a synchronous gateway cannot deadlock
        // against the answer path.
        heartbeat.Post(ping);
    }

    /// <summary>
    /// The no-op's landed counterpart, run on the UI thread by the heartbeat
    /// gateway. Clears the outstanding ping; if a stall had been declared,
    /// logs the recovery.
    /// </summary>
    internal void OnEcho()
    {
        using (gate.EnterScope())
        {
            // An echo with no ping outstanding is dropped, so a repeated or late answer cannot log
            // a second recovery.
            if (!pingOutstanding)
            {
                return;
            }

            // Clearing this lets the next tick post a fresh ping. It happens whether or not a
            // stall was declared.
            pingOutstanding = false;

            if (!inStall)
            {
                return;
            }

            inStall = false;
            DateTimeOffset now = time.GetUtcNow();
            // Measured from when the ping left, not from when the stall was declared, so it covers
            // the whole unanswered span.
            TimeSpan stall = now - pingSentAt;
            LogRecovered(stall.TotalMilliseconds);
            IAuditLog? audit = AuditLogForComposition;
            if (audit is not null)
            {
                Dictionary<string, string> details = new(StringComparer.Ordinal)
                {
                    ["stall_ms"] = stall.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture),
                };
                // The returned task is not awaited, so the lock is not held across the append.
                audit.AppendAsync(
                    new AuditEntry(now, "session", "dispatcher-recovered", "UI dispatcher answering again", details),
                    CancellationToken.None);
            }
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // StartAsync arms the timer before starting this task, so it is set on entry.
        PeriodicTimer timer = tickTimer ?? throw new InvalidOperationException(
            "RunAsync entered without an armed timer.");

        try
        {
            // The call returns false once the timer is disposed, which ends the loop without an
            // exception. Cancellation instead throws, and that is caught below.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                Pump();
            }
        }
        catch (OperationCanceledException)
        {
            // Expected shutdown path: host is signalling cancellation.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // After this, the loop has ended, and no further pings or stall checks happen.
            LogLoopFault(ex);
        }
    }

    /// <summary>
    /// Process CPU is cumulative CPU time over wall time: the delta between
    /// consecutive samples is normalized by the wall delta and by core
    /// count. Under gate.
    /// </summary>
    private void SampleCpuLocked(DateTimeOffset now)
    {
        using Process process = Process.GetCurrentProcess();
        TimeSpan total = process.TotalProcessorTime;
        // The first call only seeds the baseline. Both CPU figures stay 0 until a second sample
        // exists. A stall needs a ping sent on an earlier tick, so by then at least one delta has
        // been taken.
        if (hasPriorCpuSample)
        {
            TimeSpan cpuDelta = total - lastTotalCpu;
            TimeSpan wallDelta = now - lastSampleWall;
            // A zero or negative wall delta leaves the previous percentages in place instead of
            // dividing by zero.
            if (wallDelta > TimeSpan.Zero)
            {
                // For example, 500 ms of CPU over 1000 ms of wall time gives 50 on a single-core
                // basis. On 8 cores that is 6.25 overall. The single-core figure can exceed 100
                // when several threads are busy.
                double oneCore = cpuDelta.TotalMilliseconds / wallDelta.TotalMilliseconds * 100.0;
                // Clamped at zero so a cumulative counter that reads lower than before never shows
                // as negative load.
                lastOneCorePct = Math.Max(0, oneCore);
                // At least 1, so the division never goes by zero.
                int cores = Math.Max(1, Environment.ProcessorCount);
                lastCpuPct = Math.Max(0, oneCore / cores);
            }
        }

        // The baseline advances even when the wall delta was skipped, so the next delta starts
        // from this sample.
        lastTotalCpu = total;
        lastSampleWall = now;
        hasPriorCpuSample = true;
    }

    /// <summary>
    /// One dispatcher-stall record plus its audit artifact, emitted when an
    /// outstanding ping outlives the stall threshold. Under gate.
    /// The cheap metrics (managed thread count, ThreadPool pending depth,
    /// CPU) are the whole of the diagnosis.
    /// </summary>
    private void RecordStallLocked(DateTimeOffset now, TimeSpan unanswered)
    {
        int threads;
        using (Process process = Process.GetCurrentProcess())
        {
            // Counts OS threads of the process, not only managed ones.
            threads = process.Threads.Count;
        }

        // This counts queued work items that have not started yet. A large value alongside a hang
        // points at starved pool threads rather than the UI.
        long pending = System.Threading.ThreadPool.PendingWorkItemCount;

        LogStallDetected(unanswered.TotalMilliseconds, threads, pending, lastCpuPct, lastOneCorePct);

        IAuditLog? audit = AuditLogForComposition;
        if (audit is not null)
        {
            Dictionary<string, string> details = new(StringComparer.Ordinal)
            {
                ["unanswered_ms"] = unanswered.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture),
                ["threads"] = threads.ToString(CultureInfo.InvariantCulture),
                ["threadpool_pending"] = pending.ToString(CultureInfo.InvariantCulture),
                ["cpu_pct"] = lastCpuPct.ToString("F1", CultureInfo.InvariantCulture),
                ["cpu_one_core_pct"] = lastOneCorePct.ToString("F1", CultureInfo.InvariantCulture),
                ["processor_count"] = Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture),
            };

            audit.AppendAsync(
                new AuditEntry(now, "session", "dispatcher-stall", "UI dispatcher heartbeat unanswered", details),
                CancellationToken.None);
        }
    }

    [LoggerMessage(EventId = 4120, Level = LogLevel.Warning,
        Message = "dispatcher-stall: UI thread heartbeat unanswered for {UnansweredMs:F0} ms (threads={Threads} threadPoolPending={ThreadPoolPending} cpuPct={CpuPct:F1} cpuOneCorePct={CpuOneCorePct:F1})")]
    private partial void LogStallDetected(double unansweredMs, int threads, long threadPoolPending, double cpuPct, double cpuOneCorePct);

    [LoggerMessage(EventId = 4121, Level = LogLevel.Information,
        Message = "dispatcher-recovered: UI thread answered after {StallMs:F0} ms")]
    private partial void LogRecovered(double stallMs);

    [LoggerMessage(EventId = 4122, Level = LogLevel.Warning,
        Message = "DispatcherWatchdog loop faulted; the watchdog will not evaluate further ticks until restart.")]
    private partial void LogLoopFault(Exception ex);

    [LoggerMessage(EventId = 4123, Level = LogLevel.Warning,
        Message = "DispatcherWatchdog loop did not drain cleanly during StopAsync.")]
    private partial void LogLoopShutdownFault(Exception ex);
}

internal sealed class DispatcherWatchdogOptions
{
    /// <summary>
    /// Probe cadence; a value below 1 disables the watchdog.
    /// </summary>
    public int PingIntervalSeconds { get; init; } = 5;

    /// <summary>
    /// Unanswered-ping duration that declares a stall.
    /// </summary>
    public int StallThresholdSeconds { get; init; } = 10;
}
