/*
 * Code-behind for the main shell window: it turns view-model events into dialogs, child windows
 * and file pickers, and hands each dialog's result back to the view model, mostly to SessionLoad,
 * which loads the picked or produced sources. OnViewModelChanged moves the event subscriptions
 * from the previous DataContext to the new one and binds the command registry's key gestures, so
 * handlers fire only for the current view model. Services are fetched from Program.Services when
 * each handler runs rather than injected. The report path gathers findings, chat, settings and
 * audit data, shows the export dialog, may run AI synthesis under a progress presenter, builds a
 * SessionReport and writes it to the picked file. Closing is gated by _closeConfirmed, which the
 * close-confirm flow or CloseForUpgrade sets before a second Close lets the window go.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Garneno.Agent.Analysis;
using Garneno.App.Operations;
using Garneno.App.Services;
using Garneno.App.Services.Recovery;
using Garneno.App.ViewModels;
using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Garneno.Export;
using Garneno.Llm.Pricing;
using Garneno.Privacy;
using Garneno.Storage.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Views;

public partial class MainWindow : Window
{
    private static readonly ITemplate<Panel?> WrapItemsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>Export format token (as settings and the exporters name it) to the name the
    /// export dialog shows.</summary>
    internal static readonly IReadOnlyDictionary<string, string> FormatDisplayMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["docx"] = "DOCX",
            ["html"] = "HTML",
            ["markdown"] = "Markdown",
            ["csv"] = "CSV",
            ["garneno"] = "Garneno bundle",
        };

    /// <summary>The export dialog's format name back to the exporter's token.</summary>
    internal static readonly IReadOnlyDictionary<string, string> FormatTokenMap =
        FormatDisplayMap.ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);

    /// <summary>The export dialog's template name to the report template key.</summary>
    internal static readonly IReadOnlyDictionary<string, string> TemplateKeyMap =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Generic"] = "generic",
            ["Incident postmortem"] = "incident-postmortem",
            ["Security incident"] = "security-incident",
            ["Compliance audit"] = "compliance-audit",
            ["Customer deliverable"] = "customer-deliverable",
        };

    /// <summary>
    /// Null when Program.Services is not set up at construction time; every log call checks it
    /// first, so such a window logs nothing.
    /// </summary>
    private readonly ILogger<MainWindow>? _logger;
    /// <summary>
    /// The view model whose events are currently hooked, kept so OnViewModelChanged can unhook
    /// exactly that instance after DataContext has already moved on.
    /// </summary>
    private MainWindowViewModel? _subscribed;
    /// <summary>
    /// Set once a close is approved; OnWindowClosing then lets the next Closing pass without
    /// cancelling it or asking again.
    /// </summary>
    private bool _closeConfirmed;

    public MainWindow()
    {
        // Must run before the handlers below, which reference CommandPaletteSearch, a named
        // control the XAML creates here.
        InitializeComponent();
        // Tunnelling, so the palette sees its arrow and Enter keys before the search box does.
        CommandPaletteSearch.AddHandler(KeyDownEvent, OnCommandPaletteKeyDown, RoutingStrategies.Tunnel);
        // Files and folders dropped on the window load into the session.
        AddHandler(DragDrop.DragOverEvent, OnWindowDragOver);
        AddHandler(DragDrop.DropEvent, OnWindowDrop);
        // Resolved once; if the service provider is not ready at this point, _logger stays null
        // for the window's lifetime.
        _logger = Program.Services?.GetService<ILogger<MainWindow>>();
        // Rewires the subscriptions each time DataContext is set, replaced or cleared.
        DataContextChanged += (_, _) => OnViewModelChanged();
        Closing += OnWindowClosing;
    }

    /// <summary>Closes the window without asking, for an upgrade the user has already approved or a
    /// stop of the host (the shutdown chores in App.axaml.cs run as on any close).</summary>
    public void CloseForUpgrade()
    {
        // Set before Close so OnWindowClosing skips the confirmation and takes the clean-close
        // path.
        _closeConfirmed = true;
        Close();
    }

    /// <summary>With an active session (sources, findings or chat) and "Confirm before closing"
    /// on, the close waits for the close-confirm dialog; "Don't ask again" turns the setting off.</summary>
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Without a view model there is nothing to confirm or mark, and the close proceeds
        // uncancelled.
        if (ViewModel is not { } vm) return;
        // The close passes straight through when it is already approved, when there are no
        // sources, findings or chat messages to lose, or when no settings store can be resolved to
        // read the preference.
        if (_closeConfirmed
            || !(vm.HasSession || vm.FindingsPanel.Findings.Count > 0 || vm.ChatPanel.Messages.Count > 0)
            || Program.Services?.GetService<ISettingsStore>() is not { } settingsStore)
        {
            // Reached on every close this handler does not cancel, including the second pass after
            // the user confirms, because _closeConfirmed is set by then.
            vm.MarkCleanClose();
            return;
        }

        // Cancelled synchronously, before the first await: an async void handler hands control
        // back to the caller at its first await, and setting Cancel after that would come too late
        // to stop the close.
        e.Cancel = true;
        // Settings are read at each close, so a change made in the Settings window since start-up
        // is honoured here.
        var settings = await settingsStore.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        // With ConfirmOnExit off no dialog is shown and the code falls through to approve and
        // close again.
        if (settings.ConfirmOnExit)
        {
            var dialogVm = new CloseConfirmDialogViewModel(vm.CurrentSources.Count, vm.FindingsPanel.Findings.Count, vm.ChatPanel.Messages.Count);
            await new CloseConfirmDialog(dialogVm).ShowDialog(this).ConfigureAwait(true);
            // Any result other than true, such as Cancel or dismissing the dialog with null,
            // returns with the close still cancelled and the window open.
            if (dialogVm.Result != true) return;
            if (dialogVm.DontAskAgain)
            {
                // Stored only after a confirmed close, so the choice takes effect from the next
                // close onward.
                await settingsStore.UpdateAsync(s => s with { ConfirmOnExit = false }, CancellationToken.None).ConfigureAwait(true);
            }
        }

        // Flag first, so the posted Close passes this handler's early check instead of cancelling
        // again.
        _closeConfirmed = true;
        // Posted: after the dialog this runs inside its close, while the lifetime still counts it
        // among the open windows, and a shutdown that sees an open window cancels itself.
        Avalonia.Threading.Dispatcher.UIThread.Post(Close);
    }

    /// <summary>
    /// Null whenever DataContext is not a MainWindowViewModel, which is why each handler tests it
    /// before use.
    /// </summary>
    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    // The Read tab's ⧉ opens its file in a window of its own (the DI launcher is the Read tab's
    // navigator, which would route the request back to the tab).
    private readonly PopOutViewerLauncher _popOutViewer = new();

    /// <summary>
    /// Each request opens a new window through this window's own launcher rather than through the
    /// container.
    /// </summary>
    private void OnReadPopOutRequested(object? sender, PopOutRequestedEventArgs e) => _popOutViewer.Open(e.Request);

    private void OnViewModelChanged()
    {
        // Unhooks the previous instance so a replaced view model leaves no handlers on this window
        // and its events are not handled twice.
        if (_subscribed is { } old)
        {
            old.RecoveryOfferReady -= OnRecoveryOfferReady;
            old.ExportReportRequested -= OnExportReportRequested;
            old.HelpRequested -= OnHelpRequested;
            old.WorkflowLaunchRequested -= OnWorkflowLaunchRequested;
            old.Projects.ProjectSaveAsRequested -= OnProjectSaveAsRequested;
            old.TestRunnerRequested -= OnTestRunnerRequested;
            old.ExitRequested -= OnExitRequested;
            old.SettingsRequested -= OnSettingsRequested;
            old.ExportDiagnosticsRequested -= OnExportDiagnosticsRequested;
            old.WindowsDumpAnalysisRequested -= OnWindowsDumpAnalysisRequested;
            old.OsEventLogsWizardRequested -= OnOsEventLogsWizardRequested;
            old.CommandPalette.PropertyChanged -= OnCommandPalettePropertyChanged;
            old.ReadPanel.PopOutRequested -= OnReadPopOutRequested;
        }

        // Recorded even when null, so a later change has nothing stale to unhook.
        _subscribed = ViewModel;
        if (_subscribed is { } vm)
        {
            vm.RecoveryOfferReady += OnRecoveryOfferReady;
            vm.ExportReportRequested += OnExportReportRequested;
            vm.HelpRequested += OnHelpRequested;
            vm.WorkflowLaunchRequested += OnWorkflowLaunchRequested;
            vm.Projects.ProjectSaveAsRequested += OnProjectSaveAsRequested;
            vm.TestRunnerRequested += OnTestRunnerRequested;
            vm.ExitRequested += OnExitRequested;
            vm.SettingsRequested += OnSettingsRequested;
            vm.ExportDiagnosticsRequested += OnExportDiagnosticsRequested;
            vm.WindowsDumpAnalysisRequested += OnWindowsDumpAnalysisRequested;
            vm.OsEventLogsWizardRequested += OnOsEventLogsWizardRequested;
            vm.CommandPalette.PropertyChanged += OnCommandPalettePropertyChanged;
            vm.ReadPanel.PopOutRequested += OnReadPopOutRequested;
            // KeyBindings are not cleared here; a gesture already bound keeps its existing binding
            // and only new gestures are added.
            BindRegisteredGestures(vm.CommandRegistry);
        }
    }

    /// <summary>Binds each shell command's documented gesture to its command, so the shortcuts
    /// and the palette share the registry. Gestures the system handles, or that a binding
    /// already holds (the zoom keys), are left alone.</summary>
    private void BindRegisteredGestures(Garneno.App.Commands.GarnenoCommandRegistry registry)
    {
        foreach (var entry in registry.Entries)
        {
            // Skips entries with no gesture, entries whose gesture the system handles, and entries
            // whose ResolveCommand returns null.
            if (entry.Gesture is null || entry.GestureIsSystemProvided || entry.ResolveCommand() is not { } command)
            {
                continue;
            }

            // The primary gesture is tried before its alternates, and entries are walked in
            // registry order, so the first claimant of a key keeps it.
            foreach (var text in entry.AlternateGestures.Prepend(entry.Gesture))
            {
                var gesture = Avalonia.Input.KeyGesture.Parse(text);
                // Compared by value against every existing binding, including those declared in
                // XAML such as the zoom keys, which keep precedence.
                if (KeyBindings.Any(b => gesture.Equals(b.Gesture))) continue;
                KeyBindings.Add(new Avalonia.Input.KeyBinding
                {
                    Gesture = gesture,
                    Command = command,
                    CommandParameter = entry.CommandParameter,
                });
            }
        }
    }

    /// <summary>Palette keys: arrows move the selection, Enter runs it, Escape closes.</summary>
    private void OnCommandPaletteKeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel?.CommandPalette is not { } palette) return;
        // Only these four keys are consumed; the default case returns without marking the event
        // handled, so typed characters still reach the search box.
        switch (e.Key)
        {
            // MoveSelection gets a step of +1 for Down and -1 for Up.
            case Key.Down: palette.MoveSelection(1); break;
            case Key.Up: palette.MoveSelection(-1); break;
            case Key.Enter: palette.ExecuteSelected(); break;
            case Key.Escape: palette.Close(); break;
            default: return;
        }

        // Handled only after a recognised key, so the tunnelling pass stops the search box from
        // also acting on it.
        e.Handled = true;
    }

    private void OnCommandPaletteRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Runs the palette's currently selected row; with no selection the double tap does
        // nothing.
        if (ViewModel?.CommandPalette is { SelectedRow: { } row } palette) palette.ExecuteRow(row);
    }

    private void OnCommandPalettePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only to IsOpen becoming true; closing the palette leaves focus where it is.
        if (e.PropertyName == nameof(CommandPaletteViewModel.IsOpen) && ViewModel?.CommandPalette.IsOpen == true)
        {
            // Focused once the overlay is laid out: a control that is not yet visible takes no focus.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => CommandPaletteSearch.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Reuses the button's handler so the menu, the shortcut and the button share one export flow;
    /// the fresh RoutedEventArgs is never read by it.
    /// </summary>
    private void OnExportReportRequested(object? sender, EventArgs e) => OnGenerateReportClicked(sender, new RoutedEventArgs());

    /// <summary>Save As, once the path is picked: asks whether to embed the logs, then writes.</summary>
    private async void OnProjectSaveAsRequested(object? sender, ProjectSaveAsRequestedEventArgs e)
    {
        // Without a view model the picked path is dropped and no dialog is shown.
        if (ViewModel is not { } vm) return;
        var dialogViewModel = new SaveProjectAsDialogViewModel();
        await new SaveProjectAsDialog(dialogViewModel).ShowDialog(this).ConfigureAwait(true);
        // Cancelling the dialog writes nothing; the EmbedLogs choice is passed only on
        // confirmation.
        if (dialogViewModel.Confirmed)
        {
            await vm.Projects.CompleteProjectSaveAsAsync(e.Path, dialogViewModel.EmbedLogs).ConfigureAwait(true);
        }
    }

    /// <summary>Starts a guided workflow: Advanced Veeam Mode collects (or picks a folder of) Veeam
    /// logs in its dialog; the others load the archives picked for them. The logs load as the
    /// workflow's session.</summary>
    private async void OnWorkflowLaunchRequested(object? sender, WorkflowLaunchEventArgs e)
    {
        // Both the view model and the service provider are needed; without either the request is
        // ignored.
        if (ViewModel is not { } vm || Program.Services is not { } services) return;
        // The "veeam-fleet" workflow uses the collection dialog; every other workflow goes through
        // the archive picker below.
        if (e.Workflow.Id == "veeam-fleet")
        {
            var collection = services.GetRequiredService<VeeamCollectionDialogViewModel>();
            // Saved settings seed the dialog's defaults before it opens.
            collection.ApplyDefaults(await services.GetRequiredService<ISettingsStore>().LoadAsync(CancellationToken.None).ConfigureAwait(true));
            await new VeeamCollectionDialog(collection).ShowDialog(this).ConfigureAwait(true);
            // An offline folder wins over collected files if the dialog set both.
            if (collection.OfflineFolderPath is { } folder)
            {
                await vm.SessionLoad.LoadVeeamOfflineFolderAsync(folder, e.Workflow).ConfigureAwait(true);
            }
            else if (collection.Result is { Count: > 0 } collected)
            {
                // Only each collected item's LocalPath is loaded; a null or empty result loads
                // nothing.
                await vm.SessionLoad.LoadPathsAsync([.. collected.Select(c => c.LocalPath)], null, false,
                    SourceOrigin.Workflow, workflow: e.Workflow).ConfigureAwait(true);
            }

            // Keeps the Veeam path from falling through to the archive picker.
            return;
        }

        var archives = await services.GetRequiredService<IFileDialogService>()
            .PickTsfArchivesAsync(e.Workflow.DisplayName).ConfigureAwait(true);
        // An empty pick, as when the picker is cancelled, loads nothing.
        if (archives.Count > 0)
        {
            await vm.SessionLoad.LoadPathsAsync(archives, null, false, SourceOrigin.Workflow, workflow: e.Workflow).ConfigureAwait(true);
        }
    }

    /// <summary>A config chosen in the sidebar is read in the Config tab.</summary>
    private void OnConfigSourceTapped(object? sender, TappedEventArgs e) => MainTabs.SelectedItem = ConfigTab;

    private void OnReadSourceClick(object? sender, RoutedEventArgs e) =>
        ViewModel?.ReadSourceCommand.Execute(SourceList.SelectedItem as SourceDisplayItem);

    /// <summary>"Assign Timezone…" on the selected sidebar source: the picked zone reinterprets its timestamps
    /// (and, when asked, those of every other source whose timezone is not confirmed yet).</summary>
    private async void OnAssignTimezoneClick(object? sender, RoutedEventArgs e)
    {
        // Needs a selected sidebar source and a view model; otherwise the menu item does nothing.
        if (SourceList.SelectedItem is not SourceDisplayItem source || ViewModel is not { } vm) return;
        var dialog = new TimezoneDialog(source.DisplayName);
        // A null result, when the dialog is dismissed, leaves every source's timestamps unchanged.
        if (await dialog.ShowDialog<TimezoneOption?>(this).ConfigureAwait(true) is not { } choice) return;
        // The chosen source plus the ApplyToAll checkbox decide which sources receive the zone.
        var targets = vm.SourceSidebar.ResolveTimezoneConfirmTargets(source.SourceId, dialog.ApplyToAll);
        await vm.SessionLoad.ConfirmSourcesTimezoneAsync(targets, choice.Zone).ConfigureAwait(true);
    }

    private void OnWindowDragOver(object? sender, DragEventArgs e)
    {
        // The chat's composer takes its own drops (attachments); the window takes the rest.
        if (e.Handled) return;
        // Copy is offered only when the drag carries files; anything else shows the no-drop
        // effect.
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private async void OnWindowDrop(object? sender, DragEventArgs e)
    {
        // A drop already handled by the chat composer, or one carrying no files, is left alone.
        if (e.Handled || ViewModel is not { } vm || e.Data.GetFiles() is not { } items) return;
        // Marked handled before any await, since the routed event moves on to other handlers once
        // this async void method yields.
        e.Handled = true;
        // The resolver splits the drop into readable file paths, a folder count and a LimitHit
        // flag that is passed on to the loader.
        var dropped = DropPathResolver.Resolve([.. items]);
        if (dropped.FilePaths.Count == 0)
        {
            // The message depends on whether folders were dropped: empty folders and unreadable
            // items get different wording.
            vm.NotifyDropRejected(dropped.FolderCount > 0
                ? "The dropped folder(s) held no readable log files."
                : "Nothing that was dropped is a readable file on this machine.");
            return;
        }

        // Loads with no extra context and the DragDrop origin, so the session records where the
        // files came from.
        await vm.SessionLoad.LoadPathsAsync(dropped.FilePaths, null, dropped.LimitHit, SourceOrigin.DragDrop).ConfigureAwait(true);
    }

    /// <summary>
    /// Shown modeless with this window as owner; each request opens a new help window.
    /// </summary>
    private void OnHelpRequested(object? sender, HelpRequestedEventArgs e) =>
        new HelpWindow(new HelpWindowViewModel(), e.Topic).Show(this);

    private void OnTestRunnerRequested(object? sender, EventArgs e) => new TestRunnerWindow().Show(this);

    /// <summary>
    /// Goes through the normal Closing path, so the close confirmation still applies.
    /// </summary>
    private void OnExitRequested(object? sender, EventArgs e) => Close();

    /// <summary>Opens the Settings window on the named page (null: the page it remembers).</summary>
    private async void OnSettingsRequested(object? sender, string? page)
    {
        // Resolved at each request; if none is registered the request is ignored.
        if (Program.Services?.GetService<SettingsWindowViewModel>() is not { } settings) return;
        settings.UpdateNotifications = ViewModel?.UpdateNotifications;
        // A save applies the theme (as View → Theme does) and the syslog listener's settings live.
        settings.SettingsSaved += async (_, saved) =>
        {
            // Reads ViewModel when the save happens, not when the window opened.
            if (ViewModel is { } vm)
            {
                vm.SetThemeCommand.Execute(saved.Theme);
                await vm.SyslogStatus.ApplySyslogSettingsAsync(saved, CancellationToken.None).ConfigureAwait(true);
            }
        };
        // Loaded before the window opens, so it shows the stored values on its first layout.
        await settings.LoadAsync().ConfigureAwait(true);
        await new SettingsWindow(settings, page).ShowDialog(this).ConfigureAwait(true);
    }

    private async void OnExportDiagnosticsRequested(object? sender, EventArgs e) =>
        await Garneno.App.Services.Diagnostics.DiagnosticsExportFlow.RunAsync(this).ConfigureAwait(true);

    private async void OnWindowsDumpAnalysisRequested(object? sender, EventArgs e)
    {
        // Needs both the dialog's view model from the container and this window's view model.
        if (Program.Services?.GetService<DumpAnalysisDialogViewModel>() is not { } dumps || ViewModel is not { } vm) return;
        await new DumpAnalysisDialog(dumps).ShowDialog(this).ConfigureAwait(true);
        // The dialog's analysis joins the session: the dump becomes a source with the cards the dialog
        // showed (its AI troubleshooting cards and the bug-check card).
        if (dumps.Completed && dumps.LastResult is { } analysis)
        {
            // No file paths are passed: the dump analysis and its result cards stand as the source
            // itself.
            await vm.SessionLoad.LoadPathsAsync([], null, false, SourceOrigin.WindowsDump, dumpAnalysis: analysis,
                dumpCards: dumps.ResultCards).ConfigureAwait(true);
        }
    }

    private async void OnOsEventLogsWizardRequested(object? sender, EventArgs e)
    {
        if (Program.Services?.GetService<OsEventLogsWizardViewModel>() is not { } wizard || ViewModel is not { } vm) return;
        await new OsEventLogsWizard(wizard).ShowDialog(this).ConfigureAwait(true);
        // Only a completed wizard populates the session; cancelling it leaves the session
        // unchanged.
        if (wizard.Completed)
        {
            await vm.SessionLoad.PopulateOsEventSessionAsync(wizard.ResultContext, wizard.ResultCards, wizard.Warnings,
                wizard.AiSkipReason, wizard.ResultAlignment).ConfigureAwait(true);
        }
    }

    /// <summary>Offers the abandoned session: Restore brings it back, Discard archives it, and
    /// closing the dialog leaves the offer for the next start.</summary>
    private async Task ShowRecoveryOfferAsync(MainWindowViewModel vm, RecoveryOffer offer)
    {
        var dialogViewModel = new RestoreSessionDialogViewModel(offer);
        await new RestoreSessionDialog(dialogViewModel).ShowDialog(this).ConfigureAwait(true);
        // The dialog's Result is passed on as is, including when the dialog was closed without a
        // choice, which leaves the offer for the next start.
        await vm.ResolveRecoveryOfferAsync(offer, dialogViewModel.Result).ConfigureAwait(true);
    }

    /// <summary>
    /// Source-generated logging methods, hence partial; callers check _logger for null before
    /// calling them.
    /// </summary>
    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "Report exported to {Path}")]
    private static partial void LogReportExported(ILogger logger, string path);

    [LoggerMessage(EventId = 2, Level = LogLevel.Error, Message = "Report export to {Path} failed")]
    private static partial void LogExportFailed(ILogger logger, Exception ex, string path);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning, Message = "Showing the session-restore offer failed")]
    private static partial void LogRestoreOfferFailed(ILogger logger, Exception ex);

    /// <summary>The objective the report's synthesis is written against (empty when none is set).</summary>
    private static string CurrentReportObjective(SessionLoadViewModel sessionLoad) =>
        sessionLoad.PendingObjective?.Trim() ?? string.Empty;

    /// <summary>The report's masking note: the data types the export masks.</summary>
    private static IReadOnlyList<string> BuildMaskingSummary(IReadOnlyDictionary<TokenType, bool> maskingOverrides) =>
        [.. maskingOverrides.Where(p => p.Value).Select(p => p.Key.ToString())];

    /// <summary>The synthesis has one stage and no measurable progress: an indeterminate bar.</summary>
    private static LongOperationProgressView FormatSynthesisProgress(OperationProgress<ReportSynthesisStage> progress) =>
        new(0, "Writing the executive summary and resulting findings…", progress.CurrentItem, string.Empty,
            progress.Elapsed.ToString(@"m\:ss", CultureInfo.InvariantCulture));

    private async void OnGenerateReportClicked(object? sender, RoutedEventArgs e)
    {
        // CanExportReport gates the whole flow; when false nothing is prepared or shown.
        if (DataContext is not MainWindowViewModel vm
            || !vm.CanExportReport)
        {
            return;
        }

        var exporter = Program.Services.GetRequiredService<IExportService>();
        var timeProvider = Program.Services.GetRequiredService<TimeProvider>();
        // The same card selection feeds the preview, the synthesis input and the report body.
        var cards = MainWindowViewModel.SelectReportCards(vm.FindingsPanel);
        // Only user and LILA messages enter the preview, each prefixed with its speaker, e.g.
        // "User: why did the job fail?".
        var transcriptMessages = vm.ChatPanel.Messages
            .Where(m => m.Kind is ChatItemKind.User or ChatItemKind.Lila)
            .Select(m => $"{(m.IsUser ? "User" : "LILA")}: {m.Content}")
            .ToList();

        var settingsStore = Program.Services.GetRequiredService<ISettingsStore>();
        var appSettings = await settingsStore.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        // The preview's masking comes from saved settings; the written file uses the dialog's own
        // masking choices later on.
        var masking = ReportMaskingPolicyMapper.FromSettings(appSettings);

        var preview = exporter.PrepareReportPreview(cards, transcriptMessages, masking);

        var aiAvailabilityService = Program.Services.GetRequiredService<IAiAvailabilityService>();
        // Sampled here for the dialog and the token estimate; the service is asked again when
        // deciding whether to synthesize.
        var aiAvailable = aiAvailabilityService.IsAvailable;
        // Built from the full message list, unlike the filtered preview transcript above.
        var chatTranscript = ChatTranscriptBuilder.Build(vm.ChatPanel.Messages);
        var synthesisInput = new ReportSynthesisInput(
            CurrentReportObjective(vm.SessionLoad),
            vm.FindingsPanel.Alignment,
            cards,
            chatTranscript);

        var fileDialogService = Program.Services.GetRequiredService<IFileDialogService>();
        var reportBuilder = new ReportBuilderDialogViewModel(
            settingsStore,
            fileDialogService,
            Program.Services.GetService<Microsoft.Extensions.Logging.ILogger<ReportBuilderDialogViewModel>>());
        // The builder's saved title, identity and engagement fields load before the dialog shows
        // them.
        await reportBuilder.LoadFromSettingsAsync(CancellationToken.None).ConfigureAwait(true);

        // No estimate is computed when AI is unavailable; 0 is passed instead.
        var estimatedInputTokens = aiAvailable
            ? ReportSynthesizer.EstimateInputTokens(synthesisInput)
            : 0;
        // The saved default token maps to its display name case-insensitively; a token missing
        // from the map falls back to "DOCX".
        var dialogViewModel = new ExportDialogViewModel(preview, masking, reportBuilder, aiAvailable, estimatedInputTokens)
        {
            SelectedFormat = FormatDisplayMap.GetValueOrDefault(appSettings.DefaultExportFormat, "DOCX"),
        };
        var dialog = new ExportDialog(dialogViewModel);
        ExportConfirmedEventArgs? confirmedArgs = null;
        // Only GenerateRequested records a choice; closing the dialog any other way leaves
        // confirmedArgs null and the export ends.
        dialogViewModel.GenerateRequested += (_, args) => confirmedArgs = args;
        await dialog.ShowDialog(this).ConfigureAwait(true);
        if (confirmedArgs is null)
        {
            return;
        }

        // Display name back to token; an unknown name falls back to markdown, matching the ".md"
        // extension fallback.
        var formatToken = FormatTokenMap.GetValueOrDefault(confirmedArgs.Format, "markdown");
        var extension = exporter.GetFileExtension(formatToken) ?? ".md";
        // Local date as yyyy-MM-dd plus the extension, formatted with invariant culture so the
        // digits and separators never follow the user's locale.
        var suggestedName = string.Create(
            CultureInfo.InvariantCulture,
            $"garneno-report-{timeProvider.GetLocalNow():yyyy-MM-dd}{extension}");
        // Label for the picker filter; any token not listed, markdown included, is labelled a
        // Markdown document.
        var fileTypeName = formatToken switch
        {
            "docx" => "Word document",
            "html" => "HTML document",
            "csv" => "CSV file",
            "garneno" => "Garneno bundle",
            _ => "Markdown document",
        };
        // A single filter whose pattern is the extension with a leading star, e.g. ".docx" becomes
        // "*.docx".
        IReadOnlyList<FilePickerFileType> fileTypes =
            [new FilePickerFileType(fileTypeName) { Patterns = ["*" + extension] }];
        var outputPath = await fileDialogService
            .SaveFileAsync("Save Report", suggestedName, fileTypes, CancellationToken.None)
            .ConfigureAwait(true);
        // A cancelled save picker ends the export before any synthesis or file work.
        if (outputPath is null)
        {
            return;
        }

        // An unknown template name falls back to the generic template key.
        var templateKey = TemplateKeyMap.GetValueOrDefault(confirmedArgs.Template, "generic");
        // Lists only the types switched on, so a map of two types with one true yields a one-item
        // list with that type's name.
        var maskingSummary = BuildMaskingSummary(confirmedArgs.MaskingOverrides);
        // Sections are matched case-insensitively by their dialog labels.
        var includeActivityLog = confirmedArgs.IncludedSections.Contains("Activity log", StringComparer.OrdinalIgnoreCase);
        var includeChatTranscript = confirmedArgs.IncludedSections.Contains("Chat transcript", StringComparer.OrdinalIgnoreCase);
        var includeExecutiveSummary = confirmedArgs.IncludedSections.Contains("Executive summary", StringComparer.OrdinalIgnoreCase);

        var auditLog = Program.Services.GetRequiredService<IAuditLog>();
        // Spread into a new array, so the report keeps the entries as they were here even if the
        // log grows during synthesis.
        IReadOnlyList<AuditEntry> auditEntries = includeActivityLog ? [.. auditLog.Entries] : [];
        string? auditTrailNote = null;
        // The note appears only when the activity log is included and the audit log reports
        // trimmed entries through IAuditCaptureDiagnostics.
        if (includeActivityLog
            && auditLog is IAuditCaptureDiagnostics diagnostics
            && diagnostics.SessionTrimmed > 0)
        {
            // With 500 entries kept and 120 trimmed, the note reads "the newest 500 entries are
            // shown; 120 older entries were dropped…".
            auditTrailNote = string.Create(
                CultureInfo.InvariantCulture,
                $"Partial listing: the newest {auditEntries.Count} entries are shown; {diagnostics.SessionTrimmed} older entries were dropped from the bounded in-memory view. The complete session record is in the audit log file on the analysis machine.");
        }

        IReadOnlyList<ChatTranscriptEntry> reportTranscript = includeChatTranscript ? chatTranscript : [];

        // Stays null when synthesis is skipped or cancelled; Compose then receives null.
        ReportSynthesisOutcome? synthesisOutcome = null;
        // Combines three inputs: the executive summary section, current AI availability and the
        // dialog's AI checkbox.
        if (ReportSynthesisCoordinator.ShouldSynthesize(
                includeExecutiveSummary,
                aiAvailabilityService.IsAvailable,
                confirmedArgs.SynthesizeWithAi))
        {
            var synthesizer = Program.Services.GetRequiredService<IReportSynthesizer>();
            var presenter = Program.Services.GetRequiredService<ILongOperationPresenter>();
            try
            {
                await presenter.RunAsync<ReportSynthesisStage>(
                        "Synthesizing report conclusions",
                        "Executive summary + Resulting Findings",
                        FormatSynthesisProgress,
                        async (progress, cancellationToken) =>
                        {
                            // One stage with zero counts, which FormatSynthesisProgress renders as
                            // an indeterminate bar.
                            progress.Report(new OperationProgress<ReportSynthesisStage>(
                                ReportSynthesisStage.Synthesizing, string.Empty, 0, 0, 0, 0, 0, TimeSpan.Zero, null));
                            // The lambda assigns the outer variable, which is how the outcome
                            // leaves the presenter's run.
                            synthesisOutcome = await ReportSynthesisCoordinator
                                .RunAsync(synthesizer, synthesisInput, cancellationToken)
                                .ConfigureAwait(true);
                        },
                        CancellationToken.None)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancelling the progress run discards any outcome; the export continues with
                // null.
                synthesisOutcome = null;
            }

            // A synthesis failure becomes a findings warning and does not stop the export.
            if (synthesisOutcome?.FailureWarning is { } failureWarning)
            {
                vm.FindingsPanel.AddWarnings([(AnalysisWarning)failureWarning]);
            }
        }

        // Merges the synthesis outcome with the builder's own summary, honouring whether the
        // summary section was chosen.
        var (executiveSummary, resultingCards) = ReportSynthesisCoordinator.Compose(
            synthesisOutcome,
            reportBuilder.BuildExecutiveSummary(),
            includeExecutiveSummary);
        var includeTimelineChart = confirmedArgs.IncludedSections.Contains("Timeline chart", StringComparer.OrdinalIgnoreCase);
        // The chart spec is included only when its section was picked.
        var timelineChart = includeTimelineChart ? vm.TimelinePanel.ExportChartSpec : null;

        // Usage comes from the audit log and may be null, in which case no cost is estimated.
        var usage = await ReportUsageAggregator
            .FromAuditLogAsync(auditLog, CancellationToken.None)
            .ConfigureAwait(true);
        // Cost is added only when usage exists and the builder's IncludeEstimatedCosts is on; the
        // ledger and pricing resolver are optional and passed as null if not registered.
        if (usage is not null && reportBuilder.IncludeEstimatedCosts)
        {
            var cost = ReportCostEstimateBuilder.Build(
                Program.Services.GetService<ITokenLedger>(),
                Program.Services.GetService<IModelPricingResolver>());
            if (cost is not null)
            {
                // A with-expression copy, so the usage record itself stays unchanged.
                usage = usage with { EstimatedCost = cost };
            }
        }

        var summaryCoordinator = Program.Services.GetRequiredService<IFindingsSummaryCoordinator>();
        // A new Guid per export gives each written report a distinct id.
        var report = new SessionReport(
            Guid.NewGuid(),
            timeProvider.GetLocalNow(),
            templateKey,
            vm.CurrentSources,
            cards,
            Array.Empty<ReportedIssue>(),
            maskingSummary)
        {
            AuditEntries = auditEntries,
            AuditTrailNote = auditTrailNote,
            ChatTranscript = reportTranscript,
            Provenance = vm.SessionLoad.ActiveProvenance,
            Title = reportBuilder.BuildTitle(),
            ExecutiveSummary = executiveSummary,
            Identity = reportBuilder.BuildIdentity(),
            Engagement = reportBuilder.BuildEngagement(),
            ResultingCards = resultingCards,
            InitialCards = InitialFindingsSelector.SelectInitialCards(vm.FindingsPanel.FirstPassCards, cards),
            Alignment = vm.FindingsPanel.Alignment,
            TimelineChart = timelineChart,
            AnalysisWarnings = [.. vm.FindingsPanel.Warnings],
            Usage = usage,
            Digest = summaryCoordinator.CurrentDigest,
            SessionSummary = summaryCoordinator.Current is { } currentSummary
                ? new ReportSessionSummary(currentSummary, summaryCoordinator.State == FindingsSummaryState.Stale)
                : null,
        };
        // The file is masked with the dialog's overrides, not the settings-derived policy used for
        // the preview.
        var exportMasking = new ReportMaskingPolicy(confirmedArgs.MaskingOverrides, null);

        try
        {
            // FileMode.Create replaces an existing file at the picked path, and FileShare.None
            // keeps others out while it is written.
            await using var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await exporter
                .ExportAsync(formatToken, report, stream, exportMasking, CancellationToken.None)
                .ConfigureAwait(true);
            if (_logger != null)
            {
                LogReportExported(_logger, outputPath);
            }
            vm.FileOperationToast.ShowSuccess($"Report exported to '{outputPath}'.");
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            if (_logger != null)
            {
                LogExportFailed(_logger, ex, outputPath);
            }
            var message = $"Could not export the report to '{outputPath}': {ex.Message}";
            // The failure is also kept in the findings panel with the path and the exception
            // message.
            vm.FindingsPanel.AddWarnings([(AnalysisWarning)message]);
            // With no open sources, the message is also shown as the empty-state alert.
            if (!vm.SourceSidebar.HasOpenSources)
            {
                vm.SessionLoad.EmptyStateAlert = message;
            }
        }
    }

    private async void OnRecoveryOfferReady(object? sender, RecoveryOfferReadyEventArgs e)
    {
        // The sender must be the view model itself, which is passed on to resolve the offer.
        if (sender is not MainWindowViewModel vm)
        {
            return;
        }

        try
        {
            // A visible window shows the offer now; otherwise it waits for Opened so the dialog
            // appears over the shown window.
            if (IsVisible)
            {
                await ShowRecoveryOfferAsync(vm, e.Offer).ConfigureAwait(true);
                return;
            }

            // Deferred path: the subscription returns immediately and the offer is shown once the
            // window opens.
            Opened += (_, _) => _ = ShowRecoveryOfferAsync(vm, e.Offer);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            if (_logger != null)
            {
                LogRestoreOfferFailed(_logger, ex);
            }
        }
    }
}
