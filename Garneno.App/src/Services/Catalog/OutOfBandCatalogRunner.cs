/*
 * Start launches one background loop for the object's lifetime, and Stop and Dispose both end it
 * through the same cancellation source. Both delays run on the injected TimeProvider, so a fake
 * clock can advance them without real waiting. The loop task is kept only to mark that Start
 * already ran; nothing awaits it, so every outcome is reported through the two log methods.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garneno.Llm.ModelCatalog.OutOfBand;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services.Catalog;

/// <summary>
/// Ingests the cached out-of-band catalog, waits an initial delay
/// (10 minutes by default) and then refreshes the catalog on a fixed tick
/// (6 hours by default), for the process's lifetime. A cancellation from
/// <see cref="Stop"/> or <see cref="Dispose"/> is logged as a stop, not a
/// failure; any other exception is logged and ends the loop.
/// </summary>
public sealed partial class OutOfBandCatalogRunner : IDisposable
{
    public static readonly TimeSpan DefaultInitialDelay = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan DefaultTickInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// Shared by Stop, Dispose and the loop's token; it is created once, so a cancelled runner
    /// cannot be restarted.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly IOutOfBandCatalogRefresher _refresher;
    private readonly TimeProvider _clock;
    private readonly ILogger<OutOfBandCatalogRunner> _logger;
    private readonly TimeSpan _initialDelay;
    private readonly TimeSpan _tickInterval;
    /// <summary>
    /// Set by the first Start and never cleared, so a later Start, even after Stop, returns without
    /// starting a second loop.
    /// </summary>
    private Task? _loop;

    public OutOfBandCatalogRunner(
        IOutOfBandCatalogRefresher refresher,
        TimeProvider clock,
        ILogger<OutOfBandCatalogRunner> logger,
        TimeSpan? initialDelay = null,
        TimeSpan? tickInterval = null)
    {
        ArgumentNullException.ThrowIfNull(refresher);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        _refresher = refresher;
        _clock = clock;
        _logger = logger;
        // Null falls back to the defaults. A zero span makes that delay complete at once, while a
        // negative span other than -1 ms makes Task.Delay throw ArgumentOutOfRangeException inside
        // the loop, which is logged as a loop failure.
        _initialDelay = initialDelay ?? DefaultInitialDelay;
        _tickInterval = tickInterval ?? DefaultTickInterval;
    }

    public void Start()
    {
        if (_loop is not null)
        {
            return;
        }
        // The async method runs synchronously up to its first incomplete await, then Start
        // returns; the task is stored but not awaited.
        _loop = RunLoopAsync(_cts.Token);
    }

    public void Stop() => _cts.Cancel();

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The cached ingest runs before the initial delay, so cached data is in place
            // immediately; if it throws, no refresh ever runs.
            await _refresher.IngestCachedAsync(cancellationToken).ConfigureAwait(false);
            await Task.Delay(_initialDelay, _clock, cancellationToken).ConfigureAwait(false);
            // Task.Delay already throws on cancellation; this check also stops the loop when
            // cancellation lands while a refresh completes without throwing.
            while (!cancellationToken.IsCancellationRequested)
            {
                await _refresher.RefreshAsync(cancellationToken).ConfigureAwait(false);
                await Task.Delay(_tickInterval, _clock, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            LogStopped();
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // Any other failure ends the loop for good, with no retry. The filter lets
            // StackOverflowException and OutOfMemoryException escape into the unobserved task.
            LogLoopFailed(ex);
        }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Out-of-band catalog runner stopped (shutdown).")]
    private partial void LogStopped();

    [LoggerMessage(EventId = 2, Level = LogLevel.Warning,
        Message = "Out-of-band catalog runner loop failed — catalog refresh is off for the rest of this session.")]
    private partial void LogLoopFailed(Exception exception);
}
