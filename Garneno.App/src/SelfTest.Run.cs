using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using Garneno.App.SelfTesting;
using Garneno.Privacy;
using Garneno.Storage.Credentials;
using Garneno.Storage.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NordeRix.Argus;

namespace Garneno.App;

public static partial class SelfTest
{
    // ------------------------------------------------------------------
    // Structured observability for `--selftest` runs.
    //
    // A run with a log folder produces a per-run output folder holding
    // selftest-summary.json and an env.txt capture next to the log.
    // ------------------------------------------------------------------
    public static async Task<int> RunAsync(string? logFolder, bool scrubSensitive)
    {
        // When no log folder is given, runFolder stays null. That null then turns off the log
        // file, the TRX-backed unit-test phase and the summary artifacts further down.
        var runFolder = logFolder == null ? null : ResolveRunFolder(logFolder, DateTimeOffset.UtcNow);
        if (runFolder != null)
        {
            try
            {
                // If the folder cannot be created, the run continues console-only instead of
                // aborting. Every later step checks runFolder for null before touching disk.
                Directory.CreateDirectory(runFolder);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                runFolder = null;
            }
        }

        TokenizationService? tokens = null;
        TokenizationPolicy? policy = null;
        if (scrubSensitive)
        {
            try
            {
                tokens = new TokenizationService();
                // Domain is kept while the other identifier types are tokenized. Any type not
                // listed here falls to the policy's default action.
                var actions = new Dictionary<TokenType, TypeAction>
                {
                    [TokenType.Ipv4] = TypeAction.Tokenize,
                    [TokenType.Ipv6] = TypeAction.Tokenize,
                    [TokenType.Hostname] = TypeAction.Tokenize,
                    [TokenType.Email] = TypeAction.Tokenize,
                    [TokenType.Username] = TypeAction.Tokenize,
                    [TokenType.MacAddress] = TypeAction.Tokenize,
                    [TokenType.Fqdn] = TypeAction.Off,
                };
                // A fresh random seed is drawn per run, so tokens are not stable across runs. Two
                // runs' scrubbed outputs cannot be joined on token values.
                var seed = RandomNumberGenerator.GetInt32(int.MaxValue);
                policy = new TokenizationPolicy(actions, seed, null, false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Console.Error.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"[selftest] tokenization init failed ({ex.GetType().Name}); --scrubSensitive degraded to off"));
                tokens = null;
                policy = null;
                scrubSensitive = false;
            }
        }

        try
        {
            // One map is shared by console lines, phase details, unit-test notes and the env
            // capture. The same value therefore gets the same token everywhere in one run.
            var sharedMap = scrubSensitive ? new TokenMap() : null;
            await using var fileWriter = OpenLogFile(runFolder);

            // Every line goes through Scrub before reaching the console or the file. This includes
            // the output folder path and exception messages, so neither sink ever sees unscrubbed
            // text.
            string Scrub(string text) => ScrubText(text, tokens, policy, sharedMap);

            void Log(string line)
            {
                var scrubbed = Scrub(line);
                Console.WriteLine(scrubbed);
                fileWriter?.WriteLine(scrubbed);
            }

            var results = new List<TestResult>();
            Log($"Garneno selftest starting — CI={IsCI} — scrub={scrubSensitive} — {DateTimeOffset.UtcNow:u}");
            if (runFolder != null)
            {
                Log("Output folder: " + runFolder);
            }
            Log(new string('─', 80));

            // A missing samples folder becomes an empty path, not null. Each parser phase receives
            // a string and decides for itself whether to skip.
            var samplesDir = FindSamplesDir();
            var syslogSample = samplesDir != null ? Path.Combine(samplesDir, "syslog.log") : string.Empty;
            var globalProtectDir = FindGlobalProtectSamplesDir();
            var panGpsSample = globalProtectDir != null ? Path.Combine(globalProtectDir, "PanGPS.log") : string.Empty;

            // Phase numbers are labels only, and phases run in the order listed here, not by
            // number. Reordering changes what state later phases see, and the summary order
            // follows this list.
            results.Add(await RunCheckAsync(Log, "Phase 1: Production composition graph", () => RunProductionServiceResolutionCheckAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 2: Settings load/save roundtrip", () => TestSettingsRoundtripAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 3: Credential store (file-fallback)", () => TestCredentialStoreAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 4: Plain-text parser", () => TestPlainTextParserAsync(syslogSample)).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 5: Syslog parser (RFC 3164 / 5424)", () => TestSyslogParserAsync(syslogSample)).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 6: SessionManager full pipeline", () => TestSessionManagerPipelineAsync(syslogSample)).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 7: Drain miner template extraction", () => TestDrainMinerAsync(syslogSample)).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 8: Timezone service inference", () => TestTimezoneInferenceAsync(syslogSample)).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 9: Tokenization roundtrip", () => CheckTokenizationRoundtripAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 10: Tokenization reserved ranges", () => CheckFakeRangesAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 11: Anthropic provider connectivity", () => CheckAnthropicLiveAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 38: Prompt-cache liveness (real LLM, two-call)", () => CheckCacheLivenessAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 18: FirstPass findings end-to-end (real LLM)", () => RunLiveFirstPass()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 31: Exhaustive analysis engine end-to-end (real LLM)", () => RunLiveExhaustiveSweep()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 32: Type-driven playbook routing (real LLM)", () => RunWlcPlaybookEndToEndAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 24: OS Event Logs knob harness", () => RunEventAnalysisScopeAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 25: OS event-log discovery progress + per-channel timeout (#572)", () => RunEventLogDiscoveryWatchdogAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 26: OS event logs discover + read liveness (#577)", () => RunChannelDiscoveryProbeAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 27: Windows dump discovery + analyze liveness (#527)", () => RunDumpDiscoveryProbeAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 28: File-load liveness through production pipeline (#601)", () => TestProductionHostParsesAndMines()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 29: Project .lila round-trip liveness", () => TestProjectRoundTripAsync(syslogSample)).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 12: GlobalProtect PanGPS.log parser", () => TestGlobalProtectParserAsync(panGpsSample)).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 13: Version stamp consistency", () => TestStampedVersion()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 14: Audit log connectivity", () => TestSessionManagerAuditSingletonPin()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 16: Argus update-check round-trip", () => CheckArgusUpdateCheckAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 17: DuckDB indexed-tier round-trip", () => TestDuckDbRoundTripAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 40: Bundled native libraries load", () => TestNativeLibrariesAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 15: ViewModel construction smoke", () => TestViewModelConstructionAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 20: Per-edition settings folder isolation", () => TestEditionSettingsIsolationAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 21: Per-edition credential prefix isolation", () => TestEditionCredentialPrefixAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 22: Per-edition Argus appcast endpoint", () => CheckRemoteUpdateFeedAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 23: Windows Dump Analysis smoke", () => CheckDumpDiscoveryContractAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 33: Memory budget", () => CheckMemoryBudgetSubsystemAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 34: Diagnostics audit liveness (#783)", () => RunProductionCompositionCheckAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 39: Syslog capture spine (listener→buffer→tracker→spool)", () => RunSyslogCaptureOnceAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 35: LLM key-lifecycle validation gate (#799)", () => TestLlmKeyLifecycleAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 36: LLM mid-session epoch swap (#799)", () => RunHeadlessAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 37: Route-to-completion billing proof (#799)", () => RunAnthropicLiveSmokeAsync()).ConfigureAwait(false));
            results.Add(await RunCheckAsync(Log, "Phase 99: Argus /v1/health beacon", () => TestArgusHealthBeaconAsync()).ConfigureAwait(false));

            // The unit-test phase reports its detailed counts through this callback. The value is
            // null if the phase never ran or never invoked the callback, and then no unit-test
            // block is written.
            UnitTestResult? unitTestResult = null;
            if (runFolder != null)
            {
                results.Add(await RunCheckAsync(Log, "Phase 30: xUnit test battery",
                    () => RunUnitTestPhaseAsync(runFolder, Log, result => unitTestResult = result)).ConfigureAwait(false));
            }
            else
            {
                // The phase is recorded as both passed and skipped. It counts toward SKIP but not
                // PASS or FAIL, so a run without a log folder does not fail on it.
                results.Add(new TestResult("Phase 30: xUnit test battery", true, "Skipped: --logFolder not set (no place to write TRX output)", 0, true));
            }

            Log(new string('─', 80));
            // Skipped wins over Passed, so a skipped result is counted only once. For example, 30
            // results with 25 passing, 3 skipped and 2 failing gives "25 PASS, 3 SKIP, 2 FAIL".
            var passed = results.Count(r => r.Passed && !r.Skipped);
            var skipped = results.Count(r => r.Skipped);
            var failed = results.Count(r => !r.Passed && !r.Skipped);
            foreach (var result in results)
            {
                var status = result.Skipped ? "SKIP" : result.Passed ? "PASS" : "FAIL";
                // Names are cut to 52 characters to match the {1,-52} column, keeping the status
                // column aligned. Longer names such as the capture-spine phase lose their tail in
                // this table only; the JSON keeps the full name.
                var name = result.Name.Length > 52 ? result.Name.Substring(0, 52) : result.Name;
                Log(string.Format(CultureInfo.InvariantCulture, "[{0:u}] {1,-52} {2}  {3}ms  {4}",
                    DateTimeOffset.UtcNow, name, status, result.ElapsedMs, result.Detail));
            }
            Log(new string('─', 80));
            Log(string.Create(CultureInfo.InvariantCulture, $"All phases complete. {passed} PASS, {skipped} SKIP, {failed} FAIL."));

            if (runFolder != null)
            {
                try
                {
                    // Environment capture receives the same tokenizer, policy and shared map.
                    // Values in env.txt then match the tokens used in the log.
                    var env = SelfTestSummaryWriter.CaptureEnv("Garneno for Veeam", AppVersionInfo.Display, tokens, policy, sharedMap);
                    var phases = results
                        .Select(r => new SelfTestPhaseRecord(r.Name, r.Passed, r.Skipped, r.ElapsedMs, Scrub(r.Detail)))
                        .ToList();
                    var unitTests = unitTestResult != null
                        ? new UnitTestSummary(
                            unitTestResult.Status.ToString(),
                            unitTestResult.Total,
                            unitTestResult.Passed,
                            unitTestResult.Failed,
                            unitTestResult.Skipped,
                            (long)unitTestResult.Duration.TotalMilliseconds,
                            unitTestResult.Notes == null ? null : Scrub(unitTestResult.Notes))
                        : null;
                    var summary = new SelfTestSummary(DateTimeOffset.UtcNow, scrubSensitive, env, phases,
                        new SelfTestRollup(passed, failed, skipped), unitTests);
                    // The summary is written before env.txt. If it throws, env.txt is not written
                    // either, and the catch only logs the failure.
                    await SelfTestSummaryWriter.WriteAsync(Path.Combine(runFolder, "selftest-summary.json"), summary, CancellationToken.None).ConfigureAwait(false);
                    await SelfTestSummaryWriter.WriteEnvFileAsync(Path.Combine(runFolder, "env.txt"), env, CancellationToken.None).ConfigureAwait(false);
                    Log("Wrote selftest-summary.json + env.txt to " + runFolder);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log(string.Create(CultureInfo.InvariantCulture,
                        $"[selftest] failed to write summary artifacts: {ex.GetType().Name}: {ex.Message}"));
                }
            }

            // The exit code is 1 when any non-skipped phase failed, otherwise 0. Skipped phases
            // never make the run fail.
            return failed > 0 ? 1 : 0;
        }
        finally
        {
            // The tokenizer is disposed only after the summary and env capture, which still use
            // it, have finished. The finally block also covers early exceptions.
            tokens?.Dispose();
        }
    }

    /// <summary>
    /// Returns the first existing path candidate, or the last candidate if none
    /// exists. The "last candidate" fallback preserves prior behavior in the warn
    /// path — every Probe's existing pipeline handles a missing log file gracefully
    /// (LogFileReader returns IsFileNotFound + the summary records IsError).
    /// </summary>
    private static string ResolveLocalAppSample(string relative, params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            // Null and empty entries are skipped in both passes. A caller can pass optional
            // locations without filtering them first.
            if (string.IsNullOrEmpty(candidate)) continue;
            if (File.Exists(candidate)) return candidate;
        }

        // No candidate exists on disk, so return the last non-empty candidate, not the first. A
        // missing file then surfaces as a not-found result in the probe rather than as an
        // exception here.
        for (var i = candidates.Length - 1; i >= 0; i--)
        {
            var fallback = candidates[i];
            if (!string.IsNullOrEmpty(fallback)) return fallback;
        }

        // This line is reached only when every candidate is null or empty. If the last entry is
        // null, or the list is empty, the relative path is returned, so the result is never null.
        return candidates.Length > 0 ? (candidates[^1] ?? relative) : relative;
    }

    /// <summary>
    /// The production service graph the program's headless commands build (not started, so no
    /// hosted service runs); each phase disposes its own.
    /// </summary>
    private static IHost BuildProductionHostForSelfTest() =>
        Host.CreateApplicationBuilder().ConfigureGarnenoServices().Build();

    /// <summary>Every view-model in the production graph constructs without throwing.</summary>
    private static async Task<string> TestViewModelConstructionAsync()
    {
        await Task.CompletedTask.ConfigureAwait(false);
        using var host = BuildProductionHostForSelfTest();
        // The view-models the production graph registers (row and dialog models built from data
        // are made by their owners, not by the container).
        var registered = host.Services.GetRequiredService<IServiceProviderIsService>();
        var types = typeof(SelfTest).Assembly.GetTypes().Where(t => IsViewModelType(t) && registered.IsService(t))
            .OrderBy(TypeName, StringComparer.Ordinal).ToList();
        var failures = new List<(string TypeName, string Method, string ExceptionType, string Message)>();
        foreach (var type in types)
        {
            try
            {
                _ = host.Services.GetRequiredService(type);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                var inner = ex is System.Reflection.TargetInvocationException { InnerException: { } cause } ? cause : ex;
                failures.Add((TypeName(type), ".ctor", inner.GetType().Name, inner.Message));
            }
        }
        if (failures.Count > 0)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                $"{failures.Count}/{types.Count} view-models failed: {string.Join("; ", failures.Take(3).Select(FormatThrow))}"));
        return string.Create(CultureInfo.InvariantCulture, $"{types.Count} view-models constructed");
    }

    /// <summary>The production settings file lives in this edition's own data folder.</summary>
    private static async Task<string> TestEditionSettingsIsolationAsync()
    {
        await Task.CompletedTask.ConfigureAwait(false);
        using var host = BuildProductionHostForSelfTest();
        var settingsPath = Path.GetFullPath(host.Services.GetRequiredService<ISettingsStore>().FilePath);
        var editionRoot = Path.GetFullPath(GarnenoDataRoots.ProductionDefaults().RoamingRoot) + Path.DirectorySeparatorChar;
        if (!settingsPath.StartsWith(editionRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Settings file '{settingsPath}' is outside the edition folder '{editionRoot}'.");
        return "settings under " + editionRoot;
    }

    /// <summary>A secret the production store writes is invisible to the default-prefix store.</summary>
    private static async Task<string> TestEditionCredentialPrefixAsync()
    {
        await Task.CompletedTask.ConfigureAwait(false);
        using var host = BuildProductionHostForSelfTest();
        var edition = host.Services.GetRequiredService<ICredentialStore>();
        var name = "selftest-" + Guid.NewGuid().ToString("N");
        try
        {
            edition.SetSecret(name, "edition-only");
            if (CredentialStoreFactory.Create().GetSecret(name) is not null)
                throw new InvalidOperationException($"{edition.BackendName}: a secret of this edition is visible under the default prefix.");
        }
        finally
        {
            edition.DeleteSecret(name);
        }
        return edition.BackendName + ": edition prefix isolates secrets";
    }

    /// <summary>GET /v1/health on the configured update feed; a feed out of reach skips outside CI.</summary>
    private static async Task<string> TestArgusHealthBeaconAsync()
    {
        using var host = BuildProductionHostForSelfTest();
        var detail = await BeaconCheck.RunSelfTestPhaseAsync(host.Services.GetRequiredService<UpdateCheckConfig>(), IsCI).ConfigureAwait(false);
        return detail.StartsWith("Skipped: ", StringComparison.Ordinal) ? SkipResult(detail["Skipped: ".Length..]) : detail;
    }

    /// <summary>
    /// The key-validation gate refuses a made-up Anthropic key and accepts the harness key;
    /// without <c>ANTHROPIC_API_KEY</c>, or with the provider out of reach, the phase skips.
    /// </summary>
    private static async Task<string> TestLlmKeyLifecycleAsync()
    {
        var apiKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (string.IsNullOrEmpty(apiKey))
            return SkipResult("ANTHROPIC_API_KEY not set");
        using var host = BuildProductionHostForSelfTest();
        var validator = host.Services.GetRequiredService<Garneno.Llm.IApiKeyValidator>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(IsCI ? 30 : 60));
        var madeUp = await validator.ValidateAsync("Anthropic", "sk-ant-selftest-" + Guid.NewGuid().ToString("N"), null, cts.Token).ConfigureAwait(false);
        if (madeUp.Outcome == Garneno.Llm.ApiKeyValidationOutcome.Unreachable)
            return SkipResult("provider unreachable: " + madeUp.ErrorMessage);
        if (madeUp.Outcome != Garneno.Llm.ApiKeyValidationOutcome.InvalidKey)
            throw new InvalidOperationException($"A made-up key passed the validation gate as {madeUp.Outcome}.");
        var real = await validator.ValidateAsync("Anthropic", apiKey, null, cts.Token).ConfigureAwait(false);
        if (real.Outcome != Garneno.Llm.ApiKeyValidationOutcome.Valid)
            throw new InvalidOperationException($"The harness key was refused as {real.Outcome}: {real.ErrorMessage}");
        return "made-up key refused, harness key accepted";
    }
}
