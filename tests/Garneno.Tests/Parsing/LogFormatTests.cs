/*
 * Runs each text parser through FormatDetector and ParserRegistry on one-line samples written to
 * fresh temporary directories, checking detection tokens, UTC timestamps, severities and text.
 * Further facts cover edge rows (numeric JSON fields, classic syslog without a year, an assumed
 * zone), binary captures built byte by byte, and the fallback to plain text. WriteCapture,
 * ReadAllAsync and TempDir are internal so the other parsing test classes can share them. Each
 * test creates its own TempDir and disposes it, which deletes everything it wrote.
 */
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
        // The sample is followed by a blank line and then a line that no pattern matches, so the
        // file has three physical lines.
        var path = dir.Write(fileName, line + "\n\nwrapped continuation\n");

        var lines = await ReadAllAsync(parser, path);

        // The parser's FormatToken must equal the token the detector returns for this file.
        Assert.Equal(parser.FormatToken, await new FormatDetector().DetectAsync(path));
        // Two lines, not three: the blank line produces no entry but still advances the line
        // count.
        Assert.Equal(2, lines.Count);
        // Expected times apply each line's own offset: the syslog row at 10:20:30.5+02:00 becomes
        // 08:20:30.5 UTC and the access-log row at +0100 becomes 09:20:30. The Cisco row carries
        // .123 yet expects a whole second.
        Assert.Equal(DateTimeOffset.Parse(expectedUtc), lines[0].TimestampUtc);
        // Syslog PRI 11 is facility 1 times 8 plus severity 3, which is why that row expects
        // Error.
        Assert.Equal(expectedSeverity, lines[0].Severity);
        Assert.StartsWith(expectedTextStart, lines[0].Text);
        // Line numbers count the blank line, and an unmatched line is kept as text.
        Assert.Equal(3, lines[1].Ref.LineNumber);
        Assert.Equal("wrapped continuation", lines[1].Text);
    }

    // The formats of the parsers that came with the first commit: one file each, its detected
    // token, and whether its first line carries a timestamp.
    public static TheoryData<string, string, string, bool> RegisteredFormats => new()
    {
        { "traffic.csv", "1,2024/03/05 10:20:30,0128010,THREAT,vulnerability,2049,2024/03/05 10:20:30,10.0.0.1,10.0.0.2,rule1,high\n", "panw-syslog", true },
        { "dmesg", "[Tue Mar  5 10:20:30 2024] usb 1-1: new high-speed USB device number 2\n", "dmesg", true },
        { "error_log", "[Tue Mar 05 10:20:30.123456 2024] [core:error] [pid 1234] AH00124: Request exceeded the limit\n", "apache-error", true },
        { "pod.log", "{\"log\":\"GET /healthz 200\\n\",\"stream\":\"stderr\",\"time\":\"2024-03-05T10:20:30.123456789Z\"}\n", "k8s-json", true },
        { "PanGPS.json.log", "{\"level\":\"error\",\"time\":\"2024-03-05T10:20:30.092-07:00\",\"file\":\"x.go:1\",\"message\":\"portal unreachable\"}\n", "pan-tsf-gpsvc", true },
        { "daemon.log", "2024-03-05 10:20:30.577 +0100 Info: daemon started\n", "pan-tsf-daemon", true },
        { "ns.log", "<134> 10.0.0.9 03/05/2024:10:20:30 GMT ns01 0-PPE-0 : default SSLVPN LOGIN 1234 0 : Context bob@10.0.0.1\n", "netscaler-syslog", true },
        { "cppm.log", "<143>Mar  5 10:20:30 cppm01 CEF:0|Aruba Networks|ClearPass|6.11|0-1-0|Session Logs|0|rt=Mar 05 2024 10:20:30 Auth.Username=bob Auth.Login-Status=Reject\n", "clearpass-syslog", true },
        { "Logfile.CSV", "\"Time of Day\",\"Process Name\",\"PID\",\"Operation\",\"Path\",\"Result\",\"Detail\"\n\"10:20:30.1234567 AM\",\"svchost.exe\",\"1234\",\"RegOpenKey\",\"HKLM\\\\Software\",\"ACCESS DENIED\",\"\"\n", "procmon-csv", false },
        { "autoruns.csv", "Time,Entry Location,Entry,Enabled,Category,Profile,Description,Signer,Company,Image Path,Version,Launch String\n20240305-102030,HKLM\\Run,Updater,enabled,Logon,System-wide,Updater,(Verified) Contoso,Contoso,c:\\updater.exe,1.0,c:\\updater.exe\n", "autoruns-csv", true },
        { "sigcheck.csv", "Path,Verified,Date,Publisher,Description,File Version\nc:\\tool.exe,Unsigned,10:20 AM 3/5/2024,n/a,Tool,1.0\n", "sigcheck-csv", true },
        { "psloglist.csv", "1,System,Service Control Manager,ERROR,HOST01,3/5/2024 10:20:30 AM,7000,N/A,The service failed to start\n", "psloglist-csv", true },
        { "tcpvcon.csv", "TCP,svchost.exe,1234,ESTABLISHED,10.0.0.1:49152,10.0.0.2:443\n", "tcpvcon-csv", false },
        { "IN2403.log", "10.0.0.9,bob,03/05/2024,10:20:30,IAS,NPS01,4,10.0.0.9,25,311 1 10.0.0.9 03/05/2024 10:20:30 1\n", "nps-ias", true },
        { "iaslog.xml", "<Event><Timestamp data_type=\"4\">03/05/2024 10:20:30.123</Timestamp><Computer-Name data_type=\"1\">NPS01</Computer-Name><Packet-Type data_type=\"0\">3</Packet-Type></Event>\n", "nps-dts-xml", true },
        { "ise.log", "<181>Mar  5 10:20:30 ise01 CISE_Failed_Attempts 0000012345 1 0 2024-03-05 10:20:30.123 +00:00 0000054321 5400 NOTICE Failed-Attempt: Authentication failed, UserName=bob, Calling-Station-ID=00-11-22-33-44-55,\n", "cisco-ise-syslog", true },
        { "insight.csv", "Request Timestamp,Username,Login Status,Service,NAS IP\n2024-03-05 10:20:30+00,bob,REJECT,802.1X,10.0.0.9\n", "clearpass-insight-csv", true },
    };

    [Theory]
    [MemberData(nameof(RegisteredFormats))]
    public async Task RegisteredFormatIsDetectedAndParsed(string fileName, string content, string expectedFormat, bool timestamped)
    {
        using var dir = new TempDir();
        var path = dir.Write(fileName, content);

        var format = await new FormatDetector().DetectAsync(path);
        // GetParser can yield null, which is why the parser is dereferenced with ! below; the
        // format Equal runs first, so a wrong token fails there.
        var parser = new ParserRegistry().GetParser(format);

        Assert.Equal(expectedFormat, format);
        var first = (await ReadAllAsync(parser!, path))[0];
        Assert.False(string.IsNullOrWhiteSpace(first.Text));
        // The expected flag is false only for the procmon and tcpvcon rows, whose first data lines
        // carry no date.
        Assert.Equal(timestamped, first.TimestampUtc is not null);
    }

    [Fact]
    public async Task PodRowWithANumericTimeIsDroppedAlone()
    {
        using var dir = new TempDir();
        // The first row's time is a JSON number and the second row's is a string; only the string
        // row survives, and its log field loses the trailing newline.
        var lines = await ReadAllAsync(new KubernetesJsonParser(), dir.Write("pod.log",
            "{\"log\":\"started\\n\",\"time\":1709634030}\n{\"log\":\"ready\\n\",\"time\":\"2024-03-05T10:20:30Z\"}\n"));

        Assert.Equal("ready", Assert.Single(lines).Text);
    }

    [Fact]
    public async Task GobTaskStatStreamIsDetectedByNameAndDecoded()
    {
        using var dir = new TempDir();
        // Prefixes the concatenated parts with their length as one byte; the cast keeps only the
        // low eight bits, so this holds only for short bodies.
        static byte[] Message(params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            return [(byte)body.Length, .. body];
        }
        // Applies the same one-byte length prefix to an ASCII string.
        static byte[] Text(string s) => [(byte)s.Length, .. System.Text.Encoding.ASCII.GetBytes(s)];
        // Type 65 = struct GpTaskStat { Name string; Count int }, then one value {Name: "sync", Count: 3}.
        var definition = Message([0xFF, 0x81, 0x03, 0x01, 0x01], Text("GpTaskStat"), [0x01, 0xFF, 0x82, 0x00, 0x01, 0x02, 0x01],
            Text("Name"), [0x01, 0x0C, 0x00, 0x01], Text("Count"), [0x01, 0x04, 0x00, 0x00, 0x00]);
        var value = Message([0xFF, 0x82, 0x01], Text("sync"), [0x01, 0x06, 0x00]);
        var path = Path.Combine(dir.Path, "sslvpn-task.log");
        await File.WriteAllBytesAsync(path, [.. definition, .. value]);

        Assert.Equal("pan-gp-taskstat", await new FormatDetector().DetectAsync(path));
        var warnings = new ParseWarningCollector();
        var lines = new List<LogLine>();
        await foreach (var line in new PanGpTaskStatParser().ParseAsync(path, Guid.NewGuid(), warnings))
            lines.Add(line);

        // The decoded value is rendered as the type name followed by Name=value pairs for the
        // fields that the definition message declares.
        Assert.Equal("GpTaskStat Name=sync Count=3", Assert.Single(lines).Text);
        Assert.Empty(warnings.Warnings);
    }

    [Fact]
    public async Task ClassicSyslogTakesItsYearFromTheFile()
    {
        using var dir = new TempDir();
        var path = dir.Write("messages", "<34>Mar  5 10:20:30 web01 su[42]: 'su root' failed for bob on /dev/pts/8\n");
        // The classic stamp has no year, so the file's 2024 write time supplies it, and the
        // expected result takes the stamp as UTC.
        File.SetLastWriteTimeUtc(path, new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc));

        Assert.Equal("syslog", await new FormatDetector().DetectAsync(path));
        var line = Assert.Single(await ReadAllAsync(new SyslogParser(), path));

        Assert.Equal(new DateTimeOffset(2024, 3, 5, 10, 20, 30, TimeSpan.Zero), line.TimestampUtc);
        // PRI 34 is facility 4 times 8 plus severity 2, which gives Critical.
        Assert.Equal(Severity.Critical, line.Severity);
        // The PRI and the timestamp are stripped, leaving host, tag and message.
        Assert.Equal("web01 su[42]: 'su root' failed for bob on /dev/pts/8", line.Text);
    }

    [Fact]
    public async Task GpsvcRowWithANumericLevelIsKeptUnparsed()
    {
        using var dir = new TempDir();
        var lines = await ReadAllAsync(new PanTsfGpsvcParser(), dir.Write("PanGPS.json.log",
            "{\"level\":30,\"time\":\"2024-03-05T10:20:30Z\"}\n{\"level\":\"info\",\"time\":\"2024-03-05T10:20:31Z\"}\n"));

        Assert.Equal(2, lines.Count);
        // A numeric level leaves Severity null and keeps the row, unlike the numeric time in the
        // pod log above, which drops it.
        Assert.Null(lines[0].Severity);
        Assert.Equal(Severity.Info, lines[1].Severity);
    }

    [Fact]
    public async Task NaiveStampsMoveWithTheAssumedZone()
    {
        using var dir = new TempDir();
        var path = dir.Write("Job.log", "[05.03.2024 10:20:30] <01> Info     [Job] started\n");
        var zone = TimeZoneInfo.CreateCustomTimeZone("plus3", TimeSpan.FromHours(3), "plus3", "plus3");

        var lines = new List<LogLine>();
        // This overload takes the zone used for stamps that have no offset: 10:20:30 at +3 hours
        // is 07:20:30 UTC.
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
        // WriteCapture stamps frame 0 at 1709634030 seconds plus 250000 microseconds.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1709634030).AddMilliseconds(250), packet.TimestampUtc);
        Assert.Contains("10.0.0.1:49152 → 10.0.0.2:443 TCP [SYN]", packet.Text);
        Assert.Empty(warnings.Warnings);
    }

    [Fact]
    public async Task UnknownAndEmptyFilesFallBackToPlainText()
    {
        using var dir = new TempDir();
        // An empty file and unrecognized prose both get the plaintext token.
        Assert.Equal("plaintext", await new FormatDetector().DetectAsync(dir.Write("empty.log", "")));
        Assert.Equal("plaintext", await new FormatDetector().DetectAsync(dir.Write("notes.md", "just some words\nmore words\n")));
        // A missing path throws instead of falling back to plain text.
        await Assert.ThrowsAsync<FileNotFoundException>(() => new FormatDetector().DetectAsync(Path.Combine(dir.Path, "missing.log")));
    }

    /// <summary>A libpcap file of <paramref name="count"/> TCP SYNs from 10.0.0.1 to 10.0.0.2:443, 250 ms apart, built with PacketDotNet.</summary>
    internal static string WriteCapture(TempDir dir, string name, int count)
    {
        using var capture = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed, so ToArray below
        // sees every byte flushed when the block ends.
        using (var w = new BinaryWriter(capture, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            // Global libpcap header: magic 0xA1B2C3D4 written little-endian, version 2.4, zero
            // zone and accuracy, a 65535-byte snap length, and link type 1 for Ethernet.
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
                // Seconds advance once every four frames and microseconds step by 250000: frame 0
                // gets 1709634030.250000 and frame 1 gets 1709634030.500000.
                w.Write(1709634030u + (uint)(i / 4)); w.Write((uint)(250000 * (i % 4) + 250000) % 1000000u);
                // The captured and original lengths are equal because each frame is written whole.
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
        // Uses the ParseAsync overload without a warning collector; tests that check warnings call
        // the parser themselves.
        await foreach (var line in parser.ParseAsync(path, Guid.NewGuid()))
            lines.Add(line);
        return lines;
    }

    internal sealed class TempDir : IDisposable
    {
        /// <summary>
        /// Each instance creates its own uniquely named directory under the system temp path.
        /// </summary>
        public string Path { get; } = Directory.CreateTempSubdirectory("garneno-parse-").FullName;

        public string Write(string name, string content)
        {
            var file = System.IO.Path.Combine(Path, name);
            File.WriteAllText(file, content);
            return file;
        }

        /// <summary>
        /// Deletes the directory along with everything written into it.
        /// </summary>
        public void Dispose() => Directory.Delete(Path, recursive: true);
    }
}
