using Garneno.App;
using Garneno.App.Services.Recovery;
using Garneno.App.ViewModels;
using Garneno.Core.Analysis;
using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Garneno.Tests.App;

public class SessionRecoveryTests
{
    /// <summary>
    /// Two sources, of which only the first is written to disk, so the offer must report exactly
    /// the second path as missing.
    /// </summary>
    private static RecoverySnapshot Snapshot(string presentPath, string missingPath) => new(
        RecoverySnapshot.CurrentVersion,
        DateTimeOffset.UtcNow,
        "why does the backup fail",
        [
            new RecoverySource(Guid.NewGuid(), "present.log", presentPath, "syslog"),
            new RecoverySource(Guid.NewGuid(), "gone.log", missingPath, "syslog"),
        ],
        [],
        new AnalysisProvenance("generic", "Generic", null, [], null, null));

    [Fact]
    public async Task AnAbandonedSessionIsOfferedRestoredAndArchivedButACleanCloseIsNot()
    {
        // A fresh folder per run keeps recovery files from other runs or tests out of the scan.
        var root = Path.Combine(Path.GetTempPath(), "garneno-recovery-" + Guid.NewGuid().ToString("N"));
        var present = Path.Combine(root, "present.log");
        Directory.CreateDirectory(root);
        await File.WriteAllTextAsync(present, "line");
        try
        {
            // The crashed instance saved a snapshot and one chat turn, then never closed cleanly.
            var crashed = new SessionRecoveryService(TimeProvider.System, new InstanceIdentity(TimeProvider.System, 4001), root, null);
            await crashed.SnapshotAsync(Snapshot(present, Path.Combine(root, "gone.log")), force: false);
            // A fixed time rather than now, so the later asserts show the turn keeps its saved
            // time instead of being stamped anew.
            var said = new DateTimeOffset(2024, 3, 5, 9, 41, 0, TimeSpan.Zero);
            await crashed.AppendTurnAsync(new RecoveryChatTurn(said, "user", "hello"));

            // A closed session of another instance is never offered.
            var closed = new SessionRecoveryService(TimeProvider.System, new InstanceIdentity(TimeProvider.System, 4002), root, null);
            await closed.SnapshotAsync(Snapshot(present, present), force: false);
            closed.MarkCleanClose();

            // Reporting every process as dead lets the unclosed session of the first instance
            // count as abandoned.
            var next = new SessionRecoveryService(
                TimeProvider.System, new InstanceIdentity(TimeProvider.System, 4003), root, null, isProcessAlive: _ => false);
            var offer = await next.DetectAbandonedSessionAsync();

            Assert.NotNull(offer);
            Assert.Equal(2, offer.SourceCount);
            Assert.Equal(1, offer.ChatTurnCount);
            Assert.Equal([Path.Combine(root, "gone.log")], offer.MissingSourcePaths);
            var recovered = await next.LoadAsync(offer);
            Assert.Equal("why does the backup fail", recovered!.Snapshot.Objective);
            Assert.Equal("hello", Assert.Single(recovered.ChatTurns).Content);

            // Restore in the window archives the session too, so the next start offers nothing.
            var builder = Host.CreateApplicationBuilder()
                .ConfigureGarnenoServices(new GarnenoDataRoots(Path.Combine(root, "roaming"), Path.Combine(root, "local")));
            // Registered after the program's services, this instance is the one resolved, so the
            // window restores and archives through the same root the test scans.
            builder.Services.AddSingleton<ISessionRecoveryService>(next);
            using var host = builder.Build();
            var shell = host.Services.GetRequiredService<MainWindowViewModel>();
            await shell.ResolveRecoveryOfferAsync(offer, restore: true);
            Assert.Equal(present, Assert.Single(shell.SourceSidebar.OpenSources).FilePath);
            var restored = Assert.Single(shell.ChatPanel.Messages);
            Assert.Equal(("hello", said), (restored.Content, restored.Timestamp));
            // Restoring archived the offered session, so nothing is offered again.
            Assert.Null(await next.DetectAbandonedSessionAsync());

            // The restored session crashes too: the next start offers it with its chat turn and time.
            var third = new SessionRecoveryService(
                TimeProvider.System, new InstanceIdentity(TimeProvider.System, 4004), root, null, isProcessAlive: _ => false);
            var again = await third.DetectAbandonedSessionAsync();
            Assert.Equal(1, again!.ChatTurnCount);
            Assert.Equal(said, Assert.Single((await third.LoadAsync(again))!.ChatTurns).TimestampUtc);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
