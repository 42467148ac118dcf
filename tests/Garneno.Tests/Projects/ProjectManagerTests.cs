using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Garneno.Projects;
using Xunit;

namespace Garneno.Tests.Projects;

public class ProjectManagerTests
{
    /// <summary>
    /// Identity for the shared manager. The random stamp differs on every run.
    /// </summary>
    private sealed class Identity : IInstanceIdentity
    {
        public int ProcessId => Environment.ProcessId;
        public DateTimeOffset StartedUtc => DateTimeOffset.UtcNow;
        public string Stamp { get; } = "test-" + Guid.NewGuid().ToString("N");
    }

    private static readonly ProjectManager Manager = new(TimeProvider.System, new Identity());

    [Fact]
    public async Task Project_with_two_sources_a_finding_and_a_chat_turn_opens_with_the_same_content()
    {
        var folder = Directory.CreateTempSubdirectory("lila-").FullName;
        var web = Path.Combine(folder, "web.log");
        var db = Path.Combine(folder, "db.log");
        File.WriteAllText(web, "GET / 200\n");
        File.WriteAllText(db, "deadlock detected\n");
        // The citation's source id matches neither log, so the test checks that citations
        // round-trip as plain values.
        var finding = new FindingCard("f1", "Deadlocks", "⚠", "The database deadlocks at 10:02.",
            [new LineRef(Guid.NewGuid(), 1)], ["Which query?"], null, default, FindingSeverity.Warning);
        var turn = new ProjectChatTurn("user", "message", "Why does it deadlock?", new DateTimeOffset(2024, 5, 1, 10, 5, 0, TimeSpan.Zero));
        var audit = new AuditEntry(DateTimeOffset.UnixEpoch, "session", "load", "web.log");

        var document = await Manager.NewAsync() with
        {
            Sources =
            [
                new ProjectSource("web.log", web, null, "web-access", Guid.NewGuid(), null),
                new ProjectSource("db.log", db, null, "plain", Guid.NewGuid(), null),
            ],
            Session = new ProjectSessionState("Find the outage", [finding], null, null, [turn], [audit]),
        };
        var path = Path.Combine(folder, "case.lila");
        var saved = await Manager.SaveAsAsync(document, path, embedLogs: true);
        // With db.log deleted after the save, the opened project can only read it from the
        // embedded copy.
        File.Delete(db); // the embedded copy must come back on its own

        var opened = await Manager.OpenAsync(path);

        // The name comes from the file name without its extension: case.lila gives "case".
        Assert.Equal(("case", path), (opened.Name, opened.FilePath));
        // Each opened source's OriginalPath must hold the saved text, db.log included, although
        // its original is gone.
        Assert.Equal(["GET / 200\n", "deadlock detected\n"], opened.Sources.Select(s => File.ReadAllText(s.OriginalPath)));
        Assert.Equal(saved.Sources.Select(s => (s.DisplayName, s.Format, s.SourceId, s.EmbeddedPath)),
            opened.Sources.Select(s => (s.DisplayName, s.Format, s.SourceId, s.EmbeddedPath)));
        Assert.Equal("Find the outage", opened.Session.Objective);
        var back = Assert.Single(opened.Session.Findings);
        Assert.Equal((finding.Title, finding.MarkdownBody, finding.Severity), (back.Title, back.MarkdownBody, back.Severity));
        Assert.Equal(finding.Citations, back.Citations);
        Assert.Equal([turn], opened.Session.ChatTurns);
        Assert.Equal(audit.Subject, Assert.Single(opened.Session.AuditEntries).Subject);
        // Every source resolved, so the restore adds no notes.
        Assert.Empty(opened.SessionRestore.Notes);

        // Opened embedded sources point at extracted copies, even web.log, whose original still
        // exists. Reclaiming deletes those copies.
        Manager.ReclaimExtractedMaterial();
        Assert.False(File.Exists(opened.Sources[0].OriginalPath));
    }

    [Fact]
    public async Task A_file_that_is_not_a_project_is_refused()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("lila-").FullName, "notes.lila");
        File.WriteAllText(path, "just text");

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Manager.OpenAsync(path));
        Assert.Equal("'notes.lila' is not a Garneno project (.lila) file.", ex.Message);
    }

    [Fact]
    public async Task Plain_project_notes_a_source_that_is_gone()
    {
        var folder = Directory.CreateTempSubdirectory("lila-").FullName;
        var gone = Path.Combine(folder, "gone.log");
        // The source is not embedded and points at a file never written, so opening can only
        // record it as missing.
        var document = ProjectDocument.CreateNew() with { Sources = [new ProjectSource("gone.log", gone, null, "plain", null, null)] };
        var path = Path.Combine(folder, "plain.lila");
        await Manager.SaveAsAsync(document, path, embedLogs: false);

        var opened = await Manager.OpenAsync(path);

        // The missing path is kept as given rather than dropped, and one note reports it.
        Assert.Equal(gone, Assert.Single(opened.Sources).OriginalPath);
        Assert.True(opened.Session.IsEmpty);
        Assert.Contains("no longer at", Assert.Single(opened.SessionRestore.Notes));
    }
}
