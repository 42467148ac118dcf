using Garneno.Core.EventLogs;
using Garneno.Core.Models;
using Xunit;

namespace Garneno.Tests.Core;

public class EventLogSourceTests
{
    /// <summary>Runs a shell script in place of the named tool, through the real process runner.</summary>
    private sealed class ScriptRunner(string script) : IProcessRunner
    {
        private readonly ProcessRunner _runner = new();

        public Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, CancellationToken ct) =>
            _runner.RunAsync("/bin/sh", ["-c", script, fileName, .. arguments], ct);

        public IAsyncEnumerable<string> StreamLinesAsync(string fileName, IReadOnlyList<string> arguments, CancellationToken ct) =>
            _runner.StreamLinesAsync("/bin/sh", ["-c", script, fileName, .. arguments], ct);
    }

    [Fact]
    public async Task ReadsTheJournalOverATimeWindow()
    {
        if (!OperatingSystem.IsLinux())
            return;
        const string journal = """
            echo '{"__REALTIME_TIMESTAMP":"1700000000000000","PRIORITY":"3","_SYSTEMD_UNIT":"sshd.service","MESSAGE":"auth failed"}'
            echo 'not json'
            echo '{"PRIORITY":"6","MESSAGE":"started"}'
            """;
        var source = new LinuxEventLogSource(new ScriptRunner(journal));

        var journald = Assert.Single(await source.DiscoverAsync());
        Assert.Equal(AccessState.Full, journald.Access);
        Assert.True(source.Owns(journald));

        var window = EventTimeWindow.Custom(DateTimeOffset.UnixEpoch, DateTimeOffset.UtcNow);
        var lines = new List<LogLine>();
        await foreach (var line in source.ReadAsync(journald, window, Guid.NewGuid()))
            lines.Add(line);

        Assert.Equal(2, lines.Count);
        Assert.Equal(Severity.Error, lines[0].Severity);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_700_000_000), lines[0].TimestampUtc);
        Assert.Contains("unit=sshd.service", lines[0].Text);
        Assert.Equal([1L, 2L], lines.Select(l => l.Ref.LineNumber));
    }

    [Fact]
    public async Task AJournalThatRefusesNeedsElevation()
    {
        if (!OperatingSystem.IsLinux())
            return;
        var source = new LinuxEventLogSource(new ScriptRunner("exit 1"));
        var journald = Assert.Single(await source.DiscoverAsync());
        Assert.Equal(AccessState.NeedsElevation, journald.Access);
        Assert.True(journald.RequiresElevation);
    }

    [Fact]
    public void PresetWindowsEndNowAndCustomRangesMustBeOrdered()
    {
        var now = DateTimeOffset.UtcNow;
        var window = EventTimeWindow.FromPreset(EventWindowPreset.LastHour, TimeProvider.System);
        Assert.Equal(TimeSpan.FromHours(1), window.EndUtc - window.StartUtc);
        Assert.True(window.EndUtc >= now);
        Assert.Throws<ArgumentException>(() => EventTimeWindow.Custom(now, now));
    }
}
