using Garneno.App.Services.Recovery;
using Garneno.Core.Analysis;
using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Xunit;

namespace Garneno.Tests.App;

public class SessionRecoveryTests
{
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
        var root = Path.Combine(Path.GetTempPath(), "garneno-recovery-" + Guid.NewGuid().ToString("N"));
        var present = Path.Combine(root, "present.log");
        Directory.CreateDirectory(root);
        await File.WriteAllTextAsync(present, "line");
        try
        {
            // The crashed instance saved a snapshot and one chat turn, then never closed cleanly.
            var crashed = new SessionRecoveryService(TimeProvider.System, new InstanceIdentity(TimeProvider.System, 4001), root, null);
            await crashed.SnapshotAsync(Snapshot(present, Path.Combine(root, "gone.log")), force: false);
            await crashed.AppendTurnAsync(new RecoveryChatTurn(DateTimeOffset.UtcNow, "user", "hello"));

            // A closed session of another instance is never offered.
            var closed = new SessionRecoveryService(TimeProvider.System, new InstanceIdentity(TimeProvider.System, 4002), root, null);
            await closed.SnapshotAsync(Snapshot(present, present), force: false);
            closed.MarkCleanClose();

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

            await next.ArchiveAsync(offer);
            Assert.Null(await next.DetectAbandonedSessionAsync());
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
