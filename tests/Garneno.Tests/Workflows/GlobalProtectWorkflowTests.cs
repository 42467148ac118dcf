/*
 * Tests for the GlobalProtect workflow and the TSF archive extractor it uses. They build a
 * tech-support .tgz that mixes logs with an unrelated file, an entry that escapes its folder and a
 * symbolic link. PrepareAsync extracts the archive into the working directory and returns source
 * paths, filter presets, a prompt resource name and notes. The extractor is also tested directly
 * for per-file and total size caps and for dropping unsafe entries.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using Garneno.Core.ArchiveSafety;
using Garneno.Workflows;
using Garneno.Workflows.GlobalProtect;
using Xunit;

namespace Garneno.Tests.Workflows;

public class GlobalProtectWorkflowTests
{
    /// <summary>
    /// The smallest workflow context possible: it only supplies the folder to work in.
    /// </summary>
    private sealed class Folder(string path) : IWorkflowContext
    {
        public string WorkingDirectory { get; } = path;
    }

    /// <summary>A TSF-shaped .tgz: GlobalProtect and system logs, an unrelated file, an escaping path and a link.</summary>
    private static string Tsf(string folder)
    {
        var path = Path.Combine(folder, "techsupport.tgz");
        using var file = File.Create(path);
        using var gzip = new GZipStream(file, CompressionLevel.Fastest);
        // Pax entries are written through gzip, giving the .tgz shape the extractor reads.
        using var tar = new TarWriter(gzip, TarEntryFormat.Pax);
        void Add(string name, string text) =>
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        Add("./tmp/cli/logs/globalprotect.log", "2024-05-01 10:00:00 tunnel established\n");
        Add("./var/log/pan/system.log", "2024-05-01 10:00:01 system ok\n");
        Add("./opt/pancfg/readme.txt", "not a log\n");
        // The ".." path would land outside the extraction root, and the link points to an absolute
        // path outside it, so both entries must be refused.
        Add("../escape.log", "outside\n");
        tar.WriteEntry(new PaxTarEntry(TarEntryType.SymbolicLink, "./var/log/pan/link.log") { LinkName = "/etc/passwd" });
        return path;
    }

    [Fact]
    public async Task Tsf_is_extracted_and_the_focus_modes_sources_and_presets_prepared()
    {
        var folder = Directory.CreateTempSubdirectory("tsf-").FullName;
        var workflow = new GlobalProtectWorkflow(new TsfExtractor());
        var inputs = new WorkflowInputs(new Dictionary<string, string> { ["tsfPath"] = Tsf(folder) });

        var prepared = await workflow.PrepareAsync(inputs, new Folder(folder), CancellationToken.None);

        // Only the two .log files become sources. The readme is extracted but not a log, and the
        // escaping entry and the link are skipped.
        Assert.Equal(["globalprotect.log", "system.log"], prepared.SourcePaths.Select(Path.GetFileName).Order());
        Assert.All(prepared.SourcePaths, p => Assert.StartsWith(Path.Combine(folder, "tsf"), p));
        Assert.Equal(TsfFocusModes.VpnGlobalProtect.FilterPresets, prepared.FilterPresets);
        Assert.Equal("globalprotect-first-pass.md", prepared.FirstPassPromptResourceName);
        // The note counts the two unsafe entries, the escaping path and the link.
        Assert.Equal(["2 file(s) in the archive were skipped."], prepared.Notes);
        // Nothing was written one level above the extraction folder.
        Assert.False(File.Exists(Path.Combine(folder, "escape.log")));
    }

    [Fact]
    public void Traffic_presets_do_not_match_inside_other_words()
    {
        var presets = TsfFocusModes.TrafficFlow.FilterPresets.ToDictionary(p => p.Id, p => p.Pattern);
        // "destination" contains "nat" inside it, so the NAT preset must match whole words only.
        // Case must not matter, since "NAT" below still matches.
        const string line = "allow first packet to destination 10.0.0.5 path /patch";

        Assert.DoesNotMatch(presets["tf-teardowns"], line);
        Assert.DoesNotMatch(presets["tf-nat"], line);
        Assert.Matches(presets["tf-teardowns"], "reason tcp-fin");
        Assert.Matches(presets["tf-nat"], "NAT pool exhausted");
    }

    [Fact]
    public async Task Extractor_drops_oversize_and_unsafe_entries_and_refuses_an_archive_over_the_total_cap()
    {
        var folder = Directory.CreateTempSubdirectory("tsf-").FullName;
        var tsf = Tsf(folder);
        var extractor = new TsfExtractor();
        var meter = new ArchiveWriteMeter();

        // With a 32-byte cap, globalprotect.log (39 bytes) is dropped as oversize. system.log (30
        // bytes) and readme.txt (10 bytes) are kept, and their leading "./" is removed from the
        // relative paths.
        var result = await extractor.ExtractWithDropsAsync(tsf, Path.Combine(folder, "a"), new TsfExtractOptions(MaxFileSizeBytes: 32) { WriteMeter = meter }, null, CancellationToken.None);
        Assert.Equal(["opt/pancfg/readme.txt", "var/log/pan/system.log"], result.Index.Select(e => e.RelativePath).Order());
        Assert.Equal(
            [("../escape.log", TsfExtractionDropReason.UnsafePath), ("tmp/cli/logs/globalprotect.log", TsfExtractionDropReason.OversizeEntry), ("var/log/pan/link.log", TsfExtractionDropReason.UnsafePath)],
            result.Drops.Select(d => (d.RelativePath, d.Reason)).Order());
        // The shared meter must count the same bytes the result reports, 30 + 10 = 40.
        Assert.Equal(result.BytesWritten, meter.BytesWritten);

        // The regular entries hold more than 50 bytes in all (39 + 30 + 10 even without the
        // escaping entry), so the whole archive is refused with an exception instead of having
        // entries dropped.
        var refused = await Assert.ThrowsAsync<ArchiveGuardException>(() => extractor.ExtractWithDropsAsync(
            tsf, Path.Combine(folder, "b"), new TsfExtractOptions(MaxTotalSizeBytes: 50), null, CancellationToken.None));
        Assert.Equal(ArchiveGuardKind.TotalUncompressedSizeExceeded, refused.Kind);
    }
}
