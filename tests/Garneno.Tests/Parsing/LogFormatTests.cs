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

        Assert.Equal(parser.FormatToken, await new FormatDetector().DetectAsync(path));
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

    [Fact]
    public async Task PcapBuiltWithPacketDotNetIsDetectedAndDissected()
    {
        using var dir = new TempDir();
        var path = WriteCapture(dir, "trace.pcap", 1);

        Assert.Equal("pcap", await new FormatDetector().DetectAsync(path));
        var warnings = new ParseWarningCollector();
        var lines = new List<LogLine>();
        await foreach (var line in new PcapParser().ParseAsync(path, Guid.NewGuid(), warnings))
            lines.Add(line);

        var packet = Assert.Single(lines);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1709634030).AddMilliseconds(250), packet.TimestampUtc);
        Assert.Contains("10.0.0.1:49152 → 10.0.0.2:443 TCP [SYN]", packet.Text);
        Assert.Empty(warnings.Warnings);
    }

    [Fact]
    public async Task UnknownAndEmptyFilesFallBackToPlainText()
    {
        using var dir = new TempDir();
        Assert.Equal("plaintext", await new FormatDetector().DetectAsync(dir.Write("empty.log", "")));
        Assert.Equal("plaintext", await new FormatDetector().DetectAsync(dir.Write("notes.md", "just some words\nmore words\n")));
        await Assert.ThrowsAsync<FileNotFoundException>(() => new FormatDetector().DetectAsync(Path.Combine(dir.Path, "missing.log")));
    }

    /// <summary>A libpcap file of <paramref name="count"/> TCP SYNs from 10.0.0.1 to 10.0.0.2:443, 250 ms apart, built with PacketDotNet.</summary>
    internal static string WriteCapture(TempDir dir, string name, int count)
    {
        using var capture = new MemoryStream();
        using (var w = new BinaryWriter(capture, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            w.Write(0xA1B2C3D4u); w.Write((ushort)2); w.Write((ushort)4); w.Write(0); w.Write(0u); w.Write(65535u); w.Write(1u);
            for (var i = 0; i < count; i++)
            {
                var tcp = new PacketDotNet.TcpPacket((ushort)(49152 + i), 443) { Synchronize = true };
                var ip = new PacketDotNet.IPv4Packet(System.Net.IPAddress.Parse("10.0.0.1"), System.Net.IPAddress.Parse("10.0.0.2")) { PayloadPacket = tcp };
                var frame = new PacketDotNet.EthernetPacket(
                    System.Net.NetworkInformation.PhysicalAddress.Parse("00-11-22-33-44-55"),
                    System.Net.NetworkInformation.PhysicalAddress.Parse("66-77-88-99-AA-BB"),
                    PacketDotNet.EthernetType.IPv4) { PayloadPacket = ip };
                ip.UpdateCalculatedValues();
                var bytes = frame.Bytes;
                w.Write(1709634030u + (uint)(i / 4)); w.Write((uint)(250000 * (i % 4) + 250000) % 1000000u);
                w.Write((uint)bytes.Length); w.Write((uint)bytes.Length); w.Write(bytes);
            }
        }
        var path = System.IO.Path.Combine(dir.Path, name);
        File.WriteAllBytes(path, capture.ToArray());
        return path;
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
