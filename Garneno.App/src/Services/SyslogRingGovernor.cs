using Garneno.Core.Syslog;
using Garneno.Storage.Memory;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

/// <summary>
/// Adaptive backstop for the syslog capture ring. On a schedule the
/// governor re-reads <see cref="ISettingsStore.LoadAsync"/> (the
/// SyslogRamCapMib setting) and folds two more inputs in before applying
/// through <see cref="ISyslogCaptureBuffer.UpdateCaps"/>:
/// <list type="bullet">
///   <item>Available physical RAM, when the probe can report it (0 =
///   unknown; a failed reading never becomes a zero budget): the cap is
///   <c>min(setting, available / AvailableRamShareDivisor)</c>.</item>
///   <item>A floor (<see cref="MinEffectiveCapBytes"/>, 8 MiB) below which
///   the effective cap never goes.</item>
/// </list>
/// The caps are only re-applied when the effective value changes;
/// <see cref="CurrentEffectiveCapBytes"/> and
/// <see cref="CurrentConfiguredCapBytes"/> expose the latest values.
/// </summary>
internal sealed partial class SyslogRingGovernor : ISyslogRingGovernor, IHostedService, IDisposable
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(10);

    private const long BytesPerMib = 1024L * 1024L;

    /// <summary>
    /// The lowest effective ring budget the adaptive clamp ever produces.
    /// </summary>
    public const long MinEffectiveCapBytes = 8L * BytesPerMib;

    /// <summary>
    /// The number of equal shares available physical RAM is divided into
    /// before the ring takes one —
    /// <c>min(setting, available / AvailableRamShareDivisor)</c>, i.e. 10 %
    /// of available RAM.
    /// </summary>
    public const int AvailableRamShareDivisor = 10;

    private readonly ISyslogCaptureBuffer _buffer;
    private readonly ISettingsStore _settingsStore;
    private readonly IPhysicalMemoryProbe _memoryProbe;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _interval;
    private readonly ILogger<SyslogRingGovernor> _logger;

    private long _configuredCapBytes;
    private long _effectiveCapBytes;
    private long _lastAppliedEffectiveBytes;

    private CancellationTokenSource? _stopCts;
    private Task? _loop;
    private PeriodicTimer? _tickTimer;
    private int _disposed;

    public SyslogRingGovernor(
        ISyslogCaptureBuffer buffer,
        ISettingsStore settingsStore,
        IPhysicalMemoryProbe memoryProbe,
        ILogger<SyslogRingGovernor> logger,
        TimeProvider? timeProvider = null,
        TimeSpan? interval = null)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(memoryProbe);
        ArgumentNullException.ThrowIfNull(logger);
        // A null interval selects DefaultInterval; zero or negative is rejected because
        // PeriodicTimer needs a positive period.
        if (interval is { } governorInterval && governorInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(interval),
                governorInterval,
                "The governor interval must be positive.");
        }

        _buffer = buffer;
        _settingsStore = settingsStore;
        _memoryProbe = memoryProbe;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _interval = interval ?? DefaultInterval;
    }

    public long CurrentConfiguredCapBytes => Interlocked.Read(ref _configuredCapBytes);
    public long CurrentEffectiveCapBytes => Interlocked.Read(ref _effectiveCapBytes);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second StartAsync is a no-op, so only one loop and timer ever exist.
        if (_loop is not null)
        {
            return Task.CompletedTask;
        }

        // The host's token is linked in as a shutdown signal; StopAsync's
        // own token only bounds the wait on the already-cancelled loop.
        _stopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _tickTimer = new PeriodicTimer(_interval, _timeProvider);
        // Runs on the thread pool so StartAsync returns at once and host startup is not held up by
        // settings I/O.
        _loop = Task.Run(() => RunAsync(_stopCts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_stopCts is null || _loop is null)
        {
            return;
        }

        try
        {
            await _stopCts.CancelAsync().ConfigureAwait(false);
        }
        catch (Exception cancelFailure) when (cancelFailure is not OperationCanceledException)
        {
            // A failing cancellation callback must not block shutdown.
        }

        try
        {
            // The loop's own token is already cancelled; this token only limits how long shutdown
            // waits for it.
            await _loop.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Caller's own bound elapsed.
        }
        catch (Exception loopFailure) when (loopFailure is not OperationCanceledException)
        {
            // Recorded rather than re-raised at a host boundary with
            // nothing to catch it.
            LogLoopShutdownFault(loopFailure);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            _stopCts?.Cancel();
        }
        catch (Exception cancelFailure) when (cancelFailure is not OperationCanceledException)
        {
            // A failing cancellation callback must not block disposal.
        }

        // Disposing the timer also ends a pending WaitForNextTickAsync, so the loop exits even
        // when cancellation is not observed.
        _stopCts?.Dispose();
        _stopCts = null;
        _tickTimer?.Dispose();
        _tickTimer = null;
        _loop = null;
    }

    internal async Task GovernOnceAsync(CancellationToken ct)
    {
        var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(false);
        // Defensive floor of 1 MiB for the configured setting.
        var configuredBytes =
            Math.Max(1, settings.SyslogRamCapMib) * BytesPerMib;

        var effectiveBytes = configuredBytes;
        var availableBytes = _memoryProbe.GetAvailablePhysicalBytes();
        // A probe reading of 0 means unknown; it leaves the setting as the limit instead of
        // becoming a zero budget.
        if (availableBytes > 0)
        {
            effectiveBytes = Math.Min(effectiveBytes, availableBytes / AvailableRamShareDivisor);
        }

        // The floor is applied last, so it wins over both the setting and the RAM share: with a 4
        // MiB setting or 50 MiB free the result is still 8 MiB.
        effectiveBytes = Math.Max(effectiveBytes, MinEffectiveCapBytes);

        Interlocked.Exchange(ref _configuredCapBytes, configuredBytes);
        Interlocked.Exchange(ref _effectiveCapBytes, effectiveBytes);

        // _lastAppliedEffectiveBytes starts at 0 and the effective cap is at least 8 MiB, so the
        // first pass always applies.
        if (effectiveBytes == _lastAppliedEffectiveBytes)
        {
            return;
        }

        // Only the byte cap is governed; the line cap is passed back unchanged.
        _buffer.UpdateCaps(_buffer.MaxLines, effectiveBytes);
        LogRingCapApplied(effectiveBytes, configuredBytes, availableBytes);
        // Recorded only after UpdateCaps returns, so a throwing update is retried on the next
        // tick.
        _lastAppliedEffectiveBytes = effectiveBytes;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var timer = _tickTimer ?? throw new InvalidOperationException("RunAsync entered without an armed timer.");
        try
        {
            // Governs once right away so the cap is set at startup, not one interval later.
            await GovernOnceAsync(ct).ConfigureAwait(false);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await GovernOnceAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cooperative shutdown signal (StopAsync / Dispose) — the
            // expected exit, not a fault to report.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other fault ends the loop for good; the cap keeps its last applied value.
            LogLoopFault(ex);
        }
    }

    [LoggerMessage(
        EventId = 1,
        Level = LogLevel.Information,
        Message = "Syslog ring cap applied: effective {EffectiveBytes} bytes (setting {ConfiguredBytes} bytes, available RAM {AvailableBytes} bytes; 0 = unknown)")]
    private partial void LogRingCapApplied(long effectiveBytes, long configuredBytes, long availableBytes);

    [LoggerMessage(
        EventId = 2,
        Level = LogLevel.Warning,
        Message = "SyslogRingGovernor loop faulted; the ring cap will not adapt further until restart.")]
    private partial void LogLoopFault(Exception ex);

    [LoggerMessage(
        EventId = 3,
        Level = LogLevel.Warning,
        Message = "SyslogRingGovernor loop did not drain cleanly during StopAsync.")]
    private partial void LogLoopShutdownFault(Exception ex);
}
