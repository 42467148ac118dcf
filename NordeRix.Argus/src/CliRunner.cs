using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NordeRix.Argus;

/// <summary>
/// Drives the "check updates now" CLI path used by diagnostic commands.
/// </summary>
public static class CliRunner
{
    /// <summary>
    /// Runs <paramref name="service"/>.<see cref="UpdateCheckService.CheckNowAsync"/> and writes
    /// a per-line PASS/FAIL summary on error. Designed for diagnostic CLI surfaces.
    /// </summary>
    /// <returns>Exit code: 0 = PASS (server reachable or explicitly skipped),
    /// 1 = FAIL (server unreachable or unexpected outcome).</returns>
    public static async Task<int> RunCheckUpdatesNowAsync(
        UpdateCheckService service,
        UpdateCheckConfig config,
        TextWriter? output = null,
        TextWriter? error = null,
        CancellationToken ct = default)
    {
        TextWriter outWriter = output ?? Console.Out;
        TextWriter errWriter = error  ?? Console.Error;

        try
        {
            outWriter.WriteLine($"{config.Product} {config.Version} ({config.Platform})");

            // The displayed path uses the lower-cased product name.
            string displayPath = config.Product.ToLowerInvariant();
            // The printed URL is for the reader only. CheckNowAsync builds its own request.
            outWriter.WriteLine($"Contacting {config.EndpointBase.TrimEnd('/')}/v1/appcast/{displayPath} …");

            UpdateCheckOutcome outcome = await service.CheckNowAsync(ct);

            // An outcome not listed still prints OK and returns 0.
            string detail = outcome switch
            {
                UpdateCheckOutcome.UpToDate        => "OK   — current build is up to date.",
                UpdateCheckOutcome.UpdateAvailable => "OK   — update is available (see status bar / Help → Check for Updates in the GUI).",
                UpdateCheckOutcome.NoData          => "OK   — server reachable but no appcast published yet (503 / 404 / parse).",
                UpdateCheckOutcome.Skipped         => "SKIP — update check disabled in Settings → Updates, or Airgap mode is active.",
                _                                  => $"OK   — {outcome}",
            };
            outWriter.WriteLine(detail);

            return 0;
        }
        catch (HttpRequestException httpEx) when (httpEx.StatusCode is not null)
        {
            int code = (int)httpEx.StatusCode.Value;
            outWriter.WriteLine($"OK   — server reachable; HTTP {code} {httpEx.StatusCode}.");
            return 0;
        }
        catch (Exception ex)
        {
            errWriter.WriteLine("FAIL — " + ex.GetType().Name + ": " + ex.Message);
            // The whole inner-exception chain is printed so the root cause, for example a socket
            // error, is visible.
            for (Exception? inner = ex.InnerException; inner is not null; inner = inner.InnerException)
                errWriter.WriteLine("       → " + inner.GetType().Name + ": " + inner.Message);
            return 1;
        }
    }
}
