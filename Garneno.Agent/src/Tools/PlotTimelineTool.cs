/*
 * Turns the context's precomputed timeline buckets into a JSON-ready result, optionally narrowed
 * to one source. InvokeAsync reads the optional source_id and max_buckets arguments, keeps the
 * first buckets in context order up to the cap, and emits each bucket's round-trip ISO 8601 start
 * and end, a count and, when unfiltered, a per-source breakdown keyed by GUID "D" strings. The
 * work runs synchronously and is returned as a completed Task.
 */
using System.Globalization;
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>
/// Returns pre-computed timeline data the caller can shape into a chart.
/// (The actual rendering lives outside the agent - this just hands back
/// the bucketed counts.)
/// </summary>
public sealed class PlotTimelineTool : IAgentTool
{
    public string Name => "plot_timeline";

    public string Description =>
        "Return pre-built timeline bucket data (total event counts per time window, broken down per source) for describing volume trends or identifying spikes in prose. To RENDER a chart of counts/errors over time, use chart_event_timeline instead — it filters by severity, lets you choose the bucket width and window, and draws the chart directly.";

    public string ArgumentsSchema => """
        {
          "type": "object",
          "properties": {
            "source_id": {
              "type": "string",
              "description": "Restrict to a single source GUID."
            },
            "max_buckets": {
              "type": "integer",
              "description": "Cap returned buckets (default 100). Range 1-500."
            }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        Guid? sourceFilter = null;
        int maxBuckets = 100;
        if (arguments.ValueKind == JsonValueKind.Object)
        {
            // A missing, non-string or unparseable source_id is ignored, so the result stays
            // unfiltered rather than failing.
            if (arguments.TryGetProperty("source_id", out var sidEl)
                && sidEl.ValueKind == JsonValueKind.String
                && Guid.TryParse(sidEl.GetString(), out var sid))
            {
                sourceFilter = sid;
            }
            if (arguments.TryGetProperty("max_buckets", out var mbEl) && mbEl.ValueKind == JsonValueKind.Number)
            {
                // Out-of-range values are clamped, e.g. 0 becomes 1 and 1000 becomes 500; a
                // fractional number makes GetInt32 throw instead.
                maxBuckets = Math.Clamp(mbEl.GetInt32(), 1, 500);
            }
        }

        var buckets = context.Timeline;
        // Take keeps the earliest buckets in context order; bucket_count uses Math.Min so it
        // matches, e.g. 300 buckets with a cap of 100 reports 100.
        var trimmed = buckets.Take(maxBuckets);
        return Task.FromResult<object>(new
        {
            bucket_count = Math.Min(buckets.Count, maxBuckets),
            buckets = trimmed.Select(b =>
            {
                // With a filter, a bucket lacking that GUID counts 0; without one, all sources are
                // summed, e.g. {A:3, B:4} gives 7.
                var count = sourceFilter is { } id
                    ? b.PerSourceCount.GetValueOrDefault(id)
                    : b.PerSourceCount.Values.Sum();
                // per_source is null when filtered, because count already holds that single
                // source's value.
                return new
                {
                    start_utc = b.StartUtc.ToString("o", CultureInfo.InvariantCulture),
                    end_utc = b.EndUtc.ToString("o", CultureInfo.InvariantCulture),
                    count,
                    per_source = sourceFilter is null
                        ? b.PerSourceCount.ToDictionary(
                            kv => kv.Key.ToString("D"),
                            kv => kv.Value,
                            StringComparer.Ordinal)
                        : null,
                };
            }).ToArray(),
        });
    }
}
