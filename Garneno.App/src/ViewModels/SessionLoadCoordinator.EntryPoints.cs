namespace Garneno.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Analytics;
using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Microsoft.Extensions.Logging;
using Garneno.Storage.Settings;
using SkiaSharp;
using Garneno.WindowsDump;
using static Garneno.App.ViewModels.AppCategories;

/// <summary>
/// Owns the log-LOADING lifecycle entirely: all eight load entry points (file/folder
/// pickers, paths passed on the command line, clipboard paste, drag-and-drop, and
/// the add-data picker), the shared FULL-REBUILD and incremental-MERGE bodies they all
/// route through, the open-log session state (per-source breakdowns, dropped
/// media/labels, the in-flight cancellation + cross-open-discard guards), the shared
/// open-dialog logic behind the menu commands and the Load buttons, and session
/// restore. Extracted wholesale from MainWindowViewModel.
/// No XAML involvement: it builds tiles (TileFactory), runs JobStream + SessionBuilder
/// off-thread, and raises events — MainWindowViewModel stays the tile-grid host
/// (CreateTiles/RebuildGrid) and subscribes; the clean merge additions are handed to it
/// via the WhenMergeFinished event (it adds them to its Tiles collection WHILE the
/// tiles below are on screen, then lands the media/labels/summary it's handed).
/// </summary>
public sealed partial class 
SessionLoadCoordinator : ObservableObject
{

    /// <summary>
    /// Startup load: load the application's log paths (OS file-association argv or a
    /// dropped-on-icon folder) through the SAME pipeline as a UI Open —
    /// <see cref="LoadPathsAsync"/> — and surface missing and unloadable paths as findings.
    /// </summary>
    /// <param name="startupArgs">The parsed argv (<see cref="StartupArguments.Parse"/>).</param>
    /// <param name="partitionedProjects">Project paths already consumed by the .lila
    /// branch — excluded from the "also on the command line" folder-project notice
    /// (no double notice). Empty when no project branch ran.</param>
    private async Task RunCommandLineStartupLoadAsync(
        StartupArguments startupArgs,
        IReadOnlyList<string> partitionedProjects,
        CancellationToken ct)
    {
        var preSurface = new List<string>();
        foreach (var missing in startupArgs.MissingPaths)
        {
            preSurface.Add(string.Create(CultureInfo.InvariantCulture,
                $"Path passed on the command line doesn't exist: {missing}"));
        }

        // Files go in before folders, so the resolver always sees them in that order. Sizing the
        // list to the sum of both counts avoids regrowing it.
        var candidates = new List<(string Path, bool IsFolder)>(
            startupArgs.FilePaths.Count + startupArgs.FolderPaths.Count);
        foreach (var file in startupArgs.FilePaths)
        {
            candidates.Add((file, IsFolder: false));
        }
        foreach (var folder in startupArgs.FolderPaths)
        {
            candidates.Add((folder, IsFolder: true));
        }
        var resolution = DropPathResolver.Resolve(candidates, EnumerateLogFilesInFolder);
        // The recognised extensions are sorted ordinally, so the message reads the same whatever
        // order the set enumerates in.
        if (resolution.UnreadableCount > 0)
        {
            preSurface.Add(string.Create(CultureInfo.InvariantCulture,
                $"{resolution.UnreadableCount} folder(s) passed on the command line contained " +
                $"no readable log files. Recognised extensions: " +
                $"{string.Join(", ", LogFolderExtensions.Order(StringComparer.Ordinal))}."));
        }

        // No double notice: a folder .lila already opened by the project branch (as
        // the window, or deduped into it by the add-data prompt) must not reappear
        // as "also on the command line".
        var partitioned = new HashSet<string>(
            partitionedProjects, StringComparer.OrdinalIgnoreCase);
        // Case-insensitive matching means a project path that differs only in letter case from one
        // already opened still counts as the same file and is dropped.
        var folderProjectPaths = new List<string>();
        folderProjectPaths.AddRange(
            resolution.FolderProjectPaths.Where(p => !partitioned.Contains(p)));

        // When every candidate is missing, unreadable or a folder project, this branch surfaces
        // the notices itself and returns. LoadPathsAsync never runs, so its own empty or aborted
        // message can't double up.
        if (resolution.FilePaths.Count == 0)
        {
            // No startup load is coming, so nothing else will log it — the
            // pre-surface lines are this pass's "nothing loadable" outcome.
            SurfaceLoadAborted(
                preSurface.Count > 0
                    ? string.Join(' ', preSurface)
                    : "Nothing to load — the paths passed on the command line " +
                      "contained no readable log files.",
                cause: "startup-paths-empty");
            SurfaceFolderProjectsNotOpened(folderProjectPaths);
            return;
        }
        LogStartupPathsLoading(
            resolution.FilePaths.Count, startupArgs.MissingPaths.Count);
        await LoadPathsAsync(
                resolution.FilePaths,
                sessionSavePaths: null,
                allowAutoLoad: resolution.LimitHit,
                origin: SourceOrigin.CommandLine,
                dumpAnalysis: null,
                ct: ct)
            .ConfigureAwait(true);
        // Pre-surface lines are added after the post-load aborted/empty
        // messages (which are added inside LoadPathsAsync).
        if (preSurface.Count > 0)
        {
            _findingsPanel.AddWarnings(preSurface.Select(
    m => (AnalysisWarning)m).ToArray());
        }
        // Folder projects are surfaced after the load, so this notice comes after the load's own
        // findings.
        SurfaceFolderProjectsNotOpened(folderProjectPaths);
    }

    /// <summary>
    /// Open-dialog routing over an already-resolved candidate set (the logic behind both
    /// menu commands and the Load buttons — extracted so the contract is testable
    /// without a window): routes .lila project archives through <c>_openProject</c>,
    /// loads the remaining payload through <paramref name="loadLogPaths"/>, and surfaces
    /// the honest findings either way. Caller filters (File▸Open is logs-only;
    /// File▸Open Project is .lila-only) simply pass a filtered <paramref name="filePaths"/>.
    /// Folder-sourced .lila <paramref name="folderProjectPaths"/> (resolved by
    /// <see cref="DropPathResolver"/>, not loads) always surface as a not-opened
    /// finding — a window holds one project.
    /// </summary>
    private async Task ApplyOpenDialogSelectionAsync(
        IReadOnlyList<string> filePaths,
        IReadOnlyList<string> folderProjectPaths,
        bool hasOtherPayload,
        Func<IReadOnlyList<string>, Task> loadLogPaths,
        CancellationToken ct)
    {
        // Each path goes into exactly one of the two lists, in the order it was picked.
        // projectArchives[0] below is therefore the first archive the user picked.
        var projectArchives = new List<string>();
        var logPayload = new List<string>();
        foreach (var path in filePaths)
        {
            (StartupArguments.IsProjectArchive(path)
                ? projectArchives
                : logPayload).Add(path);
        }

        var notOpened = new List<AnalysisWarning>();
        var projectHandled = false;
        if (projectArchives.Count > 0)
        {
            LogProjectArchivesPartitioned(projectArchives.Count, logPayload.Count);
            if (_openProject == null)
            {
                // No handler wired (tests / minimal shells): .lila files are plain
                // files to this window, never log content. Say so rather than
                // silently logging them into greyed junk tiles.
                notOpened.Add(string.Create(CultureInfo.InvariantCulture,
                    $"Not opened: {string.Join(", ", projectArchives)} — a .lila is a Garneno project, " +
                    $"not a log file, so it was not loaded as one. Use File → Open Project to open it."));
            }
            else
            {
                // Snapshot BEFORE the load (FM-07-11): a findings panel only grows,
                // so the delta below is exactly what the project open itself added.
                var panelBefore = new HashSet<AnalysisWarning>(
                    _findingsPanel.Warnings, ReferenceEqualityComparer.Instance);
                // Only the FIRST .lila may touch window state; the rest are reported
                // as not-loaded. The gate refuses while any load is in-flight.
                if (RefuseIfLoadInFlight(filePaths.Count))
                {
                    // A refusal returns before anything is loaded or surfaced, including the
                    // folder-project notice and any plain log files in the same selection.
                    return;
                }
                // Only the first archive reaches the handler. Any others are reported in the
                // outcome cases below and never opened.
                var outcome = await _openProject(projectArchives[0], ct)
                    .ConfigureAwait(true);
                LogProjectOpenOutcome(outcome);
                switch (outcome)
                {
                    case ProjectOpenOutcome.Opened:
                        if (projectArchives.Count > 1)
                        {
                            notOpened.Add(string.Create(CultureInfo.InvariantCulture,
                                $"Only the first project was opened ({projectArchives[0]}) — a window holds one project. " +
                                $"Not opened: {string.Join(", ", projectArchives.Skip(1))}. " +
                                $"Use File → New Project to open another in a second window."));
                        }
                        break;
                    case ProjectOpenOutcome.Failed:
                        // The open's own warnings ride along verbatim under one
                        // not-opened header.
                        notOpened.AddRange(_findingsPanel.Warnings
                            .Where(w => !panelBefore.Contains(w)));
                        if (projectArchives.Count > 1)
                        {
                            notOpened.Add(string.Create(CultureInfo.InvariantCulture,
                                $"Not opened: {string.Join(", ", projectArchives.Skip(1))} — " +
                                $"a window holds one project, and only the first ({projectArchives[0]}) was tried. " +
                                $"Use File → Open Project to open another."));
                        }
                        break;
                    case ProjectOpenOutcome.Declined:
                        break;
                    default:
                        // Any other outcome returns before the folder-project notice, the log load
                        // and the not-opened report, so nothing further is surfaced for this
                        // selection.
                        return;
                }
                projectHandled = true;
            }
        }

        if (folderProjectPaths.Count > 0)
        {
            // Folder-sourced .lila paths are reported whatever happened to the picked archives,
            // because DropPathResolver resolved them and they are never loaded.
            notOpened.Add(FolderProjectsNotOpenedMessage(folderProjectPaths));
        }

        // A handled project with nothing else to open skips the load.
        if (!projectHandled || logPayload.Count > 0 || hasOtherPayload)
        {
            // LoadPathsAsync logs its own surfaced outcome (empty / aborted) — no
            // duplicate line here.
            await loadLogPaths(logPayload).ConfigureAwait(true);
        }

        // Snapshot-diff the project-open partition's own notices OUT of the batch
        // the load just produced, and title the survivors as what this window
        // did NOT open.
        var stripBeforeOpen = new HashSet<AnalysisWarning>(
            _findingsPanel.Warnings, ReferenceEqualityComparer.Instance);
        // Only entries not already on the panel are reported here. Warnings copied from the panel
        // in the Failed case are dropped by reference equality, so they show once, in the panel.
        var projectNotOpened = notOpened
            .Where(w => !stripBeforeOpen.Contains(w)).ToList();
        if (projectNotOpened.Count > 0)
        {
            SurfaceProjectsNotOpened(projectNotOpened);
        }
    }

    /// <summary>
    /// Loads the clipboard's text as a log: stages it to a file and runs it through
    /// <see cref="LoadPathsAsync"/>, surfacing an empty clipboard or a staging failure
    /// as an aborted load.
    /// </summary>
    private async Task PasteLogTextFromClipboardAsync(CancellationToken ct)
    {
        var text = await _clipboardReader.TryGetTextAsync(ct).ConfigureAwait(true);
        // Whitespace-only text counts as empty too, so it is reported as nothing to paste and no
        // file is staged.
        if (string.IsNullOrWhiteSpace(text))
        {
            SurfaceLoadAborted(
                "Clipboard has no text to paste — copy the log text first, then use File → Paste Log Text.",
                cause: "paste-clipboard-empty");
            return;
        }

        string stagedPath;
        try
        {
            stagedPath = await WritePastedTextToTempFileAsync(text, ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogPasteStagingFailed(ex);
            SurfaceLoadAborted(
                string.Create(CultureInfo.InvariantCulture,
                    $"Couldn't stage the pasted text for loading: {ex.Message}"),
                cause: "paste-staging-failed");
            return;
        }

        // The logged length is text.Length, which counts UTF-16 characters rather than the bytes
        // written to the staged file.
        LogPastedTextStaged(stagedPath, text.Length);
        await LoadPathsAsync(
                [stagedPath],
                sessionSavePaths: null,
                allowAutoLoad: false,
                origin: SourceOrigin.Paste,
                dumpAnalysis: null,
                ct: ct)
            .ConfigureAwait(true);
    }
}
