using System.Buffers.Binary;
using System.Text.RegularExpressions.Generated;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;

namespace Garneno.Core.Parsing;

/// <summary>Names the parser (its format token) for a file.</summary>
public interface IFormatDetector
{
    Task<string> DetectAsync(string path, CancellationToken cancellationToken = default);
}

/// <summary>
/// Picks a file's format from its name (its logical name, rotation and compression suffixes peeled)
/// and its first bytes: binary containers by their magic
/// (pcap/pcapng, evtx, Procmon PML, NetScaler nstrace), the GlobalProtect task log by its name, then
/// text by the parsers' own checks on the first lines — a header check on the first line for the
/// CSV and record formats, and a majority of the sampled lines for the line formats. Anything else
/// is <c>plaintext</c>.
/// </summary>
public sealed class FormatDetector : IFormatDetector
{
    public const string PlainTextFormat = "plaintext";
    private const int HeadBytes = 64 * 1024;
    private const int SampleLines = 40;
    /// <summary>The share of sampled lines a line format must match to be chosen.</summary>
    private const double MinLineShare = 0.5;

    /// <summary>Bare log file names whose name alone marks them as logs (they have no log extension).</summary>
    public static readonly IReadOnlySet<string> KnownLogFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "messages", "syslog", "dmesg", "secure", "maillog", "cron", "auth.log", "kern.log", "daemon.log",
        "user.log", "debug", "boot.log", "PanGPS.log", "PanGPA.log", "ns.log", "sslvpn-task.log",
    };

    /// <summary>First-line checks, tried in order.</summary>
    private static readonly (string Format, Func<string, bool> IsMatch)[] HeaderChecks =
    [
        ("autoruns-csv", AutorunsCsvParser.IsHeaderMatch),
        ("clearpass-insight-csv", ClearPassInsightCsvParser.IsHeaderMatch),
        ("procmon-csv", ProcmonCsvParser.IsHeaderMatch),
        ("sigcheck-csv", SigcheckCsvParser.IsHeaderMatch),
        ("psloglist-csv", PsLogListCsvParser.IsRecordMatch),
        ("tcpvcon-csv", TcpvconCsvParser.IsRecordMatch),
        ("nps-dts-xml", NpsDtsXmlParser.IsRecordMatch),
        ("nps-ias", NpsIasParser.IsRecordMatch),
        ("cisco-ise-syslog", CiscoIseSyslogParser.IsRecordMatch),
    ];

    /// <summary>Per-line checks, most specific first; generic syslog comes last.</summary>
    private static readonly (string Format, Func<string, bool> IsMatch)[] LineChecks =
    [
        ("veeam", VeeamParser.IsRecordMatch),
        ("pangps", PanGpsLogParser.IsRecordMatch),
        ("netscaler-syslog", NetScalerSyslogParser.IsRecordMatch),
        ("clearpass-syslog", line => ClearPassSyslogParser.ParseOne(Guid.Empty, 0, line) is not null),
        ("cisco-ios", CiscoIosParser.IsRecordMatch),
        ("panw-syslog", IsPanwRecord),
        ("k8s-json", line => KubernetesJsonParser.ParseOne(Guid.Empty, 0, line) is not null),
        ("pan-tsf-gpsvc", line => line.StartsWith('{') && line.Contains("\"level\":", StringComparison.Ordinal)
                                  && line.Contains("\"time\":", StringComparison.Ordinal)),
        ("web-access", WebAccessParser.IsRecordMatch),
        ("nginx-error", NginxErrorParser.IsRecordMatch),
        ("apache-error", line => ApacheErrorParser.ParseOne(Guid.Empty, 0, line) is not null),
        ("dmesg", line => DmesgParser.ParseOne(Guid.Empty, 0, line) is not null),
        ("pan-tsf-daemon", PanTsfDaemonLogParser.HasTimestampPrefix),
        ("syslog", SyslogParser.IsRecordMatch),
    ];

    private static readonly HashSet<string> PanwLogTypes = new(StringComparer.Ordinal)
    {
        "TRAFFIC", "THREAT", "SYSTEM", "CONFIG", "HIP-MATCH", "GLOBALPROTECT", "USERID", "AUTHENTICATION", "DECRYPTION", "TUNNEL",
    };

    public async Task<string> DetectAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Log file not found.", path);
        }

        if (SslVpnTaskLogFileRegex.Instance.IsMatch(Path.GetFileName(LogFileNameRecognizer.GetLogicalPath(path))))
        {
            return "pan-gp-taskstat";
        }

        var head = new byte[HeadBytes];
        int read;
        await using (var stream = DecompressionHelper.OpenDecompressedStream(path))
        {
            read = await stream.ReadAtLeastAsync(head, head.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        }
        var bytes = head.AsSpan(0, read);

        if (DetectBinary(bytes) is { } binary)
        {
            return binary;
        }
        if (!TextContentSniffer.IsProbablyText(bytes[..Math.Min(read, TextContentSniffer.HeadSampleBytes)]))
        {
            return await NetScalerTraceParser.TryIdentifyVersionAsync(path, cancellationToken).ConfigureAwait(false) is not null
                ? "netscaler-trace"
                : PlainTextFormat;
        }

        return DetectText(SampleOf(bytes, EncodingDetector.DetectFromBytes(bytes)));
    }

    internal static string? DetectBinary(ReadOnlySpan<byte> head)
    {
        if (head.Length >= 4)
        {
            var magic = BinaryPrimitives.ReadUInt32LittleEndian(head);
            // libpcap (µs and ns, either byte order) and the pcapng section header block.
            if (magic is 0xA1B2C3D4 or 0xD4C3B2A1 or 0xA1B23C4D or 0x4D3CB2A1 or 0x0A0D0D0A)
                return "pcap";
        }
        if (head.StartsWith("ElfFile\0"u8))
            return "evtx";
        if (ProcmonPmlParser.IsPmlHead(head))
            return "procmon-pml";
        return null;
    }

    internal static string DetectText(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
        {
            return PlainTextFormat;
        }

        foreach (var (format, isMatch) in HeaderChecks)
        {
            if (isMatch(lines[0])) return format;
        }

        foreach (var (format, isMatch) in LineChecks)
        {
            var matched = lines.Count(isMatch);
            if (matched >= lines.Count * MinLineShare) return format;
        }
        return PlainTextFormat;
    }

    private static bool IsPanwRecord(string line) =>
        PanwSyslogParser.ExtractEventType(line) is { } type && PanwLogTypes.Contains(type);

    /// <summary>The first non-blank lines of the head; the last, possibly cut, line is dropped when the head is full.</summary>
    private static List<string> SampleOf(ReadOnlySpan<byte> head, System.Text.Encoding encoding)
    {
        var text = encoding.GetString(head).TrimStart('\uFEFF');
        var lines = text.Split('\n');
        var count = head.Length == HeadBytes && lines.Length > 1 ? lines.Length - 1 : lines.Length;
        return lines.Take(count).Select(l => l.TrimEnd('\r')).Where(l => !string.IsNullOrWhiteSpace(l)).Take(SampleLines).ToList();
    }
}
