using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Diagnostics;
using Garneno.App.Services;
using Garneno.Core.Audit;

namespace Garneno.App.ViewModels;

/// <summary>
/// Backing state for the token-transparency panel: the running LLM call log with per-category
/// filters and a totals footer. Reads from an <see cref="IAuditLog"/> (the canonical source,
/// mirrored by default) and subscribes to <see cref="IAuditLog.EntryAdded"/> so every recorded
/// LLM call lands as one row.
/// </summary>
/// <remarks>
/// <para>
/// <b>No recursive logging.</b> The panel never writes to the audit log, the session log, or any
/// other sink. Changing a filter is a local rebuild of the displayed rows and results in zero extra
/// emissions to any of the standing logs (CLAUDE.md §3.7, §2.4).
/// </para>
/// <para>
/// <b>Bounded mirror.</b> The view keeps a shadow mirror of the audit log's LLM entries so filters
/// can re-evaluate cheaply without re-reading the upstream. If the panel is opened mid-session the
/// in-memory log is replayed once into the panel on construction.
/// </para>
/// <para>
/// <b>Trimming.</b> When the underlying <see cref="IAuditLog"/> evicts its oldest entries, the
/// panel's <see cref="IAuditCaptureDiagnostics.EntriesTrimmed"/> handler removes the matching
/// lowest-index rows from the local mirror and the displayed rows.
/// </para>
/// </remarks>
public sealed partial class ActivityPanelViewModel : ObservableObject
{
    /// <summary>The "show every row" sentinel for <see cref="ProviderOptions"/>.</summary>
    public const string AllProvidersLabel = "All providers";
    /// <summary>The "show every row" sentinel for <see cref="PurposeOptions"/>.</summary>
    public const string AllPurposesLabel = "All purposes";
    /// <summary>The "show every row" sentinel for <see cref="OutcomeOptions"/>.</summary>
    public const string AllOutcomesLabel = "All outcomes";

    /// <summary>The "Succeeded" outcome label.</summary>
    public const string SucceededLabel = "Succeeded";
    /// <summary>The "Retried" outcome label.</summary>
    public const string RetriedLabel = "Retried";
    /// <summary>The "Failed" outcome label.</summary>
    public const string FailedLabel = "Failed";

    /// <summary>
    /// Shadow-mirror budget per retained row, in bytes. Drives the
    /// <c>activity-panel-rows</c> diagnostics-bundle buffer estimate.
    /// </summary>
    private const int ApproxRowBytes = 1024;

    private readonly IAuditLog _auditLog;
    private readonly IClipboardService _clipboardService;
    private readonly int _mirrorCapacity;

    /// <summary>The complete unfiltered display state, in original arrival order. Never shown directly.</summary>
    private readonly System.Collections.Generic.List<ActivityRowViewModel> _all = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalInputTokensDisplay))]
    [NotifyPropertyChangedFor(nameof(FooterSummary))]
    private long _totalInputTokens;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalOutputTokensDisplay))]
    [NotifyPropertyChangedFor(nameof(FooterSummary))]
    private long _totalOutputTokens;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalCostUsdDisplay))]
    [NotifyPropertyChangedFor(nameof(FooterSummary))]
    private double _totalCostUsd;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FailureRateDisplay))]
    [NotifyPropertyChangedFor(nameof(FooterSummary))]
    private double _failureRate;

    /// <summary>Path of the session log being written (canonical source), or <see langword="null"/> before the first flush or when disabled.</summary>
    [ObservableProperty]
    private string? _sessionFilePath;

    /// <summary>Initializes a new instance of the <see cref="ActivityPanelViewModel"/> class.</summary>
    /// <param name="auditLog">The audit log whose <see cref="IAuditLog.Entries"/> are mirrored and whose <see cref="IAuditLog.EntryAdded"/> is observed.</param>
    /// <param name="clipboardService">The clipboard surface used by <see cref="CopyRowAsJsonCommand"/>.</param>
    /// <param name="bufferAccounting">
    /// Optional registry accounting for the shadow mirror under the <c>activity-panel-rows</c> buffer,
    /// so the diagnostics bundle lists it. <see langword="null"/> in unit tests.
    /// </param>
    public ActivityPanelViewModel(IAuditLog auditLog, IClipboardService clipboardService, IDiagnosticsBufferAccounting? bufferAccounting = null)
    {
        ArgumentNullException.ThrowIfNull(auditLog);
        ArgumentNullException.ThrowIfNull(clipboardService);

        _auditLog = auditLog;
        _clipboardService = clipboardService;
        if (bufferAccounting is not null)
        {
            // Snapshot-on-collect: estimated from the live mirror depth,
            // not a hand-maintained counter that can drift from the mirror.
            bufferAccounting.Register("activity-panel-rows", () => _all.Count * (long)ApproxRowBytes);
        }

        // Replay any LLM entries already accumulated on the audit log (the panel may be opened
        // after a few calls).
        foreach (var entry in _auditLog.Entries)
        {
            if (IsLlmEntry(entry))
            {
                IngestRow(new ActivityRowViewModel(entry));
            }
        }

        // One pass over the replayed rows fills Rows and the footer before any live entry can
        // arrive.
        Rebuild();

        SessionFilePath = _auditLog.CurrentSessionFilePath;

        _auditLog.EntryAdded += OnEntryAdded;

        // The capacity is read only after the replay above, so the replayed rows are not cut to
        // this cap at construction.
        if (_auditLog is IAuditCaptureDiagnostics captureDiagnostics)
        {
            // Mirror the audit log's cap so the two stay in lockstep; the EntriesTrimmed handler
            // below shrinks this panel's mirror when the log evicts.
            _mirrorCapacity = captureDiagnostics.MirrorCapacity;
            captureDiagnostics.EntriesTrimmed += OnEntriesTrimmed;
        }
        else
        {
            // Without a capture cap the local bound can never be hit, so only EntriesTrimmed would
            // ever shrink the mirror, and that event is not subscribed here.
            _mirrorCapacity = int.MaxValue;
        }
    }

    /// <summary>Filtered view of <see cref="_all"/> that the activity grid binds to.</summary>
    public ObservableCollection<ActivityRowViewModel> Rows { get; } = [];

    /// <summary>Distinct provider sentinels plus the arrival-order distinct provider names. Bound to a filter ComboBox.</summary>
    public ObservableCollection<string> ProviderOptions { get; } = [AllProvidersLabel];

    /// <summary>Distinct purpose sentinels plus the arrival-order distinct purpose labels. Bound to a filter ComboBox.</summary>
    public ObservableCollection<string> PurposeOptions { get; } = [AllPurposesLabel];

    /// <summary>The fixed outcome filter set. Bound to a filter ComboBox.</summary>
    public ObservableCollection<string> OutcomeOptions { get; } = [AllOutcomesLabel, SucceededLabel, RetriedLabel, FailedLabel];

    /// <summary>Currently selected provider filter, or <see cref="AllProvidersLabel"/> for "no filter".</summary>
    [ObservableProperty]
    private string _selectedProvider = AllProvidersLabel;

    /// <summary>Currently selected purpose filter, or <see cref="AllPurposesLabel"/> for "no filter".</summary>
    [ObservableProperty]
    private string _selectedPurpose = AllPurposesLabel;

    /// <summary>Currently selected outcome filter, or <see cref="AllOutcomesLabel"/> for "no filter".</summary>
    [ObservableProperty]
    private string _selectedOutcome = AllOutcomesLabel;

    /// <summary>Total input tokens across the visible rows ("↑ {N}").</summary>
    public string TotalInputTokensDisplay =>
        string.Create(CultureInfo.CurrentCulture, $"↑ {TotalInputTokens:N0}");

    /// <summary>Total output tokens across the visible rows ("↓ {N}").</summary>
    public string TotalOutputTokensDisplay =>
        string.Create(CultureInfo.CurrentCulture, $"↓ {TotalOutputTokens:N0}");

    /// <summary>Total estimated USD cost across the visible rows ("~$0.0034 est.").</summary>
    public string TotalCostUsdDisplay =>
        string.Create(CultureInfo.InvariantCulture, $"~${TotalCostUsd:F4} est.");

    /// <summary>
    /// Tooltip for the cost total, naming the pricing source and the date of the pricing catalog.
    /// </summary>
    public static string TotalCostTooltip { get; } = string.Create(
        CultureInfo.InvariantCulture,
        $"Cumulative estimated USD cost across visible rows ({ActivityRowViewModel.PricingSourceLabel}, {ActivityRowViewModel.PricingCatalogUpdatedUtc:yyyy-MM-dd}). Tokens are the authoritative unit.");

    /// <summary>Failure rate over the visible rows as a percentage, formatted ("3.2% failures").</summary>
    public string FailureRateDisplay =>
        string.Create(CultureInfo.CurrentCulture, $"{FailureRate * 100.0:F1}% failures");

    /// <summary>Totals footer ("N calls · ↑ x · ↓ y · cost est. · z% failures").</summary>
    public string FooterSummary =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{Rows.Count} calls · {TotalInputTokensDisplay} · {TotalOutputTokensDisplay} · {TotalCostUsdDisplay} · {FailureRateDisplay}");

    /// <summary>Whether the filtered display has any rows.</summary>
    public bool HasRows => Rows.Count > 0;

    /// <summary>Copies a single row's pruned request/response JSON onto the clipboard. Does not log (§3.7).</summary>
    [RelayCommand]
    private async Task CopyRowAsJsonAsync(ActivityRowViewModel? row)
    {
        // A null row, such as a command run with no selected row, does nothing.
        if (row is null)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the captured UI context after the clipboard write.
        await _clipboardService.SetTextAsync(row.PayloadJson).ConfigureAwait(true);
    }

    /// <summary>
    /// Reapplies the current filter selections to <see cref="Rows"/>. The filter runs once over
    /// the mirror per call; the cost is linear in the mirror depth.
    /// </summary>
    public void Refresh() => Rebuild();

    private static bool IsLlmEntry(AuditEntry entry) => string.Equals(entry.Category, "llm", StringComparison.Ordinal);

    /// <summary>
    /// UI-thread funnel for <see cref="IAuditLog.EntryAdded"/>. The event may be raised off the UI
    /// thread, so the panel marshals each row onto the UI dispatcher before touching
    /// <see cref="ObservableCollection{T}"/> and the option lists.
    /// </summary>
    private void OnEntryAdded(object? sender, AuditEntryEventArgs e)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Post re-enters this same handler on the UI thread. Every check below runs there, and
            // entries keep the order they were posted in.
            Dispatcher.UIThread.Post(() => OnEntryAdded(sender, e));
            return;
        }

        if (!IsLlmEntry(e.Entry))
        {
            return;
        }

        var row = new ActivityRowViewModel(e.Entry);
        // The row is ingested before the filter test, so its provider and purpose appear as
        // options even when the current filter hides it.
        IngestRow(row);

        // A hidden row leaves Rows and the footer unchanged, so there is nothing to recompute.
        if (PassesFilter(row))
        {
            Rows.Add(row);

            // Recompute the footer only when the visible set changed (a linear pass over Rows).
            RecomputeFooter();
            OnPropertyChanged(nameof(HasRows));
        }

        // This is checked after the new row is added and shown, so the trim also covers that row's
        // place in Rows.
        if (_all.Count > _mirrorCapacity)
        {
            // Second line of defense: the audit log's own bound normally trims through
            // EntriesTrimmed first, but if the mirror still exceeds the cap, trim the oldest
            // rows here so the panel stays bounded.
            RemoveHeadRows(_all.Count - _mirrorCapacity);
            RecomputeFooter();
            OnPropertyChanged(nameof(HasRows));
        }

        // The session path is null until the first flush. It is picked up from the first entry
        // that arrives once the log has one, and it is never overwritten after that.
        if (SessionFilePath is null && _auditLog.CurrentSessionFilePath is not null)
        {
            SessionFilePath = _auditLog.CurrentSessionFilePath;
        }
    }

    /// <summary>
    /// The audit log evicted its oldest in-memory entries: remove the same LLM rows from the
    /// panel's mirror — and, when they pass the current filter, from the displayed rows.
    /// </summary>
    private void OnEntriesTrimmed(object? sender, AuditEntriesTrimmedEventArgs e)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnEntriesTrimmed(sender, e));
            return;
        }

        var llmRowsTrimmed = 0;
        for (var i = 0; i < e.RemovedEntries.Count; i++)
        {
            if (IsLlmEntry(e.RemovedEntries[i]))
            {
                llmRowsTrimmed++;
            }
        }

        // Only LLM entries were ever mirrored, so only those evictions count. The mirror can
        // already be shorter than that count, for example after the local cap trimmed it, so the
        // number is clamped: 3 LLM evictions against a 2-row mirror remove 2.
        var toRemove = Math.Min(llmRowsTrimmed, _all.Count);
        // Zero means the eviction held no LLM entries, or the mirror is empty. Skip the footer
        // recompute and the change notifications.
        if (toRemove <= 0)
        {
            return;
        }

        // The head of the mirror is taken to be the entries the log evicted, since both hold
        // arrival order.
        RemoveHeadRows(toRemove);
        RecomputeFooter();
        OnPropertyChanged(nameof(HasRows));
    }

    /// <summary>
    /// Removes the oldest <paramref name="count"/> rows from the mirror and the matching visible
    /// rows from the head of <see cref="Rows"/>, which keeps the mirror's arrival order.
    /// </summary>
    private void RemoveHeadRows(int count)
    {
        if (count <= 0)
        {
            return;
        }

        // Count the visible rows among the oldest before RemoveRange, while they are still in the
        // mirror to be tested. Rows keeps the mirror's arrival order, so the visible rows being
        // dropped are exactly the first visibleRemoved entries of Rows.
        var visibleRemoved = 0;
        for (var i = 0; i < count; i++)
        {
            if (PassesFilter(_all[i]))
            {
                visibleRemoved++;
            }
        }

        _all.RemoveRange(0, count);

        // The Rows.Count guard stops the loop at an empty grid rather than throwing from
        // RemoveAt(0).
        for (var i = 0; i < visibleRemoved && Rows.Count > 0; i++)
        {
            Rows.RemoveAt(0);
        }
    }

    /// <summary>
    /// Adds <paramref name="row"/> to <see cref="_all"/> and surfaces its distinct provider / purpose
    /// values to the filter options. Lookup by ordinal equality — the option sets are small.
    /// </summary>
    private void IngestRow(ActivityRowViewModel row)
    {
        _all.Add(row);

        // Empty provider or purpose values never become options. Such rows show only under the
        // "All" sentinels.
        if (row.Provider.Length > 0 && !ContainsOrdinal(ProviderOptions, row.Provider))
        {
            ProviderOptions.Add(row.Provider);
        }

        if (row.Purpose.Length > 0 && !ContainsOrdinal(PurposeOptions, row.Purpose))
        {
            PurposeOptions.Add(row.Purpose);
        }
    }

    private static bool ContainsOrdinal(ObservableCollection<string> options, string value)
    {
        for (var i = 0; i < options.Count; i++)
        {
            // Ordinal comparison keeps values that differ only in case as separate options.
            if (string.Equals(options[i], value, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private bool PassesFilter(ActivityRowViewModel row)
    {
        // Provider and purpose must both match exactly and are checked before the outcome, so the
        // outcome label is parsed only for rows that are still candidates.
        if (!IsAllProviders() && !string.Equals(row.Provider, SelectedProvider, StringComparison.Ordinal))
        {
            return false;
        }

        if (!IsAllPurposes() && !string.Equals(row.Purpose, SelectedPurpose, StringComparison.Ordinal))
        {
            return false;
        }

        if (IsAllOutcomes())
        {
            return true;
        }

        // Any label that is not a known outcome falls through to Succeeded in ParseOutcome. It
        // filters as Succeeded and does not throw.
        var outcome = ParseOutcome(SelectedOutcome);
        return row.Outcome == outcome;
    }

    /// <summary>
    /// A null or empty selection is treated the same as the "All" sentinel, so a cleared ComboBox
    /// shows every row.
    /// </summary>
    private bool IsAllProviders() => string.IsNullOrEmpty(SelectedProvider) || string.Equals(SelectedProvider, AllProvidersLabel, StringComparison.Ordinal);

    private bool IsAllPurposes() => string.IsNullOrEmpty(SelectedPurpose) || string.Equals(SelectedPurpose, AllPurposesLabel, StringComparison.Ordinal);

    private bool IsAllOutcomes() => string.IsNullOrEmpty(SelectedOutcome) || string.Equals(SelectedOutcome, AllOutcomesLabel, StringComparison.Ordinal);

    /// <summary>
    /// Resolves a non-sentinel outcome label to its <see cref="ActivityOutcome"/>. Non-matching
    /// strings are normalized to <see cref="ActivityOutcome.Succeeded"/> rather than an exception.
    /// </summary>
    private static ActivityOutcome ParseOutcome(string label) => label switch
    {
        SucceededLabel => ActivityOutcome.Succeeded,
        RetriedLabel => ActivityOutcome.Retried,
        FailedLabel => ActivityOutcome.Failed,
        _ => ActivityOutcome.Succeeded,
    };

    /// <summary>One full filter pass — empties <see cref="Rows"/> and repopulates from <see cref="_all"/>.</summary>
    private void Rebuild()
    {
        // Clear and refill rather than diffing. The cost is linear in the mirror depth and keeps
        // Rows in mirror order, which RemoveHeadRows relies on.
        Rows.Clear();
        foreach (var row in _all)
        {
            if (PassesFilter(row))
            {
                Rows.Add(row);
            }
        }

        RecomputeFooter();
        OnPropertyChanged(nameof(HasRows));
    }

    /// <summary>Recomputes the footer totals over the currently visible rows. Linear in row count.</summary>
    private void RecomputeFooter()
    {
        long input = 0;
        long output = 0;
        double cost = 0;
        var failures = 0;
        // Totals cover only the visible rows, so they change with the filters as well as with
        // arrivals and trims.
        foreach (var row in Rows)
        {
            input += row.InputTokens;
            output += row.OutputTokens;
            cost += row.CostUsd;
            if (row.Outcome == ActivityOutcome.Failed)
            {
                failures++;
            }
        }

        TotalInputTokens = input;
        TotalOutputTokens = output;
        TotalCostUsd = cost;
        // An empty view reports 0 rather than 0/0, which would be NaN in double. With 1 failure in
        // 31 rows the rate is about 0.0323, shown as "3.2% failures".
        FailureRate = Rows.Count == 0 ? 0.0 : (double)failures / Rows.Count;
    }

    /// <summary>
    /// Each filter change does a full local rebuild and writes to no log.
    /// </summary>
    partial void OnSelectedProviderChanged(string value) => Rebuild();
    partial void OnSelectedPurposeChanged(string value) => Rebuild();
    partial void OnSelectedOutcomeChanged(string value) => Rebuild();
}
