using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Common;
using Garneno.App.Views;
using Garneno.Agent.Analysis;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.EventLogs;
using Garneno.Core.Models;
using Garneno.Core.Parsing.Evtx;
using Garneno.Core.Sessions;
using Microsoft.Extensions.Logging;

namespace Garneno.App.ViewModels;

/// <summary>
/// Backing model for the OS event logs wizard. Three steps:
/// <list type="bullet">
/// <item><description>0 — WHEN: preset/custom time window.</description></item>
/// <item><description>1 — WHAT: describe issue or find anything + web search toggle.</description></item>
/// <item><description>2 — WHICH LOGS: checkbox list of OS channels and installed app logs.</description></item>
/// </list>
/// The wizard asks to close once analysis completes; the host then shows the results.
/// </summary>
public sealed partial class OsEventLogsWizardViewModel : ObservableObject
{
    private readonly IEventLogSource _eventLogSource;
    private readonly IInstalledAppLogDiscovery _appLogDiscovery;
    private readonly IPrivilegeService _privilegeService;
    private readonly IOsEventAnalyzer _analyzer;
    private readonly ISessionManager _sessionManager;
    private readonly TimeProvider _clock;
    private readonly ILogger<OsEventLogsWizardViewModel> _logger;
    private CancellationTokenSource? _finishCts;

    /// <summary>
    /// Dialog work session that supplies the cancellation source for FINISH, when the wizard is hosted in one.
    /// </summary>
    public DialogWorkSession? WorkSession { get; set; }

    /// <summary>
    /// The numeric values follow the step order 0–2, listed in the class summary.
    /// </summary>
    public enum WizardStep { When = 0, What = 1, Sources = 2 }

    /// <summary>
    /// Test / headless hook: fires when the wizard asks to close (Cancel or results display).
    /// </summary>
    public event EventHandler<OsEventLogsWizardClosedEventArgs>? CloseRequested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWhenStep))]
    [NotifyPropertyChangedFor(nameof(IsWhatStep))]
    [NotifyPropertyChangedFor(nameof(IsSourcesStep))]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyPropertyChangedFor(nameof(StepTitle))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private WizardStep _currentStep = WizardStep.When;

    // ── WHEN step ─────────────────────────────────────────────────────────────

    /// <summary>Preset options exposed for the radio list in the WHEN step.</summary>
    public IReadOnlyList<WindowPresetOption> PresetOptions { get; } =
    [
        new WindowPresetOption(EventWindowPreset.Last15Minutes,  "Last 15 minutes"),
        new WindowPresetOption(EventWindowPreset.LastHour,        "Last hour"),
        new WindowPresetOption(EventWindowPreset.Last6Hours,      "Last 6 hours"),
        new WindowPresetOption(EventWindowPreset.Last24Hours,     "Last 24 hours"),
        new WindowPresetOption(EventWindowPreset.Last7Days,       "Last 7 days"),
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsePreset))]
    private bool _useCustomRange;

    [ObservableProperty]
    private EventWindowPreset _selectedPreset = EventWindowPreset.LastHour;

    [ObservableProperty]
    private DateTimeOffset? _customStartDate;

    [ObservableProperty]
    private TimeSpan? _customStartTime;

    [ObservableProperty]
    private DateTimeOffset? _customEndDate;

    [ObservableProperty]
    private TimeSpan? _customEndTime;

    // ── WHAT step ─────────────────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFindAnything))]
    private bool _isDescribedIssue;

    [ObservableProperty]
    private string _issueDescription = string.Empty;

    [ObservableProperty]
    private bool _webSearchEnabled;

    /// <summary>The allow-listed web-search domains — shown next to the toggle for consent.</summary>
    public IReadOnlyList<string> AllowedWebSearchDomains => OsEventAnalyzer.AllowedWebSearchDomains;

    // ── WHICH LOGS step ───────────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoSourcesMessage))]
    private bool _isDiscovering;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoSourcesMessage))]
    private bool _discoveryCompleted;

    public bool HasOsChannelRows => OsChannelRows.Count > 0;
    public bool HasAppLogRows => AppLogRows.Count > 0;
    public bool HasExportedFileRows => ExportedFileRows.Count > 0;

    /// <summary>
    /// True only once discovery has actually finished and turned up nothing — never while
    /// the page first appears, when every collection is still empty but nothing has been
    /// enumerated yet.
    /// </summary>
    public bool ShowNoSourcesMessage =>
        DiscoveryCompleted && !IsDiscovering
                            && OsChannelRows.Count == 0
                            && AppLogRows.Count == 0
                            && ExportedFileRows.Count == 0;

    /// <summary>The user-entered filter text; empty means "show everything".</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceFilterText))]
    private string _sourceFilterText = string.Empty;

    /// <summary>True once the filter box holds any non-whitespace text (drives the "x" button).</summary>
    public bool HasSourceFilterText => !string.IsNullOrWhiteSpace(SourceFilterText);

    partial void OnSourceFilterTextChanged(string value) => ApplySourceFilter();

    [ObservableProperty]
    private bool _hasElevatableSources;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    [NotifyCanExecuteChangedFor(nameof(FinishCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isAnalyzing;

    /// <summary>The accumulated cards after a completed analysis.</summary>
    public IReadOnlyList<FindingCard> ResultCards { get; private set; } = Array.Empty<FindingCard>();

    /// <summary>The deterministic issue-alignment snapshot for the completed analysis.</summary>
    public IssueAlignment? ResultAlignment { get; private set; }

    /// <summary>Warnings collected while reading the sources and during analysis.</summary>
    public IReadOnlyList<string> Warnings { get; private set; } = Array.Empty<string>();

    /// <summary>True after analysis finishes (including skip — always show results).</summary>
    [ObservableProperty]
    private bool _completed;

    /// <summary>True when the process already runs elevated.</summary>
    public bool IsElevated { get; }

    /// <summary>Platform hint for needing elevation.</summary>
    public string ElevationHint { get; }

    /// <summary>
    /// Why AI findings are unavailable when analysis completed without a model.
    /// </summary>
    public string? AiSkipReason { get; private set; }

    public IReadOnlyList<LogSource> ResultSources =>
        ResultContext?.Sources ?? Array.Empty<LogSource>();

    /// <summary>
    /// The completed-analysis session context (discovery-scope conformance) — the read
    /// wizard's post-display handlers enumerate sources and facets from this directly.
    /// </summary>
    public SessionContext? ResultContext { get; private set; }

    public OsEventLogsWizardViewModel(
        IEventLogSource eventLogSource,
        IInstalledAppLogDiscovery appLogDiscovery,
        IPrivilegeService privilegeService,
        IOsEventAnalyzer analyzer,
        ISessionManager sessionManager,
        TimeProvider clock,
        ILogger<OsEventLogsWizardViewModel> logger,
        IAuditLog? auditLog = null)
    {
        ArgumentNullException.ThrowIfNull(eventLogSource);
        ArgumentNullException.ThrowIfNull(appLogDiscovery);
        ArgumentNullException.ThrowIfNull(privilegeService);
        ArgumentNullException.ThrowIfNull(analyzer);
        ArgumentNullException.ThrowIfNull(sessionManager);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _eventLogSource       = eventLogSource;
        _appLogDiscovery      = appLogDiscovery;
        _privilegeService     = privilegeService;
        _analyzer             = analyzer;
        _sessionManager       = sessionManager;
        _clock                = clock;
        _logger               = logger;
        // With no audit log supplied, a no-op stands in, so FINISH never needs a null check before
        // appending.
        AuditLogForGuards     = auditLog ?? NoOpAuditLog.Instance;

        // Default custom end = now (UTC), start = 1 h ago.
        var now = _clock.GetUtcNow();
        // The defaults use the UTC clock, matching ComposeUtc, which reads the picked values as
        // UTC.
        CustomEndDate  = now;
        CustomEndTime  = now.TimeOfDay;
        var defaultStart = now.AddHours(-1);
        CustomStartDate = defaultStart;
        CustomStartTime = defaultStart.TimeOfDay;

        IsElevated      = _privilegeService.IsElevated;
        ElevationHint   = _privilegeService.ElevationHintForOs;
    }

    /// <summary>The audit log; no-op where none is wired (tests).</summary>
    internal IAuditLog AuditLogForGuards { get; }

    public bool IsWhenStep    => CurrentStep == WizardStep.When;
    public bool IsWhatStep    => CurrentStep == WizardStep.What;
    public bool IsSourcesStep => CurrentStep == WizardStep.Sources;
    /// <summary>
    /// Back is refused on the first step and while work is running.
    /// </summary>
    public bool CanGoBack     => CurrentStep != WizardStep.When && !IsBusy;

    public string StepTitle => CurrentStep switch
    {
        WizardStep.When    => "When did something interesting happen?",
        WizardStep.What    => "What should LILA look for?",
        WizardStep.Sources => "Which logs should LILA analyze?",
        _                  => string.Empty,
    };

    public bool UsePreset => !UseCustomRange;

    public bool IsFindAnything => !IsDescribedIssue;

    // ── OS channel rows ───────────────────────────────────────────────────────

    // Each list has a master collection and a filtered view bound to the UI. The master
    // holds every discovered row and is the single source of truth for the selection
    // count and what gets read; the filtered collection is only the subset painted on
    // screen, so filtering can never disturb or hide a checked row.
    public ObservableCollection<EventSourceRowViewModel> OsChannelRows { get; }     = [];
    public ObservableCollection<EventSourceRowViewModel> AppLogRows   { get; }     = [];
    public ObservableCollection<EventSourceRowViewModel> ExportedFileRows { get; } = [];
    public ObservableCollection<EventSourceRowViewModel> FilteredOsChannelRows { get; } = [];
    public ObservableCollection<EventSourceRowViewModel> FilteredAppLogRows   { get; } = [];
    public ObservableCollection<EventSourceRowViewModel> FilteredExportedFileRows { get; } = [];

    public bool HasFilteredOsChannelRows   => FilteredOsChannelRows.Count > 0;
    public bool HasFilteredAppLogRows      => FilteredAppLogRows.Count > 0;
    public bool HasFilteredExportedFileRows => FilteredExportedFileRows.Count > 0;

    /// <summary>Rows exist, but the current filter hides every one of them.</summary>
    public bool ShowNoFilterMatches =>
        DiscoveryCompleted && !IsDiscovering && HasSourceFilterText && HasAnySourceRows
        && FilteredOsChannelRows.Count == 0 && FilteredAppLogRows.Count == 0
        && FilteredExportedFileRows.Count == 0;

    /// <summary>
    /// Recomputes the filtered collections from the masters (case-insensitive substring
    /// match on display name or full channel/log path). Runs on keystroke; the master
    /// collections stay the source of truth, so selections survive any filter change.
    /// </summary>
    private void ApplySourceFilter()
    {
        // Whitespace-only input trims to empty, which matches every row, in line with
        // HasSourceFilterText treating it as no filter.
        string filter = SourceFilterText?.Trim() ?? string.Empty;

        RebuildFiltered(OsChannelRows, FilteredOsChannelRows, filter);
        RebuildFiltered(AppLogRows,    FilteredAppLogRows,    filter);
        RebuildFiltered(ExportedFileRows, FilteredExportedFileRows, filter);

        OnPropertyChanged(nameof(HasFilteredOsChannelRows));
        OnPropertyChanged(nameof(HasFilteredAppLogRows));
        OnPropertyChanged(nameof(HasFilteredExportedFileRows));
        OnPropertyChanged(nameof(ShowNoFilterMatches));
        RaiseSelectionStateChanged();
    }

    private static void RebuildFiltered(
        ObservableCollection<EventSourceRowViewModel> master,
        ObservableCollection<EventSourceRowViewModel> filtered,
        string filter)
    {
        filtered.Clear();
        foreach (EventSourceRowViewModel row in master)
        {
            if (MatchesFilter(row, filter))
            {
                filtered.Add(row);
            }
        }
    }

    /// <summary>
    /// The Id is searched too, so typing part of a channel path or file path finds a row whose
    /// display name differs.
    /// </summary>
    private static bool MatchesFilter(EventSourceRowViewModel row, string filter) =>
        filter.Length == 0
        || row.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || row.Descriptor.Id.Contains(filter, StringComparison.OrdinalIgnoreCase);

    /// <summary>Clears the filter box; command-bound to the box's "x" control.</summary>
    [RelayCommand]
    private void ClearFilter() => SourceFilterText = string.Empty;

    // ── Selection summary ─────────────────────────────────────────────────────

    /// <summary>Number of checked sources across both lists.</summary>
    public int SelectedCount => EnumerateMasterRows().Count(r => r.IsSelected);

    /// <summary>Total number of discovered sources across both lists.</summary>
    public int TotalSourceCount => OsChannelRows.Count + AppLogRows.Count + ExportedFileRows.Count;

    /// <summary>
    /// Conservative, pre-read event estimate for the checked sources: the sum of the
    /// known per-source log record counts. App logs and rotated archives are not counted, so
    /// this is a floor — see <see cref="SelectedUncountedSources"/>.
    /// </summary>
    public long SelectedApproxEvents
    {
        get
        {
            long total = 0;
            foreach (EventSourceRowViewModel row in EnumerateMasterRows())
            {
                if (row.IsSelected && row.Descriptor.ApproxRecordCount is { } count)
                {
                    total += count;
                }
            }
            return total;
        }
    }

    /// <summary>
    /// Checked sources with no conservative count (app logs, rotated archives) — the
    /// basis for the "at least N events" qualification on <see cref="SelectionSummary"/>.
    /// </summary>
    public int SelectedUncountedSources
    {
        get
        {
            int count = 0;
            foreach (EventSourceRowViewModel row in EnumerateMasterRows())
            {
                if (row.IsSelected && row.Descriptor.ApproxRecordCount is null)
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Checked sources currently filtered out of view — surfaced so a search can never
    /// silently hide a selection (selections persist across filter changes).
    /// </summary>
    public int HiddenSelectedCount
    {
        get
        {
            // With no filter every row is shown, so no selected row can be hidden.
            if (!HasSourceFilterText)
            {
                return 0;
            }

            var visible = new HashSet<EventSourceRowViewModel>();
            foreach (EventSourceRowViewModel row in FilteredOsChannelRows)
            {
                visible.Add(row);
            }
            foreach (EventSourceRowViewModel row in FilteredAppLogRows)
            {
                visible.Add(row);
            }
            foreach (EventSourceRowViewModel row in FilteredExportedFileRows)
            {
                visible.Add(row);
            }

            int hidden = 0;
            foreach (EventSourceRowViewModel row in EnumerateMasterRows())
            {
                if (row.IsSelected && !visible.Contains(row))
                {
                    hidden++;
                }
            }
            return hidden;
        }
    }

    public bool HasHiddenSelectedRows => HiddenSelectedCount > 0;

    /// <summary>
    /// Human-readable selection status, e.g. "3 of 12 logs selected · ~184,000 events"
    /// (or "· ~184,000+ events (6 uncounted)" when some sources carry no count).
    /// </summary>
    public string SelectionSummary
    {
        get
        {
            string summary = string.Create(
                CultureInfo.InvariantCulture,
                $"{SelectedCount:N0} of {TotalSourceCount:N0} logs selected");

            long events = SelectedApproxEvents;
            if (events > 0)
            {
                int uncounted = SelectedUncountedSources;
                // Nothing is appended when the counted total is 0, even if uncounted sources are
                // checked. For example, only app logs checked shows just "2 of 12 logs selected".
                summary += uncounted == 0
                    ? string.Create(CultureInfo.InvariantCulture, $" · ~{events:N0} events")
                    : string.Create(CultureInfo.InvariantCulture, $" · ~{events:N0}+ events ({uncounted} uncounted)");
            }

            return summary;
        }
    }

    public bool HasNoSelection => SelectedCount == 0 && HasAnySourceRows;
    public bool HasAnySourceRows => OsChannelRows.Count > 0 || AppLogRows.Count > 0 || ExportedFileRows.Count > 0;

    /// <summary>Button label that reflects whether a filter is active.</summary>
    public string CheckAllLabel => HasSourceFilterText ? "Check shown" : "Check all";

    private IEnumerable<EventSourceRowViewModel> EnumerateMasterRows()
    {
        foreach (EventSourceRowViewModel row in OsChannelRows)
        {
            yield return row;
        }

        foreach (EventSourceRowViewModel row in AppLogRows)
        {
            yield return row;
        }

        foreach (EventSourceRowViewModel row in ExportedFileRows)
        {
            yield return row;
        }
    }

    /// <summary>Subscribes the shared row handler (selection-count refresh).</summary>
    private void AttachRow(EventSourceRowViewModel row) =>
        row.PropertyChanged += OnRowPropertyChanged;

    /// <summary>Detaches handlers from the discovered rows before they are re-created.</summary>
    private void DetachDiscoveredRows()
    {
        foreach (EventSourceRowViewModel row in OsChannelRows)
        {
            row.PropertyChanged -= OnRowPropertyChanged;
        }

        foreach (EventSourceRowViewModel row in AppLogRows)
        {
            row.PropertyChanged -= OnRowPropertyChanged;
        }
    }

    private void OnRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (string.Equals(e.PropertyName, nameof(EventSourceRowViewModel.IsSelected), StringComparison.Ordinal))
        {
            RaiseSelectionStateChanged();
        }
    }

    /// <summary>
    /// Recomputes every selection-derived property and refreshes the FINISH command —
    /// called when a row toggles, when rows are added/removed, and when the filter hides
    /// or reveals rows.
    /// </summary>
    private void RaiseSelectionStateChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(TotalSourceCount));
        OnPropertyChanged(nameof(SelectedApproxEvents));
        OnPropertyChanged(nameof(SelectedUncountedSources));
        OnPropertyChanged(nameof(HiddenSelectedCount));
        OnPropertyChanged(nameof(HasHiddenSelectedRows));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(HasNoSelection));
        OnPropertyChanged(nameof(CheckAllLabel));
        FinishCommand.NotifyCanExecuteChanged();
    }

    // ── Commands ──────────────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextAsync(CancellationToken ct)
    {
        switch (CurrentStep)
        {
            case WizardStep.When:
                if (!TryBuildWindow(out _, out string? windowError))
                {
                    StatusMessage = windowError ?? "Invalid time window.";
                    return;
                }

                StatusMessage = string.Empty;
                // Moving to the What step needs only a valid window. The result is discarded
                // because FINISH rebuilds it.
                CurrentStep = WizardStep.What;
                break;

            case WizardStep.What:
                CurrentStep = WizardStep.Sources;
                // Discovery runs as the Sources step is entered. Because IsBusy blocks Back and
                // Next, navigation waits until it ends.
                await DiscoverSourcesAsync(ct).ConfigureAwait(true);
                break;

            case WizardStep.Sources:
                break;
        }
    }

    /// <summary>
    /// Next is unavailable on the last step. FINISH is the only way forward from there.
    /// </summary>
    private bool CanGoNext => !IsBusy && CurrentStep != WizardStep.Sources;

    /// <summary>
    /// This counts the master lists, so rows hidden by the filter still allow FINISH.
    /// </summary>
    private bool CanFinish => !IsBusy && SelectedCount > 0;

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        CurrentStep = CurrentStep switch
        {
            WizardStep.What    => WizardStep.When,
            WizardStep.Sources => WizardStep.What,
            _                  => WizardStep.When,
        };
        StatusMessage = string.Empty;
    }

    [RelayCommand]
    private void Cancel()
    {
        // While FINISH is running, the first Cancel only cancels the work and leaves the wizard
        // open. Once cancellation is requested, or no work is running, Cancel closes the wizard
        // with Completed false.
        CancellationTokenSource? finish = _finishCts;
        if (finish is not null && !finish.IsCancellationRequested)
        {
            finish.Cancel();
            return;
        }

        CloseRequested?.Invoke(this, new OsEventLogsWizardClosedEventArgs(completed: false));
    }

    [RelayCommand]
    private void CheckAll()
    {
        // Only rows visible under the current filter are checked, which is why the label reads
        // "Check shown". Hidden rows keep their state.
        foreach (EventSourceRowViewModel row in FilteredOsChannelRows)
        {
            row.IsSelected = true;
        }
        foreach (EventSourceRowViewModel row in FilteredAppLogRows)
        {
            row.IsSelected = true;
        }
        foreach (EventSourceRowViewModel row in FilteredExportedFileRows)
        {
            row.IsSelected = true;
        }
        // FINISH aggregates the whole master; the count must count every checked row.
        RaiseSelectionStateChanged();
    }

    [RelayCommand]
    private void UncheckAll()
    {
        // Unlike CheckAll, this clears every master row, including rows the filter hides.
        foreach (EventSourceRowViewModel row in EnumerateMasterRows())
        {
            row.IsSelected = false;
        }
        RaiseSelectionStateChanged();
    }

    // Sources to analyze = every checked row, hidden-by-filter ones included; the FINISH
    // summary line reports any selections the current filter is hiding.
    private List<EventSourceRowViewModel> SelectedRows() =>
        EnumerateMasterRows().Where(r => r.IsSelected).ToList();

    /// <summary>Case-insensitive path compare, matching how Windows and macOS compare file paths.</summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// Adds exported <c>.evtx</c> files as checked sources, skipping any path already
    /// present (case-insensitive on Windows/macOS). Each added file is classified by
    /// its own channel (see <see cref="ResolveExportedEvtxTypeHintAsync"/>).
    /// </summary>
    public void AddExportedFiles(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        bool anyAdded = false;
        int added = 0;
        foreach (string raw in paths)
        {
            // Blank entries are skipped silently and count toward neither the added count nor the
            // log line.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            EventSourceDescriptor descriptor = ExportedEvtxEventLogSource.CreateDescriptor(raw);
            // Duplicates are checked by descriptor Id against exported files only,
            // case-insensitively on Windows and macOS. A later duplicate in the same batch is also
            // skipped, because rows are added as the loop runs.
            bool duplicate = ExportedFileRows
                .Any(r => string.Equals(r.Descriptor.Id, descriptor.Id, PathComparison));
            if (duplicate)
            {
                continue;
            }

            var row = new EventSourceRowViewModel(descriptor);
            // Exported rows start with whatever selection the row view model gives them and are
            // wired for count refresh like discovered rows.
            AttachRow(row);
            ExportedFileRows.Add(row);
            added++;
            anyAdded = true;
        }

        // When every path was blank or a duplicate, no log line is written and no property is
        // raised.
        if (!anyAdded)
        {
            return;
        }

        LogExportedFilesAdded(_logger, added, ExportedFileRows.Count);
        OnPropertyChanged(nameof(HasExportedFileRows));
        OnPropertyChanged(nameof(HasAnySourceRows));
        OnPropertyChanged(nameof(ShowNoSourcesMessage));
        ApplySourceFilter();
    }

    [RelayCommand]
    private void RemoveExportedFile(EventSourceRowViewModel? row)
    {
        if (row is null || !ExportedFileRows.Remove(row))
        {
            return;
        }

        // The handler is detached only after Remove succeeds, so a row that is not in the list is
        // left untouched.
        row.PropertyChanged -= OnRowPropertyChanged;
        LogExportedFileRemoved(_logger, row.DisplayName, ExportedFileRows.Count);
        OnPropertyChanged(nameof(HasExportedFileRows));
        OnPropertyChanged(nameof(HasAnySourceRows));
        OnPropertyChanged(nameof(ShowNoSourcesMessage));
        ApplySourceFilter();
    }

    /// <summary>
    /// Kicks off live-log source discovery the first time the wizard reaches the WHICH LOGS
    /// step, so the list is already populated by the time the user finishes the WHEN and
    /// WHAT steps. A page can miss its own activation in embedded hosts, so the main
    /// window also calls this; repeats are no-ops while discovery is running or done.
    /// </summary>
    public Task EnsureSourcesDiscoveredAsync(CancellationToken ct = default)
    {
        if (IsDiscovering || DiscoveryCompleted)
        {
            return Task.CompletedTask;
        }

        return DiscoverSourcesAsync(ct);
    }

    private async Task DiscoverSourcesAsync(CancellationToken ct)
    {
        // A second call while one is in flight would clear and rebuild the rows under
        // the first one's loops (a duplicate-update crash); repeats are refused.
        if (IsDiscovering)
        {
            return;
        }

        IsBusy = true;
        IsDiscovering = true;
        StatusMessage = "Discovering event sources…";

        // Only the discovered OS and app-log rows are rebuilt here, so only their handlers are
        // detached. Exported-file rows are never cleared by discovery and keep their handlers and
        // checked state across a rediscovery.
        DetachDiscoveredRows();
        // Rows must be cleared before the awaits below. Otherwise a rediscovery would append a
        // second copy of every channel.
        OsChannelRows.Clear();
        AppLogRows.Clear();

        try
        {
            // Enumerate channels on a background thread and report channel-level progress,
            // so a machine with hundreds of channels shows movement instead of an empty
            // screen followed by a single idle pause.
            var progress = new Progress<EventSourceDiscoveryProgress>(UpdateDiscoveryStatus);
            IReadOnlyList<EventSourceDescriptor> osDescriptors = await _eventLogSource
                .DiscoverAsync(progress, ct)
                .ConfigureAwait(true);

            foreach (EventSourceDescriptor descriptor in osDescriptors)
            {
                var row = new EventSourceRowViewModel(descriptor);
                AttachRow(row);
                // Some OS-side descriptors carry the AppLog kind. They are routed to the app-log
                // list so each list holds one kind.
                if (descriptor.Kind == EventSourceKind.AppLog)
                {
                    // A source-level AppLog descriptor goes with the app logs.
                    AppLogRows.Add(row);
                }
                else
                {
                    OsChannelRows.Add(row);
                }
            }

            IReadOnlyList<DiscoveredAppLog> appLogs = await _appLogDiscovery
                .DiscoverAsync(ct)
                .ConfigureAwait(true);

            foreach (DiscoveredAppLog log in appLogs)
            {
                // App logs have no record count, so ApproxRecordCount is null. That makes them
                // count toward SelectedUncountedSources instead of the event estimate.
                var descriptor = new EventSourceDescriptor(
                    log.LogPath,
                    log.DisplayName,
                    EventSourceKind.AppLog,
                    log.Access,
                    log.AccessReason,
                    RequiresElevation: log.Access == AccessState.Unreadable,
                    ApproxRecordCount: null);
                var row = new EventSourceRowViewModel(descriptor);
                AttachRow(row);
                AppLogRows.Add(row);
            }

            // This covers the OS and app lists only. Exported files are user-picked paths and
            // never raise the elevation hint.
            HasElevatableSources = OsChannelRows.Any(r => r.RequiresElevation)
            ||                     AppLogRows.Any(r => r.RequiresElevation);

            LogDiscovered(_logger, OsChannelRows.Count, AppLogRows.Count, HasElevatableSources);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as "Discovery failed", but the finally
            // block still runs, so the busy flags are reset either way.
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            LogDiscoveryFailed(_logger, ex);
            StatusMessage = string.Create(CultureInfo.InvariantCulture, $"Discovery failed: {ex.Message}");
        }
        finally
        {
            IsDiscovering = false;
            // This is set even after a failure or cancellation, so EnsureSourcesDiscoveredAsync
            // will not retry on its own and the "no sources" message can appear.
            DiscoveryCompleted = true;
            IsBusy = false;
            OnPropertyChanged(nameof(HasOsChannelRows));
            OnPropertyChanged(nameof(HasAppLogRows));
            OnPropertyChanged(nameof(ShowNoSourcesMessage));
            OnPropertyChanged(nameof(HasAnySourceRows));
            // Rebuilding the filtered views also raises every selection-derived property, so the
            // summary and FINISH refresh for the new rows.
            ApplySourceFilter();
            // IsDiscovering is already false here. With zero rows the status line is left alone,
            // so a "Discovery failed" message stays visible instead of being blanked.
            if (!IsDiscovering && OsChannelRows.Count + AppLogRows.Count + ExportedFileRows.Count > 0)
            {
                // Clear the "Discovering…" text now the real summary is showing.
                StatusMessage = string.Empty;
            }
        }
    }

    /// <summary>Translates a discovery command's progress into a status line.</summary>
    private void UpdateDiscoveryStatus(EventSourceDiscoveryProgress p)
    {
        if (p.Current is { } name)
        {
            StatusMessage = string.Create(
                CultureInfo.InvariantCulture,
                $"Discovering… {name} ({p.Completed + 1}/{p.Total})");
        }
        else if (p.Completed < p.Total)
        {
            StatusMessage = "Enumerating channels…";
        }
    }


    [RelayCommand(CanExecute = nameof(CanFinish))]
    private async Task FinishAsync(CancellationToken ct)
    {
        List<EventSourceRowViewModel> selected = SelectedRows();
        if (selected.Count == 0)
        {
            StatusMessage = "Select at least one source to analyze.";
            return;
        }

        // The window is rebuilt here, not reused from the WHEN step. A preset is relative to the
        // clock, so the analysis window is anchored at the moment FINISH is pressed.
        if (!TryBuildWindow(out EventTimeWindow? window, out string? windowError) || window is null)
        {
            // A bad custom range sends the user back to the WHEN step with the message, before
            // anything is read.
            CurrentStep = WizardStep.When;
            StatusMessage = windowError ?? "Invalid time window.";
            return;
        }

        EventAnalysisIntent intent = BuildIntent();
        // The descriptors are copied before any await, so toggling rows while the work runs does
        // not change what is read.
        var descriptors = new List<EventSourceDescriptor>(selected.Select(r => r.Descriptor));

        IsBusy = true;
        DialogWorkSession? session = WorkSession;
        using CancellationTokenSource finish = session?.CreateWorkCts(ct)
            ?? CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            // This is published only for the duration of the work so Cancel can reach it. It is
            // cleared in the outer finally, which runs before the using declaration disposes the
            // source.
            _finishCts = finish;
            CancellationToken workToken = finish.Token;
            var warnings = new List<string>();

            try
            {
                // ── Phase 1: Ingest all selected sources ──────────────────────────────

                StatusMessage = "Reading event logs…";

                // Read events from each selected source with conformance progress so long
                // System/Application reads show a live count instead of a single static line.
                SessionContext? accumulated = null;
                var wizardSources = new HashSet<Guid>();
                int read = 0;
                var readProgress = new Progress<EventSourceReadProgress>(UpdateReadProgress);

                foreach (EventSourceDescriptor descriptor in descriptors)
                {
                    // Cancellation is checked between sources, and it stops the loop. A failed
                    // source only adds a warning and the loop moves on.
                    workToken.ThrowIfCancellationRequested();

                    try
                    {
                        // This id is handed to the reader. The id used for scoping is the one the
                        // session manager returns in loaded.SourceId.
                        Guid sourceId = Guid.NewGuid();

                        // Exported .evtx picks its parser by the file's own channel metadata.
                        EventStreamTypeHint hint = descriptor.Kind == EventSourceKind.ExportedFile
                            ? await ResolveExportedEvtxTypeHintAsync(descriptor, workToken).ConfigureAwait(true)
                            : OsEventSubtypeMapper.Map(descriptor);

                        IAsyncEnumerable<LogLine> lines = _eventLogSource.ReadAsync(
                            descriptor,
                            window,
                            sourceId,
                            readProgress,
                            workToken);

                        EventStreamLoadResult loaded = await _sessionManager.LoadEventStreamAsync(
                            displayName: descriptor.DisplayName,
                            tag: "os-event",
                            eventStream: lines,
                            window: window,
                            origin: SourceOrigin.LiveOs,
                            typeHint: hint,
                            ct: workToken).ConfigureAwait(true);

                        // Each load returns the whole session context, not just this source. The
                        // last one therefore holds every source in the session, including ones
                        // loaded outside this wizard, which is why scoping follows.
                        accumulated = loaded.Context;
                        wizardSources.Add(loaded.SourceId);
                        // read counts only sources that loaded without throwing. For example, 5
                        // requested with 2 failures gives read = 3 and two warnings.
                        read++;

                        // A source (an exported .evtx, a journal) whose events all fall outside the
                        // window ingests as zero-event success (no error) — but then no analysis can
                        // ever produce findings, and the fallback message would blame "permissions"
                        // for what is really an out-of-window range. Say exactly what happened instead.
                        LogSource? sourceRecord = loaded.Context.Sources
                            .FirstOrDefault(s => s.Id == loaded.SourceId);
                        // A source whose events all fall outside the window loads with LineCount
                        // 0 and no error, so it is called out here by name.
                        if (sourceRecord is { LineCount: 0 })
                        {
                            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                                $"{descriptor.DisplayName}: no events fall inside the selected time " +
                                $"window — go back to the WHEN step and widen the window to cover " +
                                $"the events' time range."));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation must escape the per-source catch, or a cancel would be
                        // swallowed as a read warning and the loop would go on.
                        throw;
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                    {
                        LogSourceReadFailed(_logger, ex, descriptor.DisplayName);
                        warnings.Add(string.Create(CultureInfo.InvariantCulture,
                            $"Could not read {descriptor.DisplayName}: {ex.Message}"));
                    }
                }

                // When nothing was read, the wizard still closes as completed with no cards, so
                // the host shows the warnings instead of an empty analysis.
                if (accumulated is null || read == 0)
                {
                    // List every per-source warning so the user sees what actually failed;
                    // the message below is only the fallback for a completely silent failure.
                    Warnings = warnings.Count > 0 ? warnings : new List<string>
                    {
                        "No readable event sources could be ingested.",
                    };
                    StatusMessage = "No event logs could be read.";
                    ResultCards = Array.Empty<FindingCard>();
                    Completed = true;
                    CloseRequested?.Invoke(this, new OsEventLogsWizardClosedEventArgs(completed: true));
                    return;
                }

                // ── Phase 1b: Scope to wizard-ingested sources only ─────────
                // ResultContext (the unscoped session) stays set for the wizard's own
                // post-display handlers; analysis targets the scoped copy.
                ResultContext = accumulated;
                // Analysis sees only the sources this run loaded. ResultContext keeps the unscoped
                // session for the host's handlers.
                SessionContext scopedContext = SessionContextScoper.ScopeTo(accumulated, wizardSources);

                // Record the analysis scope — requested vs session-wide vs scoped vs
                // read sources — so a user (or joint-test) can verify the discovery-scope invariant.
                await AuditLogForGuards.AppendAsync(new AuditEntry(
                    TimestampUtc: _clock.GetUtcNow(),
                    Category: "first-pass",
                    Action: "scoped",
                    Subject: "OS event-log analysis scope",
                    Payload: new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["requested_sources"] = descriptors.Count.ToString(CultureInfo.InvariantCulture),
                        ["read_sources"] = read.ToString(CultureInfo.InvariantCulture),
                        ["session_sources"] = accumulated.Sources.Count.ToString(CultureInfo.InvariantCulture),
                        ["scoped_sources"] = scopedContext.Sources.Count.ToString(CultureInfo.InvariantCulture),
                        ["scoped_templates"] = scopedContext.Templates.Count.ToString(CultureInfo.InvariantCulture),
                        ["scoped_entities"] = scopedContext.Entities.Count.ToString(CultureInfo.InvariantCulture),
                    }), workToken).ConfigureAwait(true);

                // ── Phase 2: Analyze the combined context ─────────────────────────────

                StatusMessage = "LILA is analyzing the events…";
                IsAnalyzing = true;

                // Sources lists every requested descriptor, including ones that failed to read.
                // The data actually analyzed comes from scopedContext.
                var analysisRequest = new OsEventAnalysisRequest(
                    Sources: descriptors,
                    Window: window,
                    Intent: intent,
                    WebSearchEnabled: WebSearchEnabled);

                FirstPassResult analysisResult;
                try
                {
                    analysisResult = await _analyzer
                        .AnalyzeAsync(scopedContext, analysisRequest, workToken)
                        .ConfigureAwait(true);
                }
                finally
                {
                    // This is reset in its own finally, so the analyzing indicator clears before
                    // the warnings and results are assigned, or when the analyzer throws.
                    IsAnalyzing = false;
                }

                // Analyzer warnings follow the per-source read warnings in one list.
                warnings.AddRange(analysisResult.Warnings);
                ResultCards = analysisResult.Cards;
                ResultAlignment = analysisResult.Alignment;
                Warnings = warnings;
                AiSkipReason = analysisResult.SkipReason;
                Completed = true;

                LogAnalysisComplete(_logger, analysisResult.Cards.Count, read, WebSearchEnabled);
                StatusMessage = string.Create(CultureInfo.InvariantCulture, $"Done — {analysisResult.Cards.Count} finding(s).");
                // Close the wizard overlay; the parent picks up Completed + ResultCards.
                CloseRequested?.Invoke(this, new OsEventLogsWizardClosedEventArgs(completed: true));
            }
            catch (OperationCanceledException)
            {
                // A cancel leaves Completed false and does not close the wizard. The user can
                // change the selection and press FINISH again.
                StatusMessage = "Cancelled.";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                LogFinishFailed(_logger, ex);
                // On an analysis error the wizard stays open with the message. Completed stays
                // false and CloseRequested is not raised.
                warnings.Add(string.Create(CultureInfo.InvariantCulture, $"Analysis error: {ex.Message}"));
                Warnings = warnings;
                StatusMessage = string.Create(CultureInfo.InvariantCulture, $"Analysis error: {ex.Message}");
            }
        }
        finally
        {
            // This is reset before the using scope disposes the token source, so a later Cancel
            // falls through to closing the wizard instead of touching a disposed source.
            _finishCts = null;
            IsAnalyzing = false;
            IsBusy = false;
        }
    }

    /// <summary>Shows per-source read progress as a status line.</summary>
    private void UpdateReadProgress(EventSourceReadProgress p)
    {
        // When the reader reports no total, only the running count is shown.
        StatusMessage = p.Total > 0
            ? string.Create(CultureInfo.InvariantCulture, $"Analyzing {p.CurrentChannelName}, Event {p.Completed:N0}/{p.Total:N0}")
            : string.Create(CultureInfo.InvariantCulture, $"Analyzing {p.CurrentChannelName}, Event {p.Completed:N0}");
    }

    /// <summary>
    /// Picks a parser type from the exported log's <c>EVTX_FILE_HEADER</c> channel name —
    /// e.g. an <c>EMET%4Operational.evtx</c> moved to the Desktop still names its real
    /// provider channel in the header. Falls back to a generic Windows evtx hint.
    /// </summary>
    private static async Task<EventStreamTypeHint> ResolveExportedEvtxTypeHintAsync(
        EventSourceDescriptor descriptor,
        CancellationToken ct)
    {
        EvtxChannelProbeResult? probe = await EvtxChannelProbe
            .ProbeAsync(descriptor.Id, ct)
            .ConfigureAwait(true);
        // If the header cannot be probed, or its channel is not recognised, the generic Windows
        // evtx hint is used.
        string? resolved = probe is null ? null : WindowsEventChannelMap.SubtypeLabelFor(probe);
        if (resolved is not null)
        {
            // An empty dominant channel means the subtype was matched by provider, so the note
            // says so instead of naming a blank channel.
            string via = string.IsNullOrEmpty(probe!.DominantChannel)
                ? "Windows Event Log channel export (.evtx) — identified by provider."
                : string.Create(CultureInfo.InvariantCulture,
                    $"Windows Event Log channel export (.evtx) — {probe.DominantChannel} channel.");
            // Both the matched and the generic hint carry the same 0.95 confidence. Only the label
            // and note differ.
            return new EventStreamTypeHint(resolved, 0.95, via);
        }

        return new EventStreamTypeHint(
            "windows evtx generic",
            0.95,
            "Windows Event Log channel export (.evtx).");
    }

    /// <summary>Builds an <see cref="EventTimeWindow"/> from the current UI state.</summary>
    public bool TryBuildWindow(out EventTimeWindow? window, out string? error)
    {
        window = null;
        error  = null;

        if (!UseCustomRange)
        {
            // A preset is turned into a concrete range from the injected clock each time it is
            // built, so tests can pin it with a fake TimeProvider.
            window = EventTimeWindow.FromPreset(SelectedPreset, _clock);
            return true;
        }

        if (CustomStartDate is not { } startDate ||
            CustomEndDate   is not { } endDate)
        {
            error = "Enter both a start and an end date for the custom range.";
            return false;
        }

        // A missing time of day counts as midnight. A custom end date with no time therefore ends
        // at the start of that day, not its end.
        var startOfDay = CustomStartTime ?? TimeSpan.Zero;
        var endOfDay   = CustomEndTime   ?? TimeSpan.Zero;

        DateTimeOffset startUtc = ComposeUtc(startDate, startOfDay);
        DateTimeOffset endUtc   = ComposeUtc(endDate,   endOfDay);

        try
        {
            // Only ArgumentException from Custom, such as a start after the end, becomes a user
            // message. Any other exception propagates.
            window = EventTimeWindow.Custom(startUtc, endUtc);
        }
        catch (ArgumentException ex)
        {
            error = ex.Message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The calendar fields of the picked date are kept and its offset is dropped, with the time
    /// treated as UTC. For example, a date at +02:00 combined with 09:30 gives 09:30 UTC on that
    /// calendar day, not 07:30 UTC.
    /// </summary>
    private static DateTimeOffset ComposeUtc(DateTimeOffset date, TimeSpan timeOfDay) =>
        new DateTimeOffset(date.Year, date.Month, date.Day, 0, 0, 0, TimeSpan.Zero) + timeOfDay;

    /// <summary>Builds the <see cref="EventAnalysisIntent"/> from the WHAT-step UI state.</summary>
    public EventAnalysisIntent BuildIntent() =>
        IsDescribedIssue && !string.IsNullOrWhiteSpace(IssueDescription)
            ? new EventAnalysisIntent.DescribedIssue(IssueDescription.Trim())
            : new EventAnalysisIntent.FindAnything();

    // ── Logging ───────────────────────────────────────────────────────────────

    [LoggerMessage(EventId = 1, Level = LogLevel.Information,
        Message = "OS event-logs discovery: {OsChannels} OS channels, {AppLogs} app logs, elevatable={Elevatable}")]
    private static partial void LogDiscovered(ILogger logger, int osChannels, int appLogs, bool elevatable);

    [LoggerMessage(EventId = 2, Level = LogLevel.Warning,
        Message = "OS event-logs discovery failed")]
    private static partial void LogDiscoveryFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning,
        Message = "Reading event source {Source} failed; skipping")]
    private static partial void LogSourceReadFailed(ILogger logger, Exception ex, string source);

    [LoggerMessage(EventId = 4, Level = LogLevel.Information,
        Message = "OS event-logs analysis complete: {Cards} cards from {Sources} sources, web_search={WebSearch}")]
    private static partial void LogAnalysisComplete(ILogger logger, int cards, int sources, bool webSearch);

    [LoggerMessage(EventId = 5, Level = LogLevel.Error,
        Message = "OS event-logs analysis failed")]
    private static partial void LogFinishFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 6, Level = LogLevel.Information,
        Message = "Added {Added} exported .evtx file(s) to the wizard ({Total} total)")]
    private static partial void LogExportedFilesAdded(ILogger logger, int added, int total);

    [LoggerMessage(EventId = 7, Level = LogLevel.Information,
        Message = "Removed exported file {File} from the wizard ({Total} remaining)")]
    private static partial void LogExportedFileRemoved(ILogger logger, string file, int total);

    // ── View-support types ────────────────────────────────────────────────────

    public sealed record WindowPresetOption(EventWindowPreset Preset, string Label);
}
