/*
 * Drives the session load coordinator end to end over real temp files: command-line paths, crash
 * dumps, the OS event-log wizard, Veeam folders, zip archives, stopping, closing, objectives,
 * summaries, projects and crash recovery. Most tests build their coordinator through CreateAsync.
 * CreateAsync wires the session manager, panels and settings store that the coordinator writes to,
 * and returns them so assertions read what the user would see. After a log load the tests expect
 * analysis to be held, so model turns only appear once AnalyzeHeldCommand or a rerun runs. The
 * project and recovery tests build a second coordinator over a fresh session to show that state
 * comes back without the first one.
 */
using Garneno.Agent;
using Garneno.Agent.Analysis;
using Garneno.Core.Analysis;
using Garneno.Analytics;
using Garneno.App;
using Garneno.App.Bench;
using Garneno.App.Operations;
using Garneno.App.Services;
using Garneno.App.Services.Recovery;
using Garneno.App.ViewModels;
using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;
using Garneno.Core.EventLogs;
using Garneno.Core.Models;
using Garneno.Core.IO;
using Garneno.Core.Sessions;
using Garneno.Llm;
using Garneno.Projects;
using Garneno.Storage.Settings;
using Garneno.Tests.Agent;
using Garneno.Tests.WindowsDump;
using Garneno.WindowsDump;
using Garneno.Workflows.GlobalProtect;
using Garneno.Workflows.Veeam;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garneno.Tests.App;

public class SessionLoadTests
{
    /// <summary>
    /// Three timestamped lines. Saved under a Veeam-style file name, the tests expect this text to
    /// load as format "veeam" and yield exactly three session lines, so two copies in one zip give
    /// six.
    /// </summary>
    private const string VeeamLines =
        "[05.03.2024 10:20:30] <01> Info [JobSession] Job 'Nightly' started\n" +
        "[05.03.2024 10:21:02] <07> Warning [JobSession] Retrying task for vm-web01\n" +
        "[05.03.2024 10:25:41] <07> Error [Agent] Failed to connect to repository\n";

    /// <summary>The coordinator over the services the program gives it (AI off: no key).</summary>
    private static async Task<(SessionLoadCoordinator Coordinator, ISessionManager Session, SourceSidebarViewModel Sidebar, FindingsPanelViewModel Findings, ChatPanelViewModel Chat)> CreateAsync(
        ScriptedLlm? model = null, ISessionRecoveryService? recovery = null, DumpAnalysisDialogViewModel? dumps = null,
        Task? settingsHeld = null)
    {
        // Each call gets its own temp folder, so the settings file, the key-validation stamp and
        // the synthesized playbook cache are not shared between tests.
        var dir = Directory.CreateTempSubdirectory("garneno-load-");
        var settings = new JsonFileSettingsStore(Path.Combine(dir.FullName, "settings.json"));
        // With no model given, the credential store starts empty, which is the AI-off case the
        // summary describes. Passing a model seeds the store, so availability sees a key.
        var credentials = model is null ? new BenchInMemoryCredentialStore() : BenchInMemoryCredentialStore.CreateSeeded();
        var reachability = new LlmReachabilityTracker(TimeProvider.System, NullLogger<LlmReachabilityTracker>.Instance);
        var availability = new AiAvailabilityService(settings, credentials, reachability,
            new JsonFileKeyValidationStampStore(Path.Combine(dir.FullName, "stamp.json"), NullLogger<JsonFileKeyValidationStampStore>.Instance),
            TimeProvider.System, NullLogger<AiAvailabilityService>.Instance);
        // Refreshed before any panel or the coordinator is built, so they all start from the
        // availability that the credential choice above decides.
        await availability.RefreshAsync();
        // This one model instance feeds the first pass, chat, the coordinator and the playbook
        // synthesizer, so its recorded turns show the prompts any of them sent.
        var llm = model ?? ScriptedLlm.Replying();
        IAuditLog audit = new NoOpAuditLog();
        var session = new SessionManager();
        var fileDialogs = new AvaloniaFileDialogService();
        var explorer = new LogExplorerPanelViewModel(fileDialogs);
        // The sidebar gets the explorer's source filter as a callback, so picking a source in the
        // sidebar acts on the explorer's view.
        var sidebar = new SourceSidebarViewModel(session, explorer.FilterBySource);
        var findings = new FindingsPanelViewModel(new AvaloniaClipboardService(() => null, NullLogger<AvaloniaClipboardService>.Instance), audit, null!, availability);
        var firstPass = new FirstPassAnalyzer(llm, null, 4096, audit);
        var chat = new ChatPanelViewModel(new ChatAgent(llm, null, null, 4096, null, new AppSettingsAgentSnapshotProvider(settings)), availability,
            NullLogger<ChatPanelViewModel>.Instance, recovery: recovery);
        // The wrapping store is used only when a test passes settingsHeld. It makes every settings
        // load wait until the test completes that task.
        var coordinator = new SessionLoadCoordinator(
            session, settingsHeld is null ? settings : new HeldSettingsStore(settings, settingsHeld), audit, TimeProvider.System, NullLogger<SessionLoadCoordinator>.Instance,
            findings,
            chat,
            new TimelinePanelViewModel(), new TemplatePanelViewModel(), new AnalyticsPanelViewModel(new InMemoryAnalyticsService()),
            explorer, new PcapFlowsPanelViewModel(), sidebar,
            new StatusBarViewModel(session, () => sidebar.OpenSources, TimeProvider.System),
            new AiStatusViewModel(availability, reachability, credentials),
            llm, firstPass, null!,
            null!,
            new SynthesizingPlaybookRegistry(new EmbeddedAnalysisPlaybookRegistry(),
                new SynthesizedPlaybookCache(dir.FullName, TimeProvider.System, NullLogger<SynthesizedPlaybookCache>.Instance),
                new PlaybookSynthesizer(llm, NullLogger<PlaybookSynthesizer>.Instance)),
            EmptyClipboardReader.Instance, fileDialogs,
            recoveryService: recovery,
            tsfImporter: new TsfImporter(new TsfExtractor(), TimeProvider.System, NullLogger<TsfImporter>.Instance, new DriveSpaceProbe()),
            dumpAnalyzer: dumps);
        // Returns the session and the panels the coordinator writes to, so each test asserts on
        // the same objects the coordinator updated.
        return (coordinator, session, sidebar, findings, chat);
    }

    [Fact]
    public async Task APathGivenOnTheCommandLineLoadsIntoTheSessionAndItsAnalysisWaitsForTheUser()
    {
        var (coordinator, session, sidebar, findings, _) = await CreateAsync();
        var dir = Directory.CreateTempSubdirectory("garneno-startup-");
        var log = Path.Combine(dir.FullName, "Svc.VeeamBackup.log");
        await File.WriteAllTextAsync(log, VeeamLines);
        // This path is never created, so it has to come back as a warning rather than as a source.
        var missing = Path.Combine(dir.FullName, "gone.log");

        // The second list is empty here, so the coordinator takes both paths: the existing log
        // loads and the missing one becomes a warning.
        await coordinator.LoadStartupPathsAsync(StartupArguments.Parse([log, missing]), []);

        var source = Assert.Single(session.Sources);
        Assert.Equal((log, "veeam"), (source.FilePath, source.Format));
        // One session line per line of VeeamLines.
        Assert.Equal(3, session.Lines.Count);
        Assert.Equal(log, Assert.Single(sidebar.OpenSources).FilePath);
        Assert.True(coordinator.HasSession);
        Assert.False(coordinator.IsLoading);
        // The load leaves analysis held instead of starting it.
        Assert.True(findings.IsAnalyzeHeld);
        // The warning must name the full missing path after the "doesn't exist:" prefix, compared
        // ordinally.
        Assert.Contains(findings.Warnings, w => w.Display.Contains($"doesn't exist: {missing}", StringComparison.Ordinal));

        // A project on the command line is opened by the window; the coordinator loads nothing and says nothing.
        var (projectOnly, projectSession, _, projectFindings, _) = await CreateAsync();
        var lila = Path.Combine(dir.FullName, "case.lila");
        // Two bytes are enough for the file to exist. Because the same path is also passed in the
        // second list, the coordinator loads nothing from it.
        await File.WriteAllTextAsync(lila, "PK");
        await projectOnly.LoadStartupPathsAsync(StartupArguments.Parse([lila]), [lila]);
        Assert.Empty(projectSession.Sources);
        Assert.Empty(projectFindings.Warnings);
        // No sources, no warnings and no empty-state alert come from this call.
        Assert.Null(projectOnly.EmptyStateAlert);
    }

    [Fact]
    public async Task CrashDumpsGivenAsLoadPathsAreAnalyzedIntoSessionSourcesOfTheirOwnWithTheirFindingCards()
    {
        // The locator is given only the stubs folder, so the analysis below runs against that
        // folder's debugger over a generated minidump.
        var locator = new WindowsDebuggerLocator([DumpAnalysisTests.Stubs()]);
        var dumps = new DumpAnalysisDialogViewModel(new WindowsDumpDiscoveryService([]), locator,
            new DumpAnalyzer(locator, new CdbProcessRunner(), new TempSymbolStoreFactory(NullLoggerFactory.Instance)),
            new AvaloniaClipboardService(() => null, NullLogger<AvaloniaClipboardService>.Instance), NullLogger<DumpAnalysisDialogViewModel>.Instance);
        var (coordinator, session, sidebar, findings, _) = await CreateAsync(dumps: dumps);
        // The file name matters: both the source's display name and the finding card's body must
        // carry it.
        var dump = Path.Combine(Directory.CreateTempSubdirectory("garneno-dump-").FullName, "app.exe.1234.dmp");
        await File.WriteAllBytesAsync(dump, DumpAnalysisTests.Minidump(0xC0000005, 0x7ff01234));

        // A dump path given as an ordinary load path is expected to become a dump source with a
        // finding card, not a parsed log.
        await coordinator.LoadPathsAsync([dump]);

        var source = Assert.Single(session.Sources);
        Assert.Equal("Windows dump: app.exe.1234.dmp", source.DisplayName);
        Assert.Contains(session.Lines, l => l.Text.Contains("faulty+0x1234", StringComparison.Ordinal));
        Assert.Single(sidebar.OpenSources);
        var card = Assert.Single(findings.Findings).Card;
        // Only the card id's prefix is fixed; the rest of the id is not checked.
        Assert.StartsWith("windows-dump-", card.Id, StringComparison.Ordinal);
        Assert.Contains("app.exe.1234.dmp", card.MarkdownBody, StringComparison.Ordinal);
        Assert.True(coordinator.HasSession);

        // A second, different dump in the same session is a source of its own with its own card
        // beside the first's, and a log loaded after the two still joins.
        var second = Path.Combine(Path.GetDirectoryName(dump)!, "app.exe.5678.dmp");
        await File.WriteAllBytesAsync(second, DumpAnalysisTests.Minidump(0xC0000409, 0x7ff05678));
        await coordinator.LoadPathsAsync([second]);

        Assert.Equal(["Windows dump: app.exe.1234.dmp", "Windows dump: app.exe.5678.dmp"], session.Sources.Select(s => s.DisplayName));
        // Each dump needs a non-empty id of its own. The line check below filters by the second
        // dump's id, so an empty or shared id would mix the two dumps' lines.
        Assert.DoesNotContain(session.Sources, s => s.Id == Guid.Empty);
        var secondId = session.Sources[1].Id;
        Assert.NotEqual(source.Id, secondId);
        Assert.Contains(session.Lines, l => l.Ref.SourceId == secondId && l.Text.Contains("faulty+0x5678", StringComparison.Ordinal));
        Assert.Equal(2, sidebar.OpenSources.Count);
        Assert.Contains(findings.Findings, f => f.Card.MarkdownBody.Contains("app.exe.5678.dmp", StringComparison.Ordinal));
        Assert.Contains(findings.Findings, f => f.Card.MarkdownBody.Contains("app.exe.1234.dmp", StringComparison.Ordinal));
        var log = Path.Combine(Path.GetDirectoryName(dump)!, "Svc.VeeamBackup.log");
        await File.WriteAllTextAsync(log, VeeamLines);
        await coordinator.LoadPathsAsync([log]);
        // The log joins as the third source, after both dumps, in load order.
        Assert.Equal((3, log), (session.Sources.Count, session.Sources[2].FilePath));
        Assert.Equal(3, sidebar.OpenSources.Count);

        // A dump joining the held log keeps Analyze Loaded Logs.
        var third = Path.Combine(Path.GetDirectoryName(dump)!, "app.exe.9012.dmp");
        await File.WriteAllBytesAsync(third, DumpAnalysisTests.Minidump(0xC000001D, 0x7ff09012));
        await coordinator.LoadPathsAsync([third]);
        // The log above left analysis held, and loading a dump after it must not clear that held
        // state.
        Assert.True(findings.IsAnalyzeHeld);
        Assert.Contains(findings.Findings, f => f.Card.MarkdownBody.Contains("app.exe.9012.dmp", StringComparison.Ordinal));
    }

    [Fact]
    public async Task ADumpAnalyzedInTheDialogJoinsTheSessionAndATruncatedOneIsSkippedNotAFinding()
    {
        var locator = new WindowsDebuggerLocator([DumpAnalysisTests.Stubs()]);
        // A local factory, so one locator serves a dialog with or without an AI troubleshooter.
        DumpAnalysisDialogViewModel Dialog(IDumpTroubleshootingAnalyzer? ai = null) => new(new WindowsDumpDiscoveryService([]), locator,
            new DumpAnalyzer(locator, new CdbProcessRunner(), new TempSymbolStoreFactory(NullLoggerFactory.Instance)),
            new AvaloniaClipboardService(() => null, NullLogger<AvaloniaClipboardService>.Instance), NullLogger<DumpAnalysisDialogViewModel>.Instance,
            troubleshooter: ai);
        var (coordinator, session, sidebar, findings, _) = await CreateAsync(dumps: Dialog());
        var dir = Directory.CreateTempSubdirectory("garneno-dialog-dump-").FullName;
        var dump = Path.Combine(dir, "app.exe.1234.dmp");
        var bytes = DumpAnalysisTests.Minidump(0xC0000005, 0x7ff01234);
        await File.WriteAllBytesAsync(dump, bytes);
        var truncated = Path.Combine(dir, "cut.dmp");
        // Only the first 40 bytes of a valid minidump. The dialog is expected to skip this file
        // with a reason that mentions truncation.
        await File.WriteAllBytesAsync(truncated, bytes[..40]);

        // Browse… a dump, Analyze (with the AI's troubleshooting card), then the window hands the
        // dialog's analysis and cards to the session.
        var dialog = Dialog(new DumpTroubleshootingAnalyzer(ScriptedLlm.Replying(
            """[{"id":"dump-ai","title":"faulty.dll reads freed memory","severity":"error","markdown":"Update faulty.dll."}]""")));
        // Initialization runs before browsing. The assertion confirms the platform is supported
        // and the debugger was found, so the analysis can run.
        await dialog.InitializeAsync();
        Assert.False(dialog.IsUnsupportedPlatform || dialog.IsDebuggerMissing);
        await dialog.AddBrowsedDumpAsync(dump);
        await dialog.AnalyzeCommand.ExecuteAsync(null);
        Assert.Equal(("0xc0000005 — Access violation", "faulty.dll"), (dialog.ResultBugCheck, dialog.ResultFaultingModule));
        Assert.Equal(1, dialog.TroubleshootingInsightCount);
        // No paths are passed. The dump arrives only through the dialog's last result and cards,
        // with the Windows-dump origin, as the window hands them over.
        await coordinator.LoadPathsAsync([], null, false, SourceOrigin.WindowsDump, dumpAnalysis: dialog.LastResult,
            dumpCards: dialog.ResultCards);

        Assert.Equal("Windows dump: app.exe.1234.dmp", Assert.Single(session.Sources).DisplayName);
        Assert.Single(sidebar.OpenSources);
        // Two cards are expected, the analyzer's crash card and the AI's card. Sorting the titles
        // ordinally makes the check independent of their order.
        Assert.Equal(["App crash: Access violation", "faulty.dll reads freed memory"],
            findings.Findings.Select(f => f.Card.Title).Order(StringComparer.Ordinal));

        // A dump the debugger fails on is the analyzer's skip, with no card.
        await dialog.AddBrowsedDumpAsync(truncated);
        await dialog.AnalyzeCommand.ExecuteAsync(null);
        // A dump the debugger cannot analyze leaves the dialog not completed, with no cards and a
        // skip reason.
        Assert.False(dialog.Completed);
        Assert.Empty(dialog.ResultCards);
        Assert.Contains("truncated", dialog.SkipReason, StringComparison.Ordinal);

        // An analysis cancelled during the AI pass leaves Analyze available again.
        var cancelled = Dialog(new DumpTroubleshootingAnalyzer(new ScriptedLlm(() => throw new OperationCanceledException())));
        await cancelled.InitializeAsync();
        await cancelled.AddBrowsedDumpAsync(dump);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.AnalyzeCommand.ExecuteAsync(null));
        // Once the cancellation has propagated out of the command, Analyze must be executable
        // again.
        Assert.True(cancelled.AnalyzeCommand.CanExecute(null));
    }

    /// <summary>Runs the journalctl stand-in (stubs/journalctl) over an entries file in place of journalctl.</summary>
    private sealed class JournalStandIn(string entries) : IProcessRunner
    {
        private readonly ProcessRunner _runner = new();
        /// <summary>
        /// The script lives under the stubs folder. fileName is ignored, so this script runs
        /// whatever executable the caller names.
        /// </summary>
        private readonly string _script = Path.Combine(DumpAnalysisTests.Stubs(), "journalctl", "journalctl");

        /// <summary>
        /// Runs the script through /usr/bin/env, which sets JOURNALCTL_ENTRIES to the entries file
        /// ahead of the caller's arguments. This only works where /usr/bin/env exists.
        /// </summary>
        public Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, CancellationToken ct) =>
            _runner.RunAsync("/usr/bin/env", [$"JOURNALCTL_ENTRIES={entries}", _script, .. arguments], ct);

        /// <summary>
        /// Streaming goes through the same env launch, so both call paths read the same entries
        /// file.
        /// </summary>
        public IAsyncEnumerable<string> StreamLinesAsync(string fileName, IReadOnlyList<string> arguments, CancellationToken ct) =>
            _runner.StreamLinesAsync("/usr/bin/env", [$"JOURNALCTL_ENTRIES={entries}", _script, .. arguments], ct);
    }

    [Fact]
    public async Task TheOsEventLogWizardsResultJoinsTheSessionWithItsCardsAndWarnings()
    {
        // The journal source and the /usr/bin/env launch are Linux-only, so on other platforms the
        // test returns without asserting anything.
        if (!OperatingSystem.IsLinux())
            return;
        // The reply carries one card and an issue alignment. Both reach the session through the
        // wizard's result, and the alignment later reaches the summary prompt.
        var model = ScriptedLlm.Replying("""{"cards":[{"id":"ssh","title":"SSH logins fail","severity":"error","markdown":"x"}],"alignment":{"icon":"✔","headline":"Explains the failed logins","statement":"sshd refuses the user"}}""");
        var entries = Path.Combine(Directory.CreateTempSubdirectory("garneno-journal-").FullName, "journal.log");
        var now = DateTimeOffset.UtcNow;
        // Twelve entries, 39 down to 28 minutes ago. Even i are sshd auth failures at priority 3
        // and odd i are cron at priority 6, each ending with its number, for example "auth failed
        // for user2".
        await File.WriteAllLinesAsync(entries, Enumerable.Range(1, 12).Select(i =>
            $"{now.AddMinutes(-40 + i):yyyy-MM-ddTHH:mm:ssZ} {(i % 2 == 0 ? "sshd.service 3 auth failed for user" : "cron.service 6 job done number")}{i}"));

        // The wizard's three steps and Finish, then its result handed to the session as the window does.
        async Task<(ISessionManager, SourceSidebarViewModel, FindingsPanelViewModel, SessionLoadCoordinator)> RunAsync(bool emptyWindow)
        {
            var (coordinator, session, sidebar, findings, _) = await CreateAsync(model);
            var wizard = new OsEventLogsWizardViewModel(new LinuxEventLogSource(new JournalStandIn(entries)),
                new InstalledAppLogDiscovery([]), new PrivilegeService(), new OsEventAnalyzer(model, null, 4096, null, minFindings: 1),
                session, TimeProvider.System, NullLogger<OsEventLogsWizardViewModel>.Instance)
            {
                // The custom range is used only in the empty-window run. Three to two days ago
                // holds none of the entries, which all fall in the last 40 minutes.
                UseCustomRange = emptyWindow,
                IsDescribedIssue = true, IssueDescription = "ssh logins fail",
                CustomStartDate = now.AddDays(-3), CustomStartTime = TimeSpan.Zero,
                CustomEndDate = now.AddDays(-2), CustomEndTime = TimeSpan.Zero,
            };
            // Two Next steps reach the "Which logs?" step, as the comment below it says.
            await wizard.NextCommand.ExecuteAsync(null);
            await wizard.NextCommand.ExecuteAsync(null);
            // Back from "Which logs?" enables Next again (its button listens for CanExecuteChanged).
            var nextEnabled = false;
            // The handler records CanExecute at each change, so the assertion after Back shows
            // whether Next was re-enabled through the event the button listens for.
            wizard.NextCommand.CanExecuteChanged += (_, _) => nextEnabled = wizard.NextCommand.CanExecute(null);
            wizard.BackCommand.Execute(null);
            Assert.True(nextEnabled);
            await wizard.NextCommand.ExecuteAsync(null);
            // Exactly one OS channel row is offered, and it must be selected before Finish.
            Assert.Single(wizard.OsChannelRows).IsSelected = true;
            await wizard.FinishCommand.ExecuteAsync(null);
            Assert.True(wizard.Completed);
            // Every part of the wizard's result is passed on: the context, cards, warnings, AI
            // skip reason and alignment.
            await coordinator.PopulateOsEventSessionAsync(wizard.ResultContext, wizard.ResultCards, wizard.Warnings, wizard.AiSkipReason, wizard.ResultAlignment);
            return (session, sidebar, findings, coordinator);
        }

        var (session, sidebar, findings, coordinator) = await RunAsync(emptyWindow: false);
        var source = Assert.Single(session.Sources);
        Assert.Equal((12, source.Id), (source.LineCount, Assert.Single(sidebar.OpenSources).SourceId));
        // The six sshd entries fold into one error template with ×6, and their varying user
        // numbers become a wildcard. The citation gives the source id and #2, which is the second
        // entry and the first sshd one.
        Assert.Contains($"×6 [Error] <*> unit=sshd.service <*> auth failed for <*> ({source.Id:D}#2", model.LastTurn);
        Assert.Equal("SSH logins fail", Assert.Single(findings.Findings).Card.Title);
        Assert.True(coordinator.HasSession);

        // The session summary is asked with the issue alignment of the wizard's analysis.
        var input = coordinator.CaptureFindingsSummaryInput();
        await new FindingsSummarySynthesizer(model).SynthesizeAsync(new FindingsSummaryInput(
            SessionDigestCalculator.Compute(input.Cards, input.Sources), input.Sources, input.Cards, input.Alignment, input.Objective, "os-event-merge"), default);
        // The headline from the scripted reply must appear under the alignment heading of the last
        // prompt sent.
        Assert.Contains("# ISSUE-ALIGNMENT VERDICT\n\nHeadline: Explains the failed logins", model.LastTurn);

        var (_, _, emptyFindings, _) = await RunAsync(emptyWindow: true);
        // With no entries inside the window, the wizard still completes, but the session gets a
        // warning instead of findings.
        Assert.Contains(emptyFindings.Warnings, w => w.Display.Contains("no events fall inside the selected time window", StringComparison.Ordinal));
    }

    /// <summary>The settings store whose loads wait until <paramref name="held"/> completes.</summary>
    private sealed class HeldSettingsStore(ISettingsStore inner, Task held) : ISettingsStore
    {
        public string FilePath => inner.FilePath;

        public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
        {
            // Loads wait on the held task before reading. Saves pass straight through.
            await held;
            return await inner.LoadAsync(cancellationToken);
        }

        public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default) => inner.SaveAsync(settings, cancellationToken);
    }

    [Fact]
    public async Task AnOsEventResultWhoseSessionIsClosedWhileItWaitsOnTheSettingsLeavesTheClosedSessionEmpty()
    {
        // Still pending when the session closes, so the populate call is stuck on its settings
        // load at that moment.
        var held = new TaskCompletionSource();
        var (coordinator, session, sidebar, findings, _) = await CreateAsync(settingsHeld: held.Task);
        var log = Path.Combine(Directory.CreateTempSubdirectory("garneno-os-closed-").FullName, "Svc.VeeamBackup.log");
        await File.WriteAllTextAsync(log, VeeamLines);
        // Loaded directly through the session manager, not the coordinator, only to obtain a
        // context to hand over.
        var context = await session.LoadFileAsync(log);

        // The user closes the session while the wizard's result waits on the settings.
        var populate = coordinator.PopulateOsEventSessionAsync(context, [], ["some events could not be read"], null, null);
        coordinator.CloseSession();
        // Releasing the settings lets the populate finish after the close. It must then add no
        // row, session or warning to the closed session.
        held.SetResult();
        await populate;

        Assert.Empty(sidebar.OpenSources);
        Assert.False(coordinator.HasSession);
        Assert.Empty(findings.Warnings);
    }

    [Fact]
    public async Task TheVeeamOfflinePickFolderLoadsTheFoldersLogsOrSaysItHeldNone()
    {
        var (coordinator, session, _, findings, _) = await CreateAsync();
        var folder = Directory.CreateTempSubdirectory("garneno-veeam-");
        // One log at the top, one in a subfolder and one non-log file. Both logs are expected to
        // load, including the nested one, while the PDF does not.
        await File.WriteAllTextAsync(Path.Combine(folder.FullName, "Svc.VeeamBackup.log"), VeeamLines);
        Directory.CreateDirectory(Path.Combine(folder.FullName, "Agent"));
        await File.WriteAllTextAsync(Path.Combine(folder.FullName, "Agent", "Agent.Nightly.log"), VeeamLines);
        await File.WriteAllTextAsync(Path.Combine(folder.FullName, "notes.pdf"), "not a log");

        await coordinator.LoadVeeamOfflineFolderAsync(folder.FullName, new VeeamFleetWorkflow());

        // File names are sorted because the test does not fix the load order.
        Assert.Equal(["Agent.Nightly.log", "Svc.VeeamBackup.log"], session.Sources.Select(s => Path.GetFileName(s.FilePath)).Order());
        Assert.All(session.Sources, s => Assert.Equal("veeam", s.Format));
        Assert.True(findings.IsAnalyzeHeld);

        var (emptyCoordinator, emptySession, _, _, _) = await CreateAsync();
        var empty = Directory.CreateTempSubdirectory("garneno-veeam-empty-");
        await emptyCoordinator.LoadVeeamOfflineFolderAsync(empty.FullName, new VeeamFleetWorkflow());
        Assert.Empty(emptySession.Sources);
        // An empty folder loads nothing. Only the start of the alert, which names the folder, is
        // checked.
        Assert.StartsWith($"No log files found in {empty.Name}.", emptyCoordinator.EmptyStateAlert);
    }

    [Fact]
    public async Task ClosingTheSessionEmptiesItSoTheNextLoadStartsFresh()
    {
        var (coordinator, session, sidebar, findings, _) = await CreateAsync();
        var dir = Directory.CreateTempSubdirectory("garneno-close-");
        var first = Path.Combine(dir.FullName, "Svc.First.log");
        var second = Path.Combine(dir.FullName, "Svc.Second.log");
        await File.WriteAllTextAsync(first, VeeamLines);
        await File.WriteAllTextAsync(second, VeeamLines);
        await coordinator.LoadPathsAsync([first]);

        // Closing must clear the session, the sidebar and the held analysis together.
        coordinator.CloseSession();

        Assert.False(coordinator.HasSession);
        Assert.Empty(session.Sources);
        Assert.Empty(sidebar.OpenSources);
        // Analysis was held after the load above, and closing releases it.
        Assert.False(findings.IsAnalyzeHeld);

        await coordinator.LoadPathsAsync([second]);
        Assert.Equal(second, Assert.Single(session.Sources).FilePath);
        // Three lines, not six, so nothing from the first file survived the close.
        Assert.Equal(3, session.Lines.Count);
    }

    [Fact]
    public async Task AnalyzeLoadedLogsSendsTheHeldSessionToTheModelAndShowsItsFindings()
    {
        // The first reply is a log-type answer and the second is a one-card array. After the held
        // analysis the test expects the detected subtype and the card title to come from these
        // replies.
        var model = ScriptedLlm.Replying(
            """{"logType":"veeam","description":"Veeam Backup & Replication job log","confidence":0.95}""",
            """[{"id":"repo-down","title":"Backup repository unreachable","markdown":"The agent failed to connect to the repository at 10:25.","severity":"Error"}]""");
        var (coordinator, _, sidebar, findings, _) = await CreateAsync(model);
        var dir = Directory.CreateTempSubdirectory("garneno-analyze-");
        var log = Path.Combine(dir.FullName, "Svc.VeeamBackup.log");
        await File.WriteAllTextAsync(log, VeeamLines);
        await coordinator.LoadPathsAsync([log]);
        Assert.True(findings.IsAnalyzeHeld);
        // Loading alone sends no turn to the model.
        Assert.Empty(model.Turns);
        var row = Assert.Single(sidebar.OpenSources);
        // While analysis is held, the row shows the AI stage as skipped.
        Assert.True(row.IsAiStageSkipped);

        // Running the held analysis clears the hold and updates the same sidebar row object.
        await findings.AnalyzeHeldCommand.ExecuteAsync(null);

        var card = Assert.Single(findings.AllFindingCards);
        Assert.Equal("Backup repository unreachable", card.Title);
        Assert.Contains(model.Turns, t => t.Contains("Failed to connect to repository", StringComparison.Ordinal));
        Assert.False(findings.IsAnalyzeHeld);
        Assert.False(coordinator.IsLoading);
        Assert.Equal("veeam", row.DetectedSubtype);
        Assert.True(row.IsAiStageComplete);
        Assert.Equal("First-pass AI assessment complete.", row.AiTooltip);
    }

    [Fact]
    public async Task AnObjectiveSavedInTheEditorShowsOnItsChipAndReachesTheRerunFirstPassAndClearEmptiesIt()
    {
        // A type answer followed by empty card arrays, so the analysis and the rerun below add no
        // findings.
        var model = ScriptedLlm.Replying(
            """{"logType":"veeam","description":"Veeam Backup & Replication job log","confidence":0.95}""",
            "[]", "[]");
        var (coordinator, _, _, findings, _) = await CreateAsync(model);
        var dir = Directory.CreateTempSubdirectory("garneno-objective-");
        var log = Path.Combine(dir.FullName, "Svc.VeeamBackup.log");
        await File.WriteAllTextAsync(log, VeeamLines);
        await coordinator.LoadPathsAsync([log]);
        await findings.AnalyzeHeldCommand.ExecuteAsync(null);
        Assert.Equal(ObjectiveChipState.Unset, coordinator.ObjectiveChip);

        coordinator.ToggleObjectiveEditorCommand.Execute(null);
        // The draft is padded with spaces. After Apply, the pending objective holds it trimmed.
        coordinator.ObjectiveDraft = "  why did the nightly job miss the repository  ";
        // A draft typed before anything is applied shows as PendingOnly.
        Assert.Equal(ObjectiveChipState.PendingOnly, coordinator.ObjectiveChip);
        coordinator.ApplyObjectiveCommand.Execute(null);
        Assert.Equal("why did the nightly job miss the repository", coordinator.PendingObjective);
        Assert.Equal((ObjectiveChipState.Applied, false), (coordinator.ObjectiveChip, coordinator.IsObjectiveEditorOpen));
        Assert.Contains("why did the nightly job miss the repository", coordinator.ObjectiveChipText, StringComparison.Ordinal);

        // Re-run First Pass sends the objective to the model.
        var turns = model.Turns.Count;
        await coordinator.RetryAiAssessmentCommand.ExecuteAsync(null);
        Assert.Contains(model.Turns.Skip(turns), t => t.Contains("why did the nightly job miss the repository", StringComparison.Ordinal));

        // An edit not saved shows on the chip and Cancel puts the applied objective back.
        coordinator.ObjectiveDraft = "something else";
        // Editing the draft after an objective was applied shows as AppliedEdited until the edit
        // is saved or cancelled.
        Assert.Equal(ObjectiveChipState.AppliedEdited, coordinator.ObjectiveChip);
        coordinator.CancelObjectiveEditCommand.Execute(null);
        Assert.Equal(ObjectiveChipState.Applied, coordinator.ObjectiveChip);

        // Clear empties it: an empty objective applied is the skipped state.
        coordinator.ClearObjectiveCommand.Execute(null);
        // Clear leaves both the pending objective and the draft null. An applied empty objective
        // then shows as AppliedSkipped rather than Unset.
        Assert.Equal((null, null), (coordinator.PendingObjective, coordinator.ObjectiveDraft));
        Assert.Equal(ObjectiveChipState.AppliedSkipped, coordinator.ObjectiveChip);
    }

    [Fact]
    public async Task AfterAnalyzeLoadedLogsTheModelWritesTheSessionSummaryFromTheFindings()
    {
        // Starts a local model server on a free port. The application's own container is built
        // over it, instead of the hand-wired coordinator.
        var port = HeadlessCommandTests.FreePort();
        using var llm = await HeadlessCommandTests.StartLlmStubAsync(port);
        var root = Directory.CreateTempSubdirectory("garneno-summary-").FullName;
        try
        {
            var roaming = Directory.CreateDirectory(Path.Combine(root, "roaming")).FullName;
            // Settings pointing an OpenAI-compatible provider at the local server. They are
            // written before the host is built, so the container reads them.
            await File.WriteAllTextAsync(Path.Combine(roaming, "settings.json"),
                $$"""{"LlmProviderType":"OpenAiCompatible","LlmBaseUrl":"http://127.0.0.1:{{port}}/v1/","LlmModel":"stub-model"}""");
            using var host = Host.CreateApplicationBuilder()
                .ConfigureGarnenoServices(new GarnenoDataRoots(roaming, Path.Combine(root, "local")))
                .Build();
            // Refresh first, so the window's panels see AI as available before the log loads.
            await host.Services.GetRequiredService<IAiAvailabilityService>().RefreshAsync();
            var vm = host.Services.GetRequiredService<MainWindowViewModel>();
            var log = Path.Combine(root, "Svc.VeeamBackup.log");
            await File.WriteAllTextAsync(log, VeeamLines);
            await vm.LoadStartupPathsAsync(StartupArguments.Parse([log]));

            await vm.FindingsPanel.AnalyzeHeldCommand.ExecuteAsync(null);

            var strip = vm.FindingsPanel.SummaryStrip!;
            // Summary generation runs in the background. The test polls up to 300 times at 50 ms,
            // about 15 seconds, while the state is None or Generating.
            for (var i = 0; i < 300 && strip.State is FindingsSummaryState.None or FindingsSummaryState.Generating; i++)
                await Task.Delay(50);
            Assert.Equal(FindingsSummaryState.Fresh, strip.State);
            // The stand-in writes the narrative from the prompt, which holds this session's findings.
            var cards = vm.FindingsPanel.AllFindingCards.Count;
            Assert.True(cards > 0);
            // The digest opens with the card count, and its warning count equals that count, so
            // the test expects every card from this server to be a warning.
            Assert.StartsWith($"{cards} findings", strip.DigestText, StringComparison.Ordinal);
            Assert.Contains($" · {cards} warning · ", strip.DigestText, StringComparison.Ordinal);
            Assert.Contains($"Severity breakdown: {cards}", strip.NarrativeText, StringComparison.Ordinal);
            Assert.True(strip.CopyNarrativeCommand.CanExecute(null));
            // Refresh is unavailable while the summary is fresh.
            Assert.False(strip.RefreshSummaryCommand.CanExecute(null));

            // With the model gone, the summary a completed pass asks for fails: the card's chip says so over the old narrative.
            var summary = host.Services.GetRequiredService<IFindingsSummaryCoordinator>();
            // Kept so the test can later show that Refresh replaced the summary object.
            var written = summary.Current;
            llm.Kill();
            await llm.WaitForExitAsync();
            // A generation requested with the model down must fail and leave the old narrative in
            // place under a failure chip.
            await summary.RequestGenerationAsync(FindingsSummaryTrigger.PassCompleted, "first-pass", default);
            Assert.True(strip.HasStatusChip && strip.IsFailed);
            Assert.StartsWith("Summary generation failed", strip.FailureText, StringComparison.Ordinal);

            // Once the model is back, Refresh writes a new summary.
            using var back = await HeadlessCommandTests.StartLlmStubAsync(port);
            try
            {
                // After the failure, Refresh becomes available.
                Assert.True(strip.RefreshSummaryCommand.CanExecute(null));
                await strip.RefreshSummaryCommand.ExecuteAsync(null);
                Assert.Equal(FindingsSummaryState.Fresh, strip.State);
                Assert.False(strip.HasStatusChip);
                // A new summary object replaced the one written before the failure.
                Assert.NotSame(written, summary.Current);
            }
            finally
            {
                back.Kill();
            }
        }
        finally
        {
            // The first server is killed here again in case the test left early before the kill
            // above.
            llm.Kill();
        }
    }

    [Fact]
    public async Task TwoLogsOfTheSameFileNameInDifferentFoldersEachGetASidebarRow()
    {
        var (coordinator, session, sidebar, _, _) = await CreateAsync();
        var dir = Directory.CreateTempSubdirectory("garneno-same-name-").FullName;
        // Two folders, a and b, each holding a file with the same name. The second file's text
        // differs, with Weekly in place of Nightly.
        var logs = new[] { "a", "b" }.Select(d => Path.Combine(Directory.CreateDirectory(Path.Combine(dir, d)).FullName, "Svc.VeeamBackup.log")).ToList();
        await File.WriteAllTextAsync(logs[0], VeeamLines);
        await File.WriteAllTextAsync(logs[1], VeeamLines.Replace("Nightly", "Weekly", StringComparison.Ordinal));

        await coordinator.LoadPathsAsync(logs);

        Assert.Equal(2, session.Sources.Count);
        // Both full paths must appear as rows. They are sorted because the sidebar order is not
        // checked.
        Assert.Equal(logs, sidebar.OpenSources.Select(s => s.FilePath).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task AStoppedLoadLeavesTheSessionAsTheSidebarShowsIt()
    {
        var (coordinator, session, sidebar, _, _) = await CreateAsync();
        var dir = Directory.CreateTempSubdirectory("garneno-stop-");
        var small = Enumerable.Range(0, 4).Select(i => Path.Combine(dir.FullName, $"job{i}.log")).ToList();
        foreach (var path in small) await File.WriteAllTextAsync(path, VeeamLines);
        var big = Path.Combine(dir.FullName, "big.log");
        // 400,000 lines, so the big file is still parsing when the small ones have joined and the
        // stop arrives.
        await File.WriteAllLinesAsync(big, Enumerable.Range(0, 400_000).Select(i => $"2024-03-05T10:{i % 60:00}:00Z web01 app[{i}]: request {i} served"));

        // The small files join the session while the big one still parses; then the user stops.
        var load = coordinator.LoadPathsAsync([.. small, big]);
        while (session.Sources.Count < small.Count) await Task.Delay(10);
        // Stopping while the big file is still being read.
        coordinator.StopLoadCommand.Execute(null);
        await load;

        // After the stop, the sidebar rows and the session sources must agree. The test also
        // expects no session lines to remain.
        Assert.Equal(sidebar.OpenSources.Count, session.Sources.Count);
        Assert.Empty(session.Lines);
        Assert.False(coordinator.IsLoading);
    }

    [Fact]
    public async Task AnOpenedZipIsExtractedAndItsLogsLoadAsSourcesOfTheArchive()
    {
        var (coordinator, session, _, findings, _) = await CreateAsync();
        var dir = Directory.CreateTempSubdirectory("garneno-zip-");
        var zip = Path.Combine(dir.FullName, "veeam-support.zip");
        using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        {
            // Two entries under a Backup folder inside the archive, each holding the same three
            // lines.
            foreach (var name in new[] { "Backup/Svc.VeeamBackup.log", "Backup/Agent.Nightly.log" })
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(VeeamLines);
            }
        }

        await coordinator.LoadPathsAsync([zip]);

        Assert.Equal(["Agent.Nightly.log", "Svc.VeeamBackup.log"], session.Sources.Select(s => Path.GetFileName(s.FilePath)).Order());
        // Each extracted log keeps the zip as its parent archive path and loads as format veeam.
        Assert.All(session.Sources, s => Assert.Equal(("veeam", zip), (s.Format, s.ParentArchivePath)));
        // Two entries of three lines each give six.
        Assert.Equal(6, session.Lines.Count);
        Assert.True(findings.IsAnalyzeHeld);
    }

    /// <summary>The window's project coordinator over <paramref name="coordinator"/>, joined as MainWindowViewModel joins it.</summary>
    private static ProjectCoordinator Projects(SessionLoadCoordinator coordinator, FindingsPanelViewModel findings, SourceSidebarViewModel sidebar)
    {
        // Each call uses its own settings folder. The callbacks pass loading, snapshot capture,
        // closing, warnings, alerts, session state and the loading flag to the given coordinator
        // and panels.
        var dir = Directory.CreateTempSubdirectory("garneno-projects-");
        return new ProjectCoordinator(
            new AvaloniaFileDialogService(),
            new ProjectManager(TimeProvider.System, new InstanceIdentity(TimeProvider.System, Environment.ProcessId)),
            new JsonFileSettingsStore(Path.Combine(dir.FullName, "settings.json")),
            (paths, ct) => coordinator.LoadPathsAsync(paths, ct),
            coordinator.CaptureProjectSnapshot,
            new AvaloniaSessionReplaceConfirmer(),
            coordinator.CloseSession,
            new ProcessLauncher(),
            message => findings.AddWarnings([(AnalysisWarning)message]),
            () => sidebar.HasOpenSources,
            message => coordinator.EmptyStateAlert = message,
            new FileOperationToastViewModel(),
            NullLogger<ProjectCoordinator>.Instance,
            coordinator.CaptureProjectSessionState,
            coordinator.RestoreProjectSessionAsync,
            () => coordinator.IsLoading);
    }

    [Fact]
    public async Task ASavedProjectReopensWithItsLogsFindingsAndChatWithoutReRunningTheAnalysis()
    {
        var (coordinator, session, sidebar, findings, chat) = await CreateAsync(ScriptedLlm.Replying("The repository was unreachable."));
        var dir = Directory.CreateTempSubdirectory("garneno-project-");
        var log = Path.Combine(dir.FullName, "Svc.VeeamBackup.log");
        await File.WriteAllTextAsync(log, VeeamLines);
        await coordinator.LoadPathsAsync([log]);
        // Added straight to the findings panel, so the saved project carries a card that no
        // analysis produced.
        var card = new FindingCard("repo-down", "Backup repository unreachable", "⛔", "The agent failed to connect.",
            [], [], null, CardScope.File, FindingSeverity.Error);
        findings.AppendFindings([card], session.Sources);
        chat.InputText = "Why did the job fail?";
        // The chat turn gets the scripted reply, so the project holds both the question and the
        // answer.
        await chat.SendCommand.ExecuteAsync(null);
        var project = Path.Combine(dir.FullName, "case.lila");

        // Logs are embedded in the project, and the original file is then deleted, so reopening
        // can only use the embedded copy.
        await Projects(coordinator, findings, sidebar).CompleteProjectSaveAsAsync(project, embedLogs: true);
        File.Delete(log);

        // The reopening coordinator is built without a model. Findings and chat must therefore
        // come from the project, not from rerunning the analysis.
        var (reopened, reopenedSession, reopenedSidebar, reopenedFindings, reopenedChat) = await CreateAsync();
        var outcome = await Projects(reopened, reopenedFindings, reopenedSidebar).OpenProjectFromUserPathAsync(project);

        Assert.Equal(ProjectOpenOutcome.Opened, outcome);
        var source = Assert.Single(reopenedSession.Sources);
        Assert.Equal(("Svc.VeeamBackup.log", 3), (Path.GetFileName(source.FilePath), reopenedSession.Lines.Count));
        Assert.Equal("Backup repository unreachable", Assert.Single(reopenedFindings.AllFindingCards).Title);
        // A reopened project is not left in the held state, since its findings were restored.
        Assert.False(reopenedFindings.IsAnalyzeHeld);
        Assert.Equal(["Why did the job fail?", "The repository was unreachable."], reopenedChat.Messages.Select(m => m.Content));
        Assert.True(reopened.HasSession);
    }

    [Fact]
    public async Task AChatTurnAndItsReplyAreJournaledAndComeBackWhenTheCrashedSessionIsRestored()
    {
        var dir = Directory.CreateTempSubdirectory("garneno-recovery-");
        var log = Path.Combine(dir.FullName, "Svc.VeeamBackup.log");
        await File.WriteAllTextAsync(log, VeeamLines);
        // The recovery service for the first process identity journals to the test folder. It is
        // passed to CreateAsync, so the chat below writes to it.
        var crashed = new SessionRecoveryService(TimeProvider.System, new InstanceIdentity(TimeProvider.System, 5001), dir.FullName, null);
        var (_, _, _, _, chat) = await CreateAsync(ScriptedLlm.Replying("The repository was unreachable."), crashed);
        // Snapshots a session whose one source is the log, before the chat turn is sent.
        await crashed.SnapshotAsync(new RecoverySnapshot(RecoverySnapshot.CurrentVersion, DateTimeOffset.UtcNow, string.Empty,
            [new RecoverySource(Guid.NewGuid(), "Svc.VeeamBackup.log", log, "veeam")], [],
            new AnalysisProvenance("generic", "Generic", null, [], null, null)), force: false);
        chat.InputText = "Why did the job fail?";
        await chat.SendCommand.ExecuteAsync(null);

        // The next start finds the crashed session and the user restores it.
        var next = new SessionRecoveryService(
            TimeProvider.System, new InstanceIdentity(TimeProvider.System, 5002), dir.FullName, null, isProcessAlive: _ => false);
        // Detection must find that session, and loading it must return the recovered data with the
        // journaled chat.
        var recovered = await next.LoadAsync((await next.DetectAbandonedSessionAsync())!);
        var (restorer, session, _, _, restoredChat) = await CreateAsync(recovery: next);
        // Restoring brings back the log as a source and the chat turn with its reply.
        await restorer.RestoreRecoveredSessionAsync(recovered!);

        Assert.Equal(log, Assert.Single(session.Sources).FilePath);
        Assert.Equal(["Why did the job fail?", "The repository was unreachable."], restoredChat.Messages.Select(m => m.Content));
        // Closing the restored session empties the chat panel as well.
        restorer.CloseSession();
        Assert.Empty(restoredChat.Messages);
    }
}
