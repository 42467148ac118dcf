using Garneno.Workflows.Veeam;
using Garneno.Workflows.Veeam.Adapters;
using Xunit;

namespace Garneno.Tests.WorkflowsVeeam;

/// <summary>Runs through real in-process PowerShell with the stand-in module in stubs/.</summary>
public class VeeamFleetServiceTests
{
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

    private sealed class NoCredentials : IVeeamAuthProvider
    {
        public Task<VeeamCredential?> GetCredentialAsync(string hostname, CancellationToken ct = default) => Task.FromResult<VeeamCredential?>(null);
        public Task StoreCredentialAsync(string hostname, VeeamCredential credential, CancellationToken ct = default) => Task.CompletedTask;
    }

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
        var (adapter, notice) = VeeamCmdletAdapterFactory.Create(family);
        Assert.Equal(expected, adapter.SupportedFamily);
        Assert.Null(notice);

        await using var runspace = new PsRunspaceFactory().CreateLocal();
        await runspace.OpenAsync();
        await runspace.InvokeAsync("Import-Module", new Dictionary<string, object?> { ["Name"] = VeeamFleetService.ModuleName });
        await runspace.InvokeAsync("Connect-VBRServer", new Dictionary<string, object?> { ["Server"] = "vbr01" });

        var server = Assert.Single(await adapter.GetServersAsync(runspace));
        Assert.Equal(("vbr01", "Windows"), (server.Name, server.Type));
        var proxy = Assert.Single(await adapter.GetProxiesAsync(runspace));
        Assert.Equal("vbr01", proxy.HostName);
        var repository = Assert.Single(await adapter.GetRepositoriesAsync(runspace));
        Assert.Equal(("Default Backup Repository", "vbr01"), (repository.Name, repository.HostName));
        Assert.NotNull(repository.Path);
    }

    [Fact]
    public async Task Collection_copies_each_roles_logs_inside_the_window()
    {
        WithModulePath(StubModules);
        var share = Directory.CreateTempSubdirectory("veeam-share-").FullName;
        var session = Path.Combine(Path.GetTempPath(), "garneno-veeam-" + Guid.NewGuid().ToString("N")[..8]);
        var now = DateTimeOffset.UtcNow;
        File.WriteAllText(Path.Combine(share, "Svc.VeeamBS.log"), "server");
        File.WriteAllText(Path.Combine(share, "Svc.VeeamTransport.log"), "transport");
        var old = Path.Combine(share, "Svc.VeeamBS.1.log");
        File.WriteAllText(old, "old");
        File.SetLastWriteTimeUtc(old, now.AddDays(-3).UtcDateTime);

        var service = new VeeamFleetService(new PsRunspaceFactory(), new NoCredentials(), new FileSystemRemoteFileAccess(), new SshProcessRunner(), _ => share);
        var messages = new List<string>();
        var options = new VeeamLogCollectionOptions(now.AddHours(-8), now.AddMinutes(1), true, true, true, false);
        var logs = await service.CollectAsync("vbr01", options, session, messages.Add);

        Assert.Equal(
            ["Proxy:Svc.VeeamTransport.log", "Repository:Svc.VeeamTransport.log", "Server:Svc.VeeamBS.log"],
            logs.Select(l => l.Role + ":" + Path.GetFileName(l.LocalPath)).Order());
        Assert.All(logs, l => Assert.True(File.Exists(l.LocalPath) && l.LocalPath.StartsWith(session, StringComparison.Ordinal)));
        Assert.Contains("Collected 3 log file(s).", messages);
    }

    [Fact]
    public async Task Missing_module_gives_the_operator_guidance()
    {
        WithModulePath(null);
        var service = new VeeamFleetService(new PsRunspaceFactory(), new NoCredentials());
        var options = new VeeamLogCollectionOptions(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow, true, false, false, false);
        var ex = await Assert.ThrowsAsync<VeeamModuleNotFoundException>(
            () => service.CollectAsync("vbr01", options, Path.GetTempPath(), _ => { }));
        Assert.Contains("Pick Folder", ex.Message);
    }
}
