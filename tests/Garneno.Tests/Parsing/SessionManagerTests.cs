/*
 * Runs SessionManager with the real detector, parser registry, timeline builder and timezone
 * service against small temporary files. The tests cover loading two formats into one session, a
 * batch with a missing file and an empty file, and reinterpreting one source's timezone after
 * loading. The manager keeps its sources and lines across calls, so later loads and
 * reinterpretation see what earlier calls added.
 */
using Garneno.Core.Audit;
using Garneno.Core.Models;
using Garneno.Core.Parsing;
using Garneno.Core.Sessions;
using Garneno.Core.Timeline;
using Garneno.Time;
using Xunit;

namespace Garneno.Tests.Parsing;

public class SessionManagerTests
{
    private static SessionManager NewManager(IAuditLog audit) =>
        new(new FormatDetector(), new ParserRegistry(), new TimelineBuilder(), audit, new TimezoneService());

    [Fact]
    public async Task LoadsTwoFormatsIntoOneSession()
    {
        using var dir = new LogFormatTests.TempDir();
        var veeam = dir.Write("Svc.VeeamBackup.log",
            "[05.03.2024 10:20:30] <01> Info     [Job] Job Nightly started for 10.0.0.5\n" +
            "[05.03.2024 10:21:30] <01> Error    [Job] Job Nightly failed for 10.0.0.5, see Job.Nightly.log on vbr01.corp.example\n");
        var syslog = dir.Write("messages",
            "<11>1 2024-03-05T10:22:30Z web01 sshd 42 - - Failed password for root from 10.0.0.5\n" +
            "<14>1 2024-03-05T10:23:30Z web01 sshd 43 - - Accepted password for bob from 10.0.0.6\n");
        var audit = new AuditLog(null, Path.Combine(dir.Path, "audits"), null, null, null, null, null);
        var manager = NewManager(audit);
        var phases = new List<string>();

        // Only the first load reports progress, and the phases it reports are checked below.
        await manager.LoadFileAsync(veeam, new SyncProgress(p => phases.Add(p.Phase)), SourceOrigin.CliArgs);
        var context = await manager.LoadFileAsync(syslog);

        // Sources keep their load order, and the context returned by the second load covers both
        // of them.
        Assert.Equal(["veeam", "syslog"], manager.Sources.Select(s => s.Format));
        Assert.Equal(4, manager.Lines.Count);
        Assert.All(manager.Lines, l => Assert.NotNull(l.TemplateId));
        Assert.Equal(2, context.Sources.Count);
        Assert.NotEmpty(context.Templates);
        Assert.NotEmpty(context.Timeline);
        // 10.0.0.5 is named by both sources, so it is a shared entity.
        Assert.Contains(new EntityKey("ipv4", "10.0.0.5"), context.SharedEntities!);
        // A host name is an entity; a file name of the same shape is not.
        Assert.Contains(context.Entities, e => e.Key == new EntityKey("fqdn", "vbr01.corp.example"));
        // The expected entity value is written in lower case, so the file name Job.Nightly.log is
        // checked as job.nightly.log.
        Assert.DoesNotContain(context.Entities, e => e.Value == "job.nightly.log");
        Assert.Equal(["Detecting", "Parsing", "Done"], phases);
        Assert.Equal(2, audit.Entries.Count(e => e.Category == "file" && e.Action == "loaded"));
    }

    [Fact]
    public async Task BatchReportsMissingPathsAndEmptyFilesAndKeepsLoading()
    {
        using var dir = new LogFormatTests.TempDir();
        var empty = dir.Write("empty.log", "");
        var good = dir.Write("error.log", "2024/03/05 10:20:30 [error] 12#12: upstream timed out\n");
        var missing = Path.Combine(dir.Path, "gone.log");
        var manager = NewManager(NoOpAuditLog.Instance);

        // The 2 passed last corresponds to the later assert that PeakParseConcurrency stays
        // between 1 and 2.
        var batch = await manager.LoadFilesAsync([missing, empty, good], _ => null, null, 2);

        var failure = Assert.Single(batch.Failures);
        Assert.Equal(missing, failure.Path);
        Assert.IsType<FileNotFoundException>(failure.Exception);
        Assert.Contains(batch.Warnings, w => w.Contains("gone.log") && w.Contains("not found"));
        Assert.Contains(batch.Warnings, w => w.Contains("empty.log") && w.Contains("empty"));
        // A missing path becomes a failure and a warning but no source, while the empty file still
        // becomes a plaintext source with zero lines.
        Assert.Equal(["plaintext", "nginx-error"], manager.Sources.Select(s => s.Format));
        Assert.Equal(0, manager.Sources[0].LineCount);
        Assert.Equal(1, manager.Sources[1].LineCount);
        Assert.InRange(batch.PeakParseConcurrency, 1, 2);
    }

    [Fact]
    public async Task ReinterpretingATimezoneMovesOnlyThatSourcesStamps()
    {
        using var dir = new LogFormatTests.TempDir();
        var path = dir.Write("Job.log", "[05.03.2024 10:20:30] <01> Info     [Job] started\n");
        var manager = NewManager(NoOpAuditLog.Instance);
        await manager.LoadFileAsync(path);
        // The stamp is captured before reinterpreting so the test can see it move.
        var before = manager.Lines.Single().TimestampUtc!.Value;
        var plus3 = TimeZoneInfo.CreateCustomTimeZone("plus3", TimeSpan.FromHours(3), "plus3", "plus3");

        var result = await manager.ReinterpretSourceTimezoneAsync(manager.Sources[0].Id, plus3);

        Assert.Equal(TimezoneReinterpretationResult.Applied, result);
        // The naive 10:20:30 read at +3 hours gives 07:20:30 UTC.
        Assert.Equal(new DateTimeOffset(2024, 3, 5, 7, 20, 30, TimeSpan.Zero), manager.Lines.Single().TimestampUtc);
        Assert.NotEqual(before, manager.Lines.Single().TimestampUtc);
        Assert.Equal(plus3, manager.Sources[0].Timezone.Effective);
        // An unknown source id returns SourceNotFound instead of throwing.
        Assert.Equal(TimezoneReinterpretationResult.SourceNotFound,
            await manager.ReinterpretSourceTimezoneAsync(Guid.NewGuid(), plus3));
    }

    /// <summary>
    /// Reports synchronously on the caller's thread, unlike Progress&lt;T&gt;, which posts to a
    /// captured context or the thread pool, so phases is complete by the time LoadFileAsync
    /// returns.
    /// </summary>
    private sealed class SyncProgress(Action<LoadProgress> report) : IProgress<LoadProgress>
    {
        public void Report(LoadProgress value) => report(value);
    }
}
