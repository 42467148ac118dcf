using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Garneno.Agent.Analysis;
using Garneno.App.ViewModels;
using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Garneno.Llm;
using Garneno.Storage;
using Garneno.Storage.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App.Bench;

/// <summary>
/// <c>--loadbench</c>: a timed measurement of the load → analysis hot path, run under a
/// HEADLESS Avalonia session against an ISOLATED data root, with fake LLM adapters unless
/// <c>--llm real</c> is given.
/// </summary>
/// <remarks>
/// The command loads files into the SHELL's <see cref="SessionLoadViewModel"/> (reached through
/// <see cref="MainWindowViewModel.SessionLoad"/>), so it measures the same load code the desktop uses.
/// It then harvests the recorded phase timings, evaluates the asserts, and turns them into an exit code,
/// the human table, and an optional JSON file.
/// </remarks>
internal static class LoadBenchCommand
{
    public static async Task<int> RunAsync(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        LoadBenchOptions options;
        try { options = LoadBenchOptions.Parse(args); }
        catch (FormatException e)
        {
            Console.Error.WriteLine("loadbench: " + e.Message);
            return 2;
        }

        // ONE isolated root per run. Default runs get a fresh GUID so no run inherits another's state;
        // --warm runs SHARE a size-keyed root so a second invocation reuses the first one's on-disk state.
        var isolatedRoot = Path.Combine(
            Path.GetTempPath(), "garneno-loadbench",
            options.Warm
                ? string.Create(CultureInfo.InvariantCulture, $"warm-f{options.SynthFiles}-s{options.SynthShapes}-seed{options.SynthSeed}")
                : $"run-{Guid.NewGuid():N}");
        var roots = new GarnenoDataRoots(
            Path.Combine(isolatedRoot, "roaming"), Path.Combine(isolatedRoot, "local"));
        Directory.CreateDirectory(roots.RoamingRoot);
        Directory.CreateDirectory(roots.LocalRoot);
        Console.WriteLine($"loadbench: isolated data root {isolatedRoot}");

        // Settings are the bench shell's own, persisted ONLY into the isolated roaming root. Analysis is
        // forced on so the timed path includes the analysis passes.
        var settingsStore = new JsonFileSettingsStore(Path.Combine(roots.RoamingRoot, "settings.json"));
        // The store is loaded and then rewritten so the shell started below reads these values
        // from the isolated file rather than from the user's settings.
        var baseSettings = await settingsStore.LoadAsync().ConfigureAwait(false);
        var benchSettings = baseSettings with
        {
            LlmLoadParallelism = options.Parallelism ?? AppSettings.CreateDefault().LlmLoadParallelism,
            AnalyzeImmediatelyOnLoad = true,
        };
        await settingsStore.SaveAsync(benchSettings).ConfigureAwait(false);

        BenchCorpus? synthCorpus = null;
        IReadOnlyList<string> paths;
        if (options.Directory is { } directory)
        {
            if (!Directory.Exists(directory))
            {
                Console.Error.WriteLine($"loadbench: --dir directory not found: {directory}");
                return 2;
            }

            // Ordinal ordering makes the file order, and so the timings, repeatable across runs
            // and platforms.
            paths = [.. Directory.EnumerateFiles(directory).Order(StringComparer.Ordinal)];
        }
        else
        {
            synthCorpus = BenchCorpusGenerator.Generate(
                Path.Combine(isolatedRoot, "corpus"),
                new BenchCorpusOptions(
                    options.SynthFiles, options.SynthShapes, options.SynthBytesPerFile, options.SynthSeed));
            paths = synthCorpus.FilePaths;
        }

        if (paths.Count == 0)
        {
            Console.Error.WriteLine("loadbench: no input files.");
            return 2;
        }

        if (options.UseRealLlm)
        {
            Console.WriteLine(
                "loadbench: --llm real — REAL network calls will be made and billed; decorator and work-count asserts are SKIPPED (structure asserts still block).");
        }

        // The persisted label count is surfaced BEFORE the run so a warm measurement states what it started from.
        var priorDetectionLabels = DetectionLabelCache.CountPersistedEntries(roots.LocalRoot);
        if (options.Warm)
        {
            Console.WriteLine(string.Create(
                CultureInfo.InvariantCulture,
                $"loadbench: warm root holds {priorDetectionLabels} persisted detection label(s) pre-run{(options.WarmExpectPrimed ? " (primedness REQUIRED via --warm-expect-primed)" : string.Empty)}."));
        }

        // The host is disposed only after harvesting and publishing, because both read its audit
        // log and fake adapter counters.
        using (var handles = LoadBenchHost.Build(roots, options.Latencies, options.UseRealLlm))
        {
            // Headless Avalonia session; the load runs through the SHELL's SessionLoadViewModel.
            var outcome = await RunOnUiSessionAsync(
                HeadlessLoadBenchUiSession.Start,
                load: () => RunLoadOnUiThreadAsync(
                    handles, paths, options.Objective)).ConfigureAwait(false);

            // Bounded poll for any late worker records.
            var phases = await LoadBenchHarvester.HarvestAsync(handles.AuditLog, TimeSpan.FromSeconds(2)).ConfigureAwait(false);

            var evidence = BuildEvidence(options, synthCorpus, paths.Count, handles, phases, priorDetectionLabels, outcome.TeardownFault);
            var asserts = LoadBenchAssertEngine.Evaluate(evidence);
            var report = BuildReport(options, synthCorpus, paths.Count, handles, phases, outcome.Timings, asserts, benchSettings);

            var exitCode = await PublishAsync(report, outcome.TeardownFault, options.JsonPath, Console.Out, Console.Error)
                .ConfigureAwait(false);

            // Success cleanup only — a failed run keeps its isolated root for inspection.
            if (exitCode == 0 && !options.Warm && options.Directory is null)
            {
                TryDeleteQuietly(isolatedRoot);
            }

            return exitCode;
        }
    }

    /// <summary>
    /// Runs one UI session and CAPTURES a post-run teardown fault instead of letting it mask the result.
    /// </summary>
    /// <remarks>
    /// <see cref="ILoadBenchUiSession.Dispose"/> can fault AFTER the measured load completed. That fault is
    /// handed back as a value so the report is still published before the run fails. A load fault
    /// propagates unchanged; if the teardown ALSO faults during a load failure, both are thrown together
    /// so neither cause is lost.
    /// </remarks>
    internal static async Task<LoadBenchSessionOutcome> RunOnUiSessionAsync(
        Func<ILoadBenchUiSession> startSession, Func<Task<LoadBenchTimings>> load)
    {
        ArgumentNullException.ThrowIfNull(startSession);
        ArgumentNullException.ThrowIfNull(load);

        var session = startSession();
        LoadBenchTimings timings;
        try
        {
            timings = await session.DispatchAsync(load).ConfigureAwait(false);
        }
        catch (Exception loadFault) when (
            loadFault is not StackOverflowException and not OutOfMemoryException)
        {
            // Disposal runs on every exit; a teardown fault during a load fault is attached rather than
            // allowed to replace the load fault.
            var teardownFault = CloseCapturingFault(session);
            if (teardownFault is not null)
            {
                throw new AggregateException(
                    "loadbench: the load faulted, and the headless session teardown after it faulted too",
                    loadFault, teardownFault);
            }

            // A bare rethrow keeps the original load stack trace when the teardown succeeded.
            throw;
        }

        // The teardown runs only after the timings are captured, so its cost and any fault it
        // raises stay outside the measurement.
        return new LoadBenchSessionOutcome(timings, CloseCapturingFault(session));
    }

    /// <summary>
    /// Disposes the session and hands back a teardown FAULT as a VALUE rather than throwing.
    /// </summary>
    private static Exception? CloseCapturingFault(ILoadBenchUiSession session)
    {
        try
        {
            session.Dispose();
            return null;
        }
        catch (Exception teardownFault) when (
            teardownFault is not StackOverflowException and not OutOfMemoryException)
        {
            return teardownFault;
        }
    }

    /// <summary>
    /// Writes the human table (and optional JSON), reports the verdict, and converts it to the exit code:
    /// a blocking assert failure OR a headless-session teardown fault are both nonzero, after the report
    /// has been printed and the JSON published.
    /// </summary>
    internal static async Task<int> PublishAsync(
        LoadBenchReport report, Exception? teardownFault, string? jsonPath, TextWriter output, TextWriter error)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(error);

        await output.WriteAsync(report.RenderTable()).ConfigureAwait(false);
        if (jsonPath is not null)
        {
            // JSON is written before the verdict is computed, so a FAIL run still leaves its
            // report on disk.
            await File.WriteAllTextAsync(jsonPath, report.ToJson()).ConfigureAwait(false);
            await output.WriteLineAsync("loadbench: JSON report written to " + jsonPath).ConfigureAwait(false);
        }

        // A teardown fault fails the run even when every assert passed, but the table and JSON
        // have already been written by this point.
        var passed = teardownFault is null && report.Asserts.All(a => a.Passed);
        await output.WriteLineAsync(passed
            ? "loadbench: PASS — every blocking assert held."
            : "loadbench: FAIL — at least one blocking assert failed (see above).").ConfigureAwait(false);

        if (teardownFault is not null)
        {
            await output.WriteLineAsync(
                "loadbench: FAIL — headless session teardown faulted: " + DescribeFault(teardownFault))
                .ConfigureAwait(false);
            await error.WriteLineAsync(teardownFault.ToString()).ConfigureAwait(false);
        }

        // Exit codes: 0 pass, 1 assert or teardown failure; 2 is reserved by the caller for bad
        // arguments or missing input.
        return passed ? 0 : 1;
    }

    /// <summary>One fault as "Type: message".</summary>
    internal static string DescribeFault(Exception fault)
    {
        ArgumentNullException.ThrowIfNull(fault);
        return fault.GetType().FullName + ": " + fault.Message;
    }

    /// <summary>
    /// Runs on the UI thread: calls the SHELL's own <see cref="SessionLoadViewModel.LoadPathsAsync"/>
    /// so the bench measures the shipped load machinery, and stamps the panels-visible, first-card and
    /// completion times against one <see cref="TimeProvider"/> clock.
    /// </summary>
    private static async Task<LoadBenchTimings> RunLoadOnUiThreadAsync(
        LoadBenchHostHandles handles,
        IReadOnlyList<string> paths,
        string objective)
    {
        var shell = handles.Host.Services.GetRequiredService<MainWindowViewModel>();
        // The desktop start's own initialization (App.axaml.cs) runs before the window loads
        // anything; the bench does the same.
        await shell.InitializeAsync().ConfigureAwait(true);
        var clock = TimeProvider.System;
        // All three times are offsets from this one timestamp, so they are comparable with each
        // other but not with the objective-hit time the view model reports itself.
        var start = clock.GetTimestamp();
        double? tPanels = null;
        double? tFirstCard = null;

        if (!string.IsNullOrWhiteSpace(objective))
        {
            shell.SessionLoad.PendingObjective = objective;
        }

        // The handlers are attached before the load starts, so the first change is not missed. The
        // ??= keeps only the first occurrence.
        shell.SessionLoad.PropertyChanged += (_, e) =>
        {
            if (string.Equals(e.PropertyName, nameof(SessionLoadViewModel.HasSession), StringComparison.Ordinal)
                && shell.SessionLoad.HasSession)
            {
                // A property-changed event only counts once HasSession is actually true, so
                // clearing it never stamps a time.
                tPanels ??= clock.GetElapsedTime(start).TotalMilliseconds;
            }
        };

        shell.FindingsPanel.Findings.CollectionChanged += (_, e) =>
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                tFirstCard ??= clock.GetElapsedTime(start).TotalMilliseconds;
            }
        };

        await shell.SessionLoad.LoadPathsAsync(
            paths,
            null,
            false,
            SourceOrigin.UnknownLocal).ConfigureAwait(true);

        var tComplete = clock.GetElapsedTime(start).TotalMilliseconds;

        // Either nullable time stays null when that event never fired during the load.
        return new LoadBenchTimings(tPanels, tFirstCard, tComplete, shell.SessionLoad.ObjectiveFirstHitCompleteMs);
    }

    private static LoadBenchEvidence BuildEvidence(
        LoadBenchOptions options,
        BenchCorpus? corpus,
        int fileCount,
        LoadBenchHostHandles handles,
        IReadOnlyList<PhaseRecord>? harvested,
        int priorDetectionLabels,
        Exception? teardownFault)
    {
        var fakeMode = !options.UseRealLlm;
        var synthetic = corpus is not null;

        // Work-count expectations are only predictable for a synthetic corpus against the fake LLM.
        var (firstPassPurpose, firstPassPersistsSuggestion) = FirstPassExpectations(
            synthetic, fakeMode, fileCount, options.SynthShapes);
        var expectedPassPurposes = new List<string>(8)
        {
            "load",
            "preflight",
            "archive-expansion",
            "gate-stat",
            "parse-merge",
            "type-detection",
            "synthesis-warm",
            firstPassPurpose,
        };

        // Warmth is judged by persisted label count against the shape count, so a --dir run with a
        // warm root compares against the synthetic shape option, not the files actually loaded.
        var warmReached = options.Warm && priorDetectionLabels >= options.SynthShapes;
        // Primedness needs a hit for every shape of a synthetic corpus. For a directory the shapes
        // are unknown, so one hit is the floor.
        int? minWarmHits = options.WarmExpectPrimed ? (synthetic ? options.SynthShapes : 1) : null;
        int? expectedDetectionCalls = null, expectedObjCalls = null, expectedSynthCalls = null;
        if (fakeMode && synthetic)
        {
            // A warm root that already holds a label for every shape needs no detection calls;
            // instead each shape costs one synthesis-warm call. A cold run spends one detection
            // call per shape.
            expectedDetectionCalls = warmReached ? 0 : options.SynthShapes;
            // Cold, the first file of each shape goes to detection, so the objective calls cover
            // the rest. With 40 files and 4 shapes that is 36 cold or 40 warm.
            expectedObjCalls = warmReached ? fileCount : fileCount - options.SynthShapes;
            expectedSynthCalls = warmReached ? options.SynthShapes : 0;
        }

        // A null harvest still feeds the asserts an empty phase list; the null itself is kept
        // separately as the "no matching phase" flag.
        var observed = harvested ?? [];

        // With real providers the fake adapter recorded nothing meaningful, so the recorded-call
        // evidence is emptied and the dependent asserts have nothing to match.
        var records = !fakeMode
            ? (IReadOnlyList<BenchRecordedCall>)[] : handles.FakeLlm.RecordedCalls;

        return new LoadBenchEvidence(
            RootHarvested: harvested is not null,
            Phases: observed,
            ExpectedPhases: expectedPassPurposes,
            WireCalls: records,
            WireProbeRawValues: fakeMode && synthetic ? WireProbeValues(options.SynthShapes) : [],
            DetectionCalls: handles.FakeLlm.CallsFor(LlmPurpose.Classify),
            SynthesisCalls: handles.FakeLlm.CallsFor(LlmPurpose.PlaybookSynthesis),
            FirstPassCalls: handles.FakeLlm.CallsFor(LlmPurpose.FirstPass),
            TotalFakeCalls: handles.FakeLlm.TotalCalls,
            DetectionInFlightHighWater: handles.FakeLlm.InFlightHighWaterFor(LlmPurpose.Classify),
            GlobalInFlightHighWater: handles.FakeLlm.GlobalInFlightHighWater,
            GateParallelism: handles.Host.Services.GetRequiredService<LlmConcurrencyGate>().Parallelism,
            AuditLlmCallEntries: CountLlmCallEntries(handles.AuditLog),
            TransportCreateCalls: handles.TransportFactory.CreateCalls,
            ExpectedDetectionCalls: expectedDetectionCalls,
            ExpectedFirstPassGroups: firstPassPersistsSuggestion,
            ExpectedSynthesisCalls: fakeMode && synthetic && !options.Warm ? options.SynthShapes : null,
            ExpectedUniqueShapes: fakeMode && synthetic ? options.SynthShapes : null,
            ExpectedDetectionCacheHits: expectedObjCalls,
            ExpectedPersistentHits: expectedSynthCalls,
            FakeMode: fakeMode,
            ExpectedMinPriorPersistedLabels: minWarmHits,
            PriorPersistedDetectionLabels: priorDetectionLabels,
            ExpectedPreflightProbeOpens: synthetic ? fileCount : null,
            SessionTeardownFault: teardownFault is null ? null : DescribeFault(teardownFault));
    }

    /// <summary>
    /// The expected first-pass purpose and, where predictable, its expected call count: up to 20 files
    /// are one first pass; a larger multi-shape corpus runs chunked, one call per shape when every chunk
    /// holds at most 12 files.
    /// </summary>
    internal static (string Purpose, int? Persists) FirstPassExpectations(
        bool synthetic, bool fakeMode, int fileCount, int shapes) => !synthetic
        ? ("first-pass|first-pass-chunked", null)
        : fileCount <= 20 ? ("first-pass", fakeMode ? 1 : null)
        : shapes > 1 ? ("first-pass-chunked", fakeMode && fileCount % shapes is 0 && fileCount / shapes <= 12 ? shapes : null)
        : ("first-pass|first-pass-chunked", null);

    /// <summary>
    /// One wire probe value per corpus shape, taken from the generator's own shape addresses.
    /// </summary>
    private static List<string> WireProbeValues(int shapes)
    {
        var values = new List<string>();
        for (var s = 0; s < shapes; s++)
        {
            values.Add(BenchCorpusGenerator.ShapeIp(s));
        }

        return values;
    }

    private static int CountLlmCallEntries(BenchAuditLog auditLog)
    {
        var count = 0;
        foreach (var entry in auditLog.Entries)
        {
            if (string.Equals(entry.Category, "llm", StringComparison.Ordinal)
                && string.Equals(entry.Action, "call", StringComparison.Ordinal))
            {
                count++;
            }
        }

        return count;
    }

    private static LoadBenchReport BuildReport(LoadBenchOptions options, BenchCorpus? corpus, int fileCount, LoadBenchHostHandles handles, IReadOnlyList<PhaseRecord>? harvested, LoadBenchTimings timings, IReadOnlyList<LoadBenchAssertResult> asserts, AppSettings benchSettings)
    {
        var callCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var inFlightByPurpose = new Dictionary<string, int>(StringComparer.Ordinal);
        // Purposes with zero calls are left out, so the report lists only the purposes that were
        // exercised.
        foreach (var purpose in Enum.GetValues<LlmPurpose>())
        {
            var n = handles.FakeLlm.CallsFor(purpose);
            if (n > 0)
            {
                callCounts[purpose.ToString()] = n;
                inFlightByPurpose[purpose.ToString()] = handles.FakeLlm.InFlightHighWaterFor(purpose);
            }
        }

        // The peak working set covers the whole process, including host startup and corpus
        // generation, and not just the load.
        using var proc = Process.GetCurrentProcess();
        return new LoadBenchReport(
            Report: "garneno-loadbench/1",
            Corpus: new LoadBenchCorpusInfo(
                corpus is null ? "directory" : "synthetic",
                fileCount,
                corpus is null ? 0 : options.SynthShapes,
                corpus is null ? 0 : options.SynthBytesPerFile,
                corpus is null ? 0 : options.SynthSeed),
            Widths: new LoadBenchWidths(benchSettings.LlmLoadParallelism, handles.Host.Services.GetRequiredService<LlmConcurrencyGate>().Parallelism),
            Phases: [.. (harvested ?? []).Select(LoadBenchReport.ToPhaseDto)],
            Counters: new LoadBenchCounters(callCounts, inFlightByPurpose, handles.FakeLlm.GlobalInFlightHighWater, handles.FakeLlm.TotalCalls, CountLlmCallEntries(handles.AuditLog), handles.TransportFactory.CreateCalls),
            Timings: new LoadBenchTimings(timings.TPanelsMs, timings.TFirstCardMs, timings.TCompleteMs, timings.TFirstRelevantCardMs),
            Memory: new LoadBenchMemory(proc.PeakWorkingSet64, GC.GetTotalMemory(false)),
            Asserts: [.. asserts.Select(a => new LoadBenchAssertDto(a.Name, a.Passed, a.Detail))]);
    }

    /// <summary>
    /// Best-effort deletion of the isolated bench root on a clean exit. Only those two expected I/O
    /// faults are swallowed — leaving the root in place is harmless, and the run already printed its
    /// verdict — everything else still propagates to the caller's own barrier.
    /// </summary>
    private static void TryDeleteQuietly(string directory)
    {
        try
        {
            // Recursive delete removes the corpus, settings and data stores together.
            Directory.Delete(directory, true);
        }
        catch (IOException)
        {
            Console.WriteLine($"loadbench: could not remove bench root (left in place): {directory}");
        }
        catch (UnauthorizedAccessException)
        {
            Console.WriteLine($"loadbench: could not remove bench root (left in place): {directory}");
        }
    }
}
