/*
 * Builds an event-count line chart from the context's timestamped log lines and returns a short
 * summary of it. InvokeAsync reads the JSON arguments through lenient helpers that fall back to
 * defaults, filters lines by source and severity, and resolves a time window. It then widens the
 * bucket until the count fits MaxBuckets and tallies each event into a per-group GroupAccumulator.
 * BuildSeries turns those tallies into dense series, queued with QueueChart, and PeakBucket finds
 * the busiest bucket for the returned summary. The accumulators are the only state shared between
 * these steps, and every one of them holds the same bucketCount slots.
 */
using System.Globalization;
using System.Text.Json;
using Garneno.Agent.Tools;
using Garneno.Core.Models;
using Garneno.Core.Time;

namespace Garneno.Agent.Tools;

/// <summary>
/// Charts log-event counts over time as a line chart and renders it inline
/// (<see cref="IAgentContext.QueueChart"/>) <strong>without</strong> entering the
/// tool-result body — so the model never sees the series data the inline renderer
/// cannot accept.
///
/// Output shape: one polyline per group (per source by default, per severity on request,
/// or a single combined total). Empty (group, bucket) cells are zero-filled, which is
/// what makes an event-density line chart honest. Timestamps are UTC ISO-8601;
/// point order is ascending; an empty input returns <c>outcome: "no_data"</c> with no
/// chart queued.
/// </summary>
public sealed class ChartEventTimelineTool : IAgentTool
{
    /// <summary>
    /// Requested width used when bucket_minutes is missing, not an integer, or not a number.
    /// </summary>
    internal const int DefaultBucketMinutes = 5;

    /// <summary>
    /// Upper bound on buckets. Prevents an accidental minute-granularity chart over a
    /// week-long archive, which would produce ~10k tooltip rows. The caller asked for a
    /// <i>trend</i>, and a few hundred points is already more detail than will fit the
    /// 2:1 panel legibly.
    /// </summary>
    internal const int MaxBuckets = 300;

    /// <summary>
    /// Cap on drawn lines, including the "Others" line that BuildSeries adds when there are more
    /// groups than this.
    /// </summary>
    internal const int MaxSeries = 6;

    /// <summary>
    /// Tool identifier the model uses to call this tool.
    /// </summary>
    public string Name => "chart_event_timeline";

    /// <summary>
    /// Model-facing guidance: it steers chart requests here and tells the model not to follow up
    /// with show_chart or a table.
    /// </summary>
    public string Description =>
        "Chart event counts over time as a line chart and render it inline in the chat. Call this " +
        "whenever the user asks to CHART, GRAPH, PLOT, VISUALIZE, or see the TREND/RATE of counts, " +
        "errors, failures, or events over time, by time bucket, or per source — e.g. 'chart errors " +
        "per 5 minutes', 'graph failures over the last hour in 5-minute buckets', 'plot log volume " +
        "by source'. It filters by severity, buckets by the chosen interval, windows the data, " +
        "groups into one line per source (or per severity), and renders the chart directly: you do " +
        "NOT need to call show_chart afterward, and you should NOT answer with a Markdown table " +
        "when a chart was requested. Returns a short numeric summary you can describe in prose.";

    /// <summary>
    /// Property names and enums here must match the keys read in InvokeAsync. Ranges are not
    /// enforced by the schema itself; the GetInt and TryGetInt helpers clamp or discard
    /// out-of-range values.
    /// </summary>
    public string ArgumentsSchema => """
        {
          "type": "object",
          "properties": {
            "severities": {
              "type": "array",
              "items": {
                "type": "string",
                "enum": [
                  "Trace",
                  "Debug",
                  "Info",
                  "Warn",
                  "Error",
                  "Critical"
                ]
              },
              "description": "Severities to include. Omit for all. For 'errors and failures' use [\"Error\",\"Critical\"]."
            },
            "bucket_minutes": {
              "type": "integer",
              "description": "Time-bucket width in minutes (default 5). Auto-coarsened if the window would exceed ~300 buckets. Range 1-1440."
            },
            "window_minutes": {
              "type": "integer",
              "description": "Include only the last N minutes of LOG data (relative to the newest timestamp). Use 60 for 'the last hour'. Omit for the full session. Minimum 1."
            },
            "from_utc": {
              "type": "string",
              "description": "ISO-8601 UTC lower bound, inclusive. Overrides window_minutes."
            },
            "to_utc": {
              "type": "string",
              "description": "ISO-8601 UTC upper bound, inclusive."
            },
            "group_by": {
              "type": "string",
              "enum": [
                "source",
                "severity",
                "total"
              ],
              "description": "One line per source (default), per severity, or a single combined line."
            },
            "source_id": {
              "type": "string",
              "description": "Restrict to a single source GUID."
            },
            "title": {
              "type": "string",
              "description": "Chart title. Omit for an auto-generated one."
            }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object?> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        // Only the context is checked; a non-object arguments element just makes every helper
        // return its default.
        ArgumentNullException.ThrowIfNull(context);

        // Null means no severity filter, which covers both an omitted list and a list with no
        // recognised names.
        var severities = ParseSeverities(arguments);
        // Out-of-range values are clamped rather than rejected: 0 becomes 1 and 5000 becomes 1440.
        int bucketMinutes = GetInt(arguments, "bucket_minutes", DefaultBucketMinutes, 1, 1440);
        int? windowMinutes = TryGetInt(arguments, "window_minutes");
        DateTimeOffset? fromUtc = TryGetTime(arguments, "from_utc");
        DateTimeOffset? toUtc = TryGetTime(arguments, "to_utc");
        // Unknown or missing values become "source", so the switch below only ever sees three
        // keys.
        string groupBy = NormalizeGroupBy(GetString(arguments, "group_by", "source"));
        Guid? sourceFilter = TryGetGuid(arguments, "source_id");
        string? explicitTitle = TryGetString(arguments, "title");

        // Lines without a timestamp cannot be bucketed and are dropped. When a severity filter is
        // set, lines whose severity is null are excluded too.
        var candidates = context.Lines
            .Where(l => l.TimestampUtc is not null)
            .Where(l => sourceFilter is null || l.Ref.SourceId == sourceFilter.Value)
            .Where(l => severities is null || (l.Severity is { } s && severities.Contains(s)))
            .Select(l => (Ts: l.TimestampUtc!.Value, Severity: l.Severity, Src: l.Ref.SourceId))
            .ToList();

        if (candidates.Count == 0)
            return NoData("No timestamped events matched the requested severities/source.");

        // Both bounds come from the filtered candidates, so the default window fits the matching
        // events rather than the whole log.
        DateTimeOffset latest = candidates.Max(c => c.Ts);
        DateTimeOffset earliest = candidates.Min(c => c.Ts);

        // An explicit from_utc wins over window_minutes. Otherwise the window is measured back
        // from the newest matching event, e.g. latest 12:00 with window 60 gives from 11:00.
        DateTimeOffset from = fromUtc
            ?? (windowMinutes is { } w
                ? SaturatingTime.Subtract(latest, TimeSpan.FromMinutes(w))
                : earliest);
        DateTimeOffset to = toUtc ?? latest;
        // An empty or inverted range, such as from_utc later than the newest event, is widened to
        // one bucket starting at from.
        if (to <= from) to = SaturatingTime.Add(from, TimeSpan.FromMinutes(bucketMinutes));

        // Both bounds are inclusive.
        candidates = candidates.Where(c => c.Ts >= from && c.Ts <= to).ToList();
        if (candidates.Count == 0)
            return NoData("No events fell inside the requested time window.");

        // Coarsen the bucket rather than error. The model cannot be trusted to pre-compute
        // a sane bucket for a week-long archive.
        int effectiveBucketMinutes = bucketMinutes;
        // Doubles the width until the window fits. A 7-day window (10080 min) at 5 min gives 2016
        // buckets, so the width goes 10, 20, 40; 10080/40 = 252 stops the loop.
        while ((to - from).TotalMinutes / effectiveBucketMinutes > MaxBuckets)
            effectiveBucketMinutes *= 2;

        TimeSpan bucketSpan = TimeSpan.FromMinutes(effectiveBucketMinutes);
        // The +1 gives an event exactly at `to` its own slot: 60 minutes at 5-minute buckets
        // yields 13 buckets.
        int bucketCount = (int)Math.Floor((to - from) / bucketSpan) + 1;

        // Keys are ordinal, so severity names and GUID strings never merge by case.
        var byGroup = new Dictionary<string, GroupAccumulator>(StringComparer.Ordinal);
        foreach (var c in candidates)
        {
            (string key, string label) = groupBy switch
            {
                "severity" => (c.Severity?.ToString() ?? "Unknown", c.Severity?.ToString() ?? "Unknown"),
                "total" => ("all", "All events"),
                _ => (c.Src.ToString("D"), SourceLabel(context, c.Src)),
            };
            // Accumulators are created lazily, so groups with no events never appear as series.
            if (!byGroup.TryGetValue(key, out var acc))
            {
                acc = new GroupAccumulator(label, bucketCount);
                byGroup[key] = acc;
            }

            // Offset divided by width gives the slot: 11:07 with from 11:00 and 5-minute buckets
            // is floor(1.4) = 1. The clamp guards the edges against rounding in the division.
            int idx = (int)Math.Floor((c.Ts - from) / bucketSpan);
            idx = Math.Clamp(idx, 0, bucketCount - 1);
            acc.Counts[idx]++;
            acc.Total++;
        }

        // All accumulators share bucketCount, which lets BuildSeries and PeakBucket index them in
        // step.
        var series = BuildSeries(byGroup, from, bucketSpan, bucketCount);
        var data = new TimelineChartData(series, XAxisLabel: "Time (UTC)", YAxisLabel: "Events");

        // Uses the effective width, so a coarsened chart is titled with the width actually drawn.
        string title = explicitTitle ?? AutoTitle(severities, effectiveBucketMinutes, groupBy, windowMinutes, fromUtc is not null || toUtc is not null);
        // The chart is queued before the summary is returned, and the series data never enters the
        // returned object.
        context.QueueChart(ChartSpec.Timeline(title, data));

        var (peak, peakTotal) = PeakBucket(byGroup, from, bucketSpan);
        // Returns only scalars and labels, which the model can describe in prose.
        return Task.FromResult<object?>(new
        {
            outcome = "rendering",
            title,
            events_charted = candidates.Count,
            buckets = bucketCount,
            bucket_minutes = effectiveBucketMinutes,
            coarsened = effectiveBucketMinutes != bucketMinutes,
            series_count = series.Count,
            series = series.Select(s => s.Label).ToArray(),
            from_utc = from.ToString("o", CultureInfo.InvariantCulture),
            to_utc = to.ToString("o", CultureInfo.InvariantCulture),
            peak_bucket_utc = peak.ToString("o", CultureInfo.InvariantCulture),
            peak_bucket_total = peakTotal,
        });
    }

    /// <summary>
    /// Turns accumulated per-group counts into dense, ordered series. Groups beyond
    /// <see cref="MaxSeries"/> are folded into one "Others" line rather than rendered,
    /// which keeps the legend and tooltips readable.
    /// </summary>
    private static List<TimelineSeries> BuildSeries(
        Dictionary<string, GroupAccumulator> groups,
        DateTimeOffset from,
        TimeSpan bucketSpan,
        int bucketCount)
    {
        // Ranking by Total puts the busiest groups first, which decides which ones keep their own
        // line.
        var ranked = groups.Values.OrderByDescending(g => g.Total).ToList();

        List<GroupAccumulator> selected;
        if (ranked.Count > MaxSeries)
        {
            // With 8 groups, the top 5 are kept and the remaining 3 are summed bucket by bucket
            // into "Others", giving 6 lines.
            selected = ranked.Take(MaxSeries - 1).ToList();
            var others = new GroupAccumulator("Others", bucketCount);
            foreach (var g in ranked.Skip(MaxSeries - 1))
                for (int i = 0; i < bucketCount; i++)
                    others.Counts[i] += g.Counts[i];
            selected.Add(others);
        }
        else
        {
            // With MaxSeries groups or fewer, every group is drawn in ranked order.
            selected = ranked;
        }

        var result = new List<TimelineSeries>(selected.Count);
        foreach (var g in selected)
        {
            var points = new List<TimelinePoint>(bucketCount);
            for (int i = 0; i < bucketCount; i++)
            {
                // Each point is stamped with its bucket's start time, so points ascend from `from`
                // in steps of bucketSpan.
                DateTimeOffset t = SaturatingTime.Add(from, bucketSpan * i);
                points.Add(new TimelinePoint(t.ToString("o", CultureInfo.InvariantCulture), g.Counts[i]));
            }
            result.Add(new TimelineSeries(g.Label, points));
        }
        return result;
    }

    private static (DateTimeOffset Bucket, long Total) PeakBucket(
        Dictionary<string, GroupAccumulator> groups, DateTimeOffset from, TimeSpan bucketSpan)
    {
        // Every accumulator has the same length, so the first one gives the bucket count; an empty
        // map skips the loop.
        int n = groups.Values.Count > 0 ? groups.Values.First().Counts.Length : 0;
        long best = 0;
        int bestIdx = 0;
        for (int i = 0; i < n; i++)
        {
            long sum = 0;
            foreach (var g in groups.Values) sum += g.Counts[i];
            // The strict comparison keeps the earliest bucket on a tie: sums [2, 5, 5] pick index
            // 1.
            if (sum > best) { best = sum; bestIdx = i; }
        }
        // The reported time is the peak bucket's start, computed the same way as the point
        // timestamps.
        return (SaturatingTime.Add(from, bucketSpan * bestIdx), best);
    }

    private static string SourceLabel(IAgentContext context, Guid src)
    {
        // A linear scan per event. When no source matches, the label falls back to the first 8
        // characters of the hyphenated GUID.
        foreach (var s in context.Sources)
            if (s.Id == src) return s.DisplayName;
        return src.ToString("D").Substring(0, 8);
    }

    /// <summary>
    /// Per-group tally: Counts holds one slot per bucket, and Total is the row sum that BuildSeries
    /// ranks by.
    /// </summary>
    private sealed class GroupAccumulator
    {
        public GroupAccumulator(string label, int bucketCount)
        {
            Label = label;
            Counts = new long[bucketCount];
        }

        public string Label { get; }
        public long[] Counts { get; }
        public long Total { get; set; }
    }

    private static string AutoTitle(
        HashSet<Severity>? severities, int bucketMinutes, string groupBy, int? windowMinutes, bool explicitWindow)
    {
        // Severities are ordered by numeric enum value so the title is stable, e.g.
        // "Error+Critical per 5 min by source (last 60 min)".
        string sev = severities is null || severities.Count == 0
            ? "Events"
            : string.Join('+', severities.OrderBy(s => (int)s).Select(s => s.ToString()));
        string slice = groupBy switch
        {
            "severity" => " by severity",
            "total" => string.Empty,
            _ => " by source",
        };
        // window_minutes takes precedence for the suffix; any explicit bound without it reads
        // "(selected window)".
        string window = windowMinutes is { } w
            ? string.Create(CultureInfo.InvariantCulture, $" (last {w} min)")
            : explicitWindow ? " (selected window)" : string.Empty;
        return string.Create(CultureInfo.InvariantCulture, $"{sev} per {bucketMinutes} min{slice}{window}");
    }

    /// <summary>
    /// Returns without queuing a chart, so the no-data outcome renders nothing.
    /// </summary>
    private static Task<object?> NoData(string message) =>
        Task.FromResult<object?>(new { outcome = "no_data", events_charted = 0, message });

    private static HashSet<Severity>? ParseSeverities(JsonElement args)
    {
        // Anything other than an array, including a single string, means no filter.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty("severities", out var prop) ||
            prop.ValueKind != JsonValueKind.Array)
            return null;

        var set = new HashSet<Severity>();
        foreach (var el in prop.EnumerateArray())
        {
            // Non-string elements and unrecognised names are skipped, and duplicates collapse in
            // the set.
            if (el.ValueKind != JsonValueKind.String) continue;
            if (MapSeverity(el.GetString()) is { } sev) set.Add(sev);
        }
        return set.Count > 0 ? set : null;
    }

    /// <summary>
    /// Matching trims and lower-cases, so "  WARN " and "warning" both map to Warning; unknown
    /// words give null.
    /// </summary>
    private static Severity? MapSeverity(string? token) => token?.Trim().ToLowerInvariant() switch
    {
        "trace" or "verbose" => Severity.Trace,
        "debug" => Severity.Debug,
        "info" or "information" or "informational" or "notice" => Severity.Info,
        "warning" or "warn" => Severity.Warning,
        "error" or "failure" or "fail" or "failed" or "err" => Severity.Error,
        "fatal" or "alert" or "crit" or "critical" or "emergency" => Severity.Critical,
        null or "" => null,
        _ => null,
    };

    private static string NormalizeGroupBy(string raw) => raw.Trim().ToLowerInvariant() switch
    {
        "severity" => "severity",
        "total" or "all" or "combined" => "total",
        _ => "source",
    };

    /// <summary>
    /// Fractional or oversized numbers fail TryGetInt32 and fall back rather than being clamped.
    /// </summary>
    private static int GetInt(JsonElement args, string name, int fallback, int min, int max) =>
        args.ValueKind == JsonValueKind.Object &&
        args.TryGetProperty(name, out var p) &&
        p.ValueKind == JsonValueKind.Number &&
        p.TryGetInt32(out int v)
            ? Math.Clamp(v, min, max)
            : fallback;

    /// <summary>
    /// Zero and negative values count as absent, so window_minutes: 0 means the full range.
    /// </summary>
    private static int? TryGetInt(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object &&
        args.TryGetProperty(name, out var p) &&
        p.ValueKind == JsonValueKind.Number &&
        p.TryGetInt32(out int v) && v > 0
            ? v
            : null;

    private static string GetString(JsonElement args, string name, string fallback) =>
        TryGetString(args, name) ?? fallback;

    private static string? TryGetString(JsonElement args, string name)
    {
        if (args.ValueKind != JsonValueKind.Object) return null;
        if (!args.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String) return null;
        var s = p.GetString();
        // Blank strings count as absent, so GetString defaults and optional values apply to them
        // too.
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    private static Guid? TryGetGuid(JsonElement args, string name)
    {
        var raw = TryGetString(args, name);
        // An unparseable GUID drops the source filter instead of failing the call.
        return raw is not null && Guid.TryParse(raw, out var g) ? g : null;
    }

    private static DateTimeOffset? TryGetTime(JsonElement args, string name)
    {
        var raw = TryGetString(args, name);
        // A string with no offset is read as UTC, and an explicit offset is converted to UTC;
        // unparseable text leaves the bound open.
        return raw is not null &&
               DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t
            : null;
    }
}
