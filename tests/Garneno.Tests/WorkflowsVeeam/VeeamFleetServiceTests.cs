/*
 * Tests for Veeam fleet log collection through an in-process PowerShell runspace that loads the
 * module found under the stubs folder. They check which adapter is chosen for each module version,
 * that servers, proxies and repositories are parsed, that each role's logs are copied inside a
 * time window, and the guidance given when the module is missing. They also drive the collection
 * dialog headlessly to a successful result. Each test first sets PSModulePath with WithModulePath,
 * because the variable is shared by the whole process.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Garneno.App.ViewModels;
using Garneno.App.Views;
using Garneno.Storage.Settings;
using Garneno.Tests.App;
using Garneno.Workflows.Veeam;
using Garneno.Workflows.Veeam.Adapters;
using Xunit;

namespace Garneno.Tests.WorkflowsVeeam;

/// <summary>Runs through real in-process PowerShell with the stand-in module in stubs/ (PSModulePath is
/// process-wide, and the dialog needs the Avalonia session: one collection with the window tests).</summary>
[Collection(nameof(MainWindowStartTests))]
public class VeeamFleetServiceTests
{
    /// <summary>
    /// Found once per test run and reused to add or remove the module path.
    /// </summary>
    private static readonly string StubModules = FindStubs();

    private static string FindStubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "stubs")))
        {
            dir = dir.Parent;
        }

        return Path.Combine(dir.FullName, "stubs");
    }

    /// <summary>
    /// Always returns no stored credential, and storing does nothing, so no saved credentials are
    /// used.
    /// </summary>
    private sealed class NoCredentials : IVeeamAuthProvider
    {
        public Task<VeeamCredential?> GetCredentialAsync(string hostname, CancellationToken ct = default) => Task.FromResult<VeeamCredential?>(null);
        public Task StoreCredentialAsync(string hostname, VeeamCredential credential, CancellationToken ct = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Removes the stubs entry from the current PSModulePath, then adds extra in front if it is
    /// given. Repeated calls therefore never stack duplicates, and null leaves the module
    /// unreachable.
    /// </summary>
    private static void WithModulePath(string? extra)
    {
        var paths = (Environment.GetEnvironmentVariable("PSModulePath") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p != StubModules);
        Environment.SetEnvironmentVariable("PSModulePath", string.Join(Path.PathSeparator, extra is null ? paths : paths.Prepend(extra)));
    }

    [Theory]
    [InlineData(12, 0, VbrReleaseFamily.VBR12)]
    [InlineData(12, 1, VbrReleaseFamily.VBR121)]
    [InlineData(13, 0, VbrReleaseFamily.VBR13)]
    public async Task Adapter_for_the_module_version_parses_the_cmdlet_objects(int major, int minor, VbrReleaseFamily expected)
    {
        WithModulePath(StubModules);
        var family = VeeamFleetService.ReleaseFamilyOf(new Version(major, minor));
        // A supported release family gets its own adapter and no notice.
        var (adapter, notice) = VeeamCmdletAdapterFactory.Create(family);
        Assert.Equal(expected, adapter.SupportedFamily);
        Assert.Null(notice);

        await using var runspace = new PsRunspaceFactory().CreateLocal();
        await runspace.OpenAsync();
        // The module must be imported and a server connected before the adapter's queries run.
        await runspace.InvokeAsync("Import-Module", new Dictionary<string, object?> { ["Name"] = VeeamFleetService.ModuleName });
        await runspace.InvokeAsync("Connect-VBRServer", new Dictionary<string, object?> { ["Server"] = "localhost" });

        var server = Assert.Single(await adapter.GetServersAsync(runspace));
        Assert.Equal(("localhost", "Windows"), (server.Name, server.Type));
        var proxy = Assert.Single(await adapter.GetProxiesAsync(runspace));
        Assert.Equal("localhost", proxy.HostName);
        var repository = Assert.Single(await adapter.GetRepositoriesAsync(runspace));
        Assert.Equal(("Default Backup Repository", "localhost"), (repository.Name, repository.HostName));
        Assert.NotNull(repository.Path);
    }

    [Fact]
    public async Task Collection_copies_each_roles_logs_inside_the_window()
    {
        WithModulePath(StubModules);
        var share = Directory.CreateTempSubdirectory("veeam-share-").FullName;
        // The session folder is only named here, so the collector must create it.
        var session = Path.Combine(Path.GetTempPath(), "garneno-veeam-" + Guid.NewGuid().ToString("N")[..8]);
        var now = DateTimeOffset.UtcNow;
        File.WriteAllText(Path.Combine(share, "Svc.VeeamBS.log"), "server");
        File.WriteAllText(Path.Combine(share, "Svc.VeeamTransport.log"), "transport");
        var old = Path.Combine(share, "Svc.VeeamBS.1.log");
        File.WriteAllText(old, "old");
        // Dated three days back, this file falls outside the eight-hour window and must not be
        // collected.
        File.SetLastWriteTimeUtc(old, now.AddDays(-3).UtcDateTime);

        // The last argument maps every host name to the same share folder, so every role reads its
        // files from there.
        var service = new VeeamFleetService(new PsRunspaceFactory(), new NoCredentials(), new FileSystemRemoteFileAccess(), new SshProcessRunner(), _ => share);
        var messages = new List<string>();
        // The window ends one minute ahead of now so that files written a moment ago still fall
        // inside it.
        var options = new VeeamLogCollectionOptions(now.AddHours(-8), now.AddMinutes(1), true, true, true, false);
        var logs = await service.CollectAsync("localhost", options, session, messages.Add);

        // The transport log is collected once for the proxy role and once for the repository role,
        // the server gets the BS log, and the out-of-window ".1" file is left out.
        Assert.Equal(
            ["Proxy:Svc.VeeamTransport.log", "Repository:Svc.VeeamTransport.log", "Server:Svc.VeeamBS.log"],
            logs.Select(l => l.Role + ":" + Path.GetFileName(l.LocalPath)).Order());
        Assert.All(logs, l => Assert.True(File.Exists(l.LocalPath) && l.LocalPath.StartsWith(session, StringComparison.Ordinal)));
        Assert.Contains("Collected 3 log file(s).", messages);
    }

    [Fact]
    public async Task Missing_module_gives_the_operator_guidance()
    {
        // Passing null takes the stubs folder out of the path, so importing the module fails.
        WithModulePath(null);
        var service = new VeeamFleetService(new PsRunspaceFactory(), new NoCredentials());
        var options = new VeeamLogCollectionOptions(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow, true, false, false, false);
        var ex = await Assert.ThrowsAsync<VeeamModuleNotFoundException>(
            () => service.CollectAsync("localhost", options, Path.GetTempPath(), _ => { }));
        // The message must point the operator to the Pick Folder alternative.
        Assert.Contains("Pick Folder", ex.Message);
    }

    [Fact]
    public async Task Connect_and_collect_in_the_dialog_collects_the_logs_of_the_hosts_the_module_reports()
    {
        WithModulePath(StubModules);
        // The share is a folder named "localhost", and the resolver below maps each host to a
        // sibling folder with that host's name, so only localhost has files.
        var share = Directory.CreateTempSubdirectory("veeam-share-").CreateSubdirectory("localhost").FullName;
        File.WriteAllText(Path.Combine(share, "Svc.VeeamBS.log"), "server");
        File.WriteAllText(Path.Combine(share, "Svc.VeeamTransport.log"), "transport");
        var service = new VeeamFleetService(new PsRunspaceFactory(), new NoCredentials(), new FileSystemRemoteFileAccess(),
            new SshProcessRunner(), host => Path.Combine(Path.GetDirectoryName(share)!, host));
        var vm = new VeeamCollectionDialogViewModel(service, TimeProvider.System);
        // Window index 0 shows as "Last 1 hour", and the proxy role starts unchecked.
        vm.ApplyDefaults(AppSettings.CreateDefault() with { VeeamDefaultWindowIndex = 0, VeeamDefaultIncludeProxy = false });
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(VeeamFleetServiceTests).Assembly);

        await session.Dispatch(async () =>
        {
            var dialog = new VeeamCollectionDialog(vm);
            dialog.Show();
            var controls = dialog.GetVisualDescendants().ToList();
            Assert.Equal("Last 1 hour", controls.OfType<ComboBox>().Single().SelectedItem);
            Assert.False(controls.OfType<CheckBox>().Single(c => Equals(c.Content, "Proxy Logs")).IsChecked);
            var collect = controls.OfType<Button>().Single(b => Equals(b.Content, "Connect & Collect"));
            // The button stays disabled until a server name is entered.
            Assert.False(collect.IsEffectivelyEnabled);

            var server = controls.OfType<TextBox>().Single(t => t.Watermark == "vbr-server.corp.local");
            // The watermark's example host cannot be connected to, so the first attempt must end
            // in an error message in the dialog.
            server.Text = "vbr-server.corp.local";
            Assert.True(collect.IsEffectivelyEnabled);
            collect.Command!.Execute(null);
            // Executing the command only starts it, so the test awaits its task before reading the
            // UI.
            await vm.CollectCommand.ExecutionTask!;
            Assert.Contains(controls.OfType<TextBlock>(), t => t.Text?.StartsWith("Error: Failed to connect", StringComparison.Ordinal) == true);

            server.Text = "localhost";
            collect.Command!.Execute(null);
            await vm.CollectCommand.ExecutionTask!;
            // A successful collection closes the dialog.
            Assert.False(dialog.IsVisible);
            return true;
        }, CancellationToken.None);

        // With proxy logs off, only the repository and server logs are collected, each from
        // localhost.
        Assert.Equal(["Repository:Svc.VeeamTransport.log", "Server:Svc.VeeamBS.log"],
            vm.Result!.Select(l => l.Role + ":" + Path.GetFileName(l.LocalPath)).Order());
        Assert.All(vm.Result!, l => Assert.True(l.HostName == "localhost" && File.Exists(l.LocalPath)));
    }
}
