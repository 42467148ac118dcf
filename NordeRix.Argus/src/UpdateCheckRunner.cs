using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NordeRix.Argus;

/// <summary>
/// Lifecycle host. Owns the outer 15-min tick + startup delay.
/// <para/>
/// Startup delay = 10 min startup floor + 5 s.
/// <para/>
/// Outer tick 15 min is the granularity at which the service decides
/// whether a send is due. The per-install cadence gate is enforced
/// by the service, not the tick cadence.
/// </summary>
public sealed class UpdateCheckRunner : IDisposable
{
    private static readonly TimeSpan OuterTickInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Five seconds past the service's default 10-min floor. The service clock starts at its
    /// construction, before Start, so the first tick clears that floor.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(5);

    private readonly UpdateCheckService _svc;
    private readonly ILastCheckPersister _persister;
    private readonly ILogger<UpdateCheckRunner> _logger;

    private CancellationTokenSource? _cts;

    public UpdateCheckRunner(
        UpdateCheckService svc,
        ILastCheckPersister persister,
        ILogger<UpdateCheckRunner>? logger = null)
    {
        _svc = svc ?? throw new ArgumentNullException(nameof(svc));
        _persister = persister ?? throw new ArgumentNullException(nameof(persister));
        _logger = logger ?? NullLogger<UpdateCheckRunner>.Instance;
    }

    public void Start()
    {
        // Repeat calls are no-ops while running. After Stop, Start works again.
        if (_cts is not null) return;

        // Hydrate LastCheckUtc from the persister before the first tick
        // so the service's cadence gate reflects reality across restarts.
        _svc.LastCheckUtc = _persister.Load();
        _logger.LogDebug("UpdateCheckRunner: hydrated LastCheckUtc={LastCheck}", _svc.LastCheckUtc);

        _cts = new CancellationTokenSource();
        // Fire-and-forget. The loop catches its own cancellation, and each tick catches everything
        // else.
        _ = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        // Cancel before Dispose, so the loop's pending delay or wait ends with
        // OperationCanceledException.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose() => Stop();

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Startup delay: 10 min floor + 5 s.
        try { await Task.Delay(StartupDelay, ct); }
        catch (OperationCanceledException) { return; }

        // The first check runs right after the delay, not one tick interval later.
        await TickAndPersistAsync(ct);

        using var timer = new PeriodicTimer(OuterTickInterval);
        try
        {
            // Ticks never overlap. A slow check pushes back the next wait.
            while (await timer.WaitForNextTickAsync(ct))
                await TickAndPersistAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // expected on Stop()
        }
    }

    private async Task TickAndPersistAsync(CancellationToken ct)
    {
        try
        {
            var outcome = await _svc.TickAsync(ct);
            // NoData still persists, because the service stamps LastCheckUtc even when the fetch
            // failed or was suppressed.
            if (outcome != UpdateCheckOutcome.Skipped && _svc.LastCheckUtc is { } last)
                _persister.Save(last);
        }
        catch (Exception ex)
        {
            // Keeps the loop alive if a handler or the persister throws. In that case nothing is
            // saved for this tick.
            _logger.LogDebug(ex, "UpdateCheckRunner: tick/persist swallowed exception");
        }
    }
}
