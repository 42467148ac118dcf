/*
 * Returns the mined templates with the highest occurrence counts, capped by an optional limit,
 * together with the total number of templates in the session.
 */
using System.Linq;
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>
/// Return the most frequently reported templates with their counts.
/// </summary>
public sealed class CountByTemplateTool : IAgentTool
{
    /// <inheritdoc />
    public string Name => "count_by_template";

    /// <inheritdoc />
    public string Description =>
        "List the most frequently-mined templates and their occurrence " +
        "counts in the current session.";

    /// <inheritdoc />
    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "limit": {
              "type": "integer",
              "description": "Range 1-100."
            }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    /// <inheritdoc />
    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The limit defaults to 10 when arguments is not an object or when limit is absent or not
        // a JSON number.
        int limit = 10;
        if (arguments.ValueKind == JsonValueKind.Object
            && arguments.TryGetProperty("limit", out JsonElement limElem)
            && limElem.ValueKind == JsonValueKind.Number)
        {
            // A limit outside 1-100 is pulled into range rather than rejected: 0 becomes 1 and 500
            // becomes 100.
            limit = Math.Clamp(limElem.GetInt32(), 1, 100);
        }

        // OrderByDescending is stable, so templates with equal counts keep their order from
        // context.Templates.
        var rows = context.Templates
            .OrderByDescending(t => t.OccurrenceCount)
            .Take(limit)
            .Select(t => new
            {
                template_id = t.Id,
                pattern = t.Pattern,
                occurrence_count = t.OccurrenceCount,
                source_ids = t.SourceIds,
            })
            .ToArray();
        // total_templates counts every template, not just the rows returned, so the model can tell
        // when the list was cut.
        return Task.FromResult<object>(new
        {
            total_templates = context.Templates.Count,
            templates = rows,
        });
    }
}
