using Garneno.Core.Models;
using Garneno.Core.Parsing;
using Xunit;

namespace Garneno.Tests.Parsing;

public class LogFormatTests
{
    // One line of each format the parser under test reads, its UTC time, severity and text start.
    public static TheoryData<string, ILogParser, string, string, Severity, string> Samples => new()
    {
        { "messages", new SyslogParser(), "<11>1 2024-03-05T10:20:30.5+02:00 web01 sshd 42 - - Failed password for root",
            "2024-03-05T08:20:30.5000000+00:00", Severity.Error, "web01 sshd" },
        { "router.log", new CiscoIosParser(), "000123: *Mar  5 2024 10:20:30.123: %LINK-3-UPDOWN: Interface Gi0/1, changed state to down",
            "2024-03-05T10:20:30.0000000+00:00", Severity.Error, "%LINK-3-UPDOWN:" },
        { "Svc.VeeamBackup.log", new VeeamParser(), "[05.03.2024 10:20:30] <01> Warning [JobSession] Retrying task",
            "2024-03-05T10:20:30.0000000+00:00", Severity.Warn, "[JobSession] Retrying" },
        { "access.log", new WebAccessParser(), "10.0.0.1 - bob [05/Mar/2024:10:20:30 +0100] \"GET /api HTTP/1.1\" 503 12 \"-\" \"curl\"",
            "2024-03-05T09:20:30.0000000+00:00", Severity.Error, "10.0.0.1 - bob" },
        { "error.log", new NginxErrorParser(), "2024/03/05 10:20:30 [crit] 12#12: *1 connect() failed",
            "2024-03-05T10:20:30.0000000+00:00", Severity.Critical, "12#12: *1" },
        { "PanGPS.log", new PanGpsLogParser(), "(P1234|T5678) 03/05/24 10:20:30:250 Fatal(99): tunnel lost",
            "2024-03-05T10:20:30.2500000+00:00", Severity.Critical, "tunnel lost" },
        { "notes.txt", new PlainTextParser(), "2024-03-05 10:20:30 worker WARNING queue is full",
            "2024-03-05T10:20:30.0000000+00:00", Severity.Warn, "2024-03-05 10:20:30 worker" },
    };

    [Theory]
    [MemberData(nameof(Samples))]
    public async Task ParsesLineIntoTimestampLevelAndText(string fileName, ILogParser parser, string line,
        string expectedUtc, Severity expectedSeverity, string expectedTextStart)
    {
        using var dir = new TempDir();
        var path = dir.Write(fileName, line + "\n\nwrapped continuation\n");

        var lines = await ReadAllAsync(parser, path);

        Assert.Equal(2, lines.Count);
        Assert.Equal(DateTimeOffset.Parse(expectedUtc), lines[0].TimestampUtc);
        Assert.Equal(expectedSeverity, lines[0].Severity);
        Assert.StartsWith(expectedTextStart, lines[0].Text);
        // Line numbers count the blank line, and an unmatched line is kept as text.
        Assert.Equal(3, lines[1].Ref.LineNumber);
        Assert.Equal("wrapped continuation", lines[1].Text);
    }

    [Fact]
    public async Task NaiveStampsMoveWithTheAssumedZone()
    {
        using var dir = new TempDir();
        var path = dir.Write("Job.log", "[05.03.2024 10:20:30] <01> Info     [Job] started\n");
        var zone = TimeZoneInfo.CreateCustomTimeZone("plus3", TimeSpan.FromHours(3), "plus3", "plus3");

        var lines = new List<LogLine>();
        await foreach (var line in new VeeamParser().ParseAsync(path, Guid.NewGuid(), zone))
            lines.Add(line);

        Assert.Equal(new DateTimeOffset(2024, 3, 5, 7, 20, 30, TimeSpan.Zero), lines.Single().TimestampUtc);
    }

    internal static async Task<List<LogLine>> ReadAllAsync(ILogParser parser, string path)
    {
        var lines = new List<LogLine>();
        await foreach (var line in parser.ParseAsync(path, Guid.NewGuid()))
            lines.Add(line);
        return lines;
    }

    internal sealed class TempDir : IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("garneno-parse-").FullName;

        public string Write(string name, string content)
        {
            var file = System.IO.Path.Combine(Path, name);
            File.WriteAllText(file, content);
            return file;
        }

        public void Dispose() => Directory.Delete(Path, recursive: true);
    }
}
