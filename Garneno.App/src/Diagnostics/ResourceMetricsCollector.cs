using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garneno.App.Diagnostics;

/// <summary>
/// Periodic resource-metrics emitter for the diagnostic shell. Once per <see cref="ResourceMetricsOptions.IntervalSeconds"/>,
/// snapshots the current process's managed + native memory, GC pressure, thread count, handle
/// counts, GUI-objects count (Windows-only), and an estimated CPU percentage, then logs the
/// reading at Information.
///
/// <para>
/// When a memory budget is available, utilisation is classified into GREEN / AMBER / RED bands;
/// an upward crossing is logged as a warning and every band change after the first reading is
/// appended to the audit log. Readings are also retained in a fixed-size ring when the capture
/// policy allows it.
/// </para>
/// </summary>
/// <remarks>
/// <para>
/// The values come from in-process BCL APIs (<see cref="Process.GetCurrentProcess"/>, GC,
/// <see cref="ThreadPool"/>) + Win32 USER32's GdiObjects / UserObjects when running on Windows.
/// Off Windows the GUI-object counters are reported as 0.
/// </para>
/// </remarks>
internal sealed partial class ResourceMetricsCollector : IHostedService, IDisposable
{
    /// <summary>Bytes in a mebibyte.</summary>
    private const long BytesPerMib = 1024L * 1024L;

    /// <summary>
    /// Win32 USER32 <c>GetGuiResources</c> uiFlags:
    /// <c>GR_GDIOBJECTS = 0</c>, <c>GR_USEROBJECTS = 1</c>.
    /// </summary>
    private const int GrGdiObjects = 0;
    private const int GrUserObjects = 1;

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int GetGuiResources(nint hProcess, int uiFlags);

    private readonly ILogger<ResourceMetricsCollector> logger;
    private readonly TimeProvider time;
    private readonly TimeSpan interval;
    private readonly bool disabled;

    private CancellationTokenSource? stopCts;
    private Task? loop;
    private PeriodicTimer? tickTimer;

    /// <summary>
    /// Previous reading of <see cref="Process.TotalProcessorTime"/>. The first tick has no prior
    /// sample and reports a <c>CpuPct</c> of 0; later ticks compute the real delta.
    /// </summary>
    private TimeSpan lastTotalCpu;
    private DateTimeOffset lastTickWall;
    private bool hasPriorSample;
    private int disposed;
    public ResourceMetricsCollector(
        ILogger<ResourceMetricsCollector> logger,
        TimeProvider time,
        IOptions<ResourceMetricsOptions> options,
        Garneno.Storage.Memory.IMemoryBudgetProvider? budgetProvider = null,
        Garneno.Core.Audit.IAuditLog? auditLog = null,
        DiagnosticsCapturePolicy? capturePolicy = null,
        IDiagnosticsBufferAccounting? bufferAccounting = null,
        Garneno.Storage.Memory.IPhysicalMemoryProbe? memoryProbe = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(options);
        this.logger = logger;
        this.time = time;
        this.budgetProvider = budgetProvider;
        this.memoryProbe = memoryProbe;
        AuditLogForComposition = auditLog;
        this.bufferAccounting = bufferAccounting;
        // A null policy falls back to Standard. Math.Max keeps a negative capacity from reaching
        // the ring-trim comparison.
        metricsRingCapacity = Math.Max(0, (capturePolicy ?? DiagnosticsCapturePolicy.Standard).MetricsRingCapacity);
        // Register the fixed ring AFTER metricsRingCapacity is set (the accessor
        // reads ringApproxBytes via Interlocked.Read).
        if (bufferAccounting is not null)
        {
            // The callback reads the counter through Interlocked so the accounting sink can poll
            // it from any thread while ticks update it under ringLock.
            bufferAccounting.Register("metrics-ring", () => Interlocked.Read(ref this.ringApproxBytes));
        }
        var seconds = options.Value.IntervalSeconds;
        // Zero or negative seconds disables the collector. The infinite interval is never handed
        // to PeriodicTimer, because StartAsync returns before creating the timer.
        disabled = seconds <= 0;
        interval = disabled ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// The audit-log seam, exposed so tests can verify the collector was composed with it.
    /// </summary>
    internal Garneno.Core.Audit.IAuditLog? AuditLogForComposition { get; }

    /// <summary>
    /// The ring's fixed slot count. 0 = retention disabled.
    /// Access to <see cref="tickRing"/> is guarded by <see cref="ringLock"/>.
    /// </summary>
    private readonly int metricsRingCapacity;
    private readonly Lock ringLock = new();
    private readonly Queue<ResourceTickRecord> tickRing = new();
    /// <summary>Optional accounting sink that the ring registers its size with.</summary>
    private readonly IDiagnosticsBufferAccounting? bufferAccounting;

    /// <summary>Approximate bytes retained by the ring.</summary>
    private long ringApproxBytes;
    /// <summary>Readable accounting hook.</summary>
    internal long ApproximateRingBytes => Interlocked.Read(ref this.ringApproxBytes);

    /// <summary>
    /// Snapshot of the retention ring in chronological order. Copies under <c>ringLock</c>
    /// so callers never observe a torn queue. Thread-safe.
    /// </summary>
    internal IReadOnlyList<ResourceTickRecord> SnapshotTicks()
    {
        using var scope = this.ringLock.EnterScope();
        return [.. this.tickRing];
    }


    /// <summary>
    /// Budget-band crossing detection. Bands are GREEN (&lt;70%), AMBER (70–90%),
    /// RED (≥90%). A single warning fires on each upward crossing; no repeated warning
    /// while the band persists.
    /// Initialised to -1 so the first reading can land in any band without an audit entry.
    /// </summary>
    private int lastBudgetBand = -1;

    private readonly Garneno.Storage.Memory.IMemoryBudgetProvider? budgetProvider;
    private readonly Garneno.Storage.Memory.IPhysicalMemoryProbe? memoryProbe;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (disabled)
        {
            return Task.CompletedTask;
        }
        // A second StartAsync is a no-op, so only one loop and one timer ever exist.
        if (loop is not null)
        {
            return Task.CompletedTask;
        }
        this.stopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Emit one reading immediately at boot so a fast capture
        // still carries a baseline row.
        try
        {
            // The boot tick runs on the caller's thread before the timer exists. A fault here is
            // logged, and the periodic loop still starts.
            this.EmitOneTick();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            this.LogLoopFault(ex);
        }
        // The timer is armed before Task.Run, because RunAsync throws if it finds no timer.
        this.tickTimer = new PeriodicTimer(this.interval, this.time);
        // CancellationToken.None lets the loop always start; stopping goes through stopCts inside
        // RunAsync.
        this.loop = Task.Run(() => this.RunAsync(this.stopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Nothing to stop when the collector is disabled or was never started.
        if (this.disabled || this.stopCts is null || this.loop is null)
        {
            return;
        }
        try
        {
            await this.stopCts.CancelAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // cancellation is expected; nothing to do.
        }
        try
        {
            // Waits for the loop to drain, bounded by the host's stop token. If that token fires
            // first, the host moves on while the loop finishes its cancellation on its own.
            await this.loop.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // host shutdown ahead of a clean stop is fine.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            this.LogLoopShutdownFault(ex);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The Interlocked swap makes Dispose idempotent and race-free when it is called more than
        // once or from more than one thread.
        if (Interlocked.Exchange(ref this.disposed, 1) != 0)
        {
            return;
        }
        try
        {
            // Cancel runs before Dispose so a pending WaitForNextTickAsync ends with
            // OperationCanceledException instead of touching a disposed source.
            this.stopCts?.Cancel();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // ignore — the linked token source is already disposing.
        }
        this.stopCts?.Dispose();
        this.stopCts = null;
        this.tickTimer?.Dispose();
        this.tickTimer = null;
        this.loop = null;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // The timer is captured once so a concurrent Dispose that nulls the field cannot affect
        // this loop.
        var timer = this.tickTimer ?? throw new InvalidOperationException("RunAsync entered without an armed timer.");
        try
        {
            // WaitForNextTickAsync returns false once the timer is disposed, which ends the loop
            // without throwing.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                this.EmitOneTick();
            }
        }
        catch (OperationCanceledException)
        {
            // StopAsync / Dispose() cancelled the loop; expected.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Defensive: a fault in the metrics loop must NEVER propagate to the host.
            // We log via the (already-resolved) logger and let the host keep running.
            this.LogLoopFault(ex);
        }
    }

    private void EmitOneTick()
    {
        // The Process object is disposed each tick so no native handle lingers between samples.
        using var p = Process.GetCurrentProcess();
        var workingSetMib  = p.WorkingSet64 / BytesPerMib;
        var privateMib     = p.PrivateMemorySize64 / BytesPerMib;
        // GC.GetTotalMemory(forceFullCollection=false) does NOT trigger a collection.
        var gcHeapBytes    = GC.GetTotalMemory(forceFullCollection: false);
        var gcHeapMib      = gcHeapBytes / BytesPerMib;
        // The collection counts are cumulative since process start, not per interval; differences
        // between ticks give the per-interval counts.
        var gen0 = GC.CollectionCount(0);
        var gen1 = GC.CollectionCount(1);
        var gen2 = GC.CollectionCount(2);
        var threads        = p.Threads.Count;
        var threadPool     = ThreadPool.PendingWorkItemCount;
        var handles        = p.HandleCount;

        // Windows-only handle counts; 0 off-platform so the field is always present.
        var gdiObjects = 0;
        var userObjects = 0;
        if (OperatingSystem.IsWindows())
        {
            // p.Handle is owned by p and becomes invalid once the using scope ends, so both GUI
            // counts are read here.
            var hProcess = p.Handle;
            gdiObjects = GetGuiResources(hProcess, GrGdiObjects);
            userObjects = GetGuiResources(hProcess, GrUserObjects);
        }

        // Estimated CPU percent over the last interval. Approach: snapshot
        // Process.TotalProcessorTime → compare with the previous snapshot's value and the
        // elapsed wall-time, divide by (cores * elapsed) for the percentage. The very
        // first tick is reported as 0.0 (no prior snapshot exists yet); every
        // later tick reports the real delta.
        var totalCpu = p.TotalProcessorTime;
        var now = this.time.GetUtcNow();
        double cpuPct = 0;
        if (this.hasPriorSample)
        {
            var cpuDelta = totalCpu - this.lastTotalCpu;
            var wallDelta = now - this.lastTickWall;
            // A zero or backwards wall delta (for example from a fake TimeProvider) leaves cpuPct
            // at 0 instead of dividing by zero.
            if (wallDelta > TimeSpan.Zero)
            {
                var cores = Math.Max(1, Environment.ProcessorCount);
                // CPU time summed over all threads, divided by wall time times core count, gives a
                // 0 to 100 share of the whole machine. For example, 3000 ms of CPU over a 10 s
                // interval on 4 cores is 3000 / (10000 × 4) × 100 = 7.5%.
                cpuPct = (cpuDelta.TotalMilliseconds / (wallDelta.TotalMilliseconds * cores)) * 100.0;
                // Clamped so a negative delta never shows up as negative usage.
                cpuPct = Math.Max(0, cpuPct);
            }
        }
        // The baseline is refreshed on every tick, including the first, so each percentage covers
        // exactly one interval.
        this.lastTotalCpu = totalCpu;
        this.lastTickWall = now;
        this.hasPriorSample = true;

        // Derived columns. The budget provider may be null; defaults are 0 and 0.0 so the
        // log line keeps one shape.
        var budget = this.budgetProvider?.Current;
        // Integer division truncates: a 1.5 MiB budget shows as 1.
        long budgetMib  = (budget?.BudgetBytes      ?? 0L) / BytesPerMib;
        long physRamMib = (budget?.PhysicalRamBytes ?? 0L) / BytesPerMib;
        // Total allocated bytes so far (no collection triggered); divide for MiB.
        var allocatedBytes = GC.GetTotalAllocatedBytes(precise: false);
        long allocatedMib = allocatedBytes / BytesPerMib;
        // Based on working set, not private bytes or the GC heap. A 700 MiB working set against a
        // 1000 MiB budget is 70.0%, which lands in AMBER.
        double budgetUtilPct = budget is not null && budget.BudgetBytes > 0
            ? ((double)p.WorkingSet64 / budget.BudgetBytes) * 100.0
            : 0.0;

        // Emit the warning BEFORE the routine LogInformation.
        // The warning fires only on UPWARD crossings into AMBER or RED.
        if (budget is not null && budget.BudgetBytes > 0)
        {
            var band = BudgetBand(budgetUtilPct);
            // Upward-only check: moving from RED back to AMBER or GREEN never logs this warning.
            // Because lastBudgetBand starts at -1, a first reading that is already AMBER or RED
            // does warn, while a first GREEN reading (band 0) does not, since band must also be at
            // least 1.
            if (band > this.lastBudgetBand && band >= 1)
            {
                LogBudgetBandCrossed(BandName(band), workingSetMib, budgetMib, budgetUtilPct);
            }

            // Structured signal — audit envelope only on band TRANSITIONS, up or down.
            var audit = this.AuditLogForComposition;
            // The lastBudgetBand >= 0 guard skips the first budgeted reading, so a boot straight
            // into RED produces the warning above but no audit entry. After that, every change in
            // either direction writes one entry.
            if (audit is not null && this.lastBudgetBand >= 0 && band != this.lastBudgetBand)
            {
                var envelope = band > this.lastBudgetBand ? "budget-warn" : "budget-recovered";
                // The append is not awaited, so a slow or faulting audit sink cannot stall or fail
                // the tick. The token is None because nothing here owns a cancellation scope for
                // that write.
                _ = audit.AppendAsync(
                    new Garneno.Core.Audit.AuditEntry(
                        TimestampUtc: now,
                        Category: "session",
                        Action: envelope,
                        Subject: $"memory-budget band {BandName(this.lastBudgetBand)} → {BandName(band)}",
                        Payload: new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["working_set_mib"] = workingSetMib.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["budget_mib"] = budgetMib.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["util_pct"] = budgetUtilPct.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
                        }),
                    CancellationToken.None);
            }

            // Updated only when a positive budget exists. A tick without a budget keeps the
            // previous band, so the next budgeted reading is compared against the last known band,
            // not against -1.
            this.lastBudgetBand = band;
        }

        // Diagnostics accounting: bytes reported by the registered diagnostic buffers.
        var bufferBytes = this.bufferAccounting?.TotalBytes ?? 0L;
        long availableMib = (this.memoryProbe?.GetAvailablePhysicalBytes() ?? 0L) / BytesPerMib;

        // A capacity of 0 (or a negative policy value, clamped in the constructor) skips building
        // the record entirely, so the ring and its byte counter stay at 0.
        if (this.metricsRingCapacity > 0)
        {
            var record = new ResourceTickRecord(
                TimestampUtc: now,
                WorkingSetBytes: p.WorkingSet64,
                PrivateBytes: p.PrivateMemorySize64,
                GcHeapBytes: gcHeapBytes,
                AllocatedBytes: allocatedBytes,
                Gen0: gen0,
                Gen1: gen1,
                Gen2: gen2,
                Threads: threads,
                ThreadPoolPending: threadPool,
                Handles: handles,
                GdiObjects: gdiObjects,
                UserObjects: userObjects,
                CpuPct: cpuPct,
                BudgetBytes: budget?.BudgetBytes ?? 0L,
                BudgetUtilPct: budgetUtilPct,
                DiagnosticsBufferBytes: bufferBytes,
                AvailablePhysicalBytes: this.memoryProbe?.GetAvailablePhysicalBytes() ?? 0L);

            // Retain the reading in the ring BEFORE the structured log line is written;
            // the oldest entries are dropped once the capacity is exceeded.
            using (ringLock.EnterScope())
            {
                this.tickRing.Enqueue(record);
                Interlocked.Add(ref this.ringApproxBytes, ResourceTickRecord.ApproximateBytesPerRecord);
                // This is a loop rather than a single Dequeue so the count always ends at or below
                // capacity. The byte counter moves in fixed steps, one per enqueue or dequeue, so
                // it always equals Count × ApproximateBytesPerRecord.
                while (this.tickRing.Count > this.metricsRingCapacity)
                {
                    this.tickRing.Dequeue();
                    Interlocked.Add(ref this.ringApproxBytes, -ResourceTickRecord.ApproximateBytesPerRecord);
                }
            }
        }

        this.LogMetrics(
            workingSetMib,
            privateMib,
            gcHeapMib,
            allocatedMib,
            gen0,
            gen1,
            gen2,
            threads,
            threadPool,
            handles,
            gdiObjects,
            userObjects,
            cpuPct,
            budgetMib,
            physRamMib,
            budgetUtilPct,
            bufferBytes,
            availableMib);
    }

    /// <summary>
    /// Classifies budget utilisation into one of three bands. Bands are:
    ///   0 = GREEN  (&lt;70%)
    ///   1 = AMBER  (70%≤x&lt;90%)
    ///   2 = RED    (≥90%)
    /// Boundaries belong to the higher band: exactly 70% reads as AMBER, exactly
    /// 90% reads as RED.
    /// </summary>
    private static int BudgetBand(double utilizationPct) =>
        utilizationPct >= 90.0 ? 2 :
        utilizationPct >= 70.0 ? 1 : 0;

    /// <summary>
    /// Any value other than 1 or 2 reads GREEN, including the initial -1 used in the first audit
    /// text.
    /// </summary>
    private static string BandName(int band) => band switch
    {
        1 => "AMBER (≥70% of budget)",
        2 => "RED (≥90% of budget)",
        _ => "GREEN",
    };

    /// <summary>
    /// The event ids 4110 to 4113 and the key=value message layout form the log line's shape. Every
    /// field is always present, with 0 when the source is unavailable.
    /// </summary>
    [LoggerMessage(
        EventId = 4110,
        Level = LogLevel.Information,
        Message = "resource-metrics workingSetMib={WorkingSetMib} privateMib={PrivateMib} gcHeapMib={GcHeapMib} allocatedMib={AllocatedMib} gen0={Gen0} gen1={Gen1} gen2={Gen2} threads={Threads} threadPoolPending={ThreadPoolPending} handles={Handles} gdiObjects={GdiObjects} userObjects={UserObjects} cpuPct={CpuPct:F1} budgetMib={BudgetMib} physRamMib={PhysRamMib} budgetUtilPct={BudgetUtilPct:F1} diagnosticsBufferBytes={DiagnosticsBufferBytes} availableMib={AvailableMib}")]
    private partial void LogMetrics(
        long workingSetMib,
        long privateMib,
        long gcHeapMib,
        long allocatedMib,
        int gen0,
        int gen1,
        int gen2,
        int threads,
        long threadPoolPending,
        int handles,
        int gdiObjects,
        int userObjects,
        double cpuPct,
        long budgetMib,
        long physRamMib,
        double budgetUtilPct,
        long diagnosticsBufferBytes,
        long availableMib);

    /// <summary>
    /// Emitted on an upward band crossing (into AMBER or RED). No
    /// repeated warning while the band persists.
    /// </summary>
    [LoggerMessage(
        EventId = 4113,
        Level = LogLevel.Warning,
        Message = "memory-budget utilisation crossed into {Band}: workingSet={WorkingSetMib} MB / budget={BudgetMib} MB ({UtilPct:F0}%)")]
    private partial void LogBudgetBandCrossed(string band, long workingSetMib, long budgetMib, double utilPct);

    [LoggerMessage(
        EventId = 4111,
        Level = LogLevel.Warning,
        Message = "ResourceMetricsCollector loop faulted; collector will not emit further ticks until restart.")]
    private partial void LogLoopFault(Exception ex);

    [LoggerMessage(
        EventId = 4112,
        Level = LogLevel.Warning,
        Message = "ResourceMetricsCollector loop did not drain cleanly during StopAsync.")]
    private partial void LogLoopShutdownFault(Exception ex);
}
