using System.Buffers.Binary;
using Garneno.Core.Models;
using Garneno.Export;
using Garneno.Privacy;
using Garneno.Privacy.Detectors;
using Xunit;

namespace Garneno.Tests.Export;

public class ReportPartsTests
{
    [Fact]
    public void Every_built_in_template_loads_in_order()
    {
        var templates = new ReportTemplateLoader().LoadAll();

        Assert.Equal(
            ["generic", "incident-postmortem", "security-incident", "compliance-audit", "customer-deliverable"],
            templates.Select(t => t.Key));
        Assert.All(templates, t =>
        {
            Assert.False(string.IsNullOrWhiteSpace(t.DisplayName));
            Assert.False(string.IsNullOrWhiteSpace(t.Description));
            Assert.StartsWith("# ", t.ContentPattern);
        });
    }

    [Fact]
    public void Masker_replaces_only_the_types_the_policy_names_and_custom_patterns()
    {
        var masker = new ReportMasker([new Ipv4Detector(), new EmailDetector()]);
        const string text = "Host 10.20.30.40 mailed ops@corp.example about ticket INC-4711.";

        var ipOnly = masker.Mask(text, new ReportMaskingPolicy(new Dictionary<TokenType, bool> { [TokenType.Ipv4] = true, [TokenType.Email] = false }));
        Assert.Equal("Host [REDACTED-IP] mailed ops@corp.example about ticket INC-4711.", ipOnly);

        var withCustom = masker.Mask(text, new ReportMaskingPolicy(
            new Dictionary<TokenType, bool> { [TokenType.Email] = true },
            [new CustomPattern("ticket", @"INC-\d+")]));
        Assert.Equal("Host 10.20.30.40 mailed [REDACTED-EMAIL] about ticket [REDACTED].", withCustom);

        Assert.Same(text, masker.Mask(text, ReportMaskingPolicy.None));
    }

    [Theory]
    [InlineData(ChartKind.Timeline)]
    [InlineData(ChartKind.Bar)]
    public void Chart_renders_to_a_png_of_the_requested_size(ChartKind kind)
    {
        var spec = kind == ChartKind.Timeline
            ? ChartSpec.Timeline("Events", new TimelineChartData([new TimelineSeries("errors",
                [new TimelinePoint("2024-05-01T10:00:00Z", 3), new TimelinePoint("2024-05-01T10:01:00Z", 9)])]))
            : ChartSpec.Bar("By host", new BarChartData([new BarChartItem("a", 2), new BarChartItem("b", 5)]));

        var png = new SkiaSharpChartRenderer(320, 200).RenderToPng(spec);

        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        Assert.Equal(320, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4)));
        Assert.Equal(200, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4)));
    }
}
