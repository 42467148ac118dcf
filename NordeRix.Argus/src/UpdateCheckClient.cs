using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NordeRix.Argus;

/// <summary>
/// Holds the rate-floor state per instance, so the 30-minute floor applies per client instance.
/// </summary>
public sealed class UpdateCheckClient
{
    /// <summary>
    /// Gates only background sends (surfaceErrors false); user-initiated sends pass straight
    /// through.
    /// </summary>
    public static readonly TimeSpan AutoSendFloor = TimeSpan.FromMinutes(30);

    private readonly HttpClient _http;
    private readonly UpdateCheckConfig _config;
    private readonly IUpdateCheckPolicy _policy;
    private readonly TimeProvider _time;
    private readonly ILogger<UpdateCheckClient> _logger;

    /// <summary>
    /// MinValue puts the first automatic call far outside the floor, so it always goes out.
    /// </summary>
    private DateTimeOffset _lastAttempt = DateTimeOffset.MinValue;

    public UpdateCheckClient(
        HttpClient http,
        UpdateCheckConfig config,
        IUpdateCheckPolicy policy,
        TimeProvider? time = null,
        ILogger<UpdateCheckClient>? logger = null)
    {
        _http = http;
        _config = config;
        _policy = policy;
        _time = time ?? TimeProvider.System;
        _logger = logger ?? NullLogger<UpdateCheckClient>.Instance;

        // BaseAddress guard: tests inject their pre-configured handler.
        if (_http.BaseAddress is null)
            _http.BaseAddress = new Uri(_config.EndpointBase);

        // Always *set* the header, never add. Clear first so a factory-
        // pre-populated header doesn't combine with the product token.
        var productToken = $"{_config.Product}/{_config.Version} ({_config.Platform})";
        _http.DefaultRequestHeaders.UserAgent.Clear();
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(productToken);
    }

    /// <summary>
    /// GET /v1/appcast/{product}. Returns null on any failure (network,
    /// 5xx, parse) unless <paramref name="surfaceErrors"/> is true — the
    /// background poller passes false; user-initiated retry passes true.
    /// <para/>
    /// The 30-min auto-send floor is enforced here, inside the single
    /// send choke point; user-initiated sends bypass it but still reset it.
    /// </summary>
    public async Task<Appcast?> FetchAppcastAsync(bool surfaceErrors = false, CancellationToken ct = default)
    {
        // A policy refusal returns before the floor check and leaves _lastAttempt untouched.
        if (!_policy.IsEnabled())
        {
            _logger.LogDebug("UpdateCheck: appcast suppressed by policy");
            return null;
        }

        if (!surfaceErrors && IsWithinAutoFloor())
        {
            _logger.LogDebug("UpdateCheck: appcast suppressed by 30-min rate floor");
            return null;
        }
        // Stamped before sending, so failed or cancelled requests still open a new window. For
        // example, a background attempt at 10:00 blocks automatic attempts until 10:30.
        _lastAttempt = _time.GetUtcNow();

        try
        {
            var product = _config.Product.ToLowerInvariant();
            var path = $"/v1/appcast/{product}?v={Uri.EscapeDataString(_config.Version)}";
            using var resp = await _http.GetAsync(path, ct);

            // Checked before the success test, so a 404 returns null even when surfaceErrors is
            // true.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                // Unknown product on the server — clean no-op, no banner, no error dialog.
                _logger.LogDebug(
                    "UpdateCheck: appcast 404 for product '{Product}' — server doesn't know us",
                    product);
                return null;
            }

            if (!resp.IsSuccessStatusCode)
            {
                // With surfaceErrors true, the catch filter below does not match, so this
                // exception reaches the caller.
                if (surfaceErrors) resp.EnsureSuccessStatusCode(); // throws
                _logger.LogDebug("UpdateCheck: appcast GET returned {Status}", resp.StatusCode);
                return null;
            }

            // A JSON body of null yields null. Malformed JSON throws and is swallowed only in
            // background mode.
            return await resp.Content
                .ReadFromJsonAsync<Appcast>(cancellationToken: ct);
        }
        catch (Exception ex) when (!surfaceErrors)
        {
            // In background mode this also catches cancellation via ct and turns it into null.
            _logger.LogDebug(ex, "UpdateCheck: appcast GET swallowed exception");
            return null;
        }
    }

    /// <summary>
    /// Strict less-than: an attempt exactly 30 min after the last one is allowed.
    /// </summary>
    private bool IsWithinAutoFloor() => _time.GetUtcNow() - _lastAttempt < AutoSendFloor;
}

/// <summary>
/// Immutable config bundle for UpdateCheckClient.
/// </summary>
public sealed record UpdateCheckConfig(
    string Product,
    string Version,
    string Platform,
    string EndpointBase = "https://updates.vendor.example");
