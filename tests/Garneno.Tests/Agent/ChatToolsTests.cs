/*
 * Calls agent tools directly, without a model, over sessions built in memory. Run parses the
 * argument text, invokes the tool and serialises what the tool returns, so each result is read as
 * JSON. Most tests share the three-line session from Context, while the capture and time-zone
 * tests build their own. The last test checks the status each config and capture tool reports when
 * the session holds nothing of that kind.
 */
using System.Text.Json;
using Garneno.Agent;
using Garneno.Agent.Tools;
using Garneno.Core.Analysis;
using Garneno.Core.Models;
using Xunit;

namespace Garneno.Tests.Agent;

public class ChatToolsTests
{
    private static readonly Guid Firewall = Guid.NewGuid();
    private static readonly Guid Server = Guid.NewGuid();
    /// <summary>
    /// A fixed start time, so the 20-second and 3-hour offsets below decide which lines fall inside
    /// a correlation window.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    private sealed class Manifest : ICapabilityManifestSource
    {
        public IReadOnlyList<CapabilityManifestSection> Sections { get; } =
            [new("tools", "search, filter…"), new("limits", "no network")];
    }

    private static AgentContextAdapter Context()
    {
        // Three lines over two sources: the firewall's link-down line at T0, the server's timeout
        // 20 s later and its backup 3 h later. Template 7 covers only the firewall line.
        LogLine[] lines =
        [
            new(new LineRef(Firewall, 1), "link eth1 down", T0, null, Severity.Error, 7),
            new(new LineRef(Server, 5), "db timeout after 30s", T0.AddSeconds(20), null, Severity.Warn, 9),
            new(new LineRef(Server, 6), "nightly backup done", T0.AddHours(3), null, Severity.Info, 10),
        ];
        var session = new SessionContext(Guid.NewGuid(),
            [Source(Firewall, "fw.log"), Source(Server, "app.log")],
            [new Template(7, "link <*> down", 1, [lines[0].Ref], Severity.Error, new HashSet<Guid> { Firewall })],
            [], [], [], null, null, null, null, null);
        return new AgentContextAdapter(session, lines);
    }

    private static LogSource Source(Guid id, string name) => new(id, "/logs/" + name, name, "syslog", 100, 3, null!, T0, T0.AddHours(3));

    private static async Task<JsonElement> Run(IAgentTool tool, IAgentContext context, string args)
        => JsonSerializer.SerializeToElement(await tool.InvokeAsync(context, JsonDocument.Parse(args).RootElement));

    [Fact]
    public async Task LogToolsAnswerOverASmallSession()
    {
        var context = Context();

        // Upper-case "TIMEOUT" still finds the server line, so the search ignores case. LineNumber
        // is taken from the LineRef, which gives 5.
        var search = await Run(new SearchTool(), context, """{"query":"TIMEOUT"}""");
        Assert.Equal(1, search.GetProperty("Count").GetInt32());
        Assert.Equal(5, search.GetProperty("Results")[0].GetProperty("LineNumber").GetInt64());

        // Anchored on the link line at T0 with a 60-second window, only the timeout at T0 + 20 s
        // falls inside, and the backup 3 h later stays out. The single group is therefore app.log.
        var correlated = await Run(new FindCorrelatedEventsTool(), context, """{"anchor_query":"link","window_seconds":60}""");
        var group = Assert.Single(correlated.GetProperty("groups").EnumerateArray());
        Assert.Equal("app.log", group.GetProperty("source").GetString());

        // The template's source id resolves to that source's name, fw.log.
        var cluster = await Run(new SummarizeClusterTool(), context, """{"template_id":7}""");
        Assert.Equal("link <*> down", cluster.GetProperty("pattern").GetString());
        Assert.Equal("fw.log", cluster.GetProperty("sources")[0].GetString());

        var capabilities = await Run(new GetCapabilitiesTool(new Manifest()), context, """{"topic":"limits"}""");
        Assert.Equal("no network", capabilities.GetProperty("Content").GetString());
    }

    [Fact]
    public async Task ChartToolsQueueTheirChartAndArtifact()
    {
        var context = Context();
        // ShowChart queues the chart and SaveChartPng queues a PNG artifact naming the chart's
        // title. Each Drain call returns what was queued.
        await Run(new ShowChartTool(), context, """{"kind":"bar","title":"Errors","items":[{"label":"fw","value":3}]}""");
        await Run(new SaveChartPngTool(), context, """{"chart_title":"Errors"}""");

        var chart = Assert.Single(context.DrainCharts());
        Assert.Equal((ChartKind.Bar, "Errors"), (chart.Kind, chart.Title));
        Assert.Equal(new ArtifactSpec(ArtifactKind.Chart, "Chart (PNG)", "png", "Errors"), Assert.Single(context.DrainArtifacts()));
    }

    [Fact]
    public async Task CaptureToolsReadTheComputedInsights()
    {
        using var dir = new Garneno.Tests.Parsing.LogFormatTests.TempDir();
        // A capture written to a temporary folder is aggregated, then evaluated with the default
        // detector and observation registries, giving the insights the tools read from a session.
        var path = Garneno.Tests.Parsing.LogFormatTests.WriteCapture(dir, "syns.pcap", 300);
        var analysis = await Garneno.Core.Parsing.PcapFlowAggregator.AggregateWithInsightsAsync(path);
        var insights = new Garneno.Core.Insights.SourceCaptureInsights(Guid.NewGuid(), "syns.pcap", analysis.Insights,
            Garneno.Core.Insights.CaptureIssueDetectorRegistry.Default.Evaluate(analysis.Insights),
            Garneno.Core.Insights.ObservationComputerRegistry.Default.Compute(analysis.Insights));
        var context = new AgentContextAdapter(
            new SessionContext(Guid.NewGuid(), [], [], [], [], [], null, null, null, [insights], null), []);

        // The source argument "syns" matches the capture named "syns.pcap".
        var observations = await Run(new GetInterestingObservationsTool(), context, """{"source":"syns"}""");
        var found = observations.GetProperty("sources")[0].GetProperty("observations");
        Assert.Contains(found.EnumerateArray(), o => o.GetProperty("key").GetString() == "tcp-flag-balance");

        var capture = await Run(new GetCaptureInsightsTool(), context, "{}");
        Assert.Equal("syns.pcap", capture.GetProperty("sources")[0].GetProperty("source").GetString());
    }

    [Fact]
    public async Task ConvertTimeKeepsTheSignOfANegativeOffset()
    {
        // A custom zone five hours west of UTC, so the result does not depend on the machine's own
        // zone. The formatted offset must keep its minus sign.
        var west = TimeZoneInfo.CreateCustomTimeZone("UTC-05", TimeSpan.FromHours(-5), "UTC-05", "UTC-05");
        var source = Source(Firewall, "fw.log") with { Timezone = new SourceTimezone(null!, null!, null!, west, TimezoneConfidence.High, "test") };
        var context = new AgentContextAdapter(new SessionContext(Guid.NewGuid(), [source], [], [], [], [], null, null, null, null, null), []);

        var result = await Run(new ConvertTimeTool(), context, """{"timestamp_utc":"2026-12-01T12:00:00Z"}""");

        Assert.Equal("-05:00", result.GetProperty("conversions")[0].GetProperty("offset").GetString());
    }

    [Fact]
    public async Task ConfigAndCaptureToolsSayWhatIsMissing()
    {
        var context = Context();
        // The config tools report a missing config under "status", while the capture tools below
        // use "error".
        foreach (var tool in new IAgentTool[] { new FindRuleTool(), new ShowObjectUsageTool(), new GetConfigNodeTool() })
        {
            var result = await Run(tool, context, """{"name":"web","path":"/config"}""");
            Assert.Equal("no_config_loaded", result.GetProperty("status").GetString());
        }

        foreach (var tool in new IAgentTool[] { new GetCaptureInsightsTool(), new GetInterestingObservationsTool() })
        {
            var result = await Run(tool, context, "{}");
            Assert.Equal("no_capture_loaded", result.GetProperty("error").GetString());
        }
    }
}
