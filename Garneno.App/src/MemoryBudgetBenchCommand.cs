using System.Diagnostics;
using System.Globalization;
using Garneno.Core.EventLogs;
using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Garneno.Storage.Memory;
using Garneno.Storage.Tiers;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App;

/// <summary>
/// Headless <c>--bench-mem</c> CLI verb (spirit of <c>--project-bench</c>, but for
/// memory-budget evidence rather than Projects persistence).
///
/// It answers, with real bytes: how much RAM a given event-log window actually
/// occupies once materialized, whether that projects into the auto cap
/// (<c>FlashSessionStore.ProjectInRamBytes</c>) without spilling, and what a *real*
/// Flash (in-RAM) session costs and does to memory pressure.
///
/// Two scenarios, each reading the real event logs:
///
/// 1) <b>Expansion (actual RSS)</b> — for each window, measure the managed heap via
///    GC.GetTotalMemory(forceFullCollection: true) before and after materializing it:
///    heapDelta. Reports per-window lines/rawBytes/heapDelta, the empirical actual/raw
///    ratio, and a GREEN/AMBER/RED band of the working set against the test budget.
///    The point is the blow-up: the same event log that is a few MiB on disk can cost
///    hundreds of MiB in RAM.
///
/// 2) <b>Flash scenario</b> — materialize one real session (LogLine + LogSource from
///    real OS events) over the narrowest requested window, build the store through
///    the session-store factory, run real queries through the actual store
///    (filter / search / timeline against the real OS corpus), then dispose and
///    watch the managed heap come back down.
///
/// `--test-budget-mib` and `--windows` are the only synthetic knobs; everything
/// measured comes from the real event-log corpus that the current machine actually has.
/// </summary>
internal static class MemoryBudgetBenchCommand
{
    private const long BytesPerMib = 1024L * 1024L;

    public static async Task<int> RunAsync(IServiceProvider services, string[] args)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(args);

        var windowsHours = ParseWindows(args);
        var budgetBytes = ParseTestBudgetMib(args) * BytesPerMib;

        var source = services.GetRequiredService<IEventLogSource>();
        var budget = services.GetService<IMemoryBudgetProvider>()
            ?? new MemoryBudgetProvider(new PhysicalMemoryProbe());

        Console.WriteLine("=== Garneno memory-budget bench (real event logs, growing windows) ===");
        // An unsupported OS also exits with 0, so the verb does not fail when run on such a
        // machine.
        if (!source.IsSupportedOnThisOs)
        {
            Console.WriteLine("Event-log source is not supported on this OS — nothing to read.");
            return 0;
        }

        // Discover readable channels once and keep the three most preferred; each window
        // re-reads them, and the Flash scenario uses the narrowest window.
        var discovered = await source.DiscoverAsync().ConfigureAwait(false);
        // Only Available channels are kept. They are ordered by preference rank, then by
        // approximate record count, with an unknown count treated as 0, and at most three are
        // taken.
        var readable = discovered
            .Where(d => d.Access == AccessState.Available)
            .OrderByDescending(d => PreferenceRank(d.Id))
            .ThenByDescending(d => d.ApproxRecordCount ?? 0)
            .Take(3)
            .ToList();

        // Having no readable channel is treated as a normal outcome, and the command exits with 0.
        if (readable.Count == 0)
        {
            Console.WriteLine("No readable event-log channels discovered.");
            return 0;
        }

        // The detected budget is only reported. Utilisation and banding use the test budget from
        // --test-budget-mib.
        var detected = budget.Current;
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"Channels: {string.Join(", ", readable.Select(d => d.Id))}"));
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"Detected RAM {Mib(detected.PhysicalRamBytes)} MiB | Auto budget {Mib(detected.BudgetBytes)} MiB | " +
            $"Test budget {Mib(budgetBytes)} MiB ({detected.Basis})"));
        Console.WriteLine();

        Console.WriteLine("window |    lines | rawMiB | estMiB(x4) | heapDMiB | act/raw |  wsMiB | util% | band");
        Console.WriteLine("-------+----------+--------+------------+----------+---------+--------+-------+------");

        double ratioSum = 0;
        int ratioCount = 0;
        foreach (var hours in windowsHours)
        {
            var end = DateTimeOffset.UtcNow;
            var window = EventTimeWindow.Custom(end.AddHours(-hours), end);

            // Snapshot heap before materializing this window, then after — the delta
            // is the actual working-set cost of holding this many lines.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            var heapBefore = System.GC.GetTotalMemory(forceFullCollection: true);

            var rows = new List<LogLine>();
            using var windowCts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            try
            {
                foreach (var descriptor in readable)
                {
                    await foreach (var line in source.ReadAsync(
                                       descriptor,
                                       window,
                                       Guid.NewGuid(),
                                       ct: windowCts.Token)
                                       .ConfigureAwait(false))
                    {
                        rows.Add(line);
                    }
                }
            }
            catch (OperationCanceledException) { }

            var heapAfter = System.GC.GetTotalMemory(forceFullCollection: true);
            // Garbage-collector noise can make the after-snapshot smaller than the
            // before-snapshot, so a negative delta is clamped to 0 rather than printed as a
            // negative cost.
            var heapDelta = Math.Max(0L, heapAfter - heapBefore);

            long rawBytes = 0;
            // The raw size is the sum of Text.Length, which counts UTF-16 characters. For example,
            // 1,000 lines of 200 characters give 200,000, and that count is what the act/raw ratio
            // divides by.
            foreach (var row in rows) rawBytes += row.Text.Length;

            var estimatedHeap = SessionFootprintEstimator.Estimate(rawBytes);

            // OS working set, best-effort, after this window's materialization.
            var wsBytes = Environment.WorkingSet;
            // Utilisation compares the whole process working set with the test budget, not the
            // heap delta. For example, 460 MiB against 512 MiB gives 89.8%, which is AMBER. The
            // zero check only guards the division.
            var util = budgetBytes > 0 ? (double)wsBytes / budgetBytes * 100.0 : 0.0;

            // Empirical ratio actual/raw for this window.
            var ratio = rawBytes > 0 ? (double)heapDelta / rawBytes : 0.0;
            // Windows with no text are left out of the average, so an empty window does not pull
            // it towards 0x.
            if (rawBytes > 0)
            {
                ratioSum += ratio;
                ratioCount++;
            }

            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{hours,5}h | {rows.Count,8:N0} | {Mib(rawBytes),6} | {Mib(estimatedHeap),10} | {Mib(heapDelta),8} | {ratio,6:0.0}x | {Mib(wsBytes),6} | {util,4:0}% | {Band(util)}"));

            // Drop this window's rows before the next iteration's baseline collection, so each
            // window is measured from an empty list rather than on top of the previous one.
            rows.Clear();
        }

        Console.WriteLine();
        var avgRatio = ratioCount > 0 ? ratioSum / ratioCount : 0.0;
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"Empirical heap/raw expansion: avg {avgRatio:0.0}x (estimator default {4.0:0.0}x). Done."));
        Console.WriteLine();

        // ------------------------------------------------------------
        // FLASH SCENARIO: real materialization, real queries, release.
        // ------------------------------------------------------------
        await RunFlashScenarioAsync(source, readable, hours: windowsHours.Min()).ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Build one real session from the OS event corpus, create its store through the
    /// session-store factory and run real queries against it. Disposal is part of the
    /// scenario: after dispose, the store's handles release for the collector.
    /// </summary>
    private static async Task RunFlashScenarioAsync(
        IEventLogSource source,
        IReadOnlyList<EventSourceDescriptor> readable,
        int hours)
    {
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"=== Flash-tier scenario ({hours}h window, real in-RAM store) ==="));
        var end = DateTimeOffset.UtcNow;
        var window = EventTimeWindow.Custom(end.AddHours(-hours), end);

        var sources = new List<LogSource>();
        var allLines = new List<LogLine>();
        using var flashCts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        foreach (var descriptor in readable)
        {
            var sessionId = Guid.NewGuid();
            long ordinal = 0;
            long raw = 0;
            try
            {
                await foreach (var line in source.ReadAsync(
                                   descriptor,
                                   window,
                                   sessionId,
                                   ct: flashCts.Token)
                                   .ConfigureAwait(false))
                {
                    // Store contract: whole-session ordinal LineRefs, not page-relative.
                    ordinal++;
                    var whole = line with { Ref = new LineRef(sessionId, ordinal) };
                    allLines.Add(whole);
                    // This per-source character total becomes the LogSource byte length, which the
                    // projection and tier selection below then use.
                    raw += whole.Text.Length;
                }
            }
            catch (OperationCanceledException) { }
            sources.Add(new LogSource(
                sessionId,
                string.Create(CultureInfo.InvariantCulture, $"events://membench/{descriptor.Id}"),
                descriptor.Id,
                "eventlog",
                raw,
                ordinal,
                new SourceTimezone(
                    Declared: TimeZoneInfo.Utc,
                    Inferred: null,
                    UserOverride: null,
                    Effective: TimeZoneInfo.Utc,
                    Confidence: TimezoneConfidence.High,
                    InferenceReason: "membench: OS event stream with intrinsic UTC timestamps"),
                null,
                null));
        }
        if (allLines.Count == 0)
        {
            Console.WriteLine("No events in the window — Flash scenario skipped.");
            return;
        }

        long rawBytes = 0;
        // The sum is taken over the LogSource records rather than the lines. It matches the lines'
        // text length because each source's total was accumulated line by line above.
        foreach (var s in sources) rawBytes += s.ByteLength;
        var projectedInRam = FlashSessionStore.ProjectInRamBytes(rawBytes, allLines.Count);
        var auto = SessionStoreFactory.SelectAutoTier(rawBytes, allLines.Count);
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"corpus: {allLines.Count:N0} lines, raw {Mib(rawBytes)} MiB | projected in-RAM {Mib(projectedInRam)} MiB vs ceiling {Mib(500L * BytesPerMib)} MiB -> auto tier {auto}"));

        // Build the store through the factory with the auto tier and a 500 MiB RAM ceiling.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        System.GC.Collect();
        var heapBefore = System.GC.GetTotalMemory(forceFullCollection: true);

        var buildSw = Stopwatch.StartNew();
        var selection = await SessionStoreFactory.CreateAsync(
            Guid.NewGuid(),
            rawBytes,
            sources,
            allLines,
            Array.Empty<Template>(),
            Array.Empty<Entity>(),
            memoryTierSetting: "auto",
            memoryBudgetSetting: "auto",
            flashCeilingBytes: 500L * BytesPerMib,
            CancellationToken.None).ConfigureAwait(false);
        buildSw.Stop();

        // This is measured while the selection and the local line list are both still alive, so
        // the delta covers the store plus anything it built on top of the lines.
        var heapAfter = System.GC.GetTotalMemory(forceFullCollection: true);
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"store: requested={selection.RequestedTier} actual={selection.ActualTier} fallback={selection.FallbackReason} | build {buildSw.ElapsedMilliseconds:N0}ms, heapD {Mib(Math.Max(0L, heapAfter - heapBefore))} MiB"));

        if (selection.Store is FlashSessionStore flash)
        {
            // Accounting sanity: the store's own ledger vs our raw measurement.
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"store accounting: EstimatedInRamBytes {Mib(flash.EstimatedInRamBytes)} MiB (guard ceiling {Mib(500L * BytesPerMib)} MiB)"));
        }

        // Real queries against the real store over the real OS corpus.
        var qsw = Stopwatch.StartNew();
        var filtered = await selection.Store.FilterAsync(
            new LineFilter(),
            CancellationToken.None).ConfigureAwait(false);
        var filterMs = qsw.ElapsedMilliseconds;
        qsw.Restart();

        // This is a plain substring search, since the regex option is off. The hit count depends
        // on what the machine's own events contain.
        var hits = await selection.Store.SearchAsync("error", isRegex: false, CancellationToken.None).ConfigureAwait(false);
        var searchMs = qsw.ElapsedMilliseconds;
        qsw.Restart();

        var buckets = await selection.Store.GetTimelineAsync(TimeSpan.FromMinutes(5), CancellationToken.None).ConfigureAwait(false);
        qsw.Stop();

        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"queries: filter(all) {filterMs:N0}ms ({filtered.Count:N0} refs) | search(\"error\") {searchMs:N0}ms ({hits.Count:N0} hits) | timeline(5m) {qsw.ElapsedMilliseconds:N0}ms ({buckets.Count:N0} buckets)"));

        // Release: drop local references then dispose the selection, then confirm the heap
        // drops back (the handles are released for the collector).
        allLines.Clear();
        allLines.TrimExcess();
        var heapUnderLoad = System.GC.GetTotalMemory(forceFullCollection: true);
        await selection.DisposeAsync().ConfigureAwait(false);
        var heapAfterDispose = System.GC.GetTotalMemory(forceFullCollection: true);
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"dispose: released {Mib(Math.Max(0L, heapUnderLoad - heapAfterDispose))} MiB of managed heap. Flash scenario done."));
    }

    /// <summary>
    /// Prefer System, then Application, then Setup; all other channels rank lowest.
    /// Among equal prefs, larger channels are picked first by the caller.
    /// </summary>
    private static int PreferenceRank(string id)
    {
        return id switch
        {
            "System" => 3,
            "Application" => 2,
            "Setup" => 1,
            _ => 0,
        };
    }

    /// <summary>
    /// Integer division truncates, so 1,900,000 bytes prints as 1 MiB and anything under 1 MiB
    /// prints as 0.
    /// </summary>
    private static long Mib(long bytes) => bytes / BytesPerMib;

    private static string Band(double utilizationPct)
        => utilizationPct >= 90 ? "RED" : utilizationPct >= 70 ? "AMBER" : "GREEN";

    private static int[] ParseWindows(string[] args)
    {
        // The flag is matched case-insensitively, and its value must be the very next argument. A
        // trailing flag with no value falls through to the defaults.
        var idx = Array.FindIndex(args, a => string.Equals(a, "--windows", StringComparison.OrdinalIgnoreCase));
        if (idx >= 0 && idx + 1 < args.Length)
        {
            var parsed = args[idx + 1]
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var h) ? h : 0)
                .Where(h => h > 0)
                .ToArray();
            if (parsed.Length > 0) return parsed;
        }

        // The default windows are 1h to 72h, always non-empty and all positive.
        return [1, 3, 6, 12, 24, 48, 72];
    }

    private static long ParseTestBudgetMib(string[] args)
    {
        var idx = Array.FindIndex(args, a => string.Equals(a, "--test-budget-mib", StringComparison.OrdinalIgnoreCase));
        // The budget is in MiB and must parse as a positive integer. The caller multiplies it by
        // BytesPerMib, so 512 becomes 536,870,912 bytes.
        if (idx >= 0 && idx + 1 < args.Length && long.TryParse(
                args[idx + 1],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var mib) && mib > 0)
        {
            return mib;
        }

        // 512 MiB is used when the flag is absent, has no value, does not parse, or is zero or
        // negative.
        return 512L;
    }
}
