/*
 * Turns each selected capture's fixed-width throughput buckets into at most max_rows rows by
 * summing runs of consecutive buckets. Each row carries its byte totals and total and foreign Mbps
 * rates, and the p95 rates are passed through from the insights. InvokeAsync returns the
 * no-capture guidance when no insights are loaded. Otherwise it reads max_rows through ReadInt
 * with the bounds 10 and MaxRows, selects sources, and hands each one to ShapeTimeline.
 */
using System.Text.Json;
using Garneno.Core.Insights;

namespace Garneno.Agent.Tools;

/// <summary>
/// The throughput timeline from the load-time capture insights, optionally
/// re-bucketed into fewer, wider rows so a long capture still fits the
/// character-budgeted tool results. Read-only; no inputs required.
/// </summary>
public sealed class GetThroughputTimelineTool : IAgentTool
{
    private const int DefaultRows = 120;
    private const int MaxRows = 600;

    public string Name => "get_throughput_timeline";

    public string Description =>
        "Get the throughput timeline of loaded packet captures: per-bucket total bytes "
        + "and foreign-received-unicast bytes with Mbps rates, re-bucketed to at most "
        + "max_rows rows. Capture-only — returns guidance if no capture is loaded.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "source": {
              "type": "string",
              "description": "Optional capture source display-name filter (case-insensitive substring)."
            },
            "max_rows": {
              "type": "integer",
              "description": "Maximum timeline rows per source (default 120); longer captures are merged into wider buckets to fit. Range 10-600."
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

        var maxRows = CaptureChatTooling.ReadInt(arguments, "max_rows", DefaultRows, 10, MaxRows);
        var sources = CaptureChatTooling.SelectSources(context, arguments);
        var shaped = sources.Select(s => ShapeTimeline(s, maxRows)).ToArray();

        return Task.FromResult<object>(new { count = shaped.Length, sources = shaped });
    }

    private static object ShapeTimeline(SourceCaptureInsights source, int maxRows)
    {
        var timeline = source.Insights.Timeline;
        // An empty timeline yields empty rows and a note, using the unmerged bucket width. This
        // shape leaves out attributionComplete and the p95 rates.
        if (timeline.Buckets.Count == 0)
        {
            return new
            {
                source = source.SourceName,
                bucketSeconds = timeline.BucketSeconds,
                basis = source.Insights.Ownership.Basis.ToString(),
                rows = Array.Empty<object>(),
                note = "No timestamped packets — the capture carries no timeline.",
            };
        }

        // Merge N consecutive buckets into wider ones to fit max_rows; a
        // merged row sums its buckets and recomputes the wider rate. Byte
        // sums are exactly associative, so no merge factor distorts totals.
        var mergeFactor = (int)Math.Ceiling(timeline.Buckets.Count / (double)maxRows);
        // Example: 1,000 buckets with maxRows 120 gives ceil(8.33) = 9. That produces 112 rows:
        // 111 rows of 9 buckets and a last row of 1. With no more buckets than maxRows the factor
        // is 1, and each bucket becomes its own row.
        mergeFactor = Math.Max(1, mergeFactor);
        // The reported width is the merged width. A shorter trailing run is still divided by this
        // full width when its rate is computed.
        var bucketSeconds = timeline.BucketSeconds * mergeFactor;

        // Count / mergeFactor + 1 is at least the ceiling of the row count, so the list never
        // grows.
        var rows = new List<object>(timeline.Buckets.Count / mergeFactor + 1);
        for (var start = 0; start < timeline.Buckets.Count; start += mergeFactor)
        {
            long total = 0, foreign = 0, unattributed = 0;
            // end is clipped so the last run stops at the final bucket.
            var end = Math.Min(start + mergeFactor, timeline.Buckets.Count);
            for (var i = start; i < end; i++)
            {
                total += timeline.Buckets[i].TotalBytes;
                foreign += timeline.Buckets[i].ForeignBytes;
                unattributed += timeline.Buckets[i].UnattributedBytes;
            }

            // startUtc comes from the run's first bucket. Rate = bytes × 8 / seconds / 1,000,000,
            // rounded to two places. For example, 75,000,000 bytes over a 60 s row gives
            // 600,000,000 / 60 / 1,000,000 = 10 Mbps. Unattributed bytes are summed but get no
            // rate.
            rows.Add(new
            {
                startUtc = timeline.Buckets[start].StartUtc,
                totalBytes = total,
                foreignBytes = foreign,
                unattributedBytes = unattributed,
                totalMbps = Math.Round(total * 8d / bucketSeconds / 1_000_000d, 2),
                foreignMbps = Math.Round(foreign * 8d / bucketSeconds / 1_000_000d, 2),
            });
        }

        return new
        {
            source = source.SourceName,
            bucketSeconds,
            attributionComplete = timeline.AttributionComplete,
            basis = source.Insights.Ownership.Basis.ToString(),
            throughputP95Mbps = source.Insights.ThroughputP95Mbps,
            foreignP95Mbps = source.Insights.ForeignP95Mbps,
            rows,
        };
    }
}
