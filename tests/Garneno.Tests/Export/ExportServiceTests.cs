using System.IO.Compression;
using System.Text;
using Garneno.Core.Models;
using Garneno.Export;
using Garneno.Privacy;
using Garneno.Privacy.Detectors;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Garneno.Tests.Export;

public class ExportServiceTests
{
    private static readonly Guid SourceId = Guid.NewGuid();

    private static SessionReport Report()
    {
        var utc = new SourceTimezone(TimeZoneInfo.Utc, TimeZoneInfo.Utc, null!, TimeZoneInfo.Utc, TimezoneConfidence.High, "declared");
        var source = new LogSource(SourceId, "/var/log/fw/system.log", "system.log", "syslog", 2048, 40, utc,
            new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero), new DateTimeOffset(2024, 5, 1, 11, 0, 0, TimeSpan.Zero));
        FindingCard Card(string id, string title, string body) =>
            new(id, title, "⚠", body, [new LineRef(SourceId, 12)], [], null, CardScope.File, FindingSeverity.Warning);
        var issue = new ReportedIssue("Tunnel flap", new DateTimeOffset(2024, 5, 1, 10, 5, 0, TimeSpan.Zero), "10:05",
            new LineRef(SourceId, 12), "ike-gw down 203.0.113.7", "The VPN peer dropped.", []);
        return new SessionReport(Guid.NewGuid(), new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero), "generic",
            [source], [Card("f1", "VPN tunnel to 203.0.113.7 flapping", "Peer **203.0.113.7** dropped 14 times."),
                Card("f2", "Disk nearly full on log partition", "Mail admin@corp.example about `/var`.")],
            [issue], [])
        {
            TimelineChart = ChartSpec.Timeline("Events", new TimelineChartData([new TimelineSeries("all", [new TimelinePoint("2024-05-01T10:00:00Z", 4)])])),
        };
    }

    private static IExportService Service()
    {
        var services = new ServiceCollection().AddLogging().AddGarnenoExport();
        return services.BuildServiceProvider().GetRequiredService<IExportService>();
    }

    private static async Task<byte[]> ExportAsync(string format, ReportMaskingPolicy? policy = null)
    {
        using var stream = new MemoryStream();
        await Service().ExportAsync(format, Report(), stream, policy ?? ReportMaskingPolicy.None);
        return stream.ToArray();
    }

    private static string Entry(byte[] zip, string name)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        using var reader = new StreamReader(archive.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public async Task A_report_with_two_findings_exports_to_every_format()
    {
        Assert.Equal([".md", ".html", ".docx", ".csv", ".garneno"],
            new[] { "markdown", "html", "docx", "csv", "garneno" }.Select(f => Service().GetFileExtension(f)));

        foreach (var format in new[] { "markdown", "html" })
        {
            var text = Encoding.UTF8.GetString(await ExportAsync(format));
            Assert.Contains("VPN tunnel to 203.0.113.7 flapping", text);
            Assert.Contains("Disk nearly full on log partition", text);
        }

        // The HTML report embeds the timeline chart the renderer draws.
        Assert.Contains("<img src=\"data:image/png;base64,iVBORw0KGgo", Encoding.UTF8.GetString(await ExportAsync("html")));

        var csv = Encoding.UTF8.GetString(await ExportAsync("csv"));
        Assert.Contains("Tunnel flap", csv);
        Assert.Contains("system.log", csv);

        var document = Entry(await ExportAsync("docx"), "word/document.xml");
        Assert.Contains("VPN tunnel to 203.0.113.7 flapping", document);
        Assert.Contains("Disk nearly full on log partition", document);

        var bundle = await ExportAsync("garneno");
        Assert.Contains("\"selectedCardCount\": 2", Entry(bundle, "manifest.json"));
        Assert.Contains("system.log", Entry(bundle, "sources.json"));
        Assert.Contains("Disk nearly full on log partition", Entry(bundle, "findings.json"));

        await Assert.ThrowsAsync<NotSupportedException>(() => ExportAsync("pptx"));
    }

    [Fact]
    public async Task Masking_by_policy_replaces_the_named_values_in_the_exported_text()
    {
        var policy = new ReportMaskingPolicy(new Dictionary<TokenType, bool> { [TokenType.Ipv4] = true, [TokenType.Email] = false });

        var text = Encoding.UTF8.GetString(await ExportAsync("markdown", policy));

        Assert.DoesNotContain("203.0.113.7", text);
        Assert.Contains("VPN tunnel to [REDACTED-IP] flapping", text);
        Assert.Contains("admin@corp.example", text);
    }
}
