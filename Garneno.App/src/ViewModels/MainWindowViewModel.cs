using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Agent.Analysis;
using Garneno.Agent.Tools;
using Garneno.App.Commands;
using Garneno.App.Services;
using Garneno.App.Operations;
using Garneno.App.Services.Recovery;
using Garneno.App.UpdateCheck;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;
using Garneno.Core.Insights;
using Garneno.Core.Investigation;
using Garneno.Core.Models;
using Garneno.Core.Network;
using Garneno.Core.Sessions;
using Garneno.Core.Syslog;
using Garneno.Llm;
using Garneno.Llm.Pricing;
using Garneno.Projects;
using Garneno.Storage.Memory;
using Garneno.Storage.Settings;
using Garneno.Workflows;
using Microsoft.Extensions.Logging;

namespace Garneno.App.ViewModels;

/// <summary>
/// The main window's view model: the shell that composes the panels (findings, chat, read tab
/// and log explorer, timeline, templates, analytics, network flows, activity, audit log, syslog),
/// the source sidebar and status bar, the session-load coordinator (<see cref="SessionLoad"/>)
/// and the project coordinator, and the shell commands that the menus, the shortcuts and the
/// command palette reach through <see cref="MainWindowCommandRegistrations"/>. Requests that need
/// a window (settings, help, dialogs) are raised as events for the main window to show.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly ISettingsStore _settingsStore;
    private readonly IAiAvailabilityService _aiAvailability;
    private readonly ReadTabNavigator _readTabNavigator;
    private readonly ISessionRecoveryService _recoveryService;
    private readonly IRecentSourcesStore _recentSources;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<MainWindowViewModel> _logger;

    public MainWindowViewModel(
        ISettingsStore settingsStore,
        ISessionManager sessionManager,
        IAuditLog auditLog,
        TimeProvider timeProvider,
        FindingsPanelViewModel findingsPanel,
        ChatPanelViewModel chatPanel,
        TimelinePanelViewModel timelinePanel,
        TemplatePanelViewModel templatePanel,
        AnalyticsPanelViewModel analyticsPanel,
        LogExplorerPanelViewModel logExplorerPanel,
        PcapFlowsPanelViewModel pcapFlowsPanel,
        AuditLogPanelViewModel auditLogPanel,
        ActivityPanelViewModel activityPanel,
        ZoomController zoom,
        GarnenoCommandRegistry commandRegistry,
        IFileDialogService fileDialogService,
        IClipboardService clipboardService,
        IClipboardReader clipboardReader,
        IAiAvailabilityService aiAvailability,
        ILlmReachabilityTracker reachabilityTracker,
        Garneno.Storage.Credentials.ICredentialStore credentialStore,
        ILLMProvider llmProvider,
        IFirstPassAnalyzer firstPassAnalyzer,
        IExhaustiveAnalyzer exhaustiveAnalyzer,
        IExhaustiveRunConfirmer exhaustiveRunConfirmer,
        SynthesizingPlaybookRegistry playbookRegistry,
        ISyslogListener syslogListener,
        ISyslogCaptureBuffer syslogCaptureBuffer,
        ISyslogSourceTracker syslogSourceTracker,
        ISyslogDiskSpooler syslogDiskSpooler,
        SyslogSpoolOptions syslogSpoolOptions,
        ISyslogRingGovernor syslogRingGovernor,
        INetworkBindingsService networkBindings,
        IProjectManager projectManager,
        ISessionReplaceConfirmer sessionReplaceConfirmer,
        IProcessLauncher processLauncher,
        ISessionRecoveryService recoveryService,
        IRecentSourcesStore recentSources,
        ReadTabNavigator readTabNavigator,
        ITsfImporter tsfImporter,
        IArchiveImportConfirmer archiveImportConfirmer,
        ILargeLoadConfirmer largeLoadConfirmer,
        IFindingsSummaryCoordinator findingsSummary,
        IInvestigationHandoffBroker handoffBroker,
        IEnumerable<IGuidedWorkflow> workflows,
        IConfigLoadService configLoadService,
        IConfigChatAccessor configChat,
        ILoggerFactory loggerFactory,
        IMemoryBudgetProvider? memoryBudget = null,
        ITokenLedger? tokenLedger = null,
        IModelPricingResolver? pricingResolver = null,
        UpdateNotificationsViewModel? updateNotifications = null,
        DumpAnalysisDialogViewModel? dumpAnalyzer = null,
        IDetectionLabelCache? detectionLabelCache = null)
    {
        _settingsStore = settingsStore;
        _aiAvailability = aiAvailability;
        _recoveryService = recoveryService;
        _recentSources = recentSources;
        _timeProvider = timeProvider;
        _logger = loggerFactory.CreateLogger<MainWindowViewModel>();

        FindingsPanel = findingsPanel;
        ChatPanel = chatPanel;
        TimelinePanel = timelinePanel;
        TemplatePanel = templatePanel;
        AnalyticsPanel = analyticsPanel;
        LogExplorerPanel = logExplorerPanel;
        PcapFlowsPanel = pcapFlowsPanel;
        AuditLogPanel = auditLogPanel;
        ActivityPanel = activityPanel;
        Zoom = zoom;
        UpdateNotifications = updateNotifications;
        if (updateNotifications is not null)
        {
            updateNotifications.OpenUpdateSettingsRequested += (_, _) => SettingsRequested?.Invoke(this, "Updates");
        }
        ReadPanel = new ReadPanelViewModel(logExplorerPanel, timeProvider, clipboardService);
        readTabNavigator.Attach(ReadPanel, () => SelectedTabIndex = ReadTabIndex);
        _readTabNavigator = readTabNavigator;
        AiStatus = new AiStatusViewModel(aiAvailability, reachabilityTracker, credentialStore);
        SourceSidebar = new SourceSidebarViewModel(
            sessionManager, logExplorerPanel.FilterBySource, loggerFactory.CreateLogger<SourceSidebarViewModel>(), timeProvider);
        StatusBar = new StatusBarViewModel(
            sessionManager, () => SourceSidebar.OpenSources, timeProvider, memoryBudget, tokenLedger, pricingResolver);
        // The Read tab lists the sidebar's open sources; its "Open Files…" runs the shell's picker.
        SourceSidebar.OpenSources.CollectionChanged += (_, _) => ReadPanel.RebuildFiles(SourceSidebar.OpenSources);
        ReadPanel.OpenFilesRequested += (_, _) => OpenFilesCommand.Execute(null);

        SessionLoad = new SessionLoadCoordinator(
            sessionManager, settingsStore, auditLog, timeProvider, loggerFactory.CreateLogger<SessionLoadCoordinator>(),
            findingsPanel, chatPanel, timelinePanel, templatePanel, analyticsPanel, logExplorerPanel, pcapFlowsPanel,
            SourceSidebar, StatusBar, AiStatus, llmProvider, firstPassAnalyzer, exhaustiveAnalyzer, exhaustiveRunConfirmer,
            playbookRegistry, clipboardReader, fileDialogService,
            openProject: (path, ct) => Projects!.OpenProjectFromUserPathAsync(path, ct),
            recoveryService: recoveryService,
            sessionReplaceConfirmer: sessionReplaceConfirmer,
            tsfImporter: tsfImporter,
            archiveImportConfirmer: archiveImportConfirmer,
            largeLoadConfirmer: largeLoadConfirmer,
            configLoadService: configLoadService,
            configChat: configChat,
            dumpAnalyzer: dumpAnalyzer,
            detectionLabelCache: detectionLabelCache)
        {
            FindingsSummaryForGuards = findingsSummary,
        };
        // The session summary is written from this session's findings and waits while a pass runs.
        if (findingsSummary is FindingsSummaryCoordinator summaryCoordinator)
        {
            summaryCoordinator.InputProvider = SessionLoad.CaptureFindingsSummaryInput;
            summaryCoordinator.PassInFlightProvider = () => FindingsPanel.IsAnalyzing || FindingsPanel.IsExhaustiveRunning;
        }
        SessionLoad.PropertyChanged += OnSessionLoadPropertyChanged;
        SessionLoad.RecoveryOfferReady += (_, e) => RecoveryOfferReady?.Invoke(this, e);
        FindingsPanel.Findings.CollectionChanged += OnFindingsChanged;
        // "Ask LILA" on a finding hands the finding and its cited lines to the chat tab.
        (handoffBroker as InvestigationHandoffBroker)?.Attach(chatPanel, () => SelectedTabIndex = ChatTabIndex);
        FindingsPanel.AskLilaHandler = card => _ = handoffBroker.HandoffAsync(BuildFindingHandoff(card, sessionManager));
        // So do "Investigate in chat" on an explorer row (with the rows around it) and "Ask LILA" on a capture observation.
        LogExplorerPanel.InvestigateHandler = context => _ = handoffBroker.HandoffAsync(BuildLineHandoff(context, sessionManager));
        PcapFlowsPanel.ObservationHandoffRequested += (_, e) => _ = handoffBroker.HandoffAsync(CaptureObservationHandoff.Create(
            e.Observation, e.SourceName, [.. sessionManager.Sources.Select(s => s.DisplayName)], null, null));
        // So does "Ask LILA" on the session summary, with LILA's read.
        if (FindingsPanel.SummaryStrip is { } summaryStrip)
            summaryStrip.HandoffRequested += (_, e) => _ = handoffBroker.HandoffAsync(BuildSummaryHandoff(e, sessionManager));
        // The config chosen in the sidebar shows its tree in the Config tab.
        ConfigTree = new ConfigTreeViewModel(auditLog, timeProvider);
        SourceSidebar.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SourceSidebarViewModel.SelectedConfigSource)) return;
            var config = configLoadService.Store.Sources.FirstOrDefault(c => c.Id == SourceSidebar.SelectedConfigSource?.SourceId);
            if (config is null) ConfigTree.Clear();
            else if (config.Id != ConfigTree.CurrentSourceId) ConfigTree.ShowSource(config);
        };
        FindingsPanel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FindingsPanelViewModel.IsAnalyzing)) OnPropertyChanged(nameof(CanExportReport));
        };

        Projects = new ProjectCoordinator(
            fileDialogService,
            projectManager,
            settingsStore,
            (paths, ct) => SessionLoad.LoadPathsAsync(paths, ct),
            SessionLoad.CaptureProjectSnapshot,
            sessionReplaceConfirmer,
            SessionLoad.CloseSession,
            processLauncher,
            message => FindingsPanel.AddWarnings([(AnalysisWarning)message]),
            () => SourceSidebar.HasOpenSources,
            message => SessionLoad.EmptyStateAlert = message,
            FileOperationToast,
            loggerFactory.CreateLogger<ProjectCoordinator>(),
            captureSessionState: SessionLoad.CaptureProjectSessionState,
            restoreSessionState: SessionLoad.RestoreProjectSessionAsync,
            refuseIfLoadInFlight: () => IsLoading);

        SyslogStatus = new SyslogStatusViewModel(
            syslogListener,
            syslogCaptureBuffer,
            timeProvider,
            (paths, ct) => SessionLoad.LoadPathsAsync(paths, ct),
            loggerFactory.CreateLogger<SyslogStatusViewModel>(),
            warningSink: message => FindingsPanel.AddWarnings([(AnalysisWarning)message]),
            auditLog: auditLog,
            sourceTracker: syslogSourceTracker,
            diskSpooler: syslogDiskSpooler,
            spoolRoot: syslogSpoolOptions.RootDirectory,
            fileDialog: fileDialogService);
        SyslogMonitor = new SyslogMonitorPanelViewModel(
            SyslogStatus,
            syslogListener,
            networkBindings,
            timeProvider,
            ApplySyslogListenerEnabledAsync,
            syslogSourceTracker,
            syslogCaptureBuffer,
            syslogRingGovernor);

        Workflows = [.. workflows.Select(w => new WorkflowButtonViewModel(
            w, workflow => WorkflowLaunchRequested?.Invoke(this, new WorkflowLaunchEventArgs(workflow)), () => !IsLoading))];

        // The one place the shell's command catalogue is built: menus, shortcuts and the palette
        // all read this registry.
        CommandRegistry = commandRegistry;
        MainWindowCommandRegistrations.RegisterAll(commandRegistry, this);
        CommandPalette = new CommandPaletteViewModel(commandRegistry);
    }

    public FindingsPanelViewModel FindingsPanel { get; }
    public ChatPanelViewModel ChatPanel { get; }
    public TimelinePanelViewModel TimelinePanel { get; }
    public TemplatePanelViewModel TemplatePanel { get; }
    public AnalyticsPanelViewModel AnalyticsPanel { get; }
    public LogExplorerPanelViewModel LogExplorerPanel { get; }
    public ReadPanelViewModel ReadPanel { get; }
    public PcapFlowsPanelViewModel PcapFlowsPanel { get; }
    public ConfigTreeViewModel ConfigTree { get; }
    public AuditLogPanelViewModel AuditLogPanel { get; }
    public ActivityPanelViewModel ActivityPanel { get; }
    public SyslogStatusViewModel SyslogStatus { get; }
    public SyslogMonitorPanelViewModel SyslogMonitor { get; }
    public SourceSidebarViewModel SourceSidebar { get; }
    public StatusBarViewModel StatusBar { get; }
    public AiStatusViewModel AiStatus { get; }
    public UpdateNotificationsViewModel? UpdateNotifications { get; }
    public FileOperationToastViewModel FileOperationToast { get; } = new();
    public ZoomController Zoom { get; }
    public GarnenoCommandRegistry CommandRegistry { get; }
    public CommandPaletteViewModel CommandPalette { get; }

    /// <summary>The session-load coordinator: every load entry point and the open session.</summary>
    public SessionLoadViewModel SessionLoad { get; }

    /// <summary>New, open, save and recent projects.</summary>
    public ProjectCoordinator Projects { get; }

    /// <summary>The sources of the open session.</summary>
    public IReadOnlyList<LogSource> CurrentSources => SourceSidebar.CurrentSources;

    public bool HasSession => SessionLoad.HasSession;

    public bool IsLoading => SessionLoad.IsLoading;

    /// <summary>A report needs a session or findings, and no load or analysis running.</summary>
    public bool CanExportReport =>
        (HasSession || FindingsPanel.Findings.Count > 0) && !IsLoading && !FindingsPanel.IsAnalyzing;

    /// <summary>A dump or OS event-log analysis starts its own session, so it needs none open.</summary>
    public bool CanStartNewAnalysisFlow => !HasSession && !IsLoading;

    /// <summary>The selected tab of the main area (0 = Findings).</summary>
    [ObservableProperty]
    private int _selectedTabIndex;

    public event EventHandler<RecoveryOfferReadyEventArgs>? RecoveryOfferReady;

    public event EventHandler<HelpRequestedEventArgs>? HelpRequested;

    /// <summary>Raised with the settings page to show ("AI" for the AI page, null for the first).</summary>
    public event EventHandler<string?>? SettingsRequested;

    public event EventHandler? TestRunnerRequested;

    public event EventHandler? ExportReportRequested;

    public event EventHandler? ExportDiagnosticsRequested;

    public event EventHandler? WindowsDumpAnalysisRequested;

    public event EventHandler? OsEventLogsWizardRequested;

    public event EventHandler? ExitRequested;

    /// <summary>Raised when a guided workflow is started (Analyze → Start Guided Workflow).</summary>
    public event EventHandler<WorkflowLaunchEventArgs>? WorkflowLaunchRequested;

    /// <summary>One start button per registered guided workflow; a workflow starts only while no load runs.</summary>
    public IReadOnlyList<WorkflowButtonViewModel> Workflows { get; }

    /// <summary>Restores the saved theme, offers an abandoned session and fills the recent lists.</summary>
    public async Task InitializeAsync()
    {
        var settings = await _settingsStore.LoadAsync().ConfigureAwait(true);
        ApplyTheme(settings.Theme);
        // The AI state (banner, chat, analysis) starts from the stored provider and key.
        await _aiAvailability.RefreshAsync().ConfigureAwait(true);
        _recoveryService.Configure(settings.SessionRecoveryEnabled, settings.SessionRecoveryKeepCount);
        Projects.UpdateRecentProjects(settings.RecentProjects);
        RefreshRecentSources();
        await SyslogStatus.ApplySyslogSettingsAsync(settings, CancellationToken.None).ConfigureAwait(true);
        var offer = await _recoveryService.DetectAbandonedSessionAsync().ConfigureAwait(true);
        if (offer is not null)
        {
            RecoveryOfferReady?.Invoke(this, new RecoveryOfferReadyEventArgs(offer));
        }
    }

    /// <summary>Loads the paths given on the command line or by the system (file activation):
    /// a project archive opens as the project, the rest load into the session.</summary>
    public async Task LoadStartupPathsAsync(StartupArguments startupArgs)
    {
        ArgumentNullException.ThrowIfNull(startupArgs);
        var projects = startupArgs.ProjectPaths;
        if (projects.Count > 0)
        {
            await Projects.OpenProjectFromUserPathAsync(projects[0]).ConfigureAwait(true);
        }

        await SessionLoad.LoadStartupPathsAsync(startupArgs, projects).ConfigureAwait(true);
        if (startupArgs.LogFilePaths.Count > 0)
        {
            _recentSources.Record(startupArgs.LogFilePaths, _timeProvider.GetUtcNow());
        }
    }

    /// <summary>The sets of logs opened before, newest first (File → Open Recent Source).</summary>
    public ObservableCollection<RecentSourceSet> RecentSources { get; } = [];

    public bool HasRecentSources => RecentSources.Count > 0;

    /// <summary>Opens a set of logs from the recent list again.</summary>
    [RelayCommand]
    private Task OpenRecentSourceAsync(RecentSourceSet? set) =>
        set is null ? Task.CompletedTask : SessionLoad.LoadPathsAsync(set.Paths, CancellationToken.None);

    private void RefreshRecentSources()
    {
        RecentSources.Clear();
        foreach (var set in _recentSources.Load()) RecentSources.Add(set);
        OnPropertyChanged(nameof(HasRecentSources));
    }

    /// <summary>Acts on the user's answer to a recovery offer: true restores the session and
    /// archives it, false only archives it, null leaves it for the next start.</summary>
    public async Task ResolveRecoveryOfferAsync(RecoveryOffer offer, bool? restore)
    {
        ArgumentNullException.ThrowIfNull(offer);
        if (restore == false)
        {
            await _recoveryService.ArchiveAsync(offer).ConfigureAwait(true);
            return;
        }

        if (restore != true) return;
        var recovered = await _recoveryService.LoadAsync(offer).ConfigureAwait(true);
        if (recovered is null)
        {
            NotifyDropRejected("The autosaved investigation could not be read, so it was not restored.");
            return;
        }

        await SessionLoad.RestoreRecoveredSessionAsync(recovered).ConfigureAwait(true);
        await _recoveryService.ArchiveAsync(offer).ConfigureAwait(true);
    }

    /// <summary>Records that the session ended with the window closed normally.</summary>
    public void MarkCleanClose() => _recoveryService.MarkCleanClose();

    /// <summary>Reports a drop or activation that held nothing loadable.</summary>
    public void NotifyDropRejected(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        FindingsPanel.AddWarnings([(AnalysisWarning)message]);
        if (!SourceSidebar.HasOpenSources)
        {
            SessionLoad.EmptyStateAlert = message;
        }
    }

    /// <summary>The cards a report carries: every finding card of the panel, in its order.</summary>
    public static IReadOnlyList<FindingCard> SelectReportCards(FindingsPanelViewModel findingsPanel)
    {
        ArgumentNullException.ThrowIfNull(findingsPanel);
        return [.. findingsPanel.AllFindingCards];
    }

    public IRelayCommand NewProjectCommand => Projects.NewProjectCommand;
    public IAsyncRelayCommand OpenProjectCommand => Projects.OpenProjectCommand;
    public IAsyncRelayCommand SaveProjectCommand => Projects.SaveProjectCommand;
    public IAsyncRelayCommand SaveProjectAsCommand => Projects.SaveProjectAsCommand;
    public IAsyncRelayCommand OpenFilesCommand => SessionLoad.OpenFilesCommand;
    public IAsyncRelayCommand OpenFolderCommand => SessionLoad.OpenFolderCommand;
    public IAsyncRelayCommand PasteLogTextCommand => SessionLoad.PasteLogTextCommand;
    public IRelayCommand StopLoadCommand => SessionLoad.StopLoadCommand;
    public IAsyncRelayCommand CloseSessionWithConfirmCommand => SessionLoad.CloseSessionWithConfirmCommand;
    public IRelayCommand DismissAiOffBannerCommand => AiStatus.DismissAiOffBannerCommand;

    /// <summary>Runs the update check; it cannot run when the update service was not wired.</summary>
    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private Task CheckForUpdatesMenuAsync() => UpdateNotifications!.CheckForUpdatesCommand.ExecuteAsync(null);

    private bool CanCheckForUpdates() => UpdateNotifications is not null;

    [RelayCommand]
    private void SetTheme(string? theme)
    {
        var value = theme ?? "system";
        ApplyTheme(value);
        _ = _settingsStore.UpdateAsync(s => string.Equals(s.Theme, value, StringComparison.Ordinal) ? s : s with { Theme = value });
    }

    [RelayCommand]
    private void OpenHelp(string? topic) => HelpRequested?.Invoke(this, new HelpRequestedEventArgs(topic ?? string.Empty));

    [RelayCommand]
    private void OpenSettings() => SettingsRequested?.Invoke(this, null);

    [RelayCommand]
    private void OpenAiSettings() => SettingsRequested?.Invoke(this, "AI");

    [RelayCommand]
    private void OpenTestRunner() => TestRunnerRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenCommandPalette() => CommandPalette.Open();

    [RelayCommand]
    private void OpenReadTab() => SelectedTabIndex = ReadTabIndex;

    /// <summary>"Read this file" on a sidebar source: the file opens in the Read tab.</summary>
    [RelayCommand]
    private void ReadSource(SourceDisplayItem? source)
    {
        if (source is { CanOpenLogFile: true }) _readTabNavigator.Open(source.ToOpenLogFileRequest());
    }

    [RelayCommand]
    private Task FindInFilesAsync()
    {
        SelectedTabIndex = ReadTabIndex;
        return ReadPanel.FindInAllFilesAsync();
    }

    [RelayCommand]
    private void ExportReport() => ExportReportRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void ExportDiagnostics() => ExportDiagnosticsRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void AnalyzeWindowsDump() => WindowsDumpAnalysisRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void AnalyzeOsEventLogs() => OsEventLogsWizardRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void Exit() => ExitRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Index of the Read tab in the main area's tab strip (MainWindow.axaml).</summary>
    public const int ReadTabIndex = 1;

    /// <summary>Index of the Chat tab in the main area's tab strip (MainWindow.axaml).</summary>
    public const int ChatTabIndex = 2;

    /// <summary>A finding as the chat receives it: its title, its cited lines with their text, and
    /// the question to answer about it.</summary>
    private static InvestigationHandoff BuildFindingHandoff(FindingCardViewModel card, ISessionManager sessionManager)
    {
        var cited = card.Card.Citations.ToHashSet();
        var texts = sessionManager.Lines.Where(l => cited.Contains(l.Ref)).ToDictionary(l => l.Ref, l => l.Text);
        var names = sessionManager.Sources.ToDictionary(s => s.Id, s => s.DisplayName);
        var evidence = card.Card.Citations
            .Select(c => new InvestigationEvidenceLine(names.GetValueOrDefault(c.SourceId, string.Empty), c.LineNumber, texts.GetValueOrDefault(c, string.Empty)))
            .ToList();
        return InvestigationHandoff.Create(
            InvestigationOriginKind.Finding, card.Card.Id, card.Title, card.Card.Scope.ToString(), evidence,
            "first pass", [.. names.Values], null, null, "Explain this finding and what to check next.");
    }

    /// <summary>The session summary as the chat receives it: the digest line, the caveat, the
    /// narrative, the coverage note and the highlights.</summary>
    private static InvestigationHandoff BuildSummaryHandoff(FindingsSummaryHandoffRequestedEventArgs e, ISessionManager sessionManager)
    {
        var summary = e.Summary;
        var evidence = new[] { e.DigestLine, e.Caveat }.Concat(summary.NarrativeParagraphs).Append(summary.CoverageNote)
            .Concat(summary.Highlights.Select(h => h.What + (h.WhyInteresting.Length == 0 ? string.Empty : " — " + h.WhyInteresting)))
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => new InvestigationEvidenceLine("summary", 0, t!))
            .ToList();
        return InvestigationHandoff.Create(
            InvestigationOriginKind.SessionSummary,
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"summary:{summary.GeneratedAtUtc:yyyy-MM-ddTHH:mm:ssZ}"),
            "Session summary", string.Empty, evidence, "LILA's session summary", [.. sessionManager.Sources.Select(s => s.DisplayName)], null, null,
            "Talk me through this summary and what to check next.");
    }

    /// <summary>An explorer row as the chat receives it: the line and the shown rows around it, in order.</summary>
    private static InvestigationHandoff BuildLineHandoff(EventExplainContext context, ISessionManager sessionManager)
    {
        var line = context.Target;
        var evidence = context.Preceding.Append(line).Concat(context.Following)
            .Select(r => new InvestigationEvidenceLine(r.SourceName, r.LineNumber, r.Text))
            .ToList();
        return InvestigationHandoff.Create(
            InvestigationOriginKind.LogLine,
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"line:{line.SourceName}:{line.LineNumber}"),
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Line {line.LineNumber} of {line.SourceName}"),
            line.Severity?.ToString() ?? string.Empty, evidence, "log explorer", [.. sessionManager.Sources.Select(s => s.DisplayName)], null, null,
            "Explain this line in the light of the lines around it, and what to check next.");
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        if (value == ReadTabIndex)
        {
            ReadPanel.LandForReading();
        }
    }

    private async Task ApplySyslogListenerEnabledAsync(bool enabled, CancellationToken ct)
    {
        var settings = await _settingsStore.UpdateAsync(
            s => s.SyslogEnabled == enabled ? s : s with { SyslogEnabled = enabled }, ct).ConfigureAwait(true);
        await SyslogStatus.ApplySyslogSettingsAsync(settings, ct).ConfigureAwait(true);
    }

    private static void ApplyTheme(string? theme)
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = theme?.ToLowerInvariant() switch
        {
            "dark" => ThemeVariant.Dark,
            "light" => ThemeVariant.Light,
            _ => ThemeVariant.Default,
        };
    }

    private void OnSessionLoadPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SessionLoadViewModel.HasSession) or nameof(SessionLoadViewModel.IsLoading))
        {
            OnPropertyChanged(e.PropertyName);
            OnPropertyChanged(nameof(CanExportReport));
            OnPropertyChanged(nameof(CanStartNewAnalysisFlow));
            foreach (var workflow in Workflows) workflow.NotifyCanLaunchChanged();
            // A finished load is remembered for Open Recent Source.
            if (e.PropertyName == nameof(SessionLoadViewModel.IsLoading) && !IsLoading && HasSession)
            {
                var paths = CurrentSources.Select(s => s.FilePath).Where(File.Exists).Distinct(StringComparer.Ordinal).ToList();
                _recentSources.Record(paths, _timeProvider.GetUtcNow());
                RefreshRecentSources();
            }
        }
    }

    private void OnFindingsChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        OnPropertyChanged(nameof(CanExportReport));
}
