/*
 * Queues a PNG chart artifact request on the context and at once reports a "preparing" status. The
 * tool neither renders nor looks up the chart; it only hands over the artifact label, the chart
 * kind, the format and the chart title, which may be null.
 */
using System.Text.Json;
using Garneno.Core.Models;

namespace Garneno.Agent.Tools;

/// <summary>Queues a PNG of a chart shown in this conversation as a downloadable artifact.</summary>
public sealed class SaveChartPngTool : IAgentTool
{
    public string Name => "save_chart_png";

    public string Description =>
        "Offer a chart shown in this conversation as a downloadable PNG with a Save button. " +
        "Name the chart by its title; without a title the most recent chart is used. " +
        "Returns a short status.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "chart_title": { "type": "string", "description": "Title of the chart to save (default: the latest chart)." },
            "title": { "type": "string", "description": "Label for the artifact (default 'Chart (PNG)')." }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A missing chart_title stays null instead of taking a default; the description tells the
        // model that no title means the latest chart.
        var chartTitle = ArtifactToolArgs.TryGetString(arguments, "chart_title");
        var title = ArtifactToolArgs.GetString(arguments, "title", "Chart (PNG)");
        context.QueueArtifact(new ArtifactSpec(ArtifactKind.Chart, title, "png", chartTitle));
        return Task.FromResult<object>(new { status = "preparing", kind = "chart", format = "png" });
    }
}
