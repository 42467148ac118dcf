using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.App.Diagnostics;
using Garneno.Config;
using Garneno.Core.Diagnostics;
using Garneno.Core.Sessions;
using Garneno.Llm;
using Garneno.Llm.Pricing;
using Garneno.Storage.Memory;
using Garneno.Storage.Tiers;

namespace Garneno.App.ViewModels;

/// <summary>
/// Backs the perf-telemetry cluster on the right edge of the application status bar.
///
/// The four indicators surfaced here:
/// 1. Session token arrows (<c>↑ 1.2k ↓ 186</c>) — cumulative <b>tokens</b> for the session,
///    the authoritative unit. Cost (below) is *derived* from tokens via a pricing catalog.
/// 2. Estimated session cost (<c>~$1.42 est.</c>) — derived from tokens × per-model catalog rates.
/// 3. Active-worker chip — cardinality of sources where <c>IsLoadInProgress</c> is true;
///    collapses to invisible at <c>0</c> for visual quiet.
/// 4. Perf badge. With a budget provider it shows a memory-health emoji (🟢/🟡/🔴) plus the
///    working-set utilization percentage; health keys off working-set utilization AND physical
///    RAM available to the system. Without a budget provider it shows the auto-selected
///    <see cref="TierMode"/> word (Flash / Hybrid / Indexed). The memory readout puts the sampled
///    working set next to the budget, and the tooltip carries the budget basis, system
///    availability and the diagnostics-buffer / config-source breakdown.
/// </summary>
public sealed partial class StatusBarViewModel : ObservableObject
{
    private readonly ISessionManager _sessionManager;
    private readonly Func<IReadOnlyList<SourceDisplayItem>> _openSourcesSnapshot;
    private readonly IMemoryBudgetProvider? _budgetProvider;
    private readonly IDiagnosticsBufferAccounting? _bufferAccounting;
    private readonly IConfigMemoryAccounting? _configAccounting;
    private readonly Func<long> _workingSetSampler;
    private readonly System.TimeProvider _timeProvider;

    // Ledger snapshot from our most recent refresh in ReconcileFromLedger(). The pending-stream
    // contribution (current accumulating response, not yet flushed to the ledger) is added 1:1
    // on top. When the ledger flushes a turn's tokens, we recompute from the fresh ledger totals
    // and drain the pending tally by the committed amount.
    private long _ledgerInputTokens;
    private long _ledgerOutputTokens;
    private long _pendingInputTokens;
    private long _pendingOutputTokens;

    public StatusBarViewModel(
        ISessionManager sessionManager,
        Func<IReadOnlyList<SourceDisplayItem>> openSourcesSnapshot,
        System.TimeProvider timeProvider,
        IMemoryBudgetProvider? budgetProvider = null,
        ITokenLedger? tokenLedger = null,
        IModelPricingResolver? pricingResolver = null,
        IDiagnosticsBufferAccounting? bufferAccounting = null,
        IConfigMemoryAccounting? configAccounting = null,
        IPhysicalMemoryProbe? memoryProbe = null,
        Func<long>? workingSetSampler = null)
    {
        // Only these three are required. Every other dependency may be null, and each null turns
        // off its own indicator or falls back.
        ArgumentNullException.ThrowIfNull(sessionManager);
        ArgumentNullException.ThrowIfNull(openSourcesSnapshot);
        ArgumentNullException.ThrowIfNull(timeProvider);

        _sessionManager = sessionManager;
        _openSourcesSnapshot = openSourcesSnapshot;
        _timeProvider = timeProvider;
        _budgetProvider = budgetProvider;
        _bufferAccounting = bufferAccounting;
        _configAccounting = configAccounting;
        // When this is null, the available bytes read as 0. The health emoji then depends on
        // working-set utilization only, and the tooltip omits the system suffix.
        MemoryProbe = memoryProbe;
        // Injectable so tests can feed fixed working-set values. Otherwise the process working set
        // is read on every tick.
        _workingSetSampler = workingSetSampler ?? (() => Environment.WorkingSet);
        TokenLedger = tokenLedger;
        PricingResolver = pricingResolver;

        // Marshal the ledger's Changed event onto the UI thread before reconciling, so the
        // status bar is never touched from the thread that records token usage.
        if (tokenLedger is not null)
        {
            // The handler only posts. The reconcile runs later on the UI thread, so the totals it
            // reads may already include several recorded turns.
            tokenLedger.Changed += (_, _) =>
                Dispatcher.UIThread.Post(ReconcileFromLedger);
        }

        // Background priority lets input and rendering go first. The first tick comes one second
        // after construction, and until then the "🟢 Flash" and "— MB" defaults stay visible.
        var timer = new DispatcherTimer(
            TimeSpan.FromSeconds(1),
            DispatcherPriority.Background,
            OnPerfTimerTick);
        timer.Start();
    }

    /// <summary>Exposed for tests so they can publish events directly and observe status-bar reaction.</summary>
    internal ITokenLedger? TokenLedger { get; }

    /// <summary>Exposed for tests so they can simulate catalog hydrate / fallback transitions.</summary>
    internal IModelPricingResolver? PricingResolver { get; }

    /// <summary>
    /// Physical-RAM availability probe. Drives the health-emoji color even when the working set
    /// is below budget. <c>null</c> in tests / headless; the health computation falls back to
    /// working-set-only when unavailable.
    /// </summary>
    internal IPhysicalMemoryProbe? MemoryProbe { get; }

    /// <summary>Cumulative input tokens (ledger + pending).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TokenArrowDisplay))]
    [NotifyPropertyChangedFor(nameof(HasTokenArrowDisplay))]
    private long _totalInputTokens;

    /// <summary>Cumulative output tokens (ledger + pending).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TokenArrowDisplay))]
    [NotifyPropertyChangedFor(nameof(HasTokenArrowDisplay))]
    private long _totalOutputTokens;

    /// <summary>Count of sources with <see cref="SourceDisplayItem.IsLoadInProgress"/> true. Shown as
    /// the active-worker chip — empty label suppressed when this is 0 so the status bar stays quiet.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveWorkersDisplay))]
    [NotifyPropertyChangedFor(nameof(HasActiveWorkers))]
    private int _activeWorkers;

    /// <summary>"2 workers" / "1 worker" — wrapped in an <see cref="System.Globalization.CultureInfo.InvariantCulture"/>
    /// pluralization. Empty string suppresses the chip when there are no in-flight loads.</summary>
    public string ActiveWorkersDisplay
        => ActiveWorkers != 0
            ? string.Create(CultureInfo.InvariantCulture, $"{ActiveWorkers} worker{(ActiveWorkers == 1 ? string.Empty : "s")}")
            : string.Empty;

    public bool HasActiveWorkers => ActiveWorkers > 0;

    /// <summary>"🟢 12%" when a budget provider is wired, otherwise "🟢 Flash" / "🟡 Hybrid" / "🔵 Indexed".
    /// Computed once per second by <see cref="OnPerfTimerTick"/>.</summary>
    [ObservableProperty]
    private string _perfTierDisplay = "🟢 Flash";

    /// <summary>"50 MB / 4096 MB (1%)" — the sampled working set against the budget.</summary>
    [ObservableProperty]
    private string _perfMemoryDisplay = "— MB";

    /// <summary>Help-tooltip attached to the perf badge for keyboard + screen-reader discoverability.</summary>
    [ObservableProperty]
    private string _perfMemoryTooltip = string.Empty;

    /// <summary>Stream-token readout, e.g. <c>"↑ 1.2k ↓ 186"</c>. Empty when no tokens have been counted yet.</summary>
    public string TokenArrowDisplay
        => TotalInputTokens + TotalOutputTokens != 0
            ? string.Create(CultureInfo.InvariantCulture, $"↑ {FormatK(TotalInputTokens)} ↓ {FormatK(TotalOutputTokens)}")
            : string.Empty;

    public bool HasTokenArrowDisplay => TotalInputTokens + TotalOutputTokens > 0;

    /// <summary>
    /// Estimated cost readout, e.g. <c>"~$1.42 est."</c>. Computed from per-model token buckets in
    /// the ledger × per-model rates from the configured pricing catalog, plus web-search requests.
    /// Buckets whose model is unknown or has no rates are skipped. Empty when the total is zero or
    /// the resolver isn't wired.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPerfCost))]
    private string _perfCostDisplay = string.Empty;

    public bool HasPerfCost => !string.IsNullOrEmpty(PerfCostDisplay);

    /// <summary>
    /// Configured model id. Used as the rate set for streaming tokens that accrue to the pending
    /// tallies before ledger reconciliation; the displayed cost prices them against the configured
    /// model until the ledger catches up.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PerfCostTooltip))]
    private string _configuredModel = "claude-opus-5";

    /// <summary>Tooltip text on the cost chip — discloses pricing snapshot freshness + source.</summary>
    public string PerfCostTooltip
    {
        get
        {
            if (PricingResolver is null)
            {
                return "Estimated session cost";
            }
            // The catalog date is formatted invariantly as yyyy-MM-dd, so the tooltip is the same
            // under every UI culture.
            return string.Create(CultureInfo.InvariantCulture,
                $"Estimated cost derived from per-model token usage ({PricingResolver.SourceLabel}, {PricingResolver.CatalogUpdatedUtc:yyyy-MM-dd}). Tokens are the authoritative unit.");
        }
    }

    /// <summary>
    /// Memory-budget policy: <c>"auto"</c> (default) or a numeric MB amount. Shown as the
    /// denominator of the memory readout when no budget provider is wired.
    /// </summary>
    public string MemoryBudget { get; set; } = "auto";

    /// <summary>
    /// Accrue incremental token counts on the status bar synchronously, on the UI thread.
    /// Each call adds to the running pending tally; <see cref="ReconcileFromLedger"/> will
    /// bump the ledger tally on the next ledger event and drain the pending tally
    /// in lockstep so the displayed total isn't double-counted.
    /// </summary>
    public void AccruePendingTokens(long inputTokensDelta, long outputTokensDelta)
    {
        // Must run on the UI thread, because it writes the observable totals and recomputes the
        // cost chip on every call. Deltas are added unchecked.
        _pendingInputTokens += inputTokensDelta;
        _pendingOutputTokens += outputTokensDelta;
        UpdateTokenTotals();
    }

    /// <summary>
    /// Zeroes both pending and ledger-derived tallies and resets the ledger itself.
    /// </summary>
    public void ResetTokens()
    {
        _pendingInputTokens = 0L;
        _pendingOutputTokens = 0L;
        _ledgerInputTokens = 0L;
        _ledgerOutputTokens = 0L;
        // The local tallies are zeroed before the ledger reset. If the reset raises Changed, the
        // posted reconcile then finds zero totals against a zeroed snapshot and adds nothing.
        TokenLedger?.Reset();
        TotalInputTokens = 0L;
        TotalOutputTokens = 0L;
        // Cleared directly. With every tally at zero, ComputeCostDisplay would also yield empty
        // unless the ledger still reports web searches.
        PerfCostDisplay = string.Empty;
    }

    /// <summary>
    /// Pure helper split out of <see cref="OnPerfTimerTick"/> for direct testability.
    /// Counts sources whose <see cref="SourceDisplayItem.IsLoadInProgress"/> is true.
    /// </summary>
    public static int CountActiveWorkers(IReadOnlyList<SourceDisplayItem> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        var count = 0;
        for (var i = 0; i < sources.Count; i++)
        {
            if (sources[i].IsLoadInProgress) { count++; }
        }
        return count;
    }

    private void OnPerfTimerTick(object? sender, EventArgs e) => RefreshPerfSnapshot();

    /// <summary>
    /// Recompute <see cref="ActiveWorkers"/>, <see cref="PerfTierDisplay"/>,
    /// <see cref="PerfMemoryDisplay"/>, <see cref="PerfMemoryTooltip"/>, and
    /// <see cref="PerfCostDisplay"/> off the latest session + budget state. Internal so tests can
    /// drive it without polling the 1Hz timer.
    /// </summary>
    internal void RefreshPerfSnapshot()
    {
        // The snapshot delegate must return a non-null list, or CountActiveWorkers throws on every
        // tick.
        var sources = _openSourcesSnapshot.Invoke();
        ActiveWorkers = CountActiveWorkers(sources);

        var workingSet = _workingSetSampler();

        // Diagnostics-buffer accounting: the tooltip breaks it out so store-vs-diagnostics
        // overhead can be told apart at a glance.
        var diagSuffix = _bufferAccounting is null
            ? string.Empty
            : string.Create(CultureInfo.InvariantCulture, $" · diagnostics buffers: {FormatBytes(_bufferAccounting.TotalBytes)}");

        // The config breakdown appears only when at least one config source is counted.
        var configSuffix = _configAccounting is { SourceCount: > 0 } cfg
            ? string.Create(CultureInfo.InvariantCulture, $" · config sources ({cfg.SourceCount}): {FormatBytes(cfg.TotalBytes)}")
            : string.Empty;

        // Physical RAM available, read now so the readout AND the health emoji see the freshest
        // signal. 0 when unsupported; the emoji logic then uses budget-only utilization.
        var availableBytes = MemoryProbe?.GetAvailablePhysicalBytes() ?? 0L;

        // Prefer the budget-aware memory readout when a provider is wired.
        if (_budgetProvider?.Current is { } budget)
        {
            PerfTierDisplay = ComputeMemoryHealth(workingSet, budget.BudgetBytes, availableBytes);
            PerfMemoryDisplay = FormatMemoryReadout(workingSet, budget.BudgetBytes);
            PerfMemoryTooltip = budget.Basis + FormatSystemAvailabilitySuffix(availableBytes, budget.PhysicalRamBytes) + diagSuffix + configSuffix;
        }
        else
        {
            // Fallback for headless / non-DI paths: derive tier from log size only and ignore budget.
            var totalBytes = _sessionManager.Sources.Sum(s => s.ByteLength);
            var totalRows = _sessionManager.Sources.Sum(s => s.LineCount);
            // Any tier other than Flash or Hybrid is shown as Indexed.
            PerfTierDisplay = ComputeTierDisplay(totalBytes, totalRows);
            // The denominator is still MemoryBudget so the user sees the current policy intent.
            PerfMemoryDisplay = string.Create(CultureInfo.InvariantCulture, $"{FormatBytes(workingSet)} / {MemoryBudget}");
            // Strips the leading " · " separator, which is three characters, so the tooltip
            // doesn't open with a dot. When both suffixes are present, only the first separator is
            // removed.
            PerfMemoryTooltip = (diagSuffix + configSuffix).Length > 0 ? (diagSuffix + configSuffix)[3..] : string.Empty;
        }

        // The cost is recomputed every tick as well, so a pricing-catalog change shows within a
        // second even with no token activity.
        PerfCostDisplay = ComputeCostDisplay();
    }

    /// <summary>
    /// Pull the latest totals from the injected <see cref="ITokenLedger"/>, compute what was
    /// committed since the last reconcile, and drain the pending tally by the same delta.
    /// Internal for tests that publish on the ledger directly and assert the status bar's reaction.
    /// </summary>
    internal void ReconcileFromLedger()
    {
        // Without a ledger there is nothing to reconcile against, so the pending tally is never
        // drained.
        if (TokenLedger is null) { return; }

        var totals = TokenLedger.Totals;

        // Full-replace semantics: reset zeroes every bucket, so totals can decrease between calls.
        var inputDelta = Math.Max(0L, totals.InputTokens - _ledgerInputTokens);
        var outputDelta = Math.Max(0L, totals.OutputTokens - _ledgerOutputTokens);

        // The snapshot takes the ledger totals even when they dropped after a reset. The next
        // delta is then measured from the new, lower baseline. For example, if the ledger goes
        // 1000 → 0 → 300, the deltas are 0 and then 300.
        _ledgerInputTokens = totals.InputTokens;
        _ledgerOutputTokens = totals.OutputTokens;
        // Pending tally drains by exactly the committed amount (clamped at zero).
        _pendingInputTokens = Math.Max(0L, _pendingInputTokens - inputDelta);
        // For example, with the ledger at 1000, pending at 600, and a flush that takes the ledger
        // to 1500, the delta is 500 and pending drains to 100. The displayed total moves from 1600
        // to 1600, so a flush never makes the arrows jump.
        _pendingOutputTokens = Math.Max(0L, _pendingOutputTokens - outputDelta);

        UpdateTokenTotals();
    }

    private void UpdateTokenTotals()
    {
        // The displayed total is the ledger plus pending. For example, a ledger of 1000 plus 250
        // still streaming shows "1.25k".
        TotalInputTokens = _ledgerInputTokens + _pendingInputTokens;
        TotalOutputTokens = _ledgerOutputTokens + _pendingOutputTokens;
        PerfCostDisplay = ComputeCostDisplay();
    }

    /// <summary>
    /// Walk the ledger's per-model buckets and sum their per-bucket costs using the pricing
    /// resolver, plus the web-search requests from the ledger totals. Buckets carrying the
    /// <c>"(unknown)"</c> model sentinel or without rates are skipped. Pending-only in-flight
    /// tokens price against <see cref="ConfiguredModel"/> until they are flushed into the ledger.
    ///
    /// Display is suppressed when the total cost is not above zero.
    /// </summary>
    private string ComputeCostDisplay()
    {
        if (PricingResolver is null) { return string.Empty; }

        var totalUsd = 0m;
        var totalSearch = 0L;

        if (TokenLedger is { } ledger)
        {
            // Web-search cost comes from the ledger totals, not from the buckets, so it is counted
            // once regardless of how many models were used.
            var totals = ledger.Totals;
            totalSearch = totals.WebSearchRequests;
            totalUsd += CostEstimator.EstimateWebSearchUsd(totalSearch);

            foreach (var bucket in ledger.SnapshotBuckets())
            {
                // The "(unknown)" sentinel is skipped before wire conversion, so it never reaches
                // the resolver.
                if (string.Equals(bucket.ResolvedModel, "(unknown)", StringComparison.Ordinal))
                {
                    continue;
                }

                // A model that maps to a blank wire id contributes nothing instead of reaching the
                // resolver.
                var wire = ModelIdConventions.ToWireId(bucket.ResolvedModel);
                if (string.IsNullOrWhiteSpace(wire))
                {
                    continue;
                }

                var rates = PricingResolver.Resolve(wire);
                if (rates is null)
                {
                    continue; // unrecognized snapshot id; contributes zero, not the fallback
                }

                totalUsd += CostEstimator.EstimateUsd(
                    bucket.InputTokens,
                    bucket.OutputTokens,
                    bucket.CachedInputTokens,
                    rates);
            }
        }

        // Pending-stream tokens haven't hit the ledger yet.
        // Price them against the configured model so the chip reflects "so far this response".
        var pendingWire = ModelIdConventions.ToWireId(ConfiguredModel);
        // Pending input is priced with zero cached tokens, so all of it is charged at the uncached
        // input rate until the ledger records the real split.
        if (_pendingInputTokens > 0 || _pendingOutputTokens > 0)
        {
            if (!string.IsNullOrWhiteSpace(pendingWire))
            {
                var pendingRates = PricingResolver.Resolve(pendingWire);
                if (pendingRates is not null)
                {
                    totalUsd += CostEstimator.EstimateUsd(
                        _pendingInputTokens,
                        _pendingOutputTokens,
                        0L,
                        pendingRates);
                }
            }
        }

        // If nothing could be priced, the chip stays hidden even when the token arrows show
        // counts.
        if (totalUsd <= 0m)
        {
            return string.Empty;
        }

        // For example, "~$1.42 est. · 3 web searches", or "· 1 web search" for a single search.
        // Amounts are rounded to cents.
        return totalSearch > 0
            ? string.Create(CultureInfo.InvariantCulture, $"~${totalUsd:F2} est. · {totalSearch} web search{(totalSearch == 1 ? string.Empty : "es")}")
            : string.Create(CultureInfo.InvariantCulture, $"~${totalUsd:F2} est.");
    }

    /// <summary>
    /// Short formatter for token counts: 186 → "186", 1234 → "1.23k", 1234567 → "1.23M".
    /// </summary>
    private static string FormatK(long n) => n switch
    {
        >= 1_000_000 => string.Create(CultureInfo.InvariantCulture, $"{n / 1_000_000.0:F2}M"),
        >= 1_000 => string.Create(CultureInfo.InvariantCulture, $"{n / 1000.0:F2}k"),
        _ => n.ToString("N0", CultureInfo.InvariantCulture),
    };

    private static string ComputeTierDisplay(long totalBytes, long totalLineCount)
    {
        var auto = SessionStoreFactory.SelectAutoTier(totalBytes, totalLineCount);
        return auto switch
        {
            TierMode.Flash => "🟢 Flash",
            TierMode.Hybrid => "🟡 Hybrid",
            _ => "🔵 Indexed",
        };
    }

    /// <summary>
    /// Health-emoji logic: working-set utilization and OS-level physical-RAM availability are
    /// independent axes; the indicator reads the worse of the two on a green/yellow/red triple,
    /// followed by the working-set utilization percentage.
    /// </summary>
    private static string ComputeMemoryHealth(long workingSet, long budgetBytes, long availableBytes)
    {
        // A non-positive budget would divide by zero below, so the badge drops the percentage.
        if (budgetBytes <= 0)
        {
            return "🟢 Memory";
        }

        // For example, a 900 MB working set against a 1000 MB budget gives 0.9, which reads "🔴
        // 90%".
        var utilization = (double)workingSet / budgetBytes;
        var budgetLevel = HealthEmoji(utilization, availableBytes);
        return string.Create(CultureInfo.InvariantCulture, $"{budgetLevel} {utilization * 100:F0}%");
    }

    /// <summary>
    /// Worst-of-two composition: the emoji reads whichever axis is showing more stress. Both
    /// axes fail safe to 🟢 on unknown input so a probe with no data doesn't paint the badge red.
    /// </summary>
    private static string HealthEmoji(double utilization, long availableBytes)
    {
        // The bounds are inclusive: exactly 0.7 is yellow and exactly 0.9 is red. This axis is not
        // capped, so readings above 100% stay red.
        var budgetLevel = utilization switch
        {
            >= 0.9 => 2, // red
            >= 0.7 => 1, // yellow
            _ => 0,      // green
        };

        // OS-available sub-axis: below 4 GB is red, below 8 GB is yellow. The probe returns 0
        // when unsupported, which is a permanent 🟢 for this axis, so the worst-of composition
        // reduces to the budget axis on such platforms.
        var availableLevel = availableBytes switch
        {
            < 4_294_967_296L when availableBytes <= 0 => 0,
            < 4_294_967_296L => 2, // red
            < 8_589_934_592L => 1, // yellow
            _ => 0,                // green
        };

        // Worst-of composition. For example, 50% utilization (green) with 6 GB available (yellow)
        // gives 🟡.
        var combined = Math.Max(budgetLevel, availableLevel);
        return combined switch
        {
            2 => "🔴",
            1 => "🟡",
            _ => "🟢",
        };
    }

    /// <summary>
    /// Tooltip-tail breakdown of the OS-level available-RAM signal. Returns an empty string
    /// when the probe didn't return anything (available bytes zero or less).
    /// </summary>
    private static string FormatSystemAvailabilitySuffix(long availableBytes, long physicalRamBytes)
    {
        // A non-positive value means the probe gave no reading, so the system part is left out
        // entirely.
        if (availableBytes <= 0)
        {
            return string.Empty;
        }

        // When physical RAM is unknown, the "of N" part is dropped rather than showing "of 0 KB".
        return physicalRamBytes <= 0
            ? string.Create(CultureInfo.InvariantCulture, $" · system: {FormatBytes(availableBytes)} available")
            : string.Create(CultureInfo.InvariantCulture, $" · system: {FormatBytes(availableBytes)} of {FormatBytes(physicalRamBytes)} available");
    }

    /// <summary>
    /// Two-unit memory readout: <c>"50 MB / 4096 MB (1%)"</c>. Each side is scaled on its own
    /// so both numbers stay legible, and the percentage anchors them.
    /// </summary>
    private static string FormatMemoryReadout(long workingSet, long budgetBytes)
    {
        if (budgetBytes <= 0)
        {
            return FormatBytes(workingSet);
        }

        // For example, 50 MB against 4096 MB is 1.2%, which rounds to "(1%)" with F0.
        var pct = (double)workingSet / budgetBytes * 100;
        return string.Create(CultureInfo.InvariantCulture, $"{FormatBytes(workingSet)} / {FormatBytes(budgetBytes)} ({pct:F0}%)");
    }

    /// <summary>
    /// Binary units: 1.073741824e9 is 1024³ and 1.048576e6 is 1024². For example, 1,610,612,736
    /// bytes gives "1.5 GB", 52,428,800 gives "50 MB", and 1,000,000 bytes falls below 1 MB and
    /// gives "977 KB".
    /// </summary>
    private static string FormatBytes(long bytes)
        => bytes switch
        {
            >= (long)1024 * 1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1.073741824e9:F1} GB"),
            >= (long)1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1.048576e6:F0} MB"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024.0:F0} KB"),
        };
}
