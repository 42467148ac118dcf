using Garneno.App.Services;
using Garneno.App.ViewModels;
using Garneno.App.Viewer.Search;
using Xunit;

namespace Garneno.Tests.App;

public class ReadTabTests
{
    [Fact]
    public async Task TheReaderFindsAMatchInItsFileAndFindInFilesOpensAnotherFileAtItsHit()
    {
        var root = Path.Combine(Path.GetTempPath(), "garneno-read-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var first = Path.Combine(root, "backup.log");
        var second = Path.Combine(root, "agent.log");
        var dump = Path.Combine(root, "crash.dmp");
        await File.WriteAllTextAsync(first, "start\nok\nERROR disk full on D:\nend\n");
        await File.WriteAllTextAsync(second, "hello\nWARN disk full soon\n");
        await File.WriteAllBytesAsync(dump, [0x4D, 0x44, 0x4D, 0x50]);
        using var panel = new ReadPanelViewModel(new LogExplorerPanelViewModel(null!));
        try
        {
            panel.RebuildFiles([new SourceDisplayItem(first, "backup.log"), new SourceDisplayItem(second, "agent.log"), new SourceDisplayItem(dump, "crash.dmp")]);
            panel.LandForReading();
            await panel.ReaderInitialization;
            var reader = panel.Reader!;
            Assert.Equal(first, reader.FilePath);
            var jumps = new List<long>();
            reader.JumpToLineRequested += (_, e) => jumps.Add(e.SegmentIndex);

            // The search bar: Find Next lands on the third line (ordinal 2) and scrolls to it.
            reader.OpenSearch();
            reader.SearchBar.SearchText = "disk full";
            await reader.SearchBar.FindNextAsync();
            Assert.Equal(2L, reader.SearchBar.CurrentMatchLine);
            Assert.Equal([2L], jumps);

            // Find in Files: one hit in each text file, the dump listed as not searched.
            await panel.FindInAllFilesAsync();
            Assert.Equal(ReadDockTab.FindInFiles, reader.SelectedDockTab);
            Assert.Equal(2, panel.FindInFiles.TotalHits);
            Assert.Contains("crash.dmp", panel.FindInFiles.Notice);
            var hitRow = panel.FindInFiles.Rows.Single(r => r.IsHit && r.Text.Contains("WARN"));

            // Choosing the second file's hit reads that file and makes the hit's line current.
            panel.FindInFiles.Activate(hitRow.RowIndex);
            await panel.ReaderInitialization;
            Assert.Equal(second, panel.Reader!.FilePath);
            panel.Reader.ToggleBookmarkCommand.Execute(null);
            Assert.Equal(1L, Assert.Single(panel.Reader.BookmarkLines).SegmentIndex);
        }
        finally
        {
            panel.Dispose();
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task AMissingFileALineBeyondTheEndAndAVanishedSearchTargetAreReportedNotHidden()
    {
        var root = Path.Combine(Path.GetTempPath(), "garneno-read-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var present = Path.Combine(root, "present.log");
        var gone = Path.Combine(root, "gone.log");
        await File.WriteAllTextAsync(present, "one\ntwo\n");
        try
        {
            using var missing = new RawFileReaderViewModel(gone, "gone.log");
            await missing.InitializeAsync(CancellationToken.None);
            Assert.Equal(ViewerIndexState.Failed, missing.IndexState);
            Assert.True(missing.CurrentFileMissing);
            Assert.True(missing.StatusIsError);

            using var reader = new RawFileReaderViewModel(present, "present.log");
            await reader.InitializeAsync(CancellationToken.None);
            var jumps = 0;
            reader.JumpToLineRequested += (_, _) => jumps++;
            reader.GoToLineText = "3";
            reader.GoToLineCommand.Execute(null);
            Assert.Equal((0, true), (jumps, reader.StatusIsError));
            reader.GoToLineText = "2";
            reader.GoToLineCommand.Execute(null);
            Assert.Equal((1, false), (jumps, reader.StatusIsError));

            using var findInFiles = new FindInFilesViewModel(new MultiFileSearchCoordinator(
                static (t, ct) => ScannableRawFile.OpenAsync(t.AbsolutePath, ct)));
            await findInFiles.RunAsync(
                new SearchQuery("two", SearchMode.Normal, false, false, true),
                [new FileSearchTarget(gone, "gone.log", null, 0, null), new FileSearchTarget(present, "present.log", null, 0, null)]);
            Assert.Equal(1, findInFiles.TotalHits);
            Assert.Contains("gone.log: could not be opened", findInFiles.Notice);
            Assert.Contains(findInFiles.Rows, r => r.Kind == FlatHitRowKind.NotSearched);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
