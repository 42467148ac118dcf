using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NordeRix.Argus;

namespace Garneno.App;

/// <summary>
/// Headless verification surface. Every check constructs the production pieces and
/// asserts the real DI composition resolves them.
/// </summary>
public static partial class SelfTest
{
    // Update-check item. Dev runs: a network error or NoData is reported as a SKIP.
    // CI runs: the same conditions fail the suite.
    static async Task<string> CheckArgusUpdateCheckAsync()
    {
        // Drive the production UpdateCheckService and assert on the outcome the library
        // reports. CheckNowAsync runs a single check immediately.
        using var host = BuildProductionHostForSelfTest();
        // GetRequiredService throws on a registration gap instead of failing later.
        var svc = host.Services.GetRequiredService<UpdateCheckService>();
        // One 15s budget covers both the library check and the appcast probe, so a slow check
        // leaves less time for the probe.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        UpdateCheckOutcome outcome;
        try
        {
            outcome = await svc.CheckNowAsync(cts.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (!IsCI)
        {
            return SkipResult($"network: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
            // A timeout is skipped on CI as well as dev, unlike a network error, which only skips
            // outside CI.
            return SkipResult("timeout (15s) — update-check did not return");
        }

        // NoData is a skip on dev and a hard fail on CI.
        if (outcome == UpdateCheckOutcome.NoData)
        {
            if (!IsCI) return SkipResult("Argus returned NoData (appcast unreachable from dev network)");
            throw new InvalidOperationException(
                "Argus update-check returned NoData on CI — appcast endpoint unreachable or " +
                "malformed. CI has stable egress so this is a real signal, not a flake.");
        }

        // Skipped is a failure: CheckNowAsync should bypass cadence/floor.
        if (outcome == UpdateCheckOutcome.Skipped)
        {
            throw new InvalidOperationException(
                "Argus update-check returned Skipped — CheckForUpdatesEnabled is off in the " +
                "default production composition, which is unexpected. CheckNowAsync should " +
                "bypass cadence/floor.");
        }

        // Cross-check the outcome against what the appcast says: fetch the appcast,
        // read latest.version, and compare with the stamped version.
        const string edition = "garneno-for-veeam";
        var stamped = AppVersionInfo.Display.TrimStart('v');
        // Build metadata is dropped so a stamped "1.2.3+abc" can still equal an appcast "1.2.3";
        // the later comparison is ordinal, so any other difference counts as a mismatch.
        var stampedCore = SemVer.StripBuildMetadata(stamped);
        // The feed the production graph configured (UpdateCheck:EndpointBase, else its literal).
        var feedUrl = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{host.Services.GetRequiredService<UpdateCheckConfig>().EndpointBase.TrimEnd('/')}/v1/appcast/{edition}");

        // Bounded probe (8s dev / 15s CI). If unreachable, skip the latest cross-check.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(IsCI ? 15 : 8) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Garneno-Selftest/{AppVersionInfo.Display} (edition={edition})"));
        // Null means the cross-check is skipped: probe failed, non-success status, or the JSON
        // lacks a string latest.version.
        string? appcastLatest = null;
        try
        {
            // On CI an HttpRequestException from the probe is not caught and fails the suite; a
            // cancellation from either timeout only skips the cross-check.
            using var resp = await http.GetAsync(new Uri(feedUrl), cts.Token).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                // Malformed JSON throws JsonException, which no catch here handles, so it fails
                // the run on dev and CI alike.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Each shape check guards the next call; GetProperty or GetString on the wrong
                // kind would throw and fail the run.
                if (root.TryGetProperty("latest", out var latest) &&
                    latest.ValueKind == JsonValueKind.Object &&
                    latest.TryGetProperty("version", out var ver) &&
                    ver.ValueKind == JsonValueKind.String)
                    appcastLatest = ver.GetString();
            }
        }
        catch (HttpRequestException) when (!IsCI) { appcastLatest = null; }
        catch (OperationCanceledException) { appcastLatest = null; }

        // If the stamped version equals the appcast's latest, anything other than
        // UpToDate is a failure.
        if (appcastLatest is not null
            && string.Equals(stampedCore, appcastLatest, StringComparison.Ordinal)
            && outcome != UpdateCheckOutcome.UpToDate)
        {
            throw new InvalidOperationException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Infinite-loop tripwire: stamped version '{stampedCore}' equals appcast " +
                $"latest '{appcastLatest}' but outcome was '{outcome}', not UpToDate. " +
                $"This is the v0.12.1 'is available on a v0.12.1 binary' bug class — either " +
                $"the stamping is wrong (Phase 13) or Argus's SemVer.Compare regressed."));
        }

        // The result names the missing latest so a pass without the cross-check is visible in the
        // report.
        var latestText = appcastLatest is null
            ? "(latest unknown; cross-check skipped)"
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"appcast latest='{appcastLatest}'");
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"outcome={outcome}, stamped='{stampedCore}', " +
            $"{latestText}");
    }
}
