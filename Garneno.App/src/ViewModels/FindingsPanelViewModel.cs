using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.Core.Analysis;
using Garneno.Core.Models;

namespace Garneno.App.ViewModels;

/// <summary>
/// The findings panel: the finding cards of the current session, the warnings strip, the
/// analyzing and exhaustive-sweep banners, the held-analysis step, the panel search (Ctrl+F)
/// and the session-summary strip. The session-load coordinator fills it; the actions that start
/// an analysis run through the handlers the shell hands in (<see cref="AnalyzeHeldHandler"/>,
/// <see cref="RetryAiAssessmentHandler"/>, <see cref="RunExhaustiveHandler"/>,
/// <see cref="StopExhaustiveHandler"/>).
/// </summary>
public sealed partial class FindingsPanelViewModel : ObservableObject
{
    /// <summary>How long an inline "Copied" confirmation stays before it clears.</summary>
    internal static readonly TimeSpan CopyAllFeedbackDuration = TimeSpan.FromSeconds(2);

    private readonly IClipboardService _clipboard;
    private readonly List<FindingCard> _firstPassCards = [];
    private IReadOnlyList<LogSource> _sources = [];

    private readonly Garneno.Core.Audit.IAuditLog _auditLog;

    public FindingsPanelViewModel(
        IClipboardService clipboard,
        Garneno.Core.Audit.IAuditLog auditLog,
        IFindingsSummaryCoordinator summaryCoordinator,
        IAiAvailabilityService aiAvailability)
    {
        _clipboard = clipboard;
        _auditLog = auditLog;
        // Without a summary coordinator (the self-test's bare panel) there is no summary strip.
        SummaryStrip = summaryCoordinator is null || aiAvailability is null ? null : new FindingsSummaryStripViewModel(
            summaryCoordinator,
            aiAvailability,
            focusFinding: FocusFinding,
            isFindingPresent: id => Findings.Any(f => string.Equals(f.Card.Id, id, StringComparison.Ordinal)),
            passInFlight: () => IsAnalyzing || IsExhaustiveRunning,
            clipboard: clipboard);
        Findings.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasFindings));
        Warnings.CollectionChanged += (_, _) => OnWarningsChanged();
    }

    public ObservableCollection<FindingCardViewModel> Findings { get; } = [];

    public ObservableCollection<AnalysisWarning> Warnings { get; } = [];

    /// <summary>Every card on the panel, in order.</summary>
    public IReadOnlyList<FindingCard> AllFindingCards => [.. Findings.Select(f => f.Card)];

    /// <summary>The cards the last first pass produced, before any later batch was added.</summary>
    public IReadOnlyList<FindingCard> FirstPassCards => _firstPassCards;

    public FindingsSummaryStripViewModel? SummaryStrip { get; }

    public bool HasFindings => Findings.Count > 0;

    public bool HasWarnings => Warnings.Count > 0;

    /// <summary>True when a warning says part of the input was never analyzed (an archive not
    /// expanded or not fully decompressed).</summary>
    public bool HasIncompleteAnalysisWarnings => Warnings.Any(w => w.IsAnalysisIncomplete);

    public string IncompleteAnalysisNotice =>
        HasIncompleteAnalysisWarnings
            ? "Some archives were not fully expanded, so the analysis cannot see everything in them."
            : string.Empty;

    /// <summary>How the findings line up with the user's stated issue, when the pass gave one.</summary>
    [ObservableProperty]
    private IssueAlignment? _alignment;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRetryAiAssessmentVisible))]
    [NotifyCanExecuteChangedFor(nameof(RetryAiAssessmentCommand))]
    private bool _isAnalyzing;

    [ObservableProperty]
    private string _analyzingText = string.Empty;

    [ObservableProperty]
    private string _analyzingDetail = string.Empty;

    /// <summary>Why the AI assessment of the last load was skipped (no key, AI off), or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRetryAiAssessmentVisible))]
    [NotifyCanExecuteChangedFor(nameof(RetryAiAssessmentCommand))]
    private string? _skipReason;

    public bool IsRetryAiAssessmentVisible => SkipReason is not null && !IsAnalyzing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunExhaustiveAnalysisCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopExhaustiveCommand))]
    private bool _isExhaustiveRunning;

    [ObservableProperty]
    private string _exhaustiveBanner = string.Empty;

    /// <summary>The playbook (analysis lens) the last pass used, for the panel header.</summary>
    [ObservableProperty]
    private string? _activePlaybookName;

    [ObservableProperty]
    private AnalysisProvenance? _activeProvenance;

    /// <summary>True while a load waits for the user to start its analysis.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AnalyzeHeldCommand))]
    private bool _isAnalyzeHeld;

    /// <summary>The held step's "always analyze immediately" box.</summary>
    [ObservableProperty]
    private bool _analyzeGateAlwaysImmediately;

    [ObservableProperty]
    private bool _isWarningsStripExpanded;

    [ObservableProperty]
    private bool _isSearchOpen;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private int _searchMatchCount;

    public Func<Task>? AnalyzeHeldHandler { get; set; }

    public Func<Task>? RetryAiAssessmentHandler { get; set; }

    public Func<Task>? RunExhaustiveHandler { get; set; }

    public Action? StopExhaustiveHandler { get; set; }

    /// <summary>Ask LILA about a card: the shell hands it to the chat.</summary>
    public Action<FindingCardViewModel>? AskLilaHandler { get; set; }

    public event EventHandler<ScrollToFindingRequestedEventArgs>? ScrollToFindingRequested;

    public event EventHandler<WarningDetailRequestedEventArgs>? WarningDetailRequested;

    public event EventHandler? SummaryFocusRequested;

    public event EventHandler? SearchMatchesChanged;

    public event EventHandler<CitationJumpRequestedEventArgs>? CitationJumpRequested;

    /// <summary>Replaces the panel with a pass's cards and warnings.</summary>
    public void LoadFindings(
        IReadOnlyList<FindingCard> cards,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<AnalysisWarning> warnings,
        string? skipReason = null)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(warnings);
        _sources = sources;
        Findings.Clear();
        _firstPassCards.Clear();
        _firstPassCards.AddRange(cards);
        foreach (var card in cards) Findings.Add(CreateCard(card));
        Warnings.Clear();
        foreach (var warning in warnings) Warnings.Add(warning);
        SkipReason = skipReason;
        IsAnalyzing = false;
        ApplySearch();
    }

    /// <summary>Adds a later batch of cards (an exhaustive sweep, a dump merge) below the others.</summary>
    public void AppendFindings(IReadOnlyList<FindingCard> cards, IReadOnlyList<LogSource> sources)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(sources);
        _sources = sources;
        foreach (var card in cards) Findings.Add(CreateCard(card));
        ApplySearch();
    }

    public void AddWarnings(IEnumerable<AnalysisWarning> warnings)
    {
        ArgumentNullException.ThrowIfNull(warnings);
        foreach (var warning in warnings) Warnings.Add(warning);
    }

    public void SetAnalyzing(bool analyzing, string? text = null)
    {
        IsAnalyzing = analyzing;
        AnalyzingText = analyzing ? text ?? string.Empty : string.Empty;
        if (!analyzing) AnalyzingDetail = string.Empty;
    }

    public void SetAnalyzingDetail(string detail) => AnalyzingDetail = detail ?? string.Empty;

    public void SetActivePlaybook(string? displayName, AnalysisProvenance? provenance)
    {
        ActivePlaybookName = displayName;
        ActiveProvenance = provenance;
    }

    /// <summary>Starts the exhaustive-sweep banner; cards then arrive through
    /// <see cref="AppendFindings"/>.</summary>
    public void BeginExhaustive(string banner)
    {
        IsExhaustiveRunning = true;
        ExhaustiveBanner = banner;
    }

    public void UpdateExhaustiveProgress(string banner) => ExhaustiveBanner = banner;

    /// <summary>Shows the sweep's counters: batches planned, done and failed, the cost so far and
    /// the time it has run.</summary>
    public void UpdateExhaustive(
        string? subPurpose, int planned, int processed, int failed, decimal cost, string priceBasis, TimeSpan elapsed)
    {
        var sb = new StringBuilder("Exhaustive sweep");
        if (!string.IsNullOrEmpty(subPurpose)) sb.Append(" (").Append(subPurpose).Append(')');
        sb.Append(System.Globalization.CultureInfo.InvariantCulture,
            $" — {processed}/{planned} batches");
        if (failed > 0) sb.Append(System.Globalization.CultureInfo.InvariantCulture, $", {failed} failed");
        sb.Append(System.Globalization.CultureInfo.InvariantCulture,
            $" · {(cost > 0 ? cost.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("en-US")) : priceBasis)} · {elapsed:mm\\:ss}");
        ExhaustiveBanner = sb.ToString();
    }

    /// <summary>Ends the sweep: its warnings join the strip and the banner goes.</summary>
    public void FinalizeExhaustive(IReadOnlyList<AnalysisWarning> warnings, string? skipReason)
    {
        ArgumentNullException.ThrowIfNull(warnings);
        AddWarnings(warnings);
        SkipReason = skipReason;
        IsExhaustiveRunning = false;
        ExhaustiveBanner = string.Empty;
        IsAnalyzing = false;
    }

    public void OpenSearch() => IsSearchOpen = true;

    public void CloseSearch()
    {
        IsSearchOpen = false;
        SearchText = string.Empty;
    }

    /// <summary>Jumps to a cited line: the shell opens the source at that line.</summary>
    public Task JumpToCitationAsync(CitationBadgeItem badge)
    {
        ArgumentNullException.ThrowIfNull(badge);
        CitationJumpRequested?.Invoke(this, new CitationJumpRequestedEventArgs(badge.SourceName, badge.LineNumber));
        return _auditLog.AppendAsync(new Garneno.Core.Audit.AuditEntry(
            DateTimeOffset.UtcNow, "finding", "jumped", $"{badge.SourceName}:{badge.LineNumber}",
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["source"] = badge.SourceName,
                ["line"] = badge.LineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
            }), default);
    }

    /// <summary>The audit log the panel writes to (the self-test checks it is the app's one).</summary>
    internal Garneno.Core.Audit.IAuditLog AuditLogForGuards => _auditLog;

    /// <summary>Brings the session summary into view.</summary>
    public void FocusSummary() => SummaryFocusRequested?.Invoke(this, EventArgs.Empty);

    partial void OnSearchTextChanged(string value) => ApplySearch();

    [RelayCommand(CanExecute = nameof(IsAnalyzeHeld))]
    private Task AnalyzeHeldAsync() => AnalyzeHeldHandler?.Invoke() ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(IsRetryAiAssessmentVisible))]
    private Task RetryAiAssessmentAsync() => RetryAiAssessmentHandler?.Invoke() ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanRunExhaustive))]
    private Task RunExhaustiveAnalysisAsync() => RunExhaustiveHandler?.Invoke() ?? Task.CompletedTask;

    private bool CanRunExhaustive() => !IsExhaustiveRunning;

    [RelayCommand(CanExecute = nameof(IsExhaustiveRunning))]
    private void StopExhaustive() => StopExhaustiveHandler?.Invoke();

    [RelayCommand]
    private async Task CopyAllFindingsAsync()
    {
        if (Findings.Count == 0) return;
        await _clipboard.SetTextAsync(string.Join(Environment.NewLine, Findings.Select(f => f.CopyText))).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task CopyWarningsAsync()
    {
        if (Warnings.Count == 0) return;
        await _clipboard.SetTextAsync(string.Join(Environment.NewLine, Warnings.Select(w => w.FullDetail ?? w.Display))).ConfigureAwait(true);
    }

    [RelayCommand]
    private void ShowAllWarningDetail(AnalysisWarning? warning)
    {
        if (warning is not null) WarningDetailRequested?.Invoke(this, new WarningDetailRequestedEventArgs(warning));
    }

    private FindingCardViewModel CreateCard(FindingCard card) => new(card, _sources, AskLilaHandler);

    private void FocusFinding(string id)
    {
        if (Findings.FirstOrDefault(f => string.Equals(f.Card.Id, id, StringComparison.Ordinal)) is { } finding)
        {
            ScrollToFindingRequested?.Invoke(this, new ScrollToFindingRequestedEventArgs(finding));
        }
    }

    private void ApplySearch()
    {
        var text = SearchText.Trim();
        var count = 0;
        foreach (var finding in Findings)
        {
            finding.IsSearchMatch = text.Length == 0 || finding.Matches(text);
            if (finding.IsSearchMatch) count++;
        }

        SearchMatchCount = text.Length == 0 ? 0 : count;
        SearchMatchesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnWarningsChanged()
    {
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(HasIncompleteAnalysisWarnings));
        OnPropertyChanged(nameof(IncompleteAnalysisNotice));
    }
}
