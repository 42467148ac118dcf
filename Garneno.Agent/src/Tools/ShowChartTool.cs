/*
 * Builds a chart spec from data the model supplies and queues it on the context. The kind argument
 * chooses between a timeline, built from a deserialized list of series, and a bar chart, whose
 * list of label/value items is serialized to JSON. A missing or empty array returns an error
 * object and queues nothing. A queued chart answers with the resolved kind and the title, which
 * defaults to "Chart".
 */
using System.Text.Json;
using Garneno.Core.Models;

namespace Garneno.Agent.Tools;

/// <summary>
/// Draws a chart from data the model supplies: a bar chart of labelled values, or a timeline of
/// labelled series. The chart is queued for the chat to render inline.
/// </summary>
public sealed class ShowChartTool : IAgentTool
{
    public string Name => "show_chart";

    public string Description =>
        "Render a chart in the chat from data you supply. kind 'bar' takes items " +
        "[{label, value}]; kind 'timeline' takes series [{label, points: [{timestampUtc, count}]}]. " +
        "For counts over time straight from the logs, prefer chart_event_timeline.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "kind": { "type": "string", "enum": ["bar", "timeline"] },
            "title": { "type": "string" },
            "items": {
              "type": "array",
              "items": { "type": "object", "properties": { "label": { "type": "string" }, "value": { "type": "number" } }, "required": ["label", "value"] }
            },
            "series": {
              "type": "array",
              "items": {
                "type": "object",
                "properties": {
                  "label": { "type": "string" },
                  "points": { "type": "array", "items": { "type": "object", "properties": { "timestampUtc": { "type": "string" }, "count": { "type": "integer" } }, "required": ["timestampUtc", "count"] } }
                },
                "required": ["label", "points"]
              }
            }
          },
          "required": ["kind", "title"],
          "additionalProperties": false
        }
        """;

    public bool StrictCapable => false;

    /// <summary>
    /// Case-insensitive matching lets names such as label, value, points and timestampUtc bind to
    /// the deserialized types however the model cases them.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only the exact value "timeline" takes the first branch below; any other result builds a
        // bar chart, and "bar" is the default.
        var kind = ArtifactToolArgs.GetEnum(arguments, "kind", "bar", "bar", "timeline");
        var title = ArtifactToolArgs.GetString(arguments, "title", "Chart");
        ChartSpec spec;
        if (kind == "timeline")
        {
            var series = Read<List<TimelineSeries>>(arguments, "series");
            // The pattern covers both a null list (property absent or not an array) and an empty
            // one.
            if (series is not { Count: > 0 }) return Task.FromResult<object>(new { error = "series is required for a timeline chart" });
            spec = ChartSpec.Timeline(title, new TimelineChartData(series));
        }
        else
        {
            var items = Read<List<BarChartItem>>(arguments, "items");
            if (items is not { Count: > 0 }) return Task.FromResult<object>(new { error = "items is required for a bar chart" });
            // The bar data is serialized to JSON here and passed to the ChartSpec constructor,
            // while the timeline spec is built through ChartSpec.Timeline.
            spec = new ChartSpec(ChartKind.Bar, title, JsonSerializer.Serialize(new BarChartData(items)));
        }

        context.QueueChart(spec);
        return Task.FromResult<object>(new { status = "rendered", kind, title });
    }

    /// <summary>
    /// Returns null unless arguments is a JSON object whose named property holds an array; an array
    /// whose elements do not fit T makes Deserialize throw a JsonException instead of returning
    /// null.
    /// </summary>
    private static T? Read<T>(JsonElement arguments, string name) where T : class
        => arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.Deserialize<T>(ReadOptions)
            : null;
}
