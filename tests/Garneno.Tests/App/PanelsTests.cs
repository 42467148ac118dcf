/*
 * Drives four panel flows. The export dialog's confirmed choices feed the HTML exporter, with
 * e-mail masking on. The syslog monitor must show a line captured before its view model arrives as
 * well as one received after. The diagnostics export must write a bundle with addresses scrubbed
 * plus a token-map sidecar. A packet capture loaded through the bench host must filter its flows
 * and hand an observation to the chat. The dispatcher work runs inside Dispatch on the shared
 * headless session.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Garneno.App;
using Garneno.App.Bench;
using Garneno.App.Diagnostics;
using Garneno.App.Services.Diagnostics;
using Garneno.App.ViewModels;
using Garneno.App.Views;
using Garneno.Core.Audit;
using Garneno.Core.Investigation;
using Garneno.Core.Models;
using Garneno.Core.Network;
using Garneno.Core.Syslog;
using Garneno.Export;
using Garneno.Export.Diagnostics;
using Garneno.Privacy;
using Garneno.Storage.Settings;
using Garneno.Tests.Parsing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garneno.Tests.App;

[Collection(nameof(MainWindowStartTests))]
public class PanelsTests
{
    [Fact]
    public async Task GeneratingFromTheExportDialogWritesTheReportInTheChosenFormat()
    {
        var exporter = new ServiceCollection().AddLogging().AddGarnenoExport()
            .BuildServiceProvider().GetRequiredService<IExportService>();
        // The card body carries an e-mail address, so the masking setting can be checked in the
        // generated HTML.
        var card = new FindingCard("f1", "Disk nearly full on the log partition", "⚠", "Mail admin@corp.example about `/var`.",
            [], [], null, CardScope.File, FindingSeverity.Warning);
        // The masking policy switches masking on for e-mail tokens only.
        var masking = new ReportMaskingPolicy(new Dictionary<TokenType, bool> { [TokenType.Email] = true });
        var dialog = new ExportDialogViewModel(exporter.PrepareReportPreview([card], [], masking), masking, null, false, 0)
        {
            SelectedFormat = "HTML",
        };
        ExportConfirmedEventArgs? confirmed = null;
        var closed = false;
        dialog.GenerateRequested += (_, args) => confirmed = args;
        dialog.CloseRequested += (_, _) => closed = true;
        // Unticking the "Activity log" section must remove it from the sections that Generate
        // confirms.
        dialog.Sections.Single(s => s.Title == "Activity log").IsIncluded = false;

        // Generate raises GenerateRequested with the choices and asks the dialog to close; the two
        // handlers above record both events.
        dialog.GenerateCommand.Execute(null);

        Assert.True(closed);
        Assert.NotNull(confirmed);
        // No template was chosen, so the confirmed template is "Generic".
        Assert.Equal(("HTML", "Generic"), (confirmed.Format, confirmed.Template));
        Assert.DoesNotContain("Activity log", confirmed.IncludedSections);
        Assert.True(confirmed.MaskingOverrides[TokenType.Email]);
        var report = new SessionReport(Guid.NewGuid(), DateTimeOffset.UtcNow, "generic", [], [card], [], []);
        using var stream = new MemoryStream();
        // The format is lowercased to "html" for the exporter, and a fresh masking policy is built
        // from the overrides the dialog confirmed.
        await exporter.ExportAsync(confirmed.Format.ToLowerInvariant(), report, stream, new ReportMaskingPolicy(confirmed.MaskingOverrides));
        var html = Encoding.UTF8.GetString(stream.ToArray());
        Assert.Contains("<html", html, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Disk nearly full on the log partition", html);
        // Masking is on, so the address must not reach the report.
        Assert.DoesNotContain("admin@corp.example", html);
    }

    [Fact]
    public async Task TheSyslogMonitorShowsTheLinesReceivedBeforeAndAfterItFirstOpens()
    {
        await using var listener = new SyslogListener(NullLogger<SyslogListener>.Instance);
        var buffer = new SyslogCaptureBuffer(listener, TimeProvider.System, 1000, 1 << 20);
        using var status = new SyslogStatusViewModel(listener, buffer, TimeProvider.System, (_, _) => Task.CompletedTask);
        var monitor = new SyslogMonitorPanelViewModel(status, listener,
            new NetworkBindingsService(new SystemNetworkInterfaceSource(), TimeProvider.System), TimeProvider.System,
            (_, _) => Task.CompletedTask, captureBuffer: buffer);
        int port;
        // Binding to port 0 lets the OS pick a free loopback port; the socket is disposed right
        // away so the listener can bind that port.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(PanelsTests).Assembly);

        await session.Dispatch(async () =>
        {
            // The listener runs from the program's start, before the Syslog tab is first opened.
            await status.ApplySyslogSettingsAsync(AppSettings.CreateDefault() with { SyslogEnabled = true, SyslogUdpPort = port, SyslogTcpPort = 0 }, CancellationToken.None);
            // The listener is running before any panel exists, as it would be at program start.
            Assert.True(status.SyslogListening);
            using var udp = new UdpClient();
            await udp.SendAsync(Encoding.UTF8.GetBytes("<11>Jan  5 10:00:00 fw1 sshd[42]: auth failed for root"), new IPEndPoint(IPAddress.Loopback, port));
            // The test polls up to 100 times at 50 ms, about five seconds, until the first
            // datagram reaches the capture buffer.
            for (var i = 0; i < 100 && buffer.Count == 0; i++)
                await Task.Delay(50);

            // As in the main window, the panel is in the visual tree before its view model arrives.
            var panel = new SyslogMonitorPanel();
            // The window is shown with the panel inside it before the panel's DataContext is set,
            // matching the order in the main window.
            var window = new Window { Content = panel };
            window.Show();
            panel.DataContext = monitor;
            await udp.SendAsync(Encoding.UTF8.GetBytes("<14>Jan  5 10:00:01 fw1 app: session opened"), new IPEndPoint(IPAddress.Loopback, port));
            // The test waits, with the same bound, until both the buffered line and the new line
            // are in the tail.
            for (var i = 0; i < 100 && monitor.TailRows.Count < 2; i++)
                await Task.Delay(50);

            // The rows show host, tag and message without the priority and timestamp, with the
            // earlier line first.
            Assert.Equal(["fw1 sshd[42]: auth failed for root", "fw1 app: session opened"], monitor.TailRows.Select(r => r.Text));
            Assert.Equal("127.0.0.1", monitor.TailRows[0].Address);
            // Both datagrams went through the same capture buffer, so its count is 2.
            Assert.Equal(2, buffer.Count);
            window.Close();
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task TheDiagnosticsExportWritesItsScrubbedBundleAndTheTokenMapSidecar()
    {
        var dir = Directory.CreateTempSubdirectory("garneno-diag-").FullName;
        using var audit = new AuditLog(null, Path.Combine(dir, "audits"), null, null, null, null, null);
        // This entry names fw.xml, which must later be found in the bundle's audit.jsonl.
        await audit.AppendAsync(new AuditEntry(DateTimeOffset.UtcNow, "config", "import", "fw.xml"));
        var gatherer = new DiagnosticsSnapshotGatherer(audit, new JsonFileSettingsStore(Path.Combine(dir, "settings.json")),
            new DiagnosticsPathsConfig(null, "crash-*.log", "crash.log", Path.Combine(dir, "playbooks"), Path.Combine(dir, "audits")));
        var service = new DiagnosticsExportService(gatherer, new DiagnosticsBundleBuilder(new TokenizationService(), []));
        string bundlePath = Path.Combine(dir, "bundle.zip"), sidecarPath = Path.Combine(dir, "bundle.tokenmap.json");

        // The finding's time is that of its first cited line, not its citations.
        var cited = new LineRef(Guid.NewGuid(), 7);
        var at = new DateTimeOffset(2024, 3, 5, 10, 0, 0, TimeSpan.Zero);
        var finding = new FindingCardViewModel(new FindingCard("f1", "Repository offline", "⛔", "Host 10.20.30.40 refused the agent.",
            [cited], [], null, CardScope.File, FindingSeverity.Error), []);

        var outcome = await service.ExportAsync(DiagnosticsBundleTier.Verbose, bundlePath, sidecarPath,
            true, [ChatMessageItem.User("Why is 10.20.30.40 down?")], true, [finding], [new LogLine(cited, "agent refused", at, null)]);

        Assert.True(outcome.BundleBytes > 0);
        using var archive = ZipFile.OpenRead(bundlePath);
        string chat = new StreamReader(archive.GetEntry("chat-transcript.txt")!.Open()).ReadToEnd(),
            findings = new StreamReader(archive.GetEntry("findings.txt")!.Open()).ReadToEnd();
        Assert.Contains("user] Why is ", chat);
        Assert.Contains("Repository offline", findings);
        // The time is written in round-trip ("O") format and ends the line with "\n".
        Assert.Contains($"when: {at:O}\n", findings);
        Assert.DoesNotContain("10.20.30.40", chat + findings);
        Assert.Contains(archive.Entries, e => e.FullName == "banner.txt");
        Assert.Contains("fw.xml", new StreamReader(archive.GetEntry("audit.jsonl")!.Open()).ReadToEnd());
        // The banner must not contain the current OS user name.
        Assert.DoesNotContain(Environment.UserName, new StreamReader(archive.GetEntry("banner.txt")!.Open()).ReadToEnd());
        Assert.True(File.Exists(sidecarPath));
    }

    [Fact]
    public async Task AnOpenedCaptureListsItsFlowsAndObservationsAndAskLilaHandsAnObservationToTheChat()
    {
        using var dir = new LogFormatTests.TempDir();
        // The count of 300 gives the 300 flows asserted below.
        var pcap = LogFormatTests.WriteCapture(dir, "syns.pcap", 300);
        using var bench = LoadBenchHost.Build(new GarnenoDataRoots(Path.Combine(dir.Path, "roaming"), Path.Combine(dir.Path, "local")));
        var vm = bench.Host.Services.GetRequiredService<MainWindowViewModel>();
        await vm.InitializeAsync();

        await vm.LoadStartupPathsAsync(StartupArguments.Parse([pcap]));

        var flows = vm.PcapFlowsPanel;
        Assert.Equal(300, flows.Flows.Count);
        // Filtering on source port 49152 leaves exactly one flow, the one to 10.0.0.2.
        flows.SourcePortFilter = "49152";
        Assert.Equal("10.0.0.2", Assert.Single(flows.Flows).DestIp);
        // Resetting the filters brings all 300 flows back.
        flows.ResetFiltersCommand.Execute(null);
        Assert.Equal(300, flows.Flows.Count);

        // Ask LILA on an observation opens the chat with the observation handed over.
        var balance = Assert.Single(flows.Observations, o => o.Key == "tcp-flag-balance");
        // The hand-off's turn runs on other threads; read the transcript once the turn has ended.
        var turnEnded = new TaskCompletionSource();
        // The handler is attached before the command runs, so a turn that ends quickly is not
        // missed; TrySetResult ignores any later notifications.
        vm.ChatPanel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ChatPanelViewModel.IsBusy) && !vm.ChatPanel.IsBusy) turnEnded.TrySetResult();
        };
        flows.AskLilaAboutObservationCommand.Execute(balance);
        // The command switches to the chat tab before the turn finishes.
        Assert.Equal(MainWindowViewModel.ChatTabIndex, vm.SelectedTabIndex);
        // The timeout turns a turn that never ends into a test failure instead of a hang.
        await turnEnded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var handed = Assert.Single(vm.ChatPanel.Messages, m => m.IsHandoffContext);
        // The hand-off message records its origin as an observation, with an id made of the
        // capture's file name and the observation key.
        Assert.Equal((InvestigationOriginKind.Observation, "observation:syns.pcap:tcp-flag-balance"), (handed.HandoffOriginKind, handed.HandoffOriginId));
        Assert.Contains("(300 of 300 SYNs) saw no SYN-ACK", handed.Content);
    }
}
