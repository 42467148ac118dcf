/*
 * Covers four ways material is loaded. A TSF-shaped .tgz goes through the importer with a fixed
 * free-space probe, first with space to spare and then with none, so the disk guard refuses the
 * nested zip. Drop-path resolution expands dropped folders through a lookup table. The full
 * service graph loads a support zip whose PAN-OS running config must reach the config store, the
 * config tree view model and the chat's find_rule tool. The archive tests delete their folders in
 * finally.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Garneno.Agent.Tools;
using Garneno.Config;
using Garneno.Core.Analysis;
using Garneno.App;
using Garneno.App.Operations;
using Garneno.App.ViewModels;
using Garneno.Core.IO;
using Garneno.Workflows.GlobalProtect;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garneno.Tests.App;

public class LoadHelperTests
{
    /// <summary>
    /// The probe reports the given free bytes for any path with a fixed 100 GiB total, so the
    /// guard's decision depends only on the number the test passes in.
    /// </summary>
    private sealed class FixedSpace(long freeBytes) : IDriveSpaceProbe
    {
        public DriveSpaceInfo GetSpace(string path) => new("/", freeBytes, 100L * 1024 * 1024 * 1024);
    }

    /// <summary>
    /// The importer uses the real extractor and the system clock; only the free-space probe is
    /// replaced.
    /// </summary>
    private static TsfImporter Importer(long freeBytes) =>
        new(new TsfExtractor(), TimeProvider.System, NullLogger<TsfImporter>.Instance, new FixedSpace(freeBytes));

    /// <summary>A TSF-shaped .tgz: two logs, a zip of logs inside it, a path escaping the folder.</summary>
    private static string Tsf(string folder)
    {
        // The nested zip is built in memory first; leaveOpen keeps the MemoryStream usable after
        // the ZipArchive is disposed and has written its central directory.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var writer = new StreamWriter(archive.CreateEntry("inner/nested.log").Open());
            writer.Write("2024-05-01 10:00:02 nested ok\n");
        }

        var path = Path.Combine(folder, "techsupport.tgz");
        using var file = File.Create(path);
        using var gzip = new GZipStream(file, CompressionLevel.Fastest);
        using var tar = new TarWriter(gzip, TarEntryFormat.Pax);
        // Every entry is written as a Pax regular file whose contents are copied from the given
        // stream.
        void Add(string name, Stream data) =>
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = data });
        Add("./tmp/cli/logs/globalprotect.log", new MemoryStream(Encoding.UTF8.GetBytes("2024-05-01 10:00:00 tunnel established\n")));
        Add("./var/log/pan/system.log", new MemoryStream(Encoding.UTF8.GetBytes("2024-05-01 10:00:01 system ok\n")));
        // The MemoryStream must be rewound, otherwise the tar entry would copy nothing from its
        // current end position.
        zip.Position = 0;
        Add("./var/log/bundle.zip", zip);
        // The "../" prefix climbs out of the extraction folder; the import tests expect this entry
        // to be skipped with SkipReason.UnsafePath.
        Add("../escape.log", new MemoryStream(Encoding.UTF8.GetBytes("outside\n")));
        return path;
    }

    [Fact]
    public async Task A_tsf_lands_its_logs_and_those_of_the_archive_inside_it()
    {
        var folder = Directory.CreateTempSubdirectory("tsf-import-").FullName;
        // The free-space value is large enough that the disk guard never refuses anything here.
        var result = await Importer(long.MaxValue / 2).ImportAsync(Tsf(folder));
        try
        {
            // Three logs are expected: the two top-level ones plus nested.log from inside
            // bundle.zip, and escape.log is absent. Order() sorts the names so extraction order
            // does not matter.
            Assert.Equal(["globalprotect.log", "nested.log", "system.log"], result.LogFilePaths.Select(Path.GetFileName).Order());
            // Every log path must exist and start, by ordinal comparison, with the importer's
            // temporary directory.
            Assert.All(result.LogFilePaths, p => Assert.True(File.Exists(p) && p.StartsWith(result.TempDirectory, StringComparison.Ordinal)));
            // The nested archive is reported by its path inside the tgz, without the leading "./".
            Assert.Equal("var/log/bundle.zip", Assert.Single(result.NestedArchives).RelativePath);
            Assert.Contains(result.SkippedFiles, s => s.Reason == SkipReason.UnsafePath);
        }
        finally
        {
            Directory.Delete(result.TempDirectory, recursive: true);
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task The_disk_guard_refuses_an_archive_that_does_not_fit_and_the_import_leaves_it_unexpanded()
    {
        var folder = Directory.CreateTempSubdirectory("tsf-import-").FullName;
        // With zero free bytes and the disk-aware defaults, the guard has to refuse the nested
        // zip.
        var result = await Importer(freeBytes: 0).ImportAsync(Tsf(folder), TsfExtractOptions.DiskAwareDefault);
        try
        {
            // Exactly one skipped entry is an unexpanded archive.
            var refused = Assert.Single(result.SkippedFiles, s => s.IsUnexpandedArchive);
            Assert.Equal(SkipReason.NestedArchiveInsufficientDisk, refused.Reason);
            // The refused zip is still on disk at its extracted path, so it can be looked at or
            // retried.
            Assert.True(File.Exists(refused.ExtractedPath), "the refused archive is put back");
            Assert.Empty(result.NestedArchives);
            Assert.DoesNotContain(result.LogFilePaths, p => p.EndsWith("nested.log", StringComparison.Ordinal));

            // A zip opened directly is refused whole, and its temp folder removed.
            var zip = Path.Combine(folder, "bundle.zip");
            // The refused zip is copied out and opened on its own as the top-level file.
            File.Copy(refused.ExtractedPath!, zip);
            var error = await Assert.ThrowsAsync<Garneno.Core.ArchiveSafety.ArchiveGuardException>(
                () => Importer(freeBytes: 0).ImportAsync(zip, TsfExtractOptions.DiskAwareDefault));
            Assert.Equal(Garneno.Core.ArchiveSafety.ArchiveGuardKind.InsufficientDiskSpace, error.Kind);
            // The refusal must leave no temporary folder matching this pattern in the system temp
            // path.
            Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "garneno-tsf-bundle-*"));
        }
        finally
        {
            Directory.Delete(result.TempDirectory, recursive: true);
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void Dropped_files_pass_through_once_and_dropped_folders_expand()
    {
        // The resolver asks this table for each dropped folder instead of reading the disk.
        // "/logs" reports a hit limit and two project files, "/empty" lists nothing, and "/same"
        // lists a file that was also dropped directly.
        var folders = new Dictionary<string, FolderEnumerationResult>
        {
            ["/logs"] = new(["/logs/a.log", "/x/B.log"], LimitHit: true) { ProjectPaths = ["/logs/case.lila", "/x/b.lila"] },
            ["/empty"] = new([], LimitHit: false),
            ["/same"] = new(["/x/b.log"], LimitHit: false),
        };

        // Each tuple pairs a dropped path with a flag, set here only on the entries that the
        // lookup table expands as folders.
        var result = DropPathResolver.Resolve(
            [("/x/b.log", false), ("/logs", true), ("/empty", true), ("/same", true), ("/x/b.lila", false)],
            path => folders[path]);

        // "/x/b.log" is kept once at its first position. Neither "/x/B.log" from "/logs" nor the
        // copy listed by "/same" adds another entry.
        Assert.Equal(["/x/b.log", "/logs/a.log", "/x/b.lila"], result.FilePaths);
        Assert.Equal(3, result.FolderCount);
        Assert.Equal(2, result.UnreadableCount);
        // One expanded folder that hit its limit is enough to set LimitHit on the whole result.
        Assert.True(result.LimitHit);
        // "/x/b.lila" was dropped directly and appears in FilePaths, so only "/logs/case.lila"
        // remains among the folder project paths.
        Assert.Equal(["/logs/case.lila"], result.FolderProjectPaths);
    }

    [Fact]
    public async Task ThePanOsConfigInASupportFileJoinsTheConfigStoreShowsItsTreeAndTheChatsConfigToolsAnswerFromIt()
    {
        // The support zip holds a syslog-style system log and a running-config.xml under the
        // saved-configs path, with one security rule and a user password hash.
        var root = Directory.CreateTempSubdirectory("garneno-tsfcfg-");
        var tsf = Path.Combine(root.FullName, "techsupport.zip");
        using (var zip = ZipFile.Open(tsf, ZipArchiveMode.Create))
        {
            await using (var log = new StreamWriter(zip.CreateEntry("var/log/pan/system.log").Open()))
                await log.WriteAsync("<34>Oct 11 22:14:15 fw-edge-01 mgmt: commit job 12 succeeded\n<34>Oct 11 22:14:16 fw-edge-01 mgmt: ha peer up\n");
            await using (var cfg = new StreamWriter(zip.CreateEntry("opt/pancfg/mgmt/saved-configs/running-config.xml").Open()))
                await cfg.WriteAsync("""
                    <config version="11.2.0"><devices><entry name="localhost.localdomain"><vsys><entry name="vsys1">
                    <rulebase><security><rules><entry name="allow-web"><from><member>untrust</member></from><to><member>trust</member></to><action>allow</action></entry></rules></security></rulebase>
                    </entry></vsys></entry></devices>
                    <mgt-config><users><entry name="admin"><phash>$1$secrethash$abc</phash></entry></users></mgt-config></config>
                    """);
        }

        // The production service graph is built over data roots inside the temporary folder.
        using var host = Host.CreateApplicationBuilder()
            .ConfigureGarnenoServices(new GarnenoDataRoots(Path.Combine(root.FullName, "roaming"), Path.Combine(root.FullName, "local")))
            .Build();
        var vm = host.Services.GetRequiredService<MainWindowViewModel>();
        await vm.LoadStartupPathsAsync(StartupArguments.Parse([tsf]));

        // Loading the zip must put exactly one config source into the session's config store.
        var config = Assert.Single(host.Services.GetRequiredService<IConfigSessionStore>().Sources);
        Assert.Equal("running-config.xml", config.DisplayName);
        Assert.Equal(config.Id, Assert.Single(vm.SourceSidebar.ConfigSources).SourceId);
        Assert.NotEmpty(vm.SourceSidebar.OpenSources);

        // The sidebar's config shows its tree: a search expands to the rule, a secret stays masked until revealed.
        var tree = vm.ConfigTree;
        // The config tree follows the sidebar's config source and takes its header from the
        // source's display name.
        Assert.Equal((config.Id, "running-config.xml"), (tree.CurrentSourceId, tree.HeaderTitle));
        // With a zero debounce, setting SearchText starts the search at once, and awaiting
        // SearchInFlight waits for it to finish.
        tree.SearchDebounce = TimeSpan.Zero;
        tree.SearchText = "phash";
        await tree.SearchInFlight;
        var secret = tree.SelectedNode!;
        // The matched phash node shows eight bullets until its reveal command is run.
        Assert.Equal("••••••••", secret.DisplayValue);
        secret.RevealSecretCommand.Execute(null);
        Assert.Equal("$1$secrethash$abc", secret.DisplayValue);
        tree.SearchText = "allow-web";
        await tree.SearchInFlight;
        Assert.Equal(1, tree.MatchCount);
        // The one match on "allow-web" expands the nodes on its path, so "devices" under the first
        // root is expanded.
        Assert.Contains(tree.Roots[0].Children, n => n.IsExpanded && n.Label == "devices");

        // The chat's find_rule tool reads the same store: the rule comes back, not "no config loaded".
        var chat = new AgentContextAdapter(new SessionContext(Guid.NewGuid(), [], [], [], [], [], null, null, null, null, null), [], host.Services.GetRequiredService<IConfigChatAccessor>());
        // The tool result is serialized to JSON so the assertions can search its text.
        var answer = JsonSerializer.Serialize(await new FindRuleTool().InvokeAsync(chat, JsonDocument.Parse("""{"query":"untrust"}""").RootElement));
        Assert.DoesNotContain("no_config_loaded", answer);
        // The query "untrust" matches the one rule whose source zone is untrust, and its action
        // comes back as "allow".
        Assert.Contains("\"count\":1", answer);
        Assert.Contains("\"action\":\"allow\"", answer);

        // Closing the session closes its configs too.
        vm.SessionLoad.CloseSession();
        // Closing the session empties the store, the sidebar's config list and the tree together.
        Assert.Empty(host.Services.GetRequiredService<IConfigSessionStore>().Sources);
        Assert.Empty(vm.SourceSidebar.ConfigSources);
        Assert.False(tree.HasSource);
    }
}
