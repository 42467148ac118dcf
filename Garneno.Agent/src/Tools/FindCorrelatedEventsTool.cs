/*
 * Finds the anchor lines: lines that carry a timestamp and whose text contains the query. It then
 * counts the lines of other sources that fall within the window of any anchor. These lines are
 * grouped by source and template, ordered by size and cut to the largest groups, each with a
 * clipped sample line and its line number. Any source that holds an anchor is left out entirely,
 * so lines from the anchors' own sources are never counted.
 */
using System.Globalization;
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>
/// Finds what the other sources logged around the lines that match an anchor text: every line
/// of another source within the window of an anchor, grouped by source and template.
/// </summary>
public sealed class FindCorrelatedEventsTool : IAgentTool
{
    /// <summary>
    /// Cap on the number of groups returned, applied after the groups are ordered by line count.
    /// </summary>
    private const int MaxGroups = 30;

    public string Name => "find_correlated_events";

    public string Description =>
        "Find events in OTHER sources that happened close in time to the lines matching an " +
        "anchor text. Returns, per source and template, how many lines fell inside the window " +
        "and a sample line. Use it to tie a symptom in one log to causes in another.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "anchor_query": { "type": "string", "description": "Text of the anchor lines (case-insensitive)." },
            "window_seconds": { "type": "integer", "description": "Half-width of the window around each anchor (default 60). Range 1-3600." }
          },
          "required": ["anchor_query"],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var anchorQuery = ArtifactToolArgs.TryGetString(arguments, "anchor_query");
        if (string.IsNullOrWhiteSpace(anchorQuery))
        {
            return Task.FromResult<object>(new { error = "anchor_query is required" });
        }

        // The window is a half-width. With the default of 60, a line at 10:01:00 is near an anchor
        // at 10:00:00, but a line at 10:01:01 is not.
        var window = TimeSpan.FromSeconds(CaptureChatTooling.ReadInt(arguments, "window_seconds", 60, 1, 3600));
        var anchors = context.Lines
            .Where(l => l.TimestampUtc is not null && l.Text.Contains(anchorQuery, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (anchors.Count == 0)
        {
            return Task.FromResult<object>(new { anchorCount = 0, groups = Array.Empty<object>() });
        }

        // Every source holding an anchor is excluded from the results, including its lines that
        // are not anchors.
        var anchorSources = anchors.Select(a => a.Ref.SourceId).ToHashSet();
        // Sorted so that NearAnchor can binary search; lines without a timestamp never become
        // anchors or results.
        var anchorTimes = anchors.Select(a => a.TimestampUtc!.Value).Order().ToArray();
        // ToDictionary throws if two sources share an Id. A group whose source is missing here
        // falls back to the Id as its name.
        var names = context.Sources.ToDictionary(s => s.Id, s => s.DisplayName);
        var groups = context.Lines
            .Where(l => l.TimestampUtc is { } ts && !anchorSources.Contains(l.Ref.SourceId) && NearAnchor(anchorTimes, ts, window))
            .GroupBy(l => (l.Ref.SourceId, l.TemplateId))
            .OrderByDescending(g => g.Count())
            .Take(MaxGroups)
            .Select(g => new
            {
                source = names.GetValueOrDefault(g.Key.SourceId, g.Key.SourceId.ToString("D")),
                sourceId = g.Key.SourceId.ToString("D", CultureInfo.InvariantCulture),
                templateId = g.Key.TemplateId,
                count = g.Count(),
                sample = ToolResultBudget.ClipLine(g.First().Text).Text,
                sampleLine = g.First().Ref.LineNumber,
            })
            .ToArray();
        return Task.FromResult<object>(new { anchorCount = anchors.Count, windowSeconds = window.TotalSeconds, groups });
    }

    private static bool NearAnchor(DateTimeOffset[] sortedAnchors, DateTimeOffset ts, TimeSpan window)
    {
        // A non-negative index means ts equals an anchor exactly. Otherwise ~i is the first later
        // anchor, so only it and the anchor before it can be the closest. Example: anchors 10:00
        // and 10:05 with a 60 s window and ts 10:04:30 give i = 1, and 10:05 − 10:04:30 = 30 s, so
        // the line counts as near.
        var i = Array.BinarySearch(sortedAnchors, ts);
        if (i >= 0) return true;
        i = ~i;
        return (i < sortedAnchors.Length && sortedAnchors[i] - ts <= window)
            || (i > 0 && ts - sortedAnchors[i - 1] <= window);
    }
}
