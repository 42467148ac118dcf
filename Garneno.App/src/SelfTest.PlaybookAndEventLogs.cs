/*
 * Three self-tests that each return a one-line result string, return a skip result when a
 * precondition is missing, and throw InvalidOperationException when a check fails. The WLC test
 * writes a syslog fixture to a temporary file and loads it into a session. It then resolves a
 * playbook from the production host's registry, builds a first-pass analyzer from that playbook,
 * and checks the returned card titles for WLC markers. The scope test checks ladder, time-window
 * and allow-list rules in memory, then runs event-source discovery through the production host,
 * and the watchdog test times Windows discovery and counts its progress reports.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garneno.Agent.Analysis;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.EventLogs;
using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Garneno.Llm;
using Garneno.Storage.Credentials;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Garneno.App;

public static partial class SelfTest
{
    /// <summary>
    /// Loads a small WLC syslog fixture, routes it through the Cisco WLC playbook and checks that
    /// the first-pass analysis returns at least one WLC-flavored finding.
    /// </summary>
    private static async Task<string> RunWlcPlaybookEndToEndAsync()
    {
        // Without a key the live LLM call cannot run, so a missing or empty variable produces a
        // skip rather than a failure.
        string? apiKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (string.IsNullOrEmpty(apiKey))
        {
            return SkipResult("ANTHROPIC_API_KEY not set");
        }

        // The eight lines span several WLC subsystems, and the repeated authentication failure for
        // one client gives the analyzer a pattern to correlate; joining with '\n' yields one
        // record per line.
        string log = string.Join('\n', new[]
        {
            "Jun 18 09:14:02 wlc-9800 %CAPWAP-3-DTLS_SEND_ALERT: DTLS handshake failed for AP aa:bb:cc:00:11:22 — peer did not complete the DTLS session",
            "Jun 18 09:14:03 wlc-9800 %APMGR-3-AP_JOIN_FAILED: AP AP-Floor3-N failed to join the controller (stuck in Join state, image/version mismatch)",
            "Jun 18 09:14:07 wlc-9800 %DOT1X-4-AUTH_FAIL: Client 11:22:33:44:55:66 802.1X authentication failed — RADIUS Access-Reject (EAP timeout)",
            "Jun 18 09:14:07 wlc-9800 %RADIUS-4-RADIUS_DEAD: RADIUS server 192.0.2.10 not responding, marking dead",
            "Jun 18 09:14:09 wlc-9800 %NMSP-5-CONNECTION_STATUS: NMSP connection to CMX appliance went down, reconnecting",
            "Jun 18 09:14:12 wlc-9800 %DHCP-4-CLIENT_APIPA: Client 11:22:33:44:55:66 associated but assigned 169.254.31.7 (no DHCP lease)",
            "Jun 18 09:14:15 wlc-9800 %DOT1X-4-AUTH_FAIL: Client 11:22:33:44:55:66 802.1X authentication failed — RADIUS Access-Reject (EAP timeout)",
            "Jun 18 09:14:21 wlc-9800 %DOT1X-4-AUTH_FAIL: Client 11:22:33:44:55:66 802.1X authentication failed — RADIUS Access-Reject (EAP timeout)",
        });

        // The Guid in "N" format (32 hex digits, no dashes) makes the name unique, so repeated or
        // parallel runs never share a fixture file.
        string path = Path.Combine(
            Path.GetTempPath(),
            string.Create(CultureInfo.InvariantCulture, $"lv-selftest-wlc-{Guid.NewGuid():N}.log"));
        await File.WriteAllTextAsync(path, log).ConfigureAwait(false);

        // The finally block below deletes the fixture on every exit path, including skips and
        // thrown failures.
        try
        {
            SessionContext session = await new SessionManager()
                .LoadFileAsync(path, null, SourceOrigin.File, CancellationToken.None)
                .ConfigureAwait(false);
            // If loading yields no templates, the analyzer has nothing to send, so the test skips
            // rather than fails.
            if (session.Templates.Count == 0)
            {
                return SkipResult("WLC fixture produced no templates to analyse");
            }

            using IHost host = BuildProductionHostForSelfTest();
            // The using declaration disposes the key seed when the method returns, before the
            // host, because using declarations dispose in reverse order.
            using var keySeed = new ScopedAnthropicKeySeed(host.Services.GetRequiredService<ICredentialStore>(), apiKey);

            // A null Playbook from Resolve means the registry wiring is broken, which is a hard
            // failure rather than a skip.
            AnalysisPlaybook playbook = host.Services.GetRequiredService<IAnalysisPlaybookRegistry>()
                .Resolve("cisco wlc 9800", 0.99, 0.8).Playbook
                ?? throw new InvalidOperationException(
                    "Cisco WLC playbook did not resolve from the production registry — the type-driven analysis assets are not wired.");

            // The guidance hands the playbook's known issues, hints, priors and follow-ups to the
            // analyzer separately from the prompt addendum composed on the next line.
            var guidance = new AnalysisGuidance(
                playbook.Key,
                playbook.DisplayName,
                playbook.KnownIssues,
                playbook.CorrelationHints,
                playbook.SeverityPriors,
                playbook.SuggestedFollowUps,
                null);
            string systemPrompt = FirstPassAnalyzer.ComposeSystemPrompt(FirstPassAnalyzer.LoadBasePrompt(), playbook.PromptAddendum);
            var analyzer = new FirstPassAnalyzer(
                host.Services.GetRequiredService<ILLMProvider>(),
                systemPrompt,
                4096,
                host.Services.GetRequiredService<IAuditLog>(),
                null,
                guidance,
                null,
                LlmPurpose.Analysis);

            // CI runs get 180 seconds and other runs get 300; when the token fires, the resulting
            // OperationCanceledException is caught below and reported as a skip.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(IsCI ? 180 : 300));
            try
            {
                FirstPassResult result = await analyzer.AnalyzeAsync(session, cts.Token).ConfigureAwait(false);

                // A non-empty skip reason from the analyzer becomes this test's skip, with the
                // reason carried into the message.
                string? skipReason = result.SkipReason;
                if (!string.IsNullOrEmpty(skipReason))
                {
                    return SkipResult(string.Create(CultureInfo.InvariantCulture, $"first-pass skipped: {skipReason}"));
                }

                // Zero cards means the analysis completed but found nothing, which fails the test;
                // the analyzer's warnings are joined with "; " into the message, or "(none)" if
                // there are none.
                if (result.Cards.Count == 0)
                {
                    string warnings = result.Warnings.Count > 0 ? string.Join("; ", result.Warnings) : "(none)";
                    throw new InvalidOperationException(string.Create(
                        CultureInfo.InvariantCulture,
                        $"Routed WLC first pass returned 0 finding cards. Warnings: {warnings}"));
                }

                // Markers match case-insensitively as substrings of each title, so a title like
                // "DTLS handshake failures during AP join" passes via "dtls". A null title is
                // treated as empty and never matches, and one matching card is enough.
                string[] wlcMarkers = ["wlc-", "capwap", "dtls", "nmsp", "802.1x", "dot1x", "apipa", "ap-join", "ap join"];
                if (!result.Cards.Any(card => wlcMarkers.Any(marker =>
                        (card.Title ?? string.Empty).Contains(marker, StringComparison.OrdinalIgnoreCase))))
                {
                    string titles = string.Join(" | ", result.Cards.Select(c => c.Title));
                    throw new InvalidOperationException(string.Create(
                        CultureInfo.InvariantCulture,
                        $"Routed WLC first pass returned {result.Cards.Count} cards but none are WLC-flavored — the playbook did not steer the analysis. Titles: {titles}"));
                }

                // The success message reports the card count and the input and output token usage
                // taken from the result.
                return string.Create(
                    CultureInfo.InvariantCulture,
                    $"WLC playbook steered the analysis — {result.Cards.Count} cards, WLC-flavored finding present ({result.InputTokens} in / {result.OutputTokens} out tokens)");
            }
            catch (OperationCanceledException)
            {
                // Timeouts and LlmException are treated as transient and become skips; any other
                // exception propagates and fails the test.
                return SkipResult("LLM call timed out — transient, not a regression");
            }
            catch (LlmException ex)
            {
                return SkipResult(string.Create(
                    CultureInfo.InvariantCulture,
                    $"LLM call did not complete ({ex.GetType().Name}) — transient, not a regression"));
            }
        }
        finally
        {
            // Only IOException is swallowed during cleanup, so a failed delete never replaces the
            // test's own result; other exception types still propagate.
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Checks the broadening ladder, every time-window preset and the web-search allow-list, then
    /// runs a real event-source discovery without any network use.
    /// </summary>
    private static async Task<string> RunEventAnalysisScopeAsync()
    {
        // A described-issue ladder with minFindings 3 must advance to level 1 after a pass that
        // returns 2 findings (2 < 3).
        var ladder = new BroadeningLadder(new EventAnalysisIntent.DescribedIssue("disk timeouts"), 3);
        if (!ladder.TryAdvance(2, out BroadeningRung rung) || rung.Level != 1)
        {
            throw new InvalidOperationException("BroadeningLadder(minFindings:3) should advance to rung 1 when a pass returns 2 findings.");
        }

        // When findings equal minFindings (2 of 2), the ladder must not advance.
        if (new BroadeningLadder(new EventAnalysisIntent.DescribedIssue("x"), 2).TryAdvance(2, out _))
        {
            throw new InvalidOperationException("BroadeningLadder should not advance when findings meet minFindings.");
        }

        // A FindAnything ladder must not advance even after a pass with zero findings.
        if (new BroadeningLadder(new EventAnalysisIntent.FindAnything(), 2).TryAdvance(0, out _))
        {
            throw new InvalidOperationException("FindAnything ladder must never advance.");
        }

        // Every enum value is checked, so a newly added preset is covered without editing this
        // loop.
        foreach (EventWindowPreset preset in Enum.GetValues<EventWindowPreset>())
        {
            // TimeProvider.System supplies the real clock, and the window must end strictly after
            // it starts; an empty window also fails.
            EventTimeWindow window = EventTimeWindow.FromPreset(preset, TimeProvider.System);
            if (window.EndUtc <= window.StartUtc)
            {
                throw new InvalidOperationException(string.Create(
                    CultureInfo.InvariantCulture,
                    $"EventTimeWindow.FromPreset({preset}) produced a non-positive window."));
            }
        }

        if (OsEventAnalyzer.AllowedWebSearchDomains.Count == 0)
        {
            throw new InvalidOperationException("OsEventAnalyzer.AllowedWebSearchDomains must be non-empty.");
        }

        using IHost host = BuildProductionHostForSelfTest();
        IEventLogSource source = host.Services.GetRequiredService<IEventLogSource>();
        // GetRequiredService throws if the analyzer is not registered, so this line checks
        // container wiring.
        host.Services.GetRequiredService<IOsEventAnalyzer>();

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Discovery runs with no progress reporter, and the test only requires it to return within
        // the token's 30 seconds without throwing.
        var sources = await source.DiscoverAsync(null, cts.Token).ConfigureAwait(false);
        // Readable sources are counted only for the message; zero readable sources does not fail
        // the test.
        int readable = sources.Count(d => d.Access == AccessState.Readable);

        return string.Create(
            CultureInfo.InvariantCulture,
            $"ladder+window+allow-list OK; discovery returned {sources.Count} source(s) ({readable} readable) without throwing");
    }

    /// <summary>
    /// Runs event-source discovery on Windows and checks that it stays within its 30-second budget,
    /// reports per-channel progress and enumerates more than the classic channels.
    /// </summary>
    private static async Task<string> RunEventLogDiscoveryWatchdogAsync()
    {
        // The other platforms have no Event Log channels, so the test skips there instead of
        // failing.
        if (!OperatingSystem.IsWindows())
        {
            return SkipResult("non-Windows — no Event Log channels to probe");
        }

        using IHost host = BuildProductionHostForSelfTest();
        IEventLogSource source = host.Services.GetRequiredService<IEventLogSource>();

        // Progress<T> invokes its callback through the captured synchronization context or the
        // thread pool, so these counters are updated with Interlocked and can still change after
        // DiscoverAsync returns.
        int progressEvents = 0;
        int probeReports = 0;
        var progress = new Progress<EventSourceDiscoveryProgress>(p =>
        {
            Interlocked.Increment(ref progressEvents);
            // Only reports that name a channel count as per-channel probes; all reports count
            // toward progressEvents.
            if (p.Channel is not null)
            {
                Interlocked.Increment(ref probeReports);
            }
        });

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The stopwatch is stopped immediately after discovery, so the delay that follows is not
        // included in the measured time.
        var stopwatch = Stopwatch.StartNew();
        var sources = await source.DiscoverAsync(progress, cts.Token).ConfigureAwait(false);
        stopwatch.Stop();

        // The short delay gives queued progress callbacks time to run before the counters are
        // read.
        await Task.Delay(100, cts.Token).ConfigureAwait(false);

        // The budget equals the token's timeout, so an elapsed time at or above 30 seconds fails
        // the test even when discovery returned normally.
        if (stopwatch.Elapsed >= TimeSpan.FromSeconds(30))
        {
            throw new InvalidOperationException("Discovery exceeded its 30-second budget — the per-channel timeout is not firing.");
        }

        if (probeReports == 0)
        {
            throw new InvalidOperationException("No per-channel progress events arrived — the IProgress<EventSourceDiscoveryProgress> contract isn't wired.");
        }

        // Four or fewer sources fails the test, because the check expects enumeration to go beyond
        // the four classic channels.
        if (sources.Count <= 4)
        {
            throw new InvalidOperationException(string.Create(
                CultureInfo.InvariantCulture,
                $"Discovery returned only {sources.Count} channel(s) — enumeration of the machine's real channels is not wired (#577); expected far more than the 4 classic channels on a real Windows box."));
        }

        return string.Create(
            CultureInfo.InvariantCulture,
            $"discovery finished in {stopwatch.ElapsedMilliseconds}ms; {sources.Count} source(s) (>4 — real channels enumerated, #577); {progressEvents} progress event(s) ({probeReports} per-channel)");
    }
}
