/*
 * Summarizes the timestamped log lines that fall inside an inclusive UTC window. It reads the
 * window bounds and two top-N limits from the JSON arguments, filters context.Lines once, and
 * builds tallies from that one list: per source, per severity, per template, and entities shared
 * across sources. Template ids and source ids are looked up in context.Templates and
 * context.Sources to get readable names. The result is an anonymous object in an already-completed
 * Task, and no state is kept between calls.
 */
using System.Globalization;
using System.Text.Json;
using Garneno.Core.Models;
using Garneno.Llm;

namespace Garneno.Agent.Tools;

/// <summary>
/// Bucket-style summary of activity in a [from, to] window. The model
/// uses this when the analyst names a time range ("between 14:00 and
/// 15:00, what's happening across sources?") instead of a specific line
/// or entity. Returns counts + top templates + cross-source entity hits
/// so the model has a structured picture without needing to dump every
/// line.
/// </summary>
public sealed class AnalyzeTimeWindowTool : IAgentTool
{
    /// <inheritdoc />
    public string Name => "analyze_time_window";

    /// <inheritdoc />
    public string Description =>
        "Summarize all log activity within a UTC time window. " +
        "Returns event counts by source and severity, the most frequent templates, " +
        "and entities shared across sources — useful for understanding what was " +
        "happening around an incident.";

    /// <inheritdoc />
    public string ArgumentsSchema => @"{
  ""type"": ""object"",
  ""properties"": {
    ""from_utc"": {
      ""type"": ""string"",
      ""format"": ""date-time"",
      ""description"": ""Window start, inclusive (ISO 8601 UTC).""
    },
    ""to_utc"": {
      ""type"": ""string"",
      ""format"": ""date-time"",
      ""description"": ""Window end, inclusive (ISO 8601 UTC).""
    },
    ""top_templates"": {
      ""type"": ""integer"",
      ""description"": ""How many top templates to return (default 5). Range 1-20.""
    },
    ""top_entities"": {
      ""type"": ""integer"",
      ""description"": ""How many top shared entities to return (default 5). Range 1-20.""
    }
  },
  ""required"": [
    ""from_utc"",
    ""to_utc""
  ],
  ""additionalProperties"": false
}";

    /// <inheritdoc />
    public Task<object> InvokeAsync(
        IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A bound that is missing or fails to parse keeps these defaults, which leave that end of
        // the window open. Invalid strings are ignored rather than reported.
        var from = DateTimeOffset.MinValue;
        var to = DateTimeOffset.MaxValue;
        int topTemplates = 5, topEntities = 5;
        if (arguments.ValueKind == JsonValueKind.Object)
        {
            // AssumeUniversal reads a string with no offset as UTC. ToUniversalTime then
            // normalizes a string that has an offset, so 10:00+02:00 becomes 08:00 UTC.
            if (arguments.TryGetProperty("from_utc", out var fromEl) &&
                fromEl.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(fromEl.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var f))
                from = f.ToUniversalTime();
            if (arguments.TryGetProperty("to_utc", out var toEl) &&
                toEl.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(toEl.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var t))
                to = t.ToUniversalTime();
            // Clamping keeps the limit within 1 to 20, so a requested 0 becomes 1 and 50 becomes
            // 20.
            if (arguments.TryGetProperty("top_templates", out var trEl) &&
                trEl.ValueKind == JsonValueKind.Number)
                topTemplates = Math.Clamp(trEl.GetInt32(), 1, 20);
            if (arguments.TryGetProperty("top_entities", out var eeEl) &&
                eeEl.ValueKind == JsonValueKind.Number)
                topEntities = Math.Clamp(eeEl.GetInt32(), 1, 20);
        }

        // Lines with no timestamp are left out of every tally below. Both bounds are inclusive.
        var inWindow = context.Lines
            .Where(l => l.TimestampUtc is { } ts && ts >= from && ts <= to)
            .ToList();

        // Nothing matched, which also happens when from is later than to. This returns a shorter
        // shape with none of the breakdown fields.
        if (inWindow.Count == 0)
        {
            return Task.FromResult<object>(new
            {
                from_utc = from.ToString("o", CultureInfo.InvariantCulture),
                to_utc = to.ToString("o", CultureInfo.InvariantCulture),
                event_count = 0,
                summary = "No timestamped events found in this window.",
            });
        }

        // Keyed by the source id on each line's reference. Names are resolved only when the result
        // is built.
        var bySource = new Dictionary<Guid, int>();
        foreach (var l in inWindow)
            bySource[l.Ref.SourceId] = bySource.GetValueOrDefault(l.Ref.SourceId) + 1;

        var bySeverity = new Dictionary<string, int>();
        foreach (var l in inWindow)
        {
            // Lines with a null severity are grouped under "Unknown" instead of being dropped.
            var key = l.Severity?.ToString() ?? "Unknown";
            bySeverity[key] = bySeverity.GetValueOrDefault(key) + 1;
        }

        // Top templates within the window. Template ids on log lines are
        // nullable. Look up the human-readable pattern in the template
        // catalog so the response is self-describing.
        var byTemplate = new Dictionary<int, int>();
        foreach (var l in inWindow)
            if (l.TemplateId is { } tplId)
                byTemplate[tplId] = byTemplate.GetValueOrDefault(tplId) + 1;
        // Each of the at most 20 rows scans context.Templates linearly. An id that is not in the
        // catalog is reported with the pattern "(unknown)".
        var topTemplateRows = byTemplate
            .OrderByDescending(kv => kv.Value)
            .Take(topTemplates)
            .Select(kv =>
            {
                var tpl = context.Templates.FirstOrDefault(t => t.Id == kv.Key);
                return (object)new
                {
                    template_id = kv.Key,
                    pattern = tpl?.Pattern ?? "(unknown)",
                    count = kv.Value,
                };
            })
            .ToArray();

        // Entities shared across ≥ 2 sources within the window. An
        // entity's "key" lives on its identity (Entity.Key.{Type,Value}).
        // A line mentions an entity when its text contains the key value.
        var entityHits = new Dictionary<string, HashSet<Guid>>(StringComparer.Ordinal);
        // The cost is lines times entities. Matching is a case-insensitive substring test, so an
        // entity value also matches inside longer words. Each set holds distinct source ids, so
        // ten hits from one source still count as one.
        foreach (var l in inWindow)
            foreach (var e in context.Entities)
                if (l.Text.Contains(e.Key.Value, StringComparison.OrdinalIgnoreCase))
                {
                    // The key puts the type in front of the marked value. The same value under two
                    // different types is therefore tallied separately.
                    var key = e.Key.Type + (":" + TypedValueMarkup.Mark(e.Key.Type, e.Key.Value));
                    if (!entityHits.TryGetValue(key, out var srcSet))
                        entityHits[key] = srcSet = new HashSet<Guid>();
                    srcSet.Add(l.Ref.SourceId);
                }
        // Only entities seen in at least two distinct sources are kept. They are ranked by how
        // many sources mention them.
        var topEntityRows = entityHits
            .Where(kv => kv.Value.Count >= 2)
            .OrderByDescending(kv => kv.Value.Count)
            .Take(topEntities)
            .Select(kv => (object)new { entity = kv.Key, source_count = kv.Value.Count })
            .ToArray();

        // The rate is computed over the requested span, not over the span of the matched events.
        // For example, 120 events over 60 minutes gives 2.0. An open-ended window makes the rate
        // close to 0, and when from equals to the rate is 0.
        var minutes = (to - from).TotalMinutes;
        var perMinute = minutes > 0 ? inWindow.Count / minutes : 0;

        return Task.FromResult<object>(new
        {
            from_utc = from.ToString("o", CultureInfo.InvariantCulture),
            to_utc = to.ToString("o", CultureInfo.InvariantCulture),
            event_count = inWindow.Count,
            events_per_minute = Math.Round(perMinute, 1),
            by_source = bySource
                .OrderByDescending(kv => kv.Value)
                .Select(kv =>
                {
                    var src = context.Sources.FirstOrDefault(s => s.Id == kv.Key);
                    return (object)new
                    {
                        // With no display name, the fallback name is the first 8 hex digits of the
                        // id in "N" format.
                        source_id = kv.Key.ToString("D"),
                        name = src?.DisplayName ?? kv.Key.ToString("N")[..8],
                        count = kv.Value,
                    };
                })
                .ToArray(),
            by_severity = bySeverity,
            top_templates = topTemplateRows,
            shared_entities = topEntityRows,
        });
    }
}
