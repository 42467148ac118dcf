/*
 * Three self-test checks each build their own production host with BuildProductionHostForSelfTest,
 * resolve the services they test from it, and dispose it when they return. Each check either
 * returns an "OK" summary string or throws InvalidOperationException (or ArgumentNullException for
 * a null result) to report failure. Only the remote update-feed check can instead return
 * SkipResult, and only when not running on CI and the request fails with a network error or
 * timeout.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Garneno.Storage.Memory;
using Garneno.WindowsDump;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App;

public static partial class SelfTest
{
    /// <summary>
    /// On CI the exception filters below do not match, so network errors and timeouts escape and
    /// fail the check instead of skipping it.
    /// </summary>
    private static async Task<string> CheckRemoteUpdateFeedAsync()
    {
        const string appcastEdition = "garneno-for-veeam";
        // The feed address is the one the production graph configured (its literal unless the
        // UpdateCheck:EndpointBase setting points elsewhere).
        using var host = BuildProductionHostForSelfTest();
        // Trimming trailing slashes keeps a base that ends in '/' from producing a doubled slash
        // before "v1".
        var endpoint = host.Services.GetRequiredService<NordeRix.Argus.UpdateCheckConfig>().EndpointBase.TrimEnd('/');
        var url = string.Create(CultureInfo.InvariantCulture,
            $"{endpoint}/v1/appcast/{appcastEdition}");
        // A request that exceeds this timeout (15 s on CI, 8 s elsewhere) surfaces as
        // TaskCanceledException.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(IsCI ? 15 : 8) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            string.Create(CultureInfo.InvariantCulture,
                $"Garneno-Selftest/{AppVersionInfo.Display} (edition={appcastEdition})"));

        HttpResponseMessage response;
        try
        {
            response = await client.GetAsync(new Uri(url)).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (!IsCI)
        {
            return SkipResult(string.Create(CultureInfo.InvariantCulture,
                $"network: {ex.Message}"));
        }
        catch (TaskCanceledException) when (!IsCI)
        {
            return SkipResult("timeout (dev egress)");
        }

        using (response)
        {
            // Any status other than exactly 200 fails, including other 2xx codes.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new InvalidOperationException(
                    string.Create(CultureInfo.InvariantCulture,
                        $"Expected HTTP 200 from {url}, got {(int)response.StatusCode}"));
            }
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A body that is not valid JSON makes Parse throw, which fails the check rather than
            // skipping it.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Only the presence of "latest" is checked; its value and type are not inspected.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("latest", out _))
            {
                throw new InvalidOperationException(
                    string.Create(CultureInfo.InvariantCulture,
                        $"Appcast response missing 'latest' property: {body[..Math.Min(120, body.Length)]}"));
            }
            return string.Create(CultureInfo.InvariantCulture,
                $"OK — {url} → 200 ({body.Length} bytes, latest property present)");
        }
    }

    /// <summary>
    /// Checks that the debugger locator always supplies onboarding strings, that discovery returns
    /// a non-null collection, and that off-Windows the platform is reported as unsupported.
    /// </summary>
    private static async Task<string> CheckDumpDiscoveryContractAsync()
    {
        using var host = BuildProductionHostForSelfTest();
        var locator = host.Services.GetRequiredService<IDebuggerLocator>();
        var discovery = host.Services.GetRequiredService<IDumpDiscoveryService>();

        var availability = await locator.LocateAsync().ConfigureAwait(false);
        ArgumentNullException.ThrowIfNull(availability);
        if (string.IsNullOrWhiteSpace(availability.WinGetCommand) ||
            string.IsNullOrWhiteSpace(availability.DownloadUrl))
        {
            throw new InvalidOperationException(
                "DebuggerAvailability must always carry the WinGet command and download URL for onboarding.");
        }

        var dumps = await discovery.DiscoverAsync().ConfigureAwait(false);
        ArgumentNullException.ThrowIfNull(dumps);

        if (!OperatingSystem.IsWindows())
        {
            // On Windows neither IsSupportedPlatform nor IsInstalled is asserted; the installed
            // state is only reported.
            if (availability.IsSupportedPlatform)
            {
                throw new InvalidOperationException(
                    "Off-Windows, DebuggerAvailability.IsSupportedPlatform must be false.");
            }
            return string.Create(CultureInfo.InvariantCulture,
                $"OK — off-Windows: unsupported platform, {dumps.Count} dumps, onboarding strings present");
        }

        return string.Create(CultureInfo.InvariantCulture,
            $"OK — Windows: installed={availability.IsInstalled}, {dumps.Count} dumps discovered");
    }

    private static async Task<string> CheckMemoryBudgetSubsystemAsync()
    {
        using var host = BuildProductionHostForSelfTest();
        var probe = host.Services.GetRequiredService<IPhysicalMemoryProbe>();
        var total = probe.GetTotalPhysicalBytes();
        if (total <= 0)
        {
            throw new InvalidOperationException(
                "PhysicalMemoryProbe must detect physical RAM > 0 on a real OS.");
        }

        const long GiB = 1L << 30;
        // For synthetic machines of 8, 64 and 256 GiB, the Auto budget must be positive and no
        // larger than that machine's RAM; e.g. 8 GiB allows any budget from 1 byte up to
        // 8,589,934,592 bytes.
        foreach (long gib in new[] { 8, 64, 256 })
        {
            var mb = MemoryBudgetResolver.Resolve(
                physicalRamBytes: gib * GiB,
                mode: MemoryBudgetMode.Auto,
                percent: 70,
                absoluteGib: 0,
                reserveFloorGib: 4);
            if (mb.BudgetBytes <= 0 || mb.BudgetBytes > gib * GiB)
            {
                throw new InvalidOperationException(
                    string.Create(CultureInfo.InvariantCulture,
                        $"Auto budget for {gib} GiB out of range: {mb.BudgetBytes} bytes."));
            }
        }

        // Only monotonicity is tested: the estimate for 2 GiB must be strictly greater than the
        // one for 1 GiB, so equal estimates fail.
        var estSmall = SessionFootprintEstimator.Estimate(1 * GiB);
        var estBig = SessionFootprintEstimator.Estimate(2 * GiB);
        if (estBig <= estSmall)
        {
            throw new InvalidOperationException(
                "Footprint estimator must scale with input bytes.");
        }

        var provider = host.Services.GetRequiredService<IMemoryBudgetProvider>();
        // Unlike the loop above, this budget comes from the DI-configured provider rather than
        // from fixed RAM sizes.
        var current = provider.Current;
        ArgumentNullException.ThrowIfNull(current);
        if (current.BudgetBytes <= 0)
        {
            throw new InvalidOperationException(
                "DI-resolved memory budget must be positive.");
        }

        // Awaiting an already completed task does not suspend, so the method runs to its end
        // synchronously.
        await Task.CompletedTask.ConfigureAwait(false);
        // Integer division truncates, so 15.9 GiB of RAM or budget is reported as 15 GiB and a
        // budget under 1 GiB shows as 0.
        return string.Create(CultureInfo.InvariantCulture,
            $"OK — RAM {total / GiB} GiB detected, budget {current.BudgetBytes / GiB} GiB ({current.Basis})");
    }
}
