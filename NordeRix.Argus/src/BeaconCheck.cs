/*
 * Probes the beacon's health endpoint over HTTP and classifies the outcome as Pass, Skipped or
 * Failed. PerformAsync builds the URL and User-Agent from the config, sends a single GET, and
 * records the status, body or exception instead of throwing. EvaluateResponse then classifies
 * those captured values, so it can be tested without a network. RunSelfTestPhaseAsync wraps both
 * steps and turns Failed into an InvalidOperationException. When isCi is false, only transport
 * errors and 404 are softened to Skipped; every other problem stays Failed.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NordeRix.Argus;

/// <summary>
/// Pure-SDK diagnostic for the Argus beacon contract.
/// </summary>
public static class BeaconCheck
{
    public const string ExpectedServiceId = "norderix-update-check";

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
    public const string DefaultUserAgentSuffix = "selftest";

    /// <summary>
    /// Performs GET {baseUrl}/v1/health and returns the result.
    /// </summary>
    /// <param name="handlerOverride">Lets tests inject a stub HttpMessageHandler.
    /// If null, a default HttpClient is constructed.</param>
    public static async Task<BeaconCheckResult> PerformAsync(
        UpdateCheckConfig config,
        bool isCi,
        string userAgentSuffix = DefaultUserAgentSuffix,
        TimeSpan? timeout = null,
        HttpMessageHandler? handlerOverride = null,
        CancellationToken ct = default)
    {
        // TrimEnd keeps a base ending in '/' from producing '//v1/health'.
        string url = config.EndpointBase.TrimEnd('/') + "/v1/health";
        // For example, product Foo, version 1.2.0 and the default suffix give
        // "Foo/1.2.0-selftest".
        string ua = $"{config.Product}/{config.Version}-{userAgentSuffix}";

        // Disposing the client also disposes an injected handler, because HttpClient owns its
        // handler by default.
        using var http = handlerOverride is not null
            ? new HttpClient(handlerOverride) { Timeout = timeout ?? DefaultTimeout }
            : new HttpClient { Timeout = timeout ?? DefaultTimeout };

        http.DefaultRequestHeaders.UserAgent.ParseAdd(ua);

        int? statusCode = null;
        string? body = null;
        Exception? transport = null;

        // Exceptions from the request or body read, including timeout and cancellation through ct,
        // are captured rather than propagated.
        try
        {
            using var resp = await http.GetAsync(url, ct);
            statusCode = (int)resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex)
        {
            transport = ex;
        }

        return EvaluateResponse(statusCode, body, transport, isCi);
    }

    /// <summary>
    /// Run-and-execute helper for self-test surfaces.
    /// Returns the human-readable detail string on Pass/Skipped, throws
    /// InvalidOperationException on Failed. Caller distinguishes via
    /// PerformAsync if they need the typed result.
    /// </summary>
    public static async Task<string> RunSelfTestPhaseAsync(
        UpdateCheckConfig config,
        bool isCi,
        string userAgentSuffix = BeaconCheck.DefaultUserAgentSuffix,
        TimeSpan? timeout = null,
        HttpMessageHandler? handlerOverride = null,
        CancellationToken ct = default)
    {
        var result = await PerformAsync(config, isCi, userAgentSuffix, timeout, handlerOverride, ct);

        // The discard arm covers enum values outside the three handled here.
        return result.Status switch
        {
            BeaconCheckStatus.Pass    => result.Detail,
            BeaconCheckStatus.Skipped => "Skipped: " + result.Detail,
            BeaconCheckStatus.Failed  => throw new InvalidOperationException(
                                            result.Detail, result.Error),
            _                         => throw new InvalidOperationException(
                                            $"Unknown beacon-check status: {result.Status}"),
        };
    }

    /// <summary>
    /// Checks run in a fixed order: transport error, 404, other non-200, empty body, then the JSON
    /// contract. The first check that fails decides the result, so a transport error wins even if a
    /// status was also passed.
    /// </summary>
    public static BeaconCheckResult EvaluateResponse(int? statusCode, string? body, Exception? transport, bool isCi)
    {
        if (transport is not null)
        {
            string line = "transport: " + transport.GetType().Name + ": " + transport.Message;
            if (!isCi)
                return new BeaconCheckResult(BeaconCheckStatus.Skipped,
                    line + " (soft-fail off-CI)", transport);

            return new BeaconCheckResult(BeaconCheckStatus.Failed,
                "Beacon unreachable from CI — " + line, transport);
        }

        // A 404 is handled apart from other codes so that, off CI, an undeployed route is Skipped
        // instead of Failed.
        if (statusCode == 404)
        {
            if (!isCi)
                return new BeaconCheckResult(BeaconCheckStatus.Skipped,
                    "/v1/health not deployed yet (404)", null);

            return new BeaconCheckResult(BeaconCheckStatus.Failed,
                "Beacon route missing — /v1/health not deployed yet (404)", null);
        }

        // The body excerpt is capped at 200 characters. For example, a 500 with a 1,000-character
        // body shows only the first 200, and a null body prints as empty.
        if (statusCode != 200)
        {
            return new BeaconCheckResult(BeaconCheckStatus.Failed,
                $"Beacon returned HTTP {statusCode}, expected 200 " +
                $"(body: {body?.Substring(0, Math.Min(body.Length, 200))})", null);
        }

        if (string.IsNullOrEmpty(body))
            return new BeaconCheckResult(BeaconCheckStatus.Failed,
                "Beacon returned 200 with empty body", null);

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;

            // ok must be the JSON literal true; the string "true" or the number 1 fails this
            // check.
            if (!root.TryGetProperty("ok", out JsonElement okEl) || okEl.ValueKind != JsonValueKind.True)
                return new BeaconCheckResult(BeaconCheckStatus.Failed,
                    "Beacon body missing ok=true", null);

            if (!root.TryGetProperty("service", out JsonElement svcEl) || svcEl.ValueKind != JsonValueKind.String)
                return new BeaconCheckResult(BeaconCheckStatus.Failed,
                    "Beacon body missing service field", null);

            string? svc = svcEl.GetString();
            // Comparison is exact and ordinal, so case or whitespace differences count as a
            // mismatch.
            if (svc != ExpectedServiceId)
                return new BeaconCheckResult(BeaconCheckStatus.Failed,
                    $"Beacon service identity mismatch: got '{svc}', expected '{ExpectedServiceId}'", null);

            // version and region are optional: if either is missing or not a string, it shows as
            // '?' or '(none)' respectively.
            string version = root.TryGetProperty("version", out JsonElement vEl) &&
                             vEl.ValueKind == JsonValueKind.String
                            ? (vEl.GetString() ?? "?") : "?";

            string region  = root.TryGetProperty("region", out JsonElement rEl) &&
                             rEl.ValueKind == JsonValueKind.String
                            ? (rEl.GetString() ?? "?") : "(none)";

            return new BeaconCheckResult(BeaconCheckStatus.Pass,
                $"service={svc}, version={version}, region={region}", null);
        }
        catch (JsonException ex)
        {
            // Malformed JSON becomes Failed, with the parser exception kept as Error so that
            // RunSelfTestPhaseAsync can chain it as the inner exception.
            return new BeaconCheckResult(BeaconCheckStatus.Failed,
                "Beacon body is not valid JSON: " + ex.Message, ex);
        }
    }
}

/// <summary>
/// Error is set only for transport and JSON-parse failures; every other result carries null.
/// </summary>
public sealed record BeaconCheckResult(
    BeaconCheckStatus Status,
    string Detail,
    Exception? Error);
