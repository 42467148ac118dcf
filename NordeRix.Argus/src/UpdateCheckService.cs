/*
 * Decides when an automatic update check is due, fetches the appcast through UpdateCheckClient,
 * and raises UpdateAvailable when the server's latest version is newer than the running one.
 * TickAsync puts the startup-floor and cadence gate in front of the shared check path, while
 * CheckNowAsync goes straight to it with errors surfaced. LastCheckUtc is shared state: callers
 * may preload it, and each completed fetch attempt overwrites it.
 */
using System;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NordeRix.Argus;

/// <summary>
/// Fetches a product appcast and raises a notification when the
/// latest version is newer than the running binary. 24-hour per-install
/// cadence by default; automatic checks start no sooner than 10 min
/// after process start.
/// </summary>
public sealed class UpdateCheckService
{
    public static readonly TimeSpan DefaultStartupFloor = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan DefaultCadence = TimeSpan.FromHours(24);

    private readonly UpdateCheckClient _client;
    private readonly TimeProvider _time;
    private readonly DateTimeOffset _processStarted;
    private readonly ILogger<UpdateCheckService> _logger;
    private readonly TimeSpan _startupFloor;
    private readonly TimeSpan _cadence;
    private readonly SemVer? _currentVersion;

    public DateTimeOffset? LastCheckUtc { get; set; }

    public string CurrentVersion { get; }

    public event EventHandler<UpdateAvailableEventArgs>? UpdateAvailable;

    public UpdateCheckService(
        UpdateCheckClient client,
        string currentVersion,
        TimeProvider? time = null,
        ILogger<UpdateCheckService>? logger = null,
        TimeSpan? startupFloor = null,
        TimeSpan? cadence = null)
    {
        _client = client;
        _time = time ?? TimeProvider.System;
        // Captured once at construction, so the startup floor counts from when this service was
        // built.
        _processStarted = _time.GetUtcNow();
        _logger = logger ?? NullLogger<UpdateCheckService>.Instance;
        _startupFloor = startupFloor ?? DefaultStartupFloor;
        _cadence = cadence ?? DefaultCadence;
        CurrentVersion = currentVersion;
        // The bool result is ignored; if this yields null, every later check ends as NoData at the
        // null test below.
        SemVer.TryParse(currentVersion, out _currentVersion);
    }

    /// <summary>
    /// Suppresses errors. Skips until the startup floor and cadence have elapsed.
    /// </summary>
    public async Task<UpdateCheckOutcome> TickAsync(CancellationToken ct = default)
    {
        if (!IsAutomaticCheckDue())
        {
            _logger.LogDebug("UpdateCheck: tick skipped (startup floor or cadence not yet elapsed)");
            return UpdateCheckOutcome.Skipped;
        }

        return await CheckImplAsync(surfaceErrors: false, ct);
    }

    /// <summary>
    /// Surfaces errors to the caller. Used by Settings "Check now" retry.
    /// </summary>
    public async Task<UpdateCheckOutcome> CheckNowAsync(CancellationToken ct = default)
        => await CheckImplAsync(surfaceErrors: true, ct);

    private bool IsAutomaticCheckDue()
    {
        var now = _time.GetUtcNow();
        // Example with defaults: 8 min after construction this returns false; at 12 min with
        // LastCheckUtc 23 h old it still returns false; with it 25 h old, or null, it returns
        // true.
        if (now - _processStarted < _startupFloor) return false;
        if (LastCheckUtc is { } last && now - last < _cadence) return false;
        return true;
    }

    private async Task<UpdateCheckOutcome> CheckImplAsync(bool surfaceErrors, CancellationToken ct)
    {
        var appcast = await _client.FetchAppcastAsync(surfaceErrors, ct);
        // Stamped even when the fetch returned null (policy off, rate floor, 404, error), so a
        // failed attempt still waits a full cadence; if the client throws, this line is skipped
        // and the stamp stays unchanged.
        LastCheckUtc = _time.GetUtcNow();

        if (appcast is null) return UpdateCheckOutcome.NoData;
        if (_currentVersion is null) return UpdateCheckOutcome.NoData;

        if (!SemVer.TryParse(appcast.Latest.Version, out var serverVersion) || serverVersion is null)
        {
            _logger.LogDebug("UpdateCheck: appcast latest.version unparseable: '{Version}'",
                appcast.Latest.Version);
            return UpdateCheckOutcome.NoData;
        }

        if (serverVersion.IsNewerThan(_currentVersion))
        {
            // Handlers run synchronously before the outcome is returned; any other comparison
            // result reports UpToDate.
            UpdateAvailable?.Invoke(this,
                new UpdateAvailableEventArgs(appcast.Latest, appcast.MinSupported));
            return UpdateCheckOutcome.UpdateAvailable;
        }

        return UpdateCheckOutcome.UpToDate;
    }
}
