/*
 * Builds the shown session from three kinds of input: crash dump analyses, the OS event-log
 * wizard's result, and recovery snapshots. Dump paths go through PopulateDumpsAsync into
 * PopulateDumpSessionAsync, which loads a synthesized event stream. That path and the wizard path
 * both hand off to ShowEventStreamSessionAsync to refresh the panels and findings. Each of these
 * reads _sessionGeneration before its first await and checks it again later, so a result overtaken
 * by a newer load is dropped. RestoreSnapshotAsync re-parses the source files that still exist and
 * rebuilds findings, notes and objective without re-running analysis.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.App.Services;
using Garneno.App.Services.Recovery;
using Garneno.Agent.Tools;
using Garneno.Analytics;
using Garneno.Core.Analysis;
using Garneno.Core.Diagnostics;
using System.Globalization;
using Garneno.Core.EventLogs;
using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Garneno.Workflows;
using Garneno.WindowsDump;
using NodaTime;
using Garneno.Storage.Settings;

namespace Garneno.App.ViewModels;

public sealed partial class SessionLoadCoordinator : ObservableObject
{
    /// <summary>
    /// Loads a Windows dump as a synthesized event stream and merges its finding cards into the session.
    /// </summary>
    private async Task PopulateDumpSessionAsync(
        DumpAnalysisResult dump,
        IReadOnlyList<FindingCard> cards,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dump);
        ArgumentNullException.ThrowIfNull(cards);

        // The root phase scope is disposed when the method exits, including on a throw, and it
        // records the card count as its detail.
        using var scope = PhaseScope.StartRoot("dump-populate", _timeProvider, _auditLog);
        scope.SetDetail("cards", cards.Count.ToString(CultureInfo.InvariantCulture));

        // The generation is captured before the settings and stream loads are awaited, so
        // ShowEventStreamSessionAsync can tell if another load began during them.
        int generation = Volatile.Read(ref _sessionGeneration);
        AppSettings settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(true);

        string displayName = string.Create(CultureInfo.InvariantCulture,
            $"Windows dump: {DumpListItem.FileNameOf(dump.Dump.FilePath)}");
        // A dump has no span of its own, so the window runs from the file's last write instant to
        // one second later, e.g. a last write of 10:00:00 UTC gives 10:00:00 to 10:00:01.
        Instant at = Instant.FromDateTimeOffset(dump.Dump.LastWriteUtc);
        var window = new EventTimeWindow(at, at + Duration.FromSeconds(1L));

        // The lines come lazily from EnumerateDumpLinesAsync, which receives a fresh Guid on each
        // call.
        EventStreamLoadResult loaded = await _sessionManager.LoadEventStreamAsync(
            displayName,
            "windows-dump",
            EnumerateDumpLinesAsync(dump, Guid.NewGuid(), ct),
            window,
            SourceOrigin.WindowsDump,
            null,
            ct).ConfigureAwait(true);
        SessionContext context = loaded.Context;
        // The populated log entry is written only when the session was actually shown; a
        // superseded generation returns false and logs nothing.
        if (await ShowEventStreamSessionAsync(context, cards, settings, generation, "dump-merge", ct).ConfigureAwait(true))
            LogDumpSessionPopulated(context.Sources.Count, cards.Count);
    }

    /// <summary>
    /// The OS event-log wizard's result: its sources, already loaded into the session, join the
    /// sidebar and panels, its cards the findings, its warnings and skip reason the findings strip,
    /// its issue alignment the findings panel (read by the session summary and the report).
    /// </summary>
    public async Task PopulateOsEventSessionAsync(
        SessionContext? context,
        IReadOnlyList<FindingCard> cards,
        IReadOnlyList<string> warnings,
        string? skipReason,
        IssueAlignment? alignment,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(warnings);
        // The generation is read before the settings await, for the same staleness check that the
        // dump path uses.
        int generation = Volatile.Read(ref _sessionGeneration);
        // The alignment is set before the context check, so a result that brings no sources still
        // updates the findings panel.
        _findingsPanel.Alignment = alignment;
        if (context is not null)
        {
            AppSettings settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(true);
            // A superseded load returns here and skips the warnings and skip reason as well, while
            // a null context goes straight on to them.
            if (!await ShowEventStreamSessionAsync(context, cards, settings, generation, "os-event-merge", ct).ConfigureAwait(true))
                return;
        }

        // Each warning string becomes an AnalysisWarning through its cast.
        _findingsPanel.AddWarnings(warnings.Select(w => (AnalysisWarning)w));
        _findingsPanel.SkipReason = skipReason;
        // HasSession follows the sidebar, so a result without a context keeps whatever sources
        // were already open.
        HasSession = _sourceSidebar.HasOpenSources;
    }

    /// <summary>
    /// Shows a session that an event stream joined: sidebar, timeline, templates, explorer and
    /// analytics, then appends <paramref name="cards"/> to the findings and hands the chat the context.
    /// False when a newer load replaced the session meanwhile.
    /// </summary>
    private async Task<bool> ShowEventStreamSessionAsync(
        SessionContext context,
        IReadOnlyList<FindingCard> cards,
        AppSettings settings,
        int generation,
        string trigger,
        CancellationToken ct)
    {
        // The caller's settings and stream loads can let another session load start; if the
        // generation moved on, the status bar, sidebar and timeline below would show this stale one.
        if (Volatile.Read(ref _sessionGeneration) != generation)
            return false;

        _statusBar.ConfiguredModel = settings.LlmModel;
        _aiStatus.UpdateProviderType(settings.LlmProviderType);
        _statusBar.MemoryBudget = settings.MemoryBudget;
        // This is the session manager's whole source count, not only the sources of this context.
        LoadedSourceCount = _sessionManager.Sources.Count;
        _sourceSidebar.RebuildSidebar(context.Sources, ct);
        _timelinePanel.LoadTimeline(context.Timeline, context.Sources, context.CrossSourceClusters);

        // The explorer's inputs are captured here, before Task.Run, so the background compute does
        // not read panel state.
        var explorerInputs = _logExplorerPanel.SnapshotRowComputeInputs();
        (TemplatePanelViewModel.ComputedTemplates templates, LogLineRow[] rows) = await Task.Run(
            () => ComputeTemplateAndExplorerRows(context, explorerInputs), ct).ConfigureAwait(true);

        // The template compute above can let another session load start too; if the generation moved
        // on, binding these results would overwrite the newer session's panels.
        if (Volatile.Read(ref _sessionGeneration) != generation)
            return false;

        // Binding happens only after the second generation check, so a newer session's templates
        // and rows are never overwritten.
        _templatePanel.BindComputedTemplates(templates);
        _logExplorerPanel.BindComputedRows(rows, context.Sources);
        _logExplorerPanel.SetFilterPresets(Array.Empty<FilterPreset>());

        await _analyticsPanel.LoadSessionAsync(
            _sessionManager.Lines,
            context.Sources,
            context.Templates,
            context.Entities,
            ct).ConfigureAwait(true);

        // The analytics load is another await, so staleness is checked a third time before sources
        // are marked done and findings appended.
        if (Volatile.Read(ref _sessionGeneration) != generation)
            return false;

        foreach (SourceDisplayItem item in OpenSources)
        {
            if (item.Stage != LoadStage.Done)
                item.Stage = LoadStage.Done;
        }

        // Spend is marked only while AI is enabled.
        if (!_aiStatus.IsAiOff)
            MarkLlmSpend();

        _findingsPanel.AppendFindings(cards, context.Sources);
        var adapter = new AgentContextAdapter(context, _sessionManager.Lines, _configChat);
        // The chat receives every finding in the panel, including earlier ones, not only the cards
        // appended just now.
        _chatPanel.SetContext(context, adapter, [.. _findingsPanel.Findings.Select(vm => vm.Card)], settings.LlmModel);

        NotifyRecoverySnapshot(true);
        // The trigger label passed in by the caller ("dump-merge" or "os-event-merge") goes with
        // the summary request.
        RequestFindingsSummary(FindingsSummaryTrigger.AppendThreshold, trigger, ct);
        return true;
    }

    /// <summary>
    /// Analyzes each crash dump of a load (and the analysis handed in, with the cards the dialog
    /// showed for it when given) and adds it to the session with its finding cards; a dump the
    /// analyzer skips becomes a warning.
    /// </summary>
    private async Task PopulateDumpsAsync(IReadOnlyList<string> dumpPaths, DumpAnalysisResult? given,
        IReadOnlyList<FindingCard>? givenCards, CancellationToken ct)
    {
        // Without a dump analyzer nothing happens, and both the given analysis and the paths are
        // ignored.
        if (_dumpAnalyzer is not { } analyzer)
            return;

        // The given analysis comes first; every path is then analyzed in order, and all analyses
        // finish before any of them is shown.
        var results = given is null ? new List<DumpAnalysisResult>() : [given];
        foreach (string path in dumpPaths)
            results.Add(await analyzer.AnalyzeFileAsync(path, ct).ConfigureAwait(true));

        foreach (DumpAnalysisResult result in results)
        {
            // A skipped dump only adds its reason as a warning and opens no session.
            if (result.SkipReason is { } skip)
                _findingsPanel.AddWarnings([(AnalysisWarning)skip]);
            else
                await PopulateDumpSessionAsync(result, ReferenceEquals(result, given) && givenCards is not null
                    ? givenCards
                    : await analyzer.BuildCardsAsync(result, ct).ConfigureAwait(true), ct).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Restores a recovery snapshot into the session: it reloads the files that survive, stands in
    /// placeholder sources for the rest, and loads the saved findings, notes, summary and
    /// objective.
    /// </summary>
    private async Task RestoreSnapshotAsync(
        RecoverySnapshot snapshot,
        CancellationToken ct,
        IReadOnlyList<RecoverySource>? citationOnlySources = null,
        SessionRestoreOrigin origin = SessionRestoreOrigin.CrashRecovery)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var present = new List<string>();
        // Only sources whose original file still exists are re-loaded.
        present.AddRange(snapshot.Sources
            .Select(s => s.OriginalPath)
            .Where(File.Exists));
        IReadOnlyList<string> paths = present;
        if (paths.Count > 0)
        {
            // The flag covers only this load; the finally block resets it even when the load
            // throws or is cancelled.
            _restoreParseOnly = true;
            try
            {
                await LoadPathsAsync(paths, null, false, SourceOrigin.RecoveryRestore, parentScope: null, ct: ct).ConfigureAwait(true);
            }
            finally
            {
                _restoreParseOnly = false;
            }
        }

        await SeedContextClaimsAsync(snapshot, citationOnlySources, ct).ConfigureAwait(true);

        // A held preflight is carried over only when the snapshot has no findings, and it is
        // captured before ClearAnalyzeGate runs.
        HeldPreflight? restoredHeldPreflight = snapshot.Findings.Count == 0 ? _heldPreflight : null;

        // Do not fire the preflight gate until SeedContextClaimsAsync finishes.
        ClearAnalyzeGate();

        // Saved findings count as a finished analysis, so every loaded source is marked as
        // analyzed.
        if (snapshot.Findings.Count > 0)
        {
            HasAnalysisRun = true;
            MarkLlmSpend();
            foreach (var src in _sessionManager.Sources)
                _analyzedSourceIds.Add(src.Id);
            RaiseObjectiveRunStateChanged();
        }

        var allSources = _sessionManager.Sources.ToList();
        var present_ids = new HashSet<Guid>(allSources.Select(s => s.Id));
        // Each snapshot or citation-only source that is not loaded gets a placeholder with zero
        // counts, a UTC timezone and no time range, so findings can still resolve it. HashSet.Add
        // makes an id that appears in both lists produce only one placeholder.
        foreach (RecoverySource missing in snapshot.Sources.Concat(citationOnlySources ?? Array.Empty<RecoverySource>()))
        {
            if (present_ids.Add(missing.SourceId))
            {
                allSources.Add(new LogSource(
                    missing.SourceId,
                    missing.OriginalPath,
                    missing.DisplayName,
                    missing.Format,
                    0,
                    0,
                    new SourceTimezone(
                        Declared: null!,
                        Inferred: null!,
                        UserOverride: null!,
                        Effective: TimeZoneInfo.Utc,
                        Confidence: TimezoneConfidence.Default,
                        InferenceReason: "source file missing; UTC fallback"),
                    TimeRangeStartUtc: null,
                    TimeRangeEndUtc: null));
            }
        }

        var ids = new List<string>(1);

        // With ProjectOpen and 3 findings, the note reads "Restored investigation from this
        // project — 3 finding(s), last saved …"; any other origin puts the save time first.
        var resumeNote = origin == SessionRestoreOrigin.ProjectOpen
            ? string.Create(CultureInfo.InvariantCulture,
                $"Restored investigation from this project — {snapshot.Findings.Count:N0} finding(s), last saved {snapshot.SavedUtc:yyyy-MM-dd HH:mm} UTC, without re-running analysis.")
            : string.Create(CultureInfo.InvariantCulture,
                $"Restored investigation from {snapshot.SavedUtc:yyyy-MM-dd HH:mm} UTC — {snapshot.Findings.Count:N0} finding(s) recovered without re-running analysis.");
        ids.Add(resumeNote);
        List<string> list = ids;
        foreach (var missing in snapshot.Sources)
        {
            // The file is checked again here, so each snapshot source still missing adds one note
            // naming its path.
            if (!File.Exists(missing.OriginalPath))
            {
                string originLabel = origin == SessionRestoreOrigin.ProjectOpen ? "Project" : "Recovered";
                list.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{originLabel} source '{missing.DisplayName}' could not be re-loaded — the file no longer exists: {missing.OriginalPath}"));
            }
        }

        _findingsPanel.LoadFindings(snapshot.Findings, allSources, [.. list]);
        ActiveProvenance = snapshot.Provenance;
        _findingsPanel.SetActivePlaybook(snapshot.Provenance?.DominantDisplayName, snapshot.Provenance);
        FindingsSummaryForGuards?.RefreshDigest();
        var restoredSummary = snapshot.Summary;
        // The summary is restored only when the snapshot saved one, after the digest has been
        // refreshed.
        if (restoredSummary is not null)
            FindingsSummaryForGuards?.Restore(restoredSummary);
        var savedObjective = snapshot.Objective;
        // A null or empty objective leaves the pending objective as it is.
        if (savedObjective is { Length: > 0 })
            SetPendingObjectiveFrom(savedObjective, source: "recovery-restore");

        // This alert is shown only when nothing could be opened but there are findings to show.
        if (!_sourceSidebar.HasOpenSources && snapshot.Findings.Count > 0)
            EmptyStateAlert = string.Create(CultureInfo.InvariantCulture, $"Restored {snapshot.Findings.Count:N0} finding(s) and the chat transcript, but none of the original log files could be found — load logs to see the panels. Export Report still works.");

        if (restoredHeldPreflight is not null)
        {
            HeldPreflight held = restoredHeldPreflight;
            // The preflight that was kept above is armed again only after the gate has been
            // cleared and the findings have been loaded.
            ArmPreflight(held);
        }

        // Awaited, so the restored chat turns journaled next land in this session's opened journal.
        await NotifyRecoverySnapshot(true).ConfigureAwait(true);
    }
}
