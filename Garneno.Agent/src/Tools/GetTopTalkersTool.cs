/*
 * Lists, per selected capture, the leading source and destination MACs from the load-time
 * insights, cut to limit rows. Each capture also reports its owned MACs and the basis of that
 * ownership. InvokeAsync returns the no-capture guidance when no insights exist. Otherwise it
 * reads direction and limit, selects sources, and projects each ranked list through Shape.
 */
using System.Text.Json;
using Garneno.Core.Insights;

namespace Garneno.Agent.Tools;

/// <summary>
/// Top talkers from the load-time capture insights of every loaded capture (or
/// one named by the optional <c>source</c> filter). Read-only; no inputs required.
/// </summary>
public sealed class GetTopTalkersTool : IAgentTool
{
    /// <summary>
    /// DefaultLimit equals MaxLimit, so leaving out limit returns as many rows as the cap allows.
    /// </summary>
    private const int DefaultLimit = 10;
    private const int MaxLimit = 10;

    public string Name => "get_top_talkers";

    public string Description =>
        "Get the top talkers of loaded packet captures: source and destination MACs "
        + "ranked by bytes, with frame counts, from the load-time capture insights. "
        + "Capture-only — returns guidance if no capture is loaded.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "source": {
              "type": "string",
              "description": "Optional capture source display-name filter (case-insensitive substring)."
            },
            "direction": {
              "type": "string",
              "enum": [
                "src",
                "dst",
                "both"
              ],
              "description": "Which role to rank: source MACs, destination MACs, or both (default)."
            },
            "limit": {
              "type": "integer",
              "description": "Rows per direction (default 10; the insights retain at most 10). Range 1-10."
            }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (context.CaptureInsights.Count == 0)
        {
            return Task.FromResult<object>(CaptureChatTooling.NoCaptureResult(Name));
        }

        // The checks below are case-insensitive. A list is emptied only when direction names the
        // other role exactly. Any value other than src or dst therefore behaves like both.
        var direction = CaptureChatTooling.ReadString(arguments, "direction") ?? "both";
        var limit = CaptureChatTooling.ReadInt(arguments, "limit", DefaultLimit, 1, MaxLimit);
        var sources = CaptureChatTooling.SelectSources(context, arguments);

        // An unwanted direction becomes an empty array rather than a missing property, so every
        // source object has the same shape.
        var shaped = sources.Select(s => new
        {
            source = s.SourceName,
            topSourceMacs = string.Equals(direction, "dst", StringComparison.OrdinalIgnoreCase)
                ? Array.Empty<object>()
                : Shape(s.Insights.TopSourceMacs, limit),
            topDestinationMacs = string.Equals(direction, "src", StringComparison.OrdinalIgnoreCase)
                ? Array.Empty<object>()
                : Shape(s.Insights.TopDestinationMacs, limit),
            ownedMacs = s.Insights.Ownership.OwnedMacs,
            ownershipBasis = s.Insights.Ownership.Basis.ToString(),
        }).ToArray();

        return Task.FromResult<object>(new { count = shaped.Length, sources = shaped });
    }

    /// <summary>
    /// Take keeps the order of the insight list, so the ranking comes from the insights. A list
    /// shorter than limit is returned whole.
    /// </summary>
    private static object[] Shape(IReadOnlyList<MacTraffic> macs, int limit)
        => macs.Take(limit).Select(m => (object)new { mac = m.Mac, frames = m.Frames, bytes = m.Bytes }).ToArray();
}
