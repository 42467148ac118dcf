/*
 * Answers a tool call with, for each capture that the source filter selects, its observations
 * sorted highest salience first and cut to a per-capture limit. Each observation becomes a plain
 * object holding its key, salience, statement, metrics, coverage and evidence. When no capture
 * insights are loaded, it returns the shared no-capture result instead. The limit is read through
 * the shared helper with default 10 and bounds 1 and 50.
 */
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>The capture observations ranked by salience, with their metrics and evidence.</summary>
public sealed class GetInterestingObservationsTool : IAgentTool
{
    public string Name => "get_interesting_observations";

    public string Description =>
        "Return the most salient observations computed over the loaded packet captures — " +
        "statements about the traffic with their metrics, coverage and evidence — ranked " +
        "most interesting first. Filter by source name.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "source": { "type": "string", "description": "Part of a capture's name." },
            "limit": { "type": "integer", "description": "Observations per capture (default 10). Range 1-50." }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // This check runs before any argument is read, so an empty session gets the no-capture
        // result even when the arguments are malformed.
        if (context.CaptureInsights.Count == 0)
        {
            return Task.FromResult<object>(CaptureChatTooling.NoCaptureResult(Name));
        }

        var limit = CaptureChatTooling.ReadInt(arguments, "limit", 10, 1, 50);
        // The limit applies to each capture, not to the whole result: with limit 10 and three
        // matching captures, up to 30 observations come back. The sort happens here, so the order
        // does not depend on how RankedObservations is stored.
        var sources = CaptureChatTooling.SelectSources(context, arguments).Select(s => new
        {
            source = s.SourceName,
            observations = s.RankedObservations.OrderByDescending(o => o.Salience).Take(limit).Select(o => new
            {
                key = o.Key,
                salience = o.Salience,
                statement = o.Statement,
                metrics = o.Metrics.Select(m => new { name = m.Name, value = m.Value, unit = m.Unit }).ToArray(),
                coverage = o.Coverage,
                evidence = o.Evidence,
            }).ToArray(),
        }).ToArray();
        return Task.FromResult<object>(new { count = sources.Length, sources });
    }
}
