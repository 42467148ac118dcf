using Garneno.Core.Analysis;
using Garneno.Core.EventLogs;
using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Garneno.WindowsDump;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Globalization;
using Environment = System.Environment;

namespace Garneno.App;

/// <summary>
/// In-process real-data execution tests for the self-test launch mode.
/// This file holds the program-side probes: the event-log discovery and read
/// path, and crash dump discovery and analysis, each run against a production
/// host over real data.
/// </summary>
public static partial class SelfTest
{
    /// <summary>Bounded timeout for the real-data event-log discovery/read probe — kept tight enough that a hung provider can't wedge the probe forever.</summary>
    private const int ProbeTimeoutSeconds = 30;

    /// <summary>
    /// Dump discovery and cdb analysis share one token, so this budget covers discovery, debugger
    /// lookup and the analyze together; it is ten times the event-log probe because a single dump
    /// analyze can be slow.
    /// </summary>
    private const int DumpProbeTimeoutSeconds = 300;

    /// <summary>
    /// The production DI-registered Windows event-log channel discovery, run
    /// IN-PROCESS against the real Windows Event Log. A result below 5
    /// channels (the 4 classic Application/System/Security/Setup basics +
    /// at least one more) means the enumeration regressed to a 4-channel list.
    /// Then reads up to 50 lines from a Readable channel and checks that the
    /// read-progress sink fired. Returns the skip reason when no channels are
    /// readable, no records exist or not on Windows; throws on a real failure.
    /// </summary>
    public static async Task<string> RunChannelDiscoveryProbeAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            return SkipResult("non-Windows — no Event Log channels to read");
        }

        using var host = BuildProductionHostForSelfTest();
        IEventLogSource eventLog = host.Services.GetRequiredService<IEventLogSource>();

        // One token covers both discovery and the read, so a slow discovery leaves less time for
        // reading within the same 30 seconds.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(ProbeTimeoutSeconds));
        IReadOnlyList<EventSourceDescriptor> sources = await eventLog.DiscoverAsync(null, cts.Token).ConfigureAwait(false);
        // The threshold is strict: exactly four channels fails, since that is the size of the
        // classic list the enumeration must go beyond.
        if (sources.Count <= 4)
        {
            throw new InvalidOperationException(
                $"Discovery returned only {sources.Count} channel(s) — the #577 enumeration regression. A real Windows box has far more than the 4 classic channels.");
        }

        // A Readable channel, preferring the classic Application log; fall
        // back to any Readable one.
        EventSourceDescriptor? target = sources.FirstOrDefault(
            d => d.Access == AccessState.Readable && string.Equals(d.Id, "Application", StringComparison.Ordinal))
            ?? sources.FirstOrDefault(d => d.Access == AccessState.Readable);
        if (target is null)
        {
            return SkipResult($"discovered {sources.Count} channel(s) but none were Readable in this process — cannot exercise the read path");
        }

        // The window ends at the current time, so records written while the probe runs may or may
        // not be included.
        var window = EventTimeWindow.Custom(DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow);
        int progressReports = 0;
        // Progress<T> posts the callback through the captured synchronization context, or the
        // thread pool if there is none, so reports may land after the loop ends; the check below
        // only needs one to have arrived.
        var progress = new Progress<EventSourceReadProgress>(_ => progressReports++);
        int lineCount = 0;
        await foreach (LogLine _ in eventLog.ReadAsync(
            target,
            window,
            Guid.NewGuid(),
            progress,
            cts.Token).ConfigureAwait(false))
        {
            // Prefix increment makes the cap exact: the 50th line is counted and then the loop
            // stops, so lineCount never exceeds 50.
            if (++lineCount >= 50)
            {
                break;
            }
        }

        // An empty channel is a skip, not a failure, because no records means there is nothing to
        // prove the read path with.
        if (lineCount == 0)
        {
            return SkipResult($"channel '{target.Id}' readable but yielded no records in the last 30 days — no read-path liveness subject");
        }

        // This runs only after at least one line was read, so a silent sink is a real failure
        // rather than an empty window.
        if (progressReports == 0)
        {
            throw new InvalidOperationException(
                "Read yielded records but the #594 read-progress sink never fired — the wizard would show a frozen status line.");
        }

        return string.Create(
            CultureInfo.InvariantCulture,
            $"discovered {sources.Count} channel(s) (>4, #577); read {lineCount} line(s) from '{target.Id}' over a 30-day window with {progressReports} progress report(s) (#594) — read path is live");
    }

    /// <summary>
    /// The real Windows crash dump discovery, in-process against the real
    /// system locations, followed by an analyze of the first discovered dump
    /// with the located debugger. No dumps on the box, no debugger installed
    /// or an analyze skip reason = skip; an analyze that yields no transcript
    /// throws.
    /// </summary>
    public static async Task<string> RunDumpDiscoveryProbeAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            return SkipResult("non-Windows — no Windows crash dumps to discover");
        }

        using var host = BuildProductionHostForSelfTest();
        IDumpDiscoveryService dumpDiscovery = host.Services.GetRequiredService<IDumpDiscoveryService>();
        IDebuggerLocator debuggerLocator = host.Services.GetRequiredService<IDebuggerLocator>();
        IDumpAnalyzer dumpAnalyzer = host.Services.GetRequiredService<IDumpAnalyzer>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(DumpProbeTimeoutSeconds));
        IReadOnlyList<DumpFileInfo> dumps = await dumpDiscovery.DiscoverAsync(cts.Token).ConfigureAwait(false);
        // Discovery must return an empty list for "no dumps"; a null result throws instead of
        // being read as a skip.
        ArgumentNullException.ThrowIfNull(dumps);

        if (dumps.Count == 0)
        {
            return SkipResult(
                "no Windows crash dumps present in the system locations — discovery ran clean (most boxes have none)");
        }

        DebuggerAvailability availability = await debuggerLocator.LocateAsync(cts.Token).ConfigureAwait(false);
        // Both flags are checked because a debugger reported installed with no path still cannot
        // be launched.
        if (!availability.IsInstalled || availability.Location is null)
        {
            return SkipResult(string.Create(
                CultureInfo.InvariantCulture,
                $"{dumps.Count} dump(s) discovered but cdb.exe is not installed — analyze path not exercisable on this box"));
        }

        // Only the first discovered dump is analyzed, keeping the probe to one debugger run within
        // the time budget.
        DumpFileInfo dump = dumps[0];
        DumpAnalysisResult result = await dumpAnalyzer.AnalyzeAsync(dump, SymbolStoreOptions.Default, cts.Token).ConfigureAwait(false);
        string? skipReason = result.SkipReason;
        // A non-empty skip reason takes priority over the transcript check, so a skipped analyze
        // is never reported as an empty transcript.
        if (!string.IsNullOrEmpty(skipReason))
        {
            return SkipResult(string.Create(
                CultureInfo.InvariantCulture,
                $"analyze of '{dump.FilePath}' skipped: {skipReason}"));
        }

        if (string.IsNullOrWhiteSpace(result.RawAnalyzeText))
        {
            throw new InvalidOperationException(string.Create(
                CultureInfo.InvariantCulture,
                $"Dump analyze of '{dump.FilePath}' completed but produced no transcript — the cdb analyze path yielded nothing."));
        }

        // A missing bug-check code is not a failure; only an empty transcript fails the probe.
        string bugCheck = result.BugCheckCode ?? "(none parsed)";
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{dumps.Count} dump(s) discovered; analyzed '{dump.FilePath}' → bugcheck={bugCheck}, {result.RawAnalyzeText.Length}-char transcript");
    }
}
