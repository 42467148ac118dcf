using Garneno.Core.ArchiveSafety;
using Xunit;

namespace Garneno.Tests.Core;

public class ArchiveExtractionFolderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garneno-extract-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("../evil.sh", TsfExtractionDropReason.UnsafePath)]
    [InlineData("/etc/passwd", TsfExtractionDropReason.UnsafePath)]
    [InlineData("logs/.../x.log", TsfExtractionDropReason.UnsafePath)]
    [InlineData("logs/bad\0name.log", TsfExtractionDropReason.NameUnusableHere)]
    public void RefusesNamesThatLeaveOrBreakTheFolder(string name, TsfExtractionDropReason reason)
    {
        var placement = new ArchiveExtractionFolder(_dir).PlaceEntry(name);
        Assert.Equal(reason, placement.Refusal?.Reason);
    }

    [Fact]
    public async Task WritesPlacedEntriesAndRefusesCollisions()
    {
        var folder = new ArchiveExtractionFolder(_dir);
        var placed = folder.PlaceEntry("./logs/App.log");
        Assert.Null(placed.Refusal);
        await using (var output = folder.TryCreate(placed, out _))
            await output!.WriteAsync("line"u8.ToArray());
        folder.Commit(placed);
        Assert.Equal("line", File.ReadAllText(Path.Combine(_dir, "logs", "App.log")));

        Assert.Equal(TsfExtractionDropReason.NameCaseCollision, folder.PlaceEntry("logs/app.LOG").Refusal?.Reason);
        Assert.Equal(TsfExtractionDropReason.FileNamedLikeAFolder, folder.PlaceEntry("logs").Refusal?.Reason);
        var under = folder.PlaceEntry("logs/App.log/inner.txt").Refusal;
        Assert.Equal(TsfExtractionDropReason.FolderNamedLikeAFile, under?.Reason);
        Assert.Equal("logs/App.log", under?.RelatedPath);

        // A forgotten placement frees its name for a later entry.
        var retry = folder.PlaceEntry("other/b.log");
        folder.Forget(retry);
        Assert.Null(folder.PlaceEntry("other/B.log").Refusal);
    }
}
