/*
 * Builds the main window's command catalogue by filling a GarnenoCommandRegistry with
 * GarnenoCommandEntry objects. RegisterAll checks its two arguments and clears the registry, then
 * calls nine private group methods in a fixed order. Each group method does nothing but call
 * Register with an object initializer. Entries that can run carry a CommandResolver lambda, and
 * some also carry a GatingPredicate or DescriptionResolver; all of these capture vm and read it
 * only when they are invoked. The registry passed in and the captured view model are the only
 * state the methods share, and entries without a resolver carry catalogue text and scope alone.
 */
using Garneno.App.ViewModels;

namespace Garneno.App.Commands;

/// <summary>
/// Enrolls every existing <see cref="MainWindowViewModel"/> command into the <see cref="GarnenoCommandRegistry"/>.
/// Every <see cref="GarnenoCommandEntry.CommandResolver"/> is one literal <c><![CDATA[vm.X]]></c> expression, so a renamed or
/// removed VM command is a compile error right here instead of a silently dead palette entry.
/// </summary>
internal static class MainWindowCommandRegistrations
{
    /// <summary>Registers every main-window command into <paramref name="registry"/>.</summary>
    internal static void RegisterAll(GarnenoCommandRegistry registry, MainWindowViewModel vm)
    {
        // Both arguments are checked before the registry is touched, so a null argument leaves any
        // existing catalogue as it was.
        ArgumentNullException.ThrowIfNull(registry);
        // vm must be non-null here because every resolver, predicate and description lambda below
        // captures it and dereferences it only later, when invoked. A null vm passed through would
        // otherwise surface far from this call, inside some unrelated palette action.
        ArgumentNullException.ThrowIfNull(vm);
        // Clearing comes first so that the entries registered below are the only ones the registry
        // holds afterwards. A second call rebuilds the catalogue instead of adding the same Ids
        // again.
        registry.Clear();

        // The groups run in a fixed order, so entries are registered in this order. No two entries
        // in any group share an Id. A new Id must stay distinct from every group, not only its
        // own.
        RegisterFileCommands(registry, vm);
        // Settings and view entries come right after the file entries. Among them is palette.open,
        // whose resolver returns vm.OpenCommandPaletteCommand, so the palette's own opener sits in
        // the same registry as everything else.
        RegisterSettingsAndViewCommands(registry, vm);
        // In the analyze and help group, only the two analyze entries have a gating predicate.
        // Help Contents and About share one command.
        RegisterAnalyzeAndHelpCommands(registry, vm);
        // Banner and status entries reach into nested view models. The seven update entries go
        // through vm.UpdateNotifications with ?., so their resolvers can return null.
        RegisterBannerAndStatusCommands(registry, vm);
        // The session group is the largest. Besides Session-category entries it holds the Raw
        // Viewer and Read entries and the captured-syslog analysis entry, so its name covers more
        // than one Category.
        RegisterSessionCommands(registry, vm);
        // Every resolver in the findings group goes through vm.FindingsPanel.
        RegisterFindingsCommands(registry, vm);
        // Both chat entries that have a resolver go through vm.ChatPanel.
        RegisterChatCommands(registry, vm);
        // Explorer entries mostly resolve through vm.LogExplorerPanel. The time jump is the
        // exception and goes through vm.ReadPanel.LogExplorer.
        RegisterExplorerCommands(registry, vm);
        // The remaining panels come last: timeline, network flows, activity, analytics, syslog,
        // audit log and config, each with its own Category.
        RegisterOtherPanelCommands(registry, vm);
    }

    /// <summary>
    /// Registers thirteen File-category entries. They are: project create, open and save; three
    /// recent-list entries with Item scope and no resolver; three log-loading entries that share
    /// one DisabledReason; session close and report export, gated by predicates; and Exit. The
    /// gestures claimed here are Ctrl+N, Ctrl+O, Ctrl+S, Ctrl+Shift+O, Ctrl+Shift+D and Alt+F4.
    /// </summary>
    private static void RegisterFileCommands(GarnenoCommandRegistry registry, MainWindowViewModel vm)
    {
        // Each resolver is a lambda that captures vm. The command is read when the lambda runs,
        // not when it is registered, so a command property replaced later on the view model is
        // still picked up.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.newProject",
            Title = "New Project",
            Category = "File",
            Gesture = "Ctrl+N",
            CommandResolver = () => vm.NewProjectCommand
        });
        // Open Project carries Ctrl+O, while Open Logs below carries Ctrl+Shift+O. Only the Shift
        // modifier separates the two bindings, so neither gesture may be reused for another entry.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.openProject",
            Title = "Open Project…",
            Category = "File",
            Gesture = "Ctrl+O",
            CommandResolver = () => vm.OpenProjectCommand
        });
        // This entry has a Scope but no CommandResolver. It carries only title, category and scope
        // here, and nothing in this file runs it.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.openRecent.item",
            Title = "Open Recent Project",
            Category = "File",
            Scope = GarnenoCommandScope.Item
        });
        // Clear Recent Projects has the same Item scope and missing resolver as the entry above.
        // Only its Id and Title differ.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.openRecent.clear",
            Title = "Clear Recent Projects",
            Category = "File",
            Scope = GarnenoCommandScope.Item
        });
        // Of the three recent-list entries, only this one has a Description. It carries palette
        // text about logs, archives and folders even though it has no resolver.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.openRecent.source",
            Title = "Open Recent Source",
            Category = "File",
            Description = "Re-open a set of logs, an archive, or a folder you analyzed before.",
            Scope = GarnenoCommandScope.Item
        });
        // This entry has no GatingPredicate, so its DisabledReason is only the text shown when the
        // resolved command itself reports that it cannot run.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.saveProject",
            Title = "Save Project",
            Category = "File",
            Gesture = "Ctrl+S",
            CommandResolver = () => vm.SaveProjectCommand,
            DisabledReason = "No project is open — use Save Project As… or open one first."
        });
        // Save Project As has no gesture and no DisabledReason. Only Save Project holds Ctrl+S, so
        // a shortcut added here must differ from that one.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.saveProjectAs",
            Title = "Save Project As…",
            Category = "File",
            CommandResolver = () => vm.SaveProjectAsCommand
        });
        // The search aliases let the palette find this entry by file type, for example "pcapng" or
        // "tgz", even though neither word appears in the title.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.openFiles",
            Title = "Open Logs…",
            Category = "File",
            IconGlyph = "📄",
            Description = "Log files, packet captures, or a support archive (.tgz, .zip) — Garneno detects the type.",
            Gesture = "Ctrl+Shift+O",
            SearchAliases = new[] { "archive", "tgz", "tar.gz", "zip", "tsf", "bundle", "capture", "pcap", "pcapng" },
            CommandResolver = () => vm.OpenFilesCommand,
            DisabledReason = "A load is already in progress."
        });
        // Open Folder has the same DisabledReason text, word for word, as Open Logs and Paste Log
        // Text. Each is a separate literal, so rewording one entry leaves the other two unchanged.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.openFolder",
            Title = "Open Folder…",
            Category = "File",
            IconGlyph = "📁",
            Description = "Recursively load every log-like file in a directory.",
            Gesture = "Ctrl+Shift+D",
            CommandResolver = () => vm.OpenFolderCommand,
            DisabledReason = "A load is already in progress."
        });
        // Paste Log Text has an icon and a description but no gesture and no search aliases. It is
        // the only one of the three loading entries without a shortcut.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.pasteLogText",
            Title = "Paste Log Text",
            Category = "File",
            IconGlyph = "📋",
            Description = "Ingest log text from the clipboard as a session source.",
            CommandResolver = () => vm.PasteLogTextCommand,
            DisabledReason = "A load is already in progress."
        });
        // This entry has both a GatingPredicate and a DisabledReason. The predicate reads
        // vm.HasSession each time it is evaluated, so it follows the live session state.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.closeSession",
            Title = "Close Session",
            Category = "File",
            Description = "Clear the current analysis session and return to the empty state.",
            CommandResolver = () => vm.CloseSessionWithConfirmCommand,
            GatingPredicate = () => vm.HasSession,
            DisabledReason = "No session is loaded."
        });
        // The predicate reads vm.CanExportReport live. The DisabledReason text describes the
        // condition under which that property is false.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.exportReport",
            Title = "Export Report…",
            Category = "File",
            Description = "Export the analysis report to a file.",
            CommandResolver = () => vm.ExportReportCommand,
            GatingPredicate = () => vm.CanExportReport,
            DisabledReason = "Export needs a loaded session or findings, with no load or analysis still running."
        });
        // Alt+F4 is marked system-provided because the window manager already handles that key.
        // The entry advertises the shortcut rather than binding it.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "file.exit",
            Title = "Exit",
            Category = "File",
            Gesture = "Alt+F4",
            GestureIsSystemProvided = true,
            CommandResolver = () => vm.ExitCommand
        });
    }

    /// <summary>
    /// Registers ten entries: Settings under the Edit category, three theme choices, three zoom
    /// steps reached through vm.Zoom, the View-scoped Find in Panel, the command palette entry, and
    /// the Item-scoped guided-workflow start under Workflows. The zoom resolvers read vm.Zoom
    /// without ?., so Zoom must be non-null whenever one of them runs.
    /// </summary>
    private static void RegisterSettingsAndViewCommands(GarnenoCommandRegistry registry, MainWindowViewModel vm)
    {
        // OemComma is the Avalonia key name for the comma key, so this gesture reads as Ctrl+,.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "settings.open",
            Title = "Settings",
            Category = "Edit",
            IconGlyph = "⚙",
            Gesture = "Ctrl+OemComma",
            CommandResolver = () => vm.OpenSettingsCommand
        });
        // All three theme entries share vm.SetThemeCommand and differ only in CommandParameter.
        // The strings "system", "dark" and "light" are passed through to that command as they
        // stand.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "view.theme.system",
            Title = "Theme: System Default",
            Category = "View",
            CommandResolver = () => vm.SetThemeCommand,
            CommandParameter = "system"
        });
        // Dark differs from the system entry above only in Id, Title and parameter string. Worked
        // case: choosing this entry resolves vm.SetThemeCommand and supplies CommandParameter
        // "dark".
        registry.Register(new GarnenoCommandEntry
        {
            Id = "view.theme.dark",
            Title = "Theme: Dark",
            Category = "View",
            CommandResolver = () => vm.SetThemeCommand,
            CommandParameter = "dark"
        });
        // Light is the last of the three theme values. A fourth theme needs another entry with its
        // own Id and parameter string, because the set of strings is written out here one entry at
        // a time.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "view.theme.light",
            Title = "Theme: Light",
            Category = "View",
            CommandResolver = () => vm.SetThemeCommand,
            CommandParameter = "light"
        });
        // The alternate gesture is the numeric-keypad key. With it, both the main-row plus key and
        // the keypad plus key zoom in.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "view.zoomIn",
            Title = "Zoom In",
            Category = "View",
            Gesture = "Ctrl+OemPlus",
            AlternateGestures = new[] { "Ctrl+Add" },
            CommandResolver = () => vm.Zoom.ZoomInCommand
        });
        // Ctrl+Subtract is the keypad minus key and sits beside the main-row OemMinus.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "view.zoomOut",
            Title = "Zoom Out",
            Category = "View",
            Gesture = "Ctrl+OemMinus",
            AlternateGestures = new[] { "Ctrl+Subtract" },
            CommandResolver = () => vm.Zoom.ZoomOutCommand
        });
        // D0 is the top-row digit zero. NumPad0 is the same reset from the keypad.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "view.zoomReset",
            Title = "Reset Zoom",
            Category = "View",
            Gesture = "Ctrl+D0",
            AlternateGestures = new[] { "Ctrl+NumPad0" },
            CommandResolver = () => vm.Zoom.ResetZoomCommand
        });
        // Ctrl+F is declared with View scope and no resolver. The gesture is listed here, but the
        // panel in view supplies the behaviour.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "view.findInPage",
            Title = "Find in Panel",
            Category = "View",
            Scope = GarnenoCommandScope.View,
            Gesture = "Ctrl+F"
        });
        // The palette entry resolves to vm.OpenCommandPaletteCommand with Ctrl+K. Because
        // Ctrl+Shift+K is not used anywhere in the catalogue, only the plain Ctrl+K binding
        // belongs to the palette.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "palette.open",
            Title = "Command Palette…",
            Category = "View",
            Description = "Search and run any Garneno command from the keyboard.",
            Gesture = "Ctrl+K",
            CommandResolver = () => vm.OpenCommandPaletteCommand
        });
        // This entry has a DisabledReason but no resolver or predicate. The reason is only
        // catalogue text for this Item-scoped entry.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "workflow.start",
            Title = "Start Guided Workflow",
            Category = "Workflows",
            Scope = GarnenoCommandScope.Item,
            DisabledReason = "Workflows are disabled while a load is in progress."
        });
    }

    /// <summary>
    /// Registers seven entries. They are: two analyze flows gated on vm.CanStartNewAnalysisFlow;
    /// Help Contents and About, which both resolve to vm.OpenHelpCommand; the test runner; the
    /// update check; and the diagnostics export. F1 and Ctrl+Shift+R are the gestures claimed here.
    /// </summary>
    private static void RegisterAnalyzeAndHelpCommands(GarnenoCommandRegistry registry, MainWindowViewModel vm)
    {
        // Both analyze entries gate on vm.CanStartNewAnalysisFlow and share one DisabledReason, so
        // changing that property affects both together.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "analyze.windowsDump",
            Title = "Analyze Windows Dump…",
            Category = "Analyze",
            IconGlyph = "💥",
            Description = "Find and analyze Windows blue-screen and live-kernel crash dumps.",
            CommandResolver = () => vm.AnalyzeWindowsDumpCommand,
            GatingPredicate = () => vm.CanStartNewAnalysisFlow,
            DisabledReason = "Close the current session to start a different analysis."
        });
        // The OS event-log entry matches the dump entry above in its predicate and its
        // DisabledReason. Only the Id, Title, icon, Description and resolved command differ.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "analyze.osEventLogs",
            Title = "Analyze OS Event Logs…",
            Category = "Analyze",
            IconGlyph = "🖥",
            Description = "Scan Windows / Linux / macOS event logs for issues.",
            CommandResolver = () => vm.AnalyzeOsEventLogsCommand,
            GatingPredicate = () => vm.CanStartNewAnalysisFlow,
            DisabledReason = "Close the current session to start a different analysis."
        });
        // F1 is the only gesture in the catalogue with no modifier. This entry sets no
        // CommandParameter, and that is what separates it from help.about, which resolves the same
        // command.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "help.contents",
            Title = "Help Contents",
            Category = "Help",
            Gesture = "F1",
            CommandResolver = () => vm.OpenHelpCommand
        });
        // Ctrl+Shift+R is bound to the test runner. Any new shortcut must avoid it and the other
        // Ctrl+Shift gestures in this file: O, D, L and F.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "help.testRunner",
            Title = "Test Runner",
            Category = "Help",
            Gesture = "Ctrl+Shift+R",
            CommandResolver = () => vm.OpenTestRunnerCommand
        });
        // No predicate is given here, so the message about the update service is shown whenever
        // the resolved command reports it cannot run.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "help.checkForUpdates",
            Title = "Check for Updates…",
            Category = "Help",
            CommandResolver = () => vm.CheckForUpdatesMenuCommand,
            DisabledReason = "Update checks are unavailable — the update service was not wired at startup."
        });
        // About reuses vm.OpenHelpCommand with the parameter "About". It resolves to the same
        // command object as Help Contents and differs only in the argument.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "help.about",
            Title = "About Garneno for Veeam",
            Category = "Help",
            CommandResolver = () => vm.OpenHelpCommand,
            CommandParameter = "About"
        });
        // Export Diagnostics sits in the Help category although its Id starts with diagnostics.
        // Every entry sets its Id prefix and its Category independently, so the two need not
        // match.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "diagnostics.export",
            Title = "Export Diagnostics…",
            Category = "Help",
            CommandResolver = () => vm.ExportDiagnosticsCommand
        });
    }

    /// <summary>
    /// Registers ten entries for banners, toasts and status lines. Two AI entries resolve directly
    /// on vm, seven update entries reach vm.UpdateNotifications through ?., and one entry dismisses
    /// the file-operation toast. Every update entry carries a DisabledReason; the two AI entries
    /// and the toast entry carry none.
    /// </summary>
    private static void RegisterBannerAndStatusCommands(GarnenoCommandRegistry registry, MainWindowViewModel vm)
    {
        // Both AI entries use the AI category and resolve straight on vm, with neither a gating
        // predicate nor a DisabledReason, unlike the update entries that follow.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "ai.openSettings",
            Title = "Set up AI (Settings → AI)",
            Category = "AI",
            CommandResolver = () => vm.OpenAiSettingsCommand
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "ai.dismissBanner",
            Title = "Dismiss AI-off Banner",
            Category = "AI",
            CommandResolver = () => vm.DismissAiOffBannerCommand
        });
        // UpdateNotifications is accessed with ?., so this resolver returns null when that view
        // model is absent. The DisabledReason wording covers that case.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "updates.openSettings",
            Title = "Open Update Settings",
            Category = "Updates",
            CommandResolver = () => vm.UpdateNotifications?.OpenUpdateCheckSettingsCommand,
            DisabledReason = "Update checks are unavailable — the update service was not wired at startup."
        });
        // Acknowledging the disclosure uses the same DisabledReason sentence as
        // updates.openSettings and help.checkForUpdates. The three share wording about the update
        // service not being wired, but each holds its own copy of the literal.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "updates.dismissDisclosure",
            Title = "Acknowledge Update-check Disclosure",
            Category = "Updates",
            CommandResolver = () => vm.UpdateNotifications?.DismissDisclosureCommand,
            DisabledReason = "Update checks are unavailable — the update service was not wired at startup."
        });
        // From here on, the update entries' DisabledReason texts describe what is currently
        // offered or showing, not the update service as a whole.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "updates.releaseNotes",
            Title = "Open Release Notes",
            Category = "Updates",
            CommandResolver = () => vm.UpdateNotifications?.OpenReleaseNotesCommand,
            DisabledReason = "No update is currently offered."
        });
        // The ?. short-circuits the whole chain. When UpdateNotifications is null, Upgrade is
        // never read and the resolver yields null instead of throwing.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "updates.upgradeNow",
            Title = "Upgrade Now",
            Category = "Updates",
            CommandResolver = () => vm.UpdateNotifications?.Upgrade.UpgradeNowCommand,
            DisabledReason = "Self-install upgrades are unavailable on this install."
        });
        // Download Update resolves directly on UpdateNotifications, while Upgrade Now above goes
        // one level deeper through its Upgrade member.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "updates.download",
            Title = "Download Update",
            Category = "Updates",
            CommandResolver = () => vm.UpdateNotifications?.DownloadUpdateCommand,
            DisabledReason = "No update download is currently offered."
        });
        // The toast dismissal and the status dismissal below each name, in their DisabledReason,
        // the specific item that must be showing.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "updates.dismissToast",
            Title = "Dismiss Update Toast",
            Category = "Updates",
            CommandResolver = () => vm.UpdateNotifications?.DismissUpdateToastCommand,
            DisabledReason = "No update toast is showing."
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "updates.clearStatus",
            Title = "Dismiss Update-check Status",
            Category = "Updates",
            CommandResolver = () => vm.UpdateNotifications?.ClearStatusMessageCommand,
            DisabledReason = "No update-check status is showing."
        });
        // This entry goes through vm.FileOperationToast without ?., so that property must be
        // non-null whenever the resolver runs. Its category is File even though it is registered
        // in this group.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "toast.dismissFileOperation",
            Title = "Dismiss File-operation Toast",
            Category = "File",
            CommandResolver = () => vm.FileOperationToast.DismissCommand
        });
    }

    /// <summary>
    /// Registers, in this order: session entries resolved through vm.SessionLoad or directly on vm;
    /// the Raw Viewer search entries; the Read tab entries; and the captured-syslog analysis entry.
    /// Every vm.SessionLoad resolver dereferences SessionLoad without ?., so it must be non-null
    /// when one of them runs. Many entries here are View- or Item-scoped with no resolver.
    /// </summary>
    private static void RegisterSessionCommands(GarnenoCommandRegistry registry, MainWindowViewModel vm)
    {
        // The description is built from two literals joined with +, which the compiler folds into
        // one constant string.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "session.toggleObjectiveEditor",
            Title = "Edit investigation objective",
            Category = "Session",
            IconGlyph = "🎯",
            Description =
                "Open the objective editor on the session chip. Saving applies it to your next analysis and to " +
                "chat from your next message on.",
            CommandResolver = () => vm.SessionLoad.ToggleObjectiveEditorCommand
        });
        // Saving and cancelling an objective edit are View-scoped yet still have resolvers. Most
        // other View-scoped entries in the catalogue have none.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "session.applyObjective",
            Title = "Save Investigation Objective",
            Category = "Session",
            Description = "Commit the objective editor's draft.",
            Scope = GarnenoCommandScope.View,
            CommandResolver = () => vm.SessionLoad.ApplyObjectiveCommand
        });
        // Cancel pairs with the save entry above. Both resolve through vm.SessionLoad, and neither
        // has a gating predicate or a DisabledReason.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "session.cancelObjectiveEdit",
            Title = "Cancel Objective Edit",
            Category = "Session",
            Description = "Discard the objective editor's draft and keep the current objective.",
            Scope = GarnenoCommandScope.View,
            CommandResolver = () => vm.SessionLoad.CancelObjectiveEditCommand
        });
        // This entry resolves through vm.SessionLoad, not vm.FindingsPanel. A different command is
        // registered as findings.retryAiAssessment.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "session.rerunFirstPass",
            Title = "Re-run First Pass",
            Category = "Session",
            CommandResolver = () => vm.SessionLoad.RetryAiAssessmentCommand,
            DisabledReason = "Available once a session with an objective is loaded and idle."
        });
        // Clearing the objective has no DisabledReason. Re-run First Pass, above, does state a
        // condition: a loaded, idle session with an objective.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "session.clearObjective",
            Title = "Clear Investigation Objective",
            Category = "Session",
            CommandResolver = () => vm.SessionLoad.ClearObjectiveCommand
        });
        // The predicate reads vm.IsLoading, so Stop Load can be chosen only while a load is in
        // flight.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "session.stopLoad",
            Title = "Stop Load",
            Category = "Session",
            Description = "Cancel the in-flight file load. Already-loaded sources stay open.",
            CommandResolver = () => vm.StopLoadCommand,
            GatingPredicate = () => vm.IsLoading,
            DisabledReason = "No load is in flight."
        });
        // Assigning a timezone is Item-scoped and has no resolver, while Confirm Source Timezones
        // below is View-scoped. The two differ in scope as well as in title.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "session.assignTimezone",
            Title = "Assign Timezone…",
            Category = "Session",
            Scope = GarnenoCommandScope.Item
        });
        // This entry has an icon and a Description but no resolver, so title, icon, description
        // and scope are everything the catalogue defines for it.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "session.confirmTimezones",
            Title = "Confirm Source Timezones…",
            Category = "Session",
            IconGlyph = "⏱",
            Description = "Pick the real timezone for each source. Garneno re-reads their timestamps in that zone.",
            Scope = GarnenoCommandScope.View
        });
        // The NetScaler trace conversion sets only Id, Title, Category and Item scope. It has no
        // gesture, description or resolver.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "session.convertNetScalerTrace",
            Title = "Convert with Wireshark's editcap",
            Category = "Session",
            Scope = GarnenoCommandScope.Item
        });
        // Open Log File uses the same icon as file.openFiles but is Item-scoped, belongs to
        // Session, and has no resolver, so the two entries are unrelated in the registry.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "session.openLogFile",
            Title = "Open Log File…",
            Category = "Session",
            IconGlyph = "📄",
            Description = "View the source's original on-disk file in the raw log viewer.",
            Scope = GarnenoCommandScope.Item
        });
        // Category, not the Id prefix, names this entry's group. The Id starts with sidebar, but
        // the Category is Session.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "sidebar.clearFilter",
            Title = "Clear Open-Files Filter",
            Category = "Session",
            Scope = GarnenoCommandScope.View
        });
        // Every Raw Viewer entry from here through Expand Line is View-scoped, with no resolver,
        // gesture or description. They differ only in Id and Title.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "viewer.search.open",
            Title = "Viewer: Find in File",
            Category = "Raw Viewer",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "viewer.search.findNext",
            Title = "Viewer: Find Next",
            Category = "Raw Viewer",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "viewer.search.findPrev",
            Title = "Viewer: Find Previous",
            Category = "Raw Viewer",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "viewer.search.findAll",
            Title = "Viewer: Find All",
            Category = "Raw Viewer",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "viewer.search.close",
            Title = "Viewer: Close Search",
            Category = "Raw Viewer",
            Scope = GarnenoCommandScope.View
        });
        // Expand Line's Id does not contain the .search segment that the five viewer entries above
        // share, although its Category is the same.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "viewer.expandLine",
            Title = "Viewer: Show the Rest of This Line",
            Category = "Raw Viewer",
            Scope = GarnenoCommandScope.View
        });
        // Open Read Tab claims Ctrl+Shift+L and resolves straight on vm. The three display entries
        // after it resolve through vm.ReadPanel instead.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.openTab",
            Title = "Read: Open the Read Tab",
            Category = "Read",
            IconGlyph = "📖",
            Description = "Read and search your loaded log files with no AI involved.",
            Gesture = "Ctrl+Shift+L",
            CommandResolver = () => vm.OpenReadTabCommand
        });
        // The three Read view entries resolve through vm.ReadPanel on every call. ReadPanel must
        // be non-null when they run, because no ?. guards them.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.showFile",
            Title = "Read: Show the File",
            Category = "Read",
            Description = "The file exactly as it is on disk — every byte, nothing parsed away.",
            CommandResolver = () => vm.ReadPanel.ShowFileCommand
        });
        // Each of the three Read display choices has its own command on ReadPanel. They do not
        // share one command with a parameter the way the theme and explorer view-mode entries do.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.showTable",
            Title = "Read: Show the Table",
            Category = "Read",
            Description = "Parsed lines from every loaded source, in sortable columns.",
            CommandResolver = () => vm.ReadPanel.ShowTableCommand
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.showMerged",
            Title = "Read: Show Merged Sources",
            Category = "Read",
            Description = "Every source interleaved in UTC order.",
            CommandResolver = () => vm.ReadPanel.ShowMergedCommand
        });
        // From Go to Line onward, most Read entries are View-scoped with no resolver. The
        // exceptions are read.setContext, which is Item-scoped, and read.findInFiles, which has a
        // resolver and a gesture.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.goToLine",
            Title = "Read: Go to Line",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.toggleWrap",
            Title = "Read: Wrap Long Lines",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        // The bookmark entries (toggle, next, previous, clear) and Copy Bookmarked Lines all carry
        // the read. Id prefix and the Read category.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.toggleBookmark",
            Title = "Read: Toggle Bookmark",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.nextBookmark",
            Title = "Read: Next Bookmark",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.prevBookmark",
            Title = "Read: Previous Bookmark",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.clearBookmarks",
            Title = "Read: Clear Bookmarks",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        // Copy Selected Lines and its with-numbers variant below are separate entries with their
        // own Ids, not one entry with a parameter.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.copyLines",
            Title = "Read: Copy Selected Lines",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.copyLinesWithNumbers",
            Title = "Read: Copy Selected Lines with Numbers",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.copyBookmarks",
            Title = "Read: Copy Bookmarked Lines",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.popOut",
            Title = "Read: Open in a Separate Window",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.dismissHint",
            Title = "Read: Dismiss the Hint",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        // Widening and narrowing the selected match form a View-scoped pair. The related context
        // entry, read.setContext, is Item-scoped instead.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.widenContext",
            Title = "Read: Widen the Selected Match",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.narrowContext",
            Title = "Read: Narrow the Selected Match",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.copyMatches",
            Title = "Read: Copy the Matches",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.setContext",
            Title = "Read: Show Context Around Matches",
            Category = "Read",
            Scope = GarnenoCommandScope.Item
        });
        // Ctrl+Shift+F is the cross-file search gesture. It is distinct from Ctrl+F, which is the
        // View-scoped Find in Panel.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.findInFiles",
            Title = "Read: Find in Files",
            Category = "Read",
            IconGlyph = "🔍",
            Description = "Search every loaded file at once.",
            Gesture = "Ctrl+Shift+F",
            CommandResolver = () => vm.FindInFilesCommand
        });
        // Stopping, clearing and stepping through cross-file results are View-scoped with no
        // resolver. Only starting the search, above, resolves to a command: vm.FindInFilesCommand.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.stopFindInFiles",
            Title = "Read: Stop the Cross-File Search",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.clearResults",
            Title = "Read: Clear the Cross-File Results",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.nextResult",
            Title = "Read: Next Result",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "read.prevResult",
            Title = "Read: Previous Result",
            Category = "Read",
            Scope = GarnenoCommandScope.View
        });
        // This entry is registered under the Session category but resolves through
        // vm.SyslogStatus. The syslog save entry at the end of the file uses the same path.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "syslog.analyzeCaptured",
            Title = "Analyze Received Syslog",
            Category = "Session",
            CommandResolver = () => vm.SyslogStatus.AnalyzeCapturedCommand,
            DisabledReason = "No live-syslog lines have been captured."
        });
    }

    /// <summary>
    /// Registers the Findings-category entries, plus warningDetail.openRow, whose Id prefix
    /// differs. Every resolver here dereferences vm.FindingsPanel without ?., so FindingsPanel must
    /// be non-null when any of them runs. SummaryStrip, one level further down, is the only
    /// optional step.
    /// </summary>
    private static void RegisterFindingsCommands(GarnenoCommandRegistry registry, MainWindowViewModel vm)
    {
        // Copy All Findings has no DisabledReason and no predicate. Copy Analysis Warnings, below,
        // is set up the same way.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.copyAll",
            Title = "Copy All Findings",
            Category = "Findings",
            IconGlyph = "📋",
            CommandResolver = () => vm.FindingsPanel.CopyAllFindingsCommand
        });
        // Running and stopping exhaustive analysis are separate commands on FindingsPanel. Their
        // DisabledReason texts state opposite conditions: running needs an idle session with AI
        // configured, while stopping needs an analysis already running.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.runExhaustive",
            Title = "Run Exhaustive Analysis…",
            Category = "Findings",
            IconGlyph = "🔎",
            Description = "Sweep the whole corpus for additional findings.",
            CommandResolver = () => vm.FindingsPanel.RunExhaustiveAnalysisCommand,
            DisabledReason = "Exhaustive analysis needs a loaded, idle session with AI configured."
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.stopExhaustive",
            Title = "Stop Exhaustive Analysis",
            Category = "Findings",
            CommandResolver = () => vm.FindingsPanel.StopExhaustiveCommand,
            DisabledReason = "No exhaustive analysis is running."
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.copyWarnings",
            Title = "Copy Analysis Warnings",
            Category = "Findings",
            CommandResolver = () => vm.FindingsPanel.CopyWarningsCommand
        });
        // Show Full Warning Detail is View-scoped. The next entry, warningDetail.openRow, is
        // Item-scoped and shares the Findings category despite its different Id prefix.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.showAllWarningDetail",
            Title = "Show Full Warning Detail",
            Category = "Findings",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "warningDetail.openRow",
            Title = "Open Skipped File",
            Category = "Findings",
            IconGlyph = "📄",
            Description = "View a skipped archive member's extracted file in the raw log viewer.",
            Scope = GarnenoCommandScope.Item
        });
        // DescriptionResolver returns null unless incomplete-analysis warnings are present. When
        // they are, it puts the notice in front of the same sentence as the static Description, so
        // the two texts stay in step.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.analyzeHeld",
            Title = "Analyze Loaded Logs",
            Category = "Findings",
            Description =
                "Start LILA's analysis at the selected depth — the first time anything from these logs is sent " +
                "to the AI.",
            // Sharpens only when the held set has incomplete-analysis caveats.
            DescriptionResolver = () => vm.FindingsPanel.HasIncompleteAnalysisWarnings
                ? $"{vm.FindingsPanel.IncompleteAnalysisNotice} Start LILA's analysis at the selected depth — the first " +
                  "time anything from these logs is sent to the AI."
                : null,
            CommandResolver = () => vm.FindingsPanel.AnalyzeHeldCommand,
            DisabledReason = "Nothing is held for analysis."
        });
        // The pre-analysis toggle is View-scoped and has no resolver, like the two depth choices
        // that follow.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.togglePreflight",
            Title = "Collapse / Reopen Pre-analysis Step",
            Category = "Findings",
            Description = "Put the pre-analysis step aside while you read the logs, or bring it back.",
            Scope = GarnenoCommandScope.View
        });
        // The two depth choices are separate View-scoped entries with no resolver, not one command
        // with a parameter, so this catalogue gives them nothing to run.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.depthFirstPass",
            Title = "Analyze Depth: First Pass",
            Category = "Findings",
            IconGlyph = "⚡",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.depthExhaustive",
            Title = "Analyze Depth: Exhaustive Sweep",
            Category = "Findings",
            IconGlyph = "🔎",
            Scope = GarnenoCommandScope.View
        });
        // This predicate uses the same visibility flag as the button, so the palette entry is
        // enabled exactly when that retry is shown.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.retryAiAssessment",
            Title = "Retry AI Assessment",
            Category = "Findings",
            IconGlyph = "🔁",
            Description = "Run the AI assessment that was skipped while no key was configured.",
            CommandResolver = () => vm.FindingsPanel.RetryAiAssessmentCommand,
            GatingPredicate = () => vm.FindingsPanel.IsRetryAiAssessmentVisible,
            DisabledReason = "No skipped AI assessment to retry."
        });
        // Close Findings Search is View-scoped. Each of the five Item-scoped entries that follow
        // acts on a single finding, citation, question or severity facet, going by their Titles.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.closeSearch",
            Title = "Close Findings Search",
            Category = "Findings",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.askLila",
            Title = "Ask LILA About This Finding",
            Category = "Findings",
            IconGlyph = "💬",
            Scope = GarnenoCommandScope.Item
        });
        // Copy Finding and Ask LILA About This Finding have icons. The jump, suggested-question
        // and severity entries after them do not.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.copyCard",
            Title = "Copy Finding",
            Category = "Findings",
            IconGlyph = "📋",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.jumpToCitation",
            Title = "Jump to Cited Line",
            Category = "Findings",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.askSuggested",
            Title = "Ask Suggested Question",
            Category = "Findings",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.severityFacet",
            Title = "Filter Findings by Severity",
            Category = "Findings",
            Scope = GarnenoCommandScope.Item
        });
        // SummaryStrip is accessed with ?., so the three summary entries resolve to null while no
        // summary strip exists.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.summaryRefresh",
            Title = "Refresh Session Summary",
            Category = "Findings",
            IconGlyph = "🔁",
            Description = "Regenerate LILA's pass-end findings summary over the current card set.",
            CommandResolver = () => vm.FindingsPanel.SummaryStrip?.RefreshSummaryCommand,
            DisabledReason = "The session summary can be refreshed once it is stale or failed, with AI " +
                             "available and no analysis running."
        });
        // The summary entries' DisabledReason conditions differ. Copying needs a produced summary,
        // AI on and a clipboard; asking needs only a produced summary and AI on; refreshing alone
        // mentions a stale or failed summary.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.summaryCopy",
            Title = "Copy Session Summary",
            Category = "Findings",
            IconGlyph = "📋",
            Description = "Copy LILA's read — narrative, coverage note and highlights — to the clipboard as " +
                          "Markdown.",
            CommandResolver = () => vm.FindingsPanel.SummaryStrip?.CopyNarrativeCommand,
            DisabledReason = "LILA's read can be copied once an analysis pass has produced a summary, AI is " +
                             "on, and a clipboard is available."
        });
        // This resolves to SummaryStrip.AskLilaAboutSummaryCommand. It is a different entry from
        // the Item-scoped findings.askLila, which has no resolver.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.summaryAskLila",
            Title = "Ask LILA About the Session Summary",
            Category = "Findings",
            IconGlyph = "💬",
            Description = "Continue in chat with LILA's read of this session as context.",
            CommandResolver = () => vm.FindingsPanel.SummaryStrip?.AskLilaAboutSummaryCommand,
            DisabledReason = "LILA's read can be taken to chat once an analysis pass has produced a summary " +
                             "and AI is on."
        });
        // The collapse toggle and the highlight jump close the summary set. Neither has a
        // resolver; the first is View-scoped and the second is Item-scoped.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.summaryToggle",
            Title = "Collapse or Expand LILA's Read",
            Category = "Findings",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "findings.summaryHighlight",
            Title = "Jump to Highlighted Finding",
            Category = "Findings",
            Scope = GarnenoCommandScope.Item
        });
    }

    /// <summary>
    /// Registers the chat entries. Only send and load-offered-as-source have resolvers, and both
    /// read vm.ChatPanel without ?., so ChatPanel must be non-null when either runs. Every other
    /// chat entry is View- or Item-scoped with no resolver.
    /// </summary>
    private static void RegisterChatCommands(GarnenoCommandRegistry registry, MainWindowViewModel vm)
    {
        // Chat has no predicate here. The DisabledReason is the text shown when SendCommand itself
        // reports it cannot run.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.send",
            Title = "Send Chat Message",
            Category = "Chat",
            CommandResolver = () => vm.ChatPanel.SendCommand,
            DisabledReason = "Chat needs AI configured and no send in flight."
        });
        // Attach is View-scoped with no resolver, as are the three chat-search entries after it.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.attach",
            Title = "Attach File to Chat",
            Category = "Chat",
            IconGlyph = "📎",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.searchPrevious",
            Title = "Previous Chat Search Match",
            Category = "Chat",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.searchNext",
            Title = "Next Chat Search Match",
            Category = "Chat",
            Scope = GarnenoCommandScope.View
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.closeSearch",
            Title = "Close Chat Search",
            Category = "Chat",
            Scope = GarnenoCommandScope.View
        });
        // Load Offered File as Source has a DisabledReason but no predicate, the same pairing as
        // chat.send above.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.loadOfferedAsSource",
            Title = "Load Offered File as Source",
            Category = "Chat",
            CommandResolver = () => vm.ChatPanel.LoadOfferedAsSourceCommand,
            DisabledReason = "No refused attachment is offered as a source."
        });
        // From Copy Chat Message through Remove Attachment, every entry is Item-scoped with no
        // resolver. They differ only in Id, Title and, for two of them, an icon.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.copyMessage",
            Title = "Copy Chat Message",
            Category = "Chat",
            IconGlyph = "📋",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.retry",
            Title = "Retry Chat Turn",
            Category = "Chat",
            IconGlyph = "🔁",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.jumpToOrigin",
            Title = "Jump to Handoff Origin",
            Category = "Chat",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.jumpToClaim",
            Title = "Jump to Verified Claim",
            Category = "Chat",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.saveArtifact",
            Title = "Save Chat Artifact…",
            Category = "Chat",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.redactAttachment",
            Title = "Redact Attachment…",
            Category = "Chat",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "chat.removeAttachment",
            Title = "Remove Attachment",
            Category = "Chat",
            Scope = GarnenoCommandScope.Item
        });
    }

    /// <summary>
    /// Registers the Log Explorer entries: applying and resetting filters, four view modes, CSV
    /// export, four Item-scoped entries including a filter preset, and the time jump. The resolvers
    /// read vm.LogExplorerPanel without ?., except Jump to Time, which reads
    /// vm.ReadPanel.LogExplorer.
    /// </summary>
    private static void RegisterExplorerCommands(GarnenoCommandRegistry registry, MainWindowViewModel vm)
    {
        // Applying and resetting filters resolve to two separate commands on LogExplorerPanel.
        // Neither has a DisabledReason.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.applyFilter",
            Title = "Apply Explorer Filters",
            Category = "Log Explorer",
            CommandResolver = () => vm.LogExplorerPanel.ApplyFilterCommand
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.resetFilters",
            Title = "Reset Explorer Filters",
            Category = "Log Explorer",
            CommandResolver = () => vm.LogExplorerPanel.ResetFiltersCommand
        });
        // The four view-mode entries share SetViewModeCommand and pass a LogViewMode enum value as
        // the parameter, not a string as the theme entries do.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.viewMode.raw",
            Title = "Explorer View: Raw",
            Category = "Log Explorer",
            CommandResolver = () => vm.LogExplorerPanel.SetViewModeCommand,
            CommandParameter = LogViewMode.Raw
        });
        // Worked case: explorer.viewMode.filtered resolves LogExplorerPanel.SetViewModeCommand and
        // supplies LogViewMode.Filtered. The raw entry above reaches the same command with
        // LogViewMode.Raw.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.viewMode.filtered",
            Title = "Explorer View: Filtered",
            Category = "Log Explorer",
            CommandResolver = () => vm.LogExplorerPanel.SetViewModeCommand,
            CommandParameter = LogViewMode.Filtered
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.viewMode.tabular",
            Title = "Explorer View: Tabular",
            Category = "Log Explorer",
            CommandResolver = () => vm.LogExplorerPanel.SetViewModeCommand,
            CommandParameter = LogViewMode.Tabular
        });
        // The four view-mode entries are written out one by one, not generated from LogViewMode. A
        // new enum member gets no palette entry until one is added here.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.viewMode.interleaved",
            Title = "Explorer View: Interleaved",
            Category = "Log Explorer",
            CommandResolver = () => vm.LogExplorerPanel.SetViewModeCommand,
            CommandParameter = LogViewMode.Interleaved
        });
        // CSV export resolves on LogExplorerPanel and, like the filter entries, has no
        // DisabledReason.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.exportCsv",
            Title = "Export Explorer Lines as CSV…",
            Category = "Log Explorer",
            CommandResolver = () => vm.LogExplorerPanel.ExportCsvCommand
        });
        // The Item-scoped entries from here through Copy Line have no resolver. Three of the four
        // have icons; the preset entry does not.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.applyPreset",
            Title = "Apply Workflow Filter Preset",
            Category = "Log Explorer",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.explainLine",
            Title = "Tell Me More About This Event",
            Category = "Log Explorer",
            IconGlyph = "✨",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.investigateLine",
            Title = "Investigate in Chat",
            Category = "Log Explorer",
            IconGlyph = "💬",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.copyLine",
            Title = "Copy Line",
            Category = "Log Explorer",
            IconGlyph = "📋",
            Scope = GarnenoCommandScope.Item
        });
        // Jump to Time resolves through vm.ReadPanel.LogExplorer, not vm.LogExplorerPanel like the
        // other Log Explorer entries.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "explorer.jumpToTime",
            Title = "Jump to Time (UTC)",
            Category = "Log Explorer",
            Description = "Jump the merged view to the first line at or after a UTC instant.",
            CommandResolver = () => vm.ReadPanel.LogExplorer.JumpToTimeCommand
        });
    }

    /// <summary>
    /// Registers the remaining panels: timeline, network flows, activity, analytics, syslog, audit
    /// log and config. Resolvers read vm.TimelinePanel, vm.PcapFlowsPanel, vm.AnalyticsPanel,
    /// vm.SyslogMonitor, vm.SyslogStatus and vm.AuditLogPanel without ?., so each must be non-null
    /// when its entry runs.
    /// </summary>
    private static void RegisterOtherPanelCommands(GarnenoCommandRegistry registry, MainWindowViewModel vm)
    {
        // The timeline entry uses one command with no parameter. The explorer view modes, by
        // contrast, pick a specific value.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "timeline.toggleDisplayMode",
            Title = "Toggle Timeline Display Mode",
            Category = "Timeline",
            CommandResolver = () => vm.TimelinePanel.ToggleDisplayModeCommand
        });
        // Asking about a flow observation is Item-scoped with no resolver, while Reset Flow
        // Filters below resolves through vm.PcapFlowsPanel. Both use the Network Flows category.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "flows.askLila",
            Title = "Ask LILA About This Observation",
            Category = "Network Flows",
            Scope = GarnenoCommandScope.Item
        });
        registry.Register(new GarnenoCommandEntry
        {
            Id = "flows.resetFilters",
            Title = "Reset Flow Filters",
            Category = "Network Flows",
            CommandResolver = () => vm.PcapFlowsPanel.ResetFiltersCommand
        });
        // Copying an activity row is the only Activity-category entry. It is Item-scoped with no
        // resolver.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "activity.copyRowJson",
            Title = "Copy Activity Row as JSON",
            Category = "Activity",
            Scope = GarnenoCommandScope.Item
        });
        // Run Analytics Query is the only Analytics-category entry. It resolves to
        // vm.AnalyticsPanel.RunSqlCommand with no DisabledReason.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "analytics.runSql",
            Title = "Run Analytics Query",
            Category = "Analytics",
            CommandResolver = () => vm.AnalyticsPanel.RunSqlCommand
        });
        // The description records that toggling the listener also persists the Syslog enabled
        // setting, not only the running state.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "syslog.toggleListener",
            Title = "Start/Stop Syslog Listener",
            Category = "Syslog",
            Description = "Toggle the live syslog listener; persists the Syslog enabled setting.",
            CommandResolver = () => vm.SyslogMonitor.ToggleListenerCommand
        });
        // Refreshing bindings, like the toggle above and the tail entries below, resolves through
        // vm.SyslogMonitor with neither a gating predicate nor a DisabledReason.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "syslog.refreshBindings",
            Title = "Refresh Network Bindings",
            Category = "Syslog",
            Description = "Re-snapshot the local interfaces the syslog listener can receive on.",
            CommandResolver = () => vm.SyslogMonitor.RefreshBindingsCommand
        });
        // Pause and resume share one entry and one command, as the slash in the Title shows. The
        // description names the counted backlog that builds while the tail is paused.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "syslog.pauseTail",
            Title = "Pause/Resume Live Tail",
            Category = "Syslog",
            Description = "Suspend the live tail; newer lines accumulate in a counted backlog.",
            CommandResolver = () => vm.SyslogMonitor.PauseTailCommand
        });
        // The description states that clearing the tail leaves the capture buffer and per-source
        // counts as they were.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "syslog.clearTail",
            Title = "Clear Live Tail",
            Category = "Syslog",
            Description = "Clear the live-tail view; the capture buffer and per-source counts are untouched.",
            CommandResolver = () => vm.SyslogMonitor.ClearTailCommand
        });
        // Save goes through vm.SyslogStatus, not vm.SyslogMonitor, which the other Syslog entries
        // in this group use.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "syslog.saveStream",
            Title = "Save Syslog Stream…",
            Category = "Syslog",
            Description = "Flush the disk spool and save the whole capture (all segments, in order) to one log file.",
            CommandResolver = () => vm.SyslogStatus.SaveStreamCommand,
            DisabledReason = "No disk-spooled syslog capture has any bytes to save."
        });
        // The audit-log export is the only Audit Log entry. It resolves through vm.AuditLogPanel
        // with no DisabledReason.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "audit.exportMarkdown",
            Title = "Export Audit Log as Markdown…",
            Category = "Audit Log",
            CommandResolver = () => vm.AuditLogPanel.ExportMarkdownCommand
        });
        // Revealing a secret is Item-scoped with no resolver, so the palette offers no way to run
        // it here.
        registry.Register(new GarnenoCommandEntry
        {
            Id = "config.revealSecret",
            Title = "Reveal Config Secret",
            Category = "Config",
            Scope = GarnenoCommandScope.Item
        });
    }
}
