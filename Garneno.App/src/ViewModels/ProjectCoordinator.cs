using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.Core.Models;
using Garneno.Projects;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Logging;

namespace Garneno.App.ViewModels;

/// <summary>
/// Project lifecycle owner: the File-menu project commands (New /
/// Open / Recent / Clear Recent / Save / Save As), the project↔session wiring
/// (capture the live sessions into a project on save, restore one on open),
/// and the bounded recent-projects list persisted in settings.
/// </summary>
public sealed partial class ProjectCoordinator : ObservableObject
{
    private readonly IFileDialogService _fileDialogService;
    private readonly IProjectManager _projectManager;
    private readonly ISettingsStore _settingsStore;
    // Re-loads an opened project's sources. Content stays a transient side car
    // — opening a project loads the original sources, not their extracted
    // content.
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task> _loadPaths;
    // Open-with-unsaved-work guard: the dirty signal and the discard
    // confirmation live in the composition root (App.axaml.cs), which owns every
    // session coordinator the snapshot spans.
    private readonly Func<SessionProjectSnapshot> _sessionSnapshot;
    private readonly ISessionReplaceConfirmer _sessionReplaceConfirmer;
    // Tears the replaced session down BEFORE the new project's sources load (13d).
    private readonly Action _closeSession;
    // The New Project action: launch this instance's own program path again —
    // a second full window.
    private readonly IProcessLauncher _processLauncher;
    // Surfaces a failure in a project command through the App's warning banner —
    // the same place the tab commands and project actions report.
    private readonly Action<string> _warningSink;
    // Unlike the shared warning sink, success confirmations still target the
    // always-visible footer toast, because a restored project can produce
    // success while the welcome-state Alert remains visible.
    private readonly FileOperationToastViewModel _successToast;
    // Session persistence: captures the current session into
    // ProjectDocument.Session at save time and hands loaded session state to
    // the restore callback. Null-safe — without them nothing is restored and
    // an empty session is saved.
    private readonly Func<ProjectSessionState>? _captureSessionState;
    private readonly Func<ProjectDocument, CancellationToken, Task<ProjectSessionRestoreResult>>? _restoreSessionState;
    private ProjectDocument? _currentProject;
    // Whether the current project was opened/saved with embedded sources — carried
    // across Save so the new save keeps the same form.
    private bool _currentProjectEmbedsLogs;

    private readonly Func<bool>? _refuseIfLoadInFlight;
    private readonly Func<bool> _hasOpenSources;
    private readonly Action<string> _emptyStateAlertSink;
    private readonly ILogger _logger;

    public string? CurrentProjectName => _currentProject?.Name;

    [ObservableProperty]
    private bool _hasRecentProjects;

    /// <summary>
    /// The File ▸ "Open Recent" submenu contents. Owned here so the project
    /// coordinator can rebuild it from settings after open/save/startup.
    /// </summary>
    public ObservableCollection<RecentProjectMenuItemViewModel> RecentProjectMenuItems { get; }
        = new ObservableCollection<RecentProjectMenuItemViewModel>();

    /// <summary>
    /// Raised once the user picked a Save As target; the host decides what to
    /// write and then calls <see cref="CompleteProjectSaveAsAsync"/>.
    /// </summary>
    public event EventHandler<ProjectSaveAsRequestedEventArgs>? ProjectSaveAsRequested;

    public ProjectCoordinator(
        IFileDialogService fileDialogService,
        IProjectManager projectManager,
        ISettingsStore settingsStore,
        Func<IReadOnlyList<string>, CancellationToken, Task> loadPaths,
        Func<SessionProjectSnapshot> sessionSnapshot,
        ISessionReplaceConfirmer sessionReplaceConfirmer,
        Action closeSession,
        IProcessLauncher processLauncher,
        Action<string> warningSink,
        Func<bool> hasOpenSources,
        Action<string> emptyStateAlertSink,
        FileOperationToastViewModel successToast,
        ILogger logger,
        Func<ProjectSessionState>? captureSessionState = null,
        Func<ProjectDocument, CancellationToken, Task<ProjectSessionRestoreResult>>? restoreSessionState = null,
        Func<bool>? refuseIfLoadInFlight = null)
    {
        ArgumentNullException.ThrowIfNull(fileDialogService);
        ArgumentNullException.ThrowIfNull(projectManager);
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(loadPaths);
        ArgumentNullException.ThrowIfNull(sessionSnapshot);
        ArgumentNullException.ThrowIfNull(sessionReplaceConfirmer);
        ArgumentNullException.ThrowIfNull(closeSession);
        ArgumentNullException.ThrowIfNull(processLauncher);
        ArgumentNullException.ThrowIfNull(warningSink);
        ArgumentNullException.ThrowIfNull(hasOpenSources);
        ArgumentNullException.ThrowIfNull(emptyStateAlertSink);
        ArgumentNullException.ThrowIfNull(successToast);
        ArgumentNullException.ThrowIfNull(logger);

        _fileDialogService = fileDialogService;
        _projectManager = projectManager;
        _settingsStore = settingsStore;
        _loadPaths = loadPaths;
        _sessionSnapshot = sessionSnapshot;
        _sessionReplaceConfirmer = sessionReplaceConfirmer;
        _closeSession = closeSession;
        _processLauncher = processLauncher;
        _warningSink = warningSink;
        _hasOpenSources = hasOpenSources;
        _emptyStateAlertSink = emptyStateAlertSink;
        _successToast = successToast;
        _captureSessionState = captureSessionState;
        _restoreSessionState = restoreSessionState;
        _refuseIfLoadInFlight = refuseIfLoadInFlight;
        _logger = logger;
    }

    private void SurfaceWarning(string message)
    {
        _warningSink(message);
        // With no sources open, the welcome-state alert also gets the message, because the banner
        // alone may not be where the user is looking.
        if (!_hasOpenSources())
            _emptyStateAlertSink(message);
    }

    /// <summary>
    /// Updates the ViewModel-side "Open Recent" source list that the File menu
    /// binds. Called after Open / Save and once at startup so the menu always
    /// reflects the persisted list.
    /// </summary>
    public void UpdateRecentProjects(IReadOnlyList<string> recentProjects)
    {
        ArgumentNullException.ThrowIfNull(recentProjects);

        // The menu is rebuilt from scratch each time, so calling this repeatedly never leaves
        // duplicate entries.
        RecentProjectMenuItems.Clear();
        // At most 10 paths are shown, whatever the persisted list holds. The Clear Recent entry is
        // added after them, so the menu holds up to 11 items.
        foreach (var path in recentProjects.Take(10))
        {
            RecentProjectMenuItems.Add(new RecentProjectMenuItemViewModel(
                path,
                OpenRecentProjectCommand,
                path,
                "file.openRecent.item"));
        }

        // Clear Recent appears only when at least one path is listed, so HasRecentProjects is true
        // exactly when a path is shown.
        if (RecentProjectMenuItems.Count > 0)
        {
            RecentProjectMenuItems.Add(new RecentProjectMenuItemViewModel(
                "Clear Recent",
                ClearRecentProjectsCommand,
                null,
                "file.openRecent.clear"));
        }

        HasRecentProjects = RecentProjectMenuItems.Count > 0;
    }

    // ── Commands ────────────────────────────────────────────────────────

    [RelayCommand]
    private void NewProject()
    {
        // A new project opens a new application window — a second full launch
        // of this instance's own program path. The running window is never
        // disturbed: the new empty project lives in its own process (14e).
        var exe = Environment.ProcessPath;
        // Environment.ProcessPath can be null on some hosts. New Project then reports a failure
        // instead of launching anything.
        if (exe is null)
        {
            SurfaceNewProjectFailure(new InvalidOperationException(
                "The running executable's path could not be determined (Environment.ProcessPath is null)."));
            return;
        }

        try
        {
            // No arguments — the new window starts empty.
            _processLauncher.Launch(exe, Array.Empty<string>());
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            SurfaceNewProjectFailure(ex);
        }
    }

    private void SurfaceNewProjectFailure(Exception failure)
    {
        LogNewProjectFailed(failure);
        SurfaceWarning($"New Project could not open a new Garneno window: {failure.Message}");
    }

    [RelayCommand]
    private async Task OpenProjectAsync(CancellationToken ct)
    {
        // This stays null until a file is picked, so a failure in the picker itself is reported
        // without a path.
        string? path = null;
        try
        {
            var types = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Garneno Projects")
                {
                    Patterns = new[] { "*.lila" },
                },
            };
            var selected = await _fileDialogService.PickFilesAsync(
                "Open Project", types, ct).ConfigureAwait(true);
            // An empty selection means the user dismissed the picker, so nothing is opened and
            // nothing is reported.
            if (selected.Count == 0)
                return;

            // Only the first picked file is opened. The path is kept outside the try so the
            // failure message can name it.
            path = selected[0];
            await OpenProjectFromPathAsync(path, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cooperative cancellation — typically App shutdown. Not an error.
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            SurfaceOpenProjectFailure(ex, path);
        }
    }

    [RelayCommand]
    private async Task OpenRecentProjectAsync(string? path, CancellationToken ct)
    {
        try
        {
            // File.Exists returns false for a null path as well as for a missing file, so both
            // cases take the warning branch.
            if (!File.Exists(path))
            {
                LogRecentProjectMissing(path!);
                SurfaceWarning(
                    $"Recent project '{path}' no longer exists — it may have been moved or deleted.");
                return;
            }

            await OpenProjectFromPathAsync(path, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Shutdown.
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            SurfaceOpenProjectFailure(ex, path);
        }
    }

    /// <summary>
    /// Open initiated with a user-chosen path from outside the menu commands.
    /// Funnels the path into the same open pipeline the menu commands use.
    /// <list type="bullet">
    ///   <item><description>
    ///     <see cref="ProjectOpenOutcome.Refused"/> — a load is already in
    ///     flight; the caller can retry after the load settles.
    ///   </description></item>
    ///   <item><description>
    ///     <see cref="ProjectOpenOutcome.Declined"/> — the user kept the
    ///     current unsaved work.
    ///   </description></item>
    ///   <item><description>
    ///     <see cref="ProjectOpenOutcome.Cancelled"/> — the open was cancelled.
    ///   </description></item>
    /// </list>
    /// Exceptions other than cancellation are surfaced through the warning banner
    /// and reported as <see cref="ProjectOpenOutcome.Failed"/>.
    /// </summary>
    public async Task<ProjectOpenOutcome> OpenProjectFromUserPathAsync(
        string path,
        CancellationToken ct = default)
    {
        try
        {
            return await OpenProjectFromPathAsync(path, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Unlike the menu commands, this entry reports cancellation as an outcome instead of
            // silently ignoring it.
            return ProjectOpenOutcome.Cancelled;
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            SurfaceOpenProjectFailure(ex, path);
            // The failure is surfaced here as well as returned, so callers need not report it
            // again.
            return ProjectOpenOutcome.Failed;
        }
    }

    [RelayCommand]
    private async Task ClearRecentProjectsAsync(CancellationToken ct)
    {
        try
        {
            // Settings are loaded fresh and written back with only the recent list emptied, which
            // keeps every other setting as stored.
            var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(true);
            await _settingsStore.SaveAsync(
                settings with { RecentProjects = Array.Empty<string>() },
                ct).ConfigureAwait(true);
            // The menu is cleared only after the settings write succeeds, so a failed write leaves
            // the menu matching the file.
            UpdateRecentProjects(Array.Empty<string>());
        }
        catch (OperationCanceledException)
        {
            // Shutdown.
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            LogClearRecentProjectsFailed(ex);
            SurfaceWarning($"Clear Recent could not update the settings file: {ex.Message}");
        }
    }

    /// <summary>
    /// Shared open pipeline: checks for unsaved work and confirms before
    /// replacing it, opens the project, records the path in the bounded
    /// recent-projects list, closes the current session, then restores the
    /// saved session or loads the project's sources through
    /// <see cref="_loadPaths"/>.
    /// </summary>
    private async Task<ProjectOpenOutcome> OpenProjectFromPathAsync(string path, CancellationToken ct)
    {
        // One load per window (14e): the request is REFUSED — a distinct
        // outcome, not Cancelled.
        if (RefusedByLoadInFlight())
            return ProjectOpenOutcome.Refused;

        var session = _sessionSnapshot();
        // The confirmer receives the counts of sources, findings and chat messages, so it can tell
        // the user what would be discarded. Declining returns before anything is opened or closed.
        if (session.HasUnsavedWork)
        {
            var proceed = await _sessionReplaceConfirmer.ConfirmReplaceAsync(
                session.Sources.Count,
                session.FindingCount,
                session.ChatMessageCount,
                ct).ConfigureAwait(true);
            if (!proceed)
                return ProjectOpenOutcome.Declined;
        }

        // The project is opened before the recent list is touched, so a file that fails to open
        // throws out of here and is never recorded as recent.
        var project = await _projectManager.OpenAsync(path, ct).ConfigureAwait(true);

        // Recording happens before the second in-flight check, so a project later refused by that
        // check still stays in the recent list.
        await TryRecordRecentProjectAsync(path, ct).ConfigureAwait(true);

        // The project load may itself have run for several seconds, and another
        // load could have started meanwhile. Re-check before tearing the
        // session down.
        if (RefusedByLoadInFlight())
        {
            _projectManager.ReclaimExtractedMaterial(_currentProject);
            return ProjectOpenOutcome.Refused;
        }

        _currentProject = project;
        // A project counts as embedding logs when any one of its sources has an embedded path, so
        // a single embedded source makes the next plain Save write the embedded form for the whole
        // project.
        _currentProjectEmbedsLogs = _currentProject.Sources.Any(s => s.EmbeddedPath is not null);
        SaveProjectCommand.NotifyCanExecuteChanged();

        // Tear the current session down BEFORE loading the project's sources —
        // nothing of the replaced session (findings, selection, tabs, session
        // metadata) may leak into the loaded one (13d).
        _closeSession();

        // This runs only after the old session is closed, so nothing from the replaced session is
        // still in use when the project's extracted material is handled.
        _projectManager.ReclaimExtractedMaterial(_currentProject);

        // A saved session is handed to the restore callback; otherwise the
        // project's sources load by their original paths.
        var sessionState = _currentProject.Session;
        var restored = ProjectSessionRestoreResult.Nothing;
        // A saved session goes only to the restore callback and its sources are not loaded by path
        // here. Without a callback the plain-source branch runs, and the warning below reports the
        // context that was skipped.
        if (!sessionState.IsEmpty && _restoreSessionState is not null)
        {
            restored = await _restoreSessionState(_currentProject, ct).ConfigureAwait(true);
        }
        else if (_currentProject.Sources.Count > 0)
        {
            // Plain project (no saved session): load its sources.
            var paths = new List<string>();
            paths.AddRange(_currentProject.Sources.Select(s => s.OriginalPath));
            var loadPaths = _loadPaths(paths, ct);
            await loadPaths.ConfigureAwait(true);
        }

        // This is the same condition as the skipped restore above: a non-empty saved session with
        // no restore callback. The sources were loaded by path, but findings, chat and audit
        // entries were not.
        if (!sessionState.IsEmpty && _restoreSessionState is null)
        {
            SurfaceWarning(
                $"Project '{_currentProject.Name}' carries {DescribeSessionContext(sessionState.Findings.Count, sessionState.ChatTurns.Count, sessionState.AuditEntries.Count)}, " +
                "but this window cannot restore them — the sources were re-loaded without their saved context.");
        }

        // Restore-time notes (a project that could not restore fully says so).
        foreach (var note in _currentProject.SessionRestore.Notes.Concat(restored.Notes))
            SurfaceWarning(note);

        // A project that declares no sources and restored nothing gets a warning instead of a
        // success toast, so an empty open is never reported as a success.
        if (_currentProject.Sources.Count > 0 || restored.AnythingRestored)
        {
            _successToast.ShowSuccess(
                $"Opened project '{_currentProject.Name}' — {DescribeRestored(_currentProject, restored)}.");
        }
        else
        {
            SurfaceWarning(
                $"Project '{_currentProject.Name}' contains no log sources — opened an empty session.");
        }

        return ProjectOpenOutcome.Opened;
    }

    /// <summary>
    /// Whether a load is currently in flight. Held as a delegate so the
    /// composition root supplies the implementation. A null delegate is
    /// "never in flight".
    /// </summary>
    private bool RefusedByLoadInFlight() => _refuseIfLoadInFlight?.Invoke() == true;

    /// <summary>
    /// "17 finding(s), 2 chat turn(s) and 31 audit entr(ies)" — the non-empty
    /// categories only, joined English-style.
    /// </summary>
    private static string DescribeSessionContext(int findings, int chatTurns, int auditEntries)
    {
        var parts = new List<string>();
        if (findings > 0)
            parts.Add($"{findings} finding(s)");
        if (chatTurns > 0)
            parts.Add($"{chatTurns} chat turn(s)");
        if (auditEntries > 0)
            parts.Add($"{auditEntries} audit entr(ies)");

        // For example, (17, 2, 31) gives "17 finding(s), 2 chat turn(s) and 31 audit entr(ies)",
        // (0, 2, 0) gives "2 chat turn(s)", and all zeros fall back to a generic phrase.
        return parts.Count switch
        {
            0 => "saved session context",
            1 => parts[0],
            _ => $"{string.Join(", ", parts.Take(parts.Count - 1))} and {parts[^1]}",
        };
    }

    /// <summary>Success-toast detail for an opened project, honest about what came back.</summary>
    private static string DescribeRestored(ProjectDocument project, ProjectSessionRestoreResult restored)
    {
        // The count here is what the project DECLARES.
        var sources = string.Create(CultureInfo.InvariantCulture,
            $"{project.Sources.Count} source(s) restored");
        // Restored context is added only when the restore brought something back. For example, a
        // result reads "3 source(s) restored, with 5 finding(s)".
        return restored.AnythingRestored
            ? $"{sources}, with {DescribeSessionContext(restored.FindingsRestored, restored.ChatTurnsRestored, restored.AuditEntriesRestored)}"
            : sources;
    }

    private void SurfaceOpenProjectFailure(Exception failure, string? path)
    {
        LogOpenProjectFailed(failure);
        SurfaceWarning(
            $"Could not open {(path is null ? "project" : $"project '{path}'")}: {failure.Message}");
    }

    /// <summary>
    /// Save stays disabled until a project has been opened or saved. Every assignment to the
    /// current project is followed by a can-execute refresh.
    /// </summary>
    private bool CanSaveProject() => _currentProject is not null;

    [RelayCommand(CanExecute = nameof(CanSaveProject))]
    private async Task SaveProjectAsync(CancellationToken ct)
    {
        // No file path yet → the picker.
        if (_currentProject is null)
            return;
        // A project that has never been written to disk has no file path, so Save falls back to
        // the Save As picker.
        if (_currentProject.FilePath is null)
        {
            await SaveProjectAsAsync(ct).ConfigureAwait(true);
            return;
        }

        try
        {
            // Re-capture live sources and the session at save time (14c); the
            // session capture is replace-on-save (15c): live context is the
            // complete record, so an empty snapshot records an empty session.
            var toSave = _currentProject with
            {
                Sources = CaptureSessionSources(),
                Session = CaptureSessionState(),
            };
            var filePath = _currentProject.FilePath;
            var returned = await _projectManager.SaveAsAsync(
                toSave, filePath, _currentProjectEmbedsLogs, ct).ConfigureAwait(true);
            // The manager's returned document replaces the current one, so later saves start from
            // what was actually written.
            _currentProject = returned;
            _successToast.ShowSuccess($"Project saved to '{filePath}'.");
        }
        catch (OperationCanceledException)
        {
            // Shutdown.
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            LogSaveProjectFailed(ex);
            SurfaceWarning($"Could not save the project: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task SaveProjectAsAsync(CancellationToken ct)
    {
        // The picker — no file is written yet. The host handles
        // ProjectSaveAsRequested, decides what to write and calls
        // CompleteProjectSaveAsAsync.
        var defaultName = (_currentProject?.Name ?? "Untitled Project") + ".lila";
        var types = new[]
        {
            new Avalonia.Platform.Storage.FilePickerFileType("Garneno Projects")
            {
                Patterns = new[] { "*.lila" },
            },
        };
        var picked = await _fileDialogService.SaveFileAsync(
            "Save Project As", defaultName, types, ct).ConfigureAwait(true);
        // A null result means the picker was dismissed. In that case no event is raised and
        // nothing is written.
        if (picked is null)
            return;

        // This method writes nothing itself. Without a handler for the event, the picked path is
        // dropped.
        ProjectSaveAsRequested?.Invoke(this, new ProjectSaveAsRequestedEventArgs(picked));
    }

    /// <summary>
    /// Writes the current session as a project to <paramref name="path"/>,
    /// embedding the logs when <paramref name="embedLogs"/> is set, and records
    /// the path in the recent-projects list.
    /// </summary>
    public async Task CompleteProjectSaveAsAsync(string path, bool embedLogs)
    {
        try
        {
            // When no project is open yet, Save As starts from a new document and then fills in
            // the live sources and the session.
            var toSave = (_currentProject ?? ProjectDocument.CreateNew()) with
            {
                Sources = CaptureSessionSources(),
                Session = CaptureSessionState(),
            };
            // No token is passed here either, so a Save As the host has already approved is never
            // cut short by cancellation.
            var returned = await _projectManager.SaveAsAsync(
                toSave, path, embedLogs, CancellationToken.None).ConfigureAwait(true);

            _currentProject = returned;
            // The embed choice is stored only after a successful write, so a failed Save As leaves
            // the previous form in place for later plain Saves.
            _currentProjectEmbedsLogs = embedLogs;
            // The first successful Save As turns a null current project into a real one, so Save
            // must re-evaluate whether it can run.
            SaveProjectCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            LogSaveProjectToPathFailed(ex, path);
            SurfaceWarning($"Could not save the project to '{path}': {ex.Message}");
            return;
        }

        _successToast.ShowSuccess($"Project saved to '{path}'.");

        // The recent list is updated only after the save succeeded and the toast was shown, so a
        // failed save never adds a path. CancellationToken.None is used because this method takes
        // no token.
        await TryRecordRecentProjectAsync(path, CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Records a successfully opened or saved project in the persisted
    /// recent-projects list (14c) and refreshes the ViewModel-side menu source.
    /// Recent-project bookkeeping is best-effort: a settings I/O failure is
    /// logged and surfaced as a warning, but never undoes a project that
    /// already opened or saved successfully.
    /// A cancellation while the settings load or save awaits is not a
    /// failure: it reaches the caller as OperationCanceledException rather
    /// than being absorbed into a "recent list could not be updated" warning.
    /// </summary>
    private async Task TryRecordRecentProjectAsync(string path, CancellationToken ct)
    {
        try
        {
            var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(true);
            var updated = settings.WithAddedRecentProject(path);
            await _settingsStore.SaveAsync(updated, ct).ConfigureAwait(true);
            UpdateRecentProjects(updated.RecentProjects);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller can tell it apart from a settings failure. In
            // the open pipeline it rises to the command's cancellation handler, after the project
            // has already opened.
            throw;
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            LogRecentProjectUpdateFailed(ex, path);
            SurfaceWarning($"The recent-projects list could not be updated: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the project session record for a save (15c); an empty session
    /// when no capture callback was supplied.
    /// </summary>
    private ProjectSessionState CaptureSessionState() =>
        _captureSessionState?.Invoke() ?? ProjectSessionState.Empty;

    private IReadOnlyList<ProjectSource> CaptureSessionSources()
    {
        var sources = new List<ProjectSource>();
        // Embedded paths are always null here, because the live sources are captured by their
        // original file paths.
        sources.AddRange(_sessionSnapshot().Sources.Select(s => new ProjectSource(
            DisplayName: s.DisplayName,
            OriginalPath: s.FilePath,
            EmbeddedPath: null,
            Format: s.Format,
            // Carry the live id so the source identity survives the
            // save/reopen round-trip.
            SourceId: s.Id,
            // Preserve the existing project record's citable-source overrides.
            CitableSourceIds: CarryForwardSourceIds(s))));

        return sources;
    }

    /// <summary>
    /// The existing project record's citable-source overrides for this source,
    /// with the source itself removed. Empty when there is no existing record
    /// for the source.
    /// </summary>
    private IReadOnlyList<Guid> CarryForwardSourceIds(LogSource live)
    {
        // With no project open, nothing can be carried forward, so every source gets an empty
        // override list.
        var project = _currentProject;
        if (project is null)
            return Array.Empty<Guid>();

        // Path matching follows the host file system: case-sensitive on Linux and case-insensitive
        // elsewhere. For example, "C:\Logs\a.log" and "c:\logs\A.LOG" are treated as the same
        // source on Windows.
        var pathComparison = OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        // Only the first record with a matching original path supplies overrides. A live source
        // with no match gets an empty list.
        var record = project.Sources.FirstOrDefault(s =>
            string.Equals(s.OriginalPath, live.FilePath, pathComparison));
        if (record is null)
            return Array.Empty<Guid>();

        var ids = new List<Guid>();
        // The live source's own id is removed and duplicates are collapsed. For example, overrides
        // [A, B, A, self] carry forward as [A, B].
        ids.AddRange(record.CitableSourceIds.Where(id => id != live.Id).Distinct());
        return ids;
    }

    #region Structured logging

    [LoggerMessage(EventId = 1, Level = LogLevel.Error,
        Message = "New Project failed to launch a new Garneno instance")]
    private partial void LogNewProjectFailed(Exception ex);

    [LoggerMessage(EventId = 2, Level = LogLevel.Error,
        Message = "Failed to open project")]
    private partial void LogOpenProjectFailed(Exception ex);

    [LoggerMessage(EventId = 3, Level = LogLevel.Error,
        Message = "Failed to save project")]
    private partial void LogSaveProjectFailed(Exception ex);

    [LoggerMessage(EventId = 4, Level = LogLevel.Error,
        Message = "Failed to save project to {Path}")]
    private partial void LogSaveProjectToPathFailed(Exception ex, string path);

    [LoggerMessage(EventId = 5, Level = LogLevel.Warning,
        Message = "Recent project '{Path}' no longer exists on disk")]
    private partial void LogRecentProjectMissing(string path);

    [LoggerMessage(EventId = 6, Level = LogLevel.Error,
        Message = "Failed to clear the recent-projects list")]
    private partial void LogClearRecentProjectsFailed(Exception ex);

    [LoggerMessage(EventId = 7, Level = LogLevel.Warning,
        Message = "Failed to record '{Path}' in the recent-projects list")]
    private partial void LogRecentProjectUpdateFailed(Exception ex, string path);

    #endregion
}
