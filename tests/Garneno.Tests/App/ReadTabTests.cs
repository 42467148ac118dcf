/*
 * Drives the Read tab through the production service graph over a temporary root. Two syslog files
 * are loaded, and the reader's search bar finds "disk full". Find in Files lists a hit in each
 * file, and activating the other file's hit reopens the reader there. Rebuilding the file list
 * keeps a separately opened file selected while another file is moved away and back. A second test
 * builds the reader and Find in Files directly and checks that a missing file, a line past the end
 * and a target that cannot be opened are reported.
 */
using Garneno.App;
using Garneno.App.Services;
using Garneno.App.ViewModels;
using Garneno.App.Viewer.Search;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Garneno.Tests.App;

public class ReadTabTests
{
    [Fact]
    public async Task TheReadTabReadsALoadedLogFindsAMatchAndFindInFilesOpensAnotherFileAtItsHit()
    {
        // A GUID in "N" format gives each run its own folder name.
        var root = Path.Combine(Path.GetTempPath(), "garneno-read-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var first = Path.Combine(root, "backup.log");
        var second = Path.Combine(root, "agent.log");
        await File.WriteAllTextAsync(first,
            "<34>Oct 11 22:14:15 host backup: start\n<34>Oct 11 22:14:16 host backup: ERROR disk full on D:\n<34>Oct 11 22:14:17 host backup: end\n");
        await File.WriteAllTextAsync(second,
            "<34>Oct 11 22:14:18 host agent: hello\n<34>Oct 11 22:14:19 host agent: WARN disk full soon\n");
        try
        {
            using var host = Host.CreateApplicationBuilder()
                .ConfigureGarnenoServices(new GarnenoDataRoots(Path.Combine(root, "roaming"), Path.Combine(root, "local")))
                .Build();
            var vm = host.Services.GetRequiredService<MainWindowViewModel>();
            await vm.LoadStartupPathsAsync(StartupArguments.Parse([first, second]));

            // Showing the Read tab lists the loaded files and opens the first one in the reader.
            vm.SelectedTabIndex = MainWindowViewModel.ReadTabIndex;
            // Selecting the Read tab fills the panel's file list with the two loaded files.
            var panel = vm.ReadPanel;
            Assert.Equal(2, panel.Files.Count);
            // The reader is created asynchronously, so the test waits for it before using
            // panel.Reader.
            await panel.ReaderInitialization;
            var reader = panel.Reader!;
            var jumps = new List<long>();
            // Each jump request's segment index is recorded so the scroll from Find Next can be
            // checked.
            reader.JumpToLineRequested += (_, e) => jumps.Add(e.SegmentIndex);

            // The search bar: Find Next lands on the file's second line (ordinal 1) and scrolls to it.
            reader.OpenSearch();
            reader.SearchBar.SearchText = "disk full";
            await reader.SearchBar.FindNextAsync();
            // Both files contain "disk full" on their second line, so ordinal 1 holds whichever
            // file the reader opened first.
            Assert.Equal(1L, reader.SearchBar.CurrentMatchLine);
            Assert.Equal([1L], jumps);

            // Find in Files (Ctrl+Shift+F): one hit in each file.
            await vm.FindInFilesCommand.ExecuteAsync(null);
            Assert.Equal(ReadDockTab.FindInFiles, reader.SelectedDockTab);
            Assert.Equal(2, panel.FindInFiles.TotalHits);
            // The test picks the file the reader is not showing, since which file opened first is
            // not asserted.
            var otherFile = reader.FilePath == first ? second : first;
            // The hit rows carry the file's full path in their tooltip, which is how the other
            // file's single hit is found.
            var hitRow = panel.FindInFiles.Rows.Single(r => r.IsHit && r.Tooltip == otherFile);

            // Choosing the other file's hit reads that file and makes the hit's line current.
            panel.FindInFiles.Activate(hitRow.RowIndex);
            await panel.ReaderInitialization;
            Assert.Equal(otherFile, panel.Reader!.FilePath);
            Assert.Equal(ReadDockTab.FindInFiles, panel.Reader.SelectedDockTab);
            panel.Reader.ToggleBookmarkCommand.Execute(null);
            // The bookmark lands on the current line, which is the activated hit's line, ordinal
            // 1.
            Assert.Equal(1L, Assert.Single(panel.Reader.BookmarkLines).SegmentIndex);

            // A file that no row lists opens on its own; rebuilding the list while the selected
            // file is off disk, and again once it is back, keeps that file open.
            var loose = Path.Combine(root, "loose.log");
            await File.WriteAllTextAsync(loose, "one\n");
            panel.ReadFile(loose, "loose.log");
            // The file behind the other file's row is moved away and then back between the two
            // rebuilds.
            File.Move(otherFile, otherFile + ".away");
            panel.RebuildFiles(vm.SourceSidebar.OpenSources);
            File.Move(otherFile + ".away", otherFile);
            panel.RebuildFiles(vm.SourceSidebar.OpenSources);
            // Neither rebuild replaces loose.log, which no row lists, in the reader.
            Assert.Equal(loose, panel.Reader!.FilePath);
            vm.ReadPanel.Dispose();
        }
        finally
        {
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
            // gone.log is never created, so indexing has to fail and flag the file as missing.
            using var missing = new RawFileReaderViewModel(gone, "gone.log");
            await missing.InitializeAsync(CancellationToken.None);
            Assert.Equal(ViewerIndexState.Failed, missing.IndexState);
            Assert.True(missing.CurrentFileMissing);
            Assert.True(missing.StatusIsError);

            using var reader = new RawFileReaderViewModel(present, "present.log");
            await reader.InitializeAsync(CancellationToken.None);
            var jumps = 0;
            reader.JumpToLineRequested += (_, _) => jumps++;
            // The file has only two lines, so "3" causes no jump and leaves an error status.
            reader.GoToLineText = "3";
            reader.GoToLineCommand.Execute(null);
            Assert.Equal((0, true), (jumps, reader.StatusIsError));
            // "2" is the last line, so it causes one jump and clears the error.
            reader.GoToLineText = "2";
            reader.GoToLineCommand.Execute(null);
            Assert.Equal((1, false), (jumps, reader.StatusIsError));

            using var findInFiles = new FindInFilesViewModel(new MultiFileSearchCoordinator(
                static (t, ct) => ScannableRawFile.OpenAsync(t.AbsolutePath, ct)));
            await findInFiles.RunAsync(
                new SearchQuery("two", SearchMode.Normal, false, false, true),
                [new FileSearchTarget(gone, "gone.log", null, 0, null), new FileSearchTarget(present, "present.log", null, 0, null)]);
            // The only hit comes from present.log; gone.log is named in the notice and gets a
            // NotSearched row.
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
