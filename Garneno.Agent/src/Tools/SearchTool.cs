/*
 * Runs a case-insensitive substring search over the loaded lines, optionally limited to one
 * source, and returns the total match count with a capped, budget-bounded list of rows. The full
 * match list is built first, so Count reflects every hit. Only the first limit matches then go
 * through ToolResultBudget.BoundLineRows, which takes each line's text and a shaper that turns a
 * line and its text into an output row.
 */
using System.Globalization;
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>
/// Case-insensitive text search over the loaded lines, optionally in one source. Bounded to
/// 200 results and to the tool-result size budget.
/// </summary>
public sealed class SearchTool : IAgentTool
{
    /// <summary>
    /// This is the upper bound passed for the limit argument, matching the schema's 1-200 range.
    /// </summary>
    private const int MaxResults = 200;

    public string Name => "search";

    public string Description =>
        "Search the loaded log lines for a text (case-insensitive substring). Returns the " +
        "matching lines with their source id, line number, timestamp and severity, and the " +
        "total match count. Use it to find the lines behind a finding or a question.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "query": { "type": "string", "description": "Text to look for." },
            "source_id": { "type": "string", "description": "Restrict to one source GUID." },
            "limit": { "type": "integer", "description": "Maximum lines returned (default 50). Range 1-200." }
          },
          "required": ["query"],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var query = ArtifactToolArgs.TryGetString(arguments, "query");
        // Without this check an empty query would match every line, because Contains with an empty
        // string is always true.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Task.FromResult<object>(new { error = "query is required" });
        }

        // An absent or unparsable source_id becomes null, so the search covers every source
        // instead of returning an error.
        Guid? source = Guid.TryParse(ArtifactToolArgs.TryGetString(arguments, "source_id"), out var sid) ? sid : null;
        var limit = CaptureChatTooling.ReadInt(arguments, "limit", 50, 1, MaxResults);
        var matches = context.Lines
            .Where(l => (source is null || l.Ref.SourceId == source) && l.Text.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var bounded = ToolResultBudget.BoundLineRows(
            matches.Take(limit).ToList(),
            line => line.Text,
            (line, text) => new
            {
                SourceId = line.Ref.SourceId.ToString("D", CultureInfo.InvariantCulture),
                LineNumber = line.Ref.LineNumber,
                Text = text,
                TimestampUtc = line.TimestampUtc?.ToString("o", CultureInfo.InvariantCulture),
                Severity = line.Severity?.ToString(),
            });
        // Count and ShownCount can differ: 500 matches with limit 50 give Count 500, and
        // ShownCount is the length of the bounded rows, so at most 50.
        return Task.FromResult<object>(new
        {
            Count = matches.Count,
            ShownCount = bounded.Rows.Length,
            Results = bounded.Rows,
        });
    }
}
