/*
 * Reports the findings the detectors computed for loaded captures, one entry per selected source,
 * with each finding shaped by the shared capture helper. Which sources the optional source
 * argument selects is decided by CaptureChatTooling.SelectSources.
 */
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>The issue findings the capture detectors computed for the loaded packet captures.</summary>
public sealed class GetCaptureInsightsTool : IAgentTool
{
    public string Name => "get_capture_insights";

    public string Description =>
        "Return the issues the capture detectors found in the loaded packet captures (pcap, " +
        "pcapng, NetScaler nstrace): each with its detector, severity, summary, detail and " +
        "remediation. Filter by source name.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "source": { "type": "string", "description": "Part of a capture's name." }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Checked before any filtering, so the no-capture result means no insights exist for any
        // capture.
        if (context.CaptureInsights.Count == 0)
        {
            return Task.FromResult<object>(CaptureChatTooling.NoCaptureResult(Name));
        }

        var sources = CaptureChatTooling.SelectSources(context, arguments).Select(s => new
        {
            source = s.SourceName,
            findings = s.Findings.Select(CaptureChatTooling.ShapeFinding).ToArray(),
        }).ToArray();
        // count is the number of sources listed, not the number of findings.
        return Task.FromResult<object>(new { count = sources.Length, sources });
    }
}
