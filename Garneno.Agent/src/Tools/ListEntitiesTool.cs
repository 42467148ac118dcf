/*
 * Ranks the loaded entities by total occurrences, optionally keeping only one exact type. It
 * returns up to limit of them with the type, a marked-up value, the occurrence count and the
 * number of per-source entries.
 */
using System.Text.Json;
using Garneno.Llm;

namespace Garneno.Agent.Tools;

/// <summary>
/// Lists entities extracted across all sources, optionally filtered.
/// </summary>
public sealed class ListEntitiesTool : IAgentTool
{
    public string Name => "list_entities";

    public string Description =>
        "List extracted entities (IPs, FQDNs, users, paths, ...), optionally filtered by type.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "type": {
              "type": "string",
              "description": "Optional entity type filter (e.g. 'ipv4', 'fqdn')."
            },
            "limit": {
              "type": "integer",
              "description": "Range 1-200."
            }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Defaults are no type filter and 25 rows. Arguments that are not an object, or values of
        // the wrong JSON kind, leave these unchanged.
        string? typeFilter = null;
        var limit = 25;

        if (arguments.ValueKind == JsonValueKind.Object)
        {
            if (arguments.TryGetProperty("type", out var typeEl)
                && typeEl.ValueKind == JsonValueKind.String)
            {
                typeFilter = typeEl.GetString();
            }

            if (arguments.TryGetProperty("limit", out var limitEl)
                && limitEl.ValueKind == JsonValueKind.Number)
            {
                // GetInt32 throws for a fractional number or one outside Int32. Whole numbers are
                // clamped, so 500 becomes 200 and 0 becomes 1.
                limit = Math.Clamp(limitEl.GetInt32(), 1, 200);
            }
        }

        // The type comparison is ordinal, so "IPv4" does not match "ipv4". ToArray gives an
        // IReadOnlyList whose Count is used for the result.
        var matching = typeFilter is null
            ? context.Entities
            : context.Entities.Where(e => string.Equals(e.Type, typeFilter, StringComparison.Ordinal)).ToArray();

        // recordsAcrossSources counts the entries in PerSourceCounts, not occurrences. The value
        // is passed through TypedValueMarkup.Mark together with its type.
        var shaped = matching
            .OrderByDescending(e => e.TotalOccurrences)
            .Take(limit)
            .Select(e => new
            {
                type = e.Type,
                value = TypedValueMarkup.Mark(e.Type, e.Value),
                totalOccurrences = e.TotalOccurrences,
                recordsAcrossSources = e.PerSourceCounts.Count,
            })
            .ToArray();

        // count is the number of matching entities before Take, so it can exceed the length of
        // entities.
        return Task.FromResult<object>(new
        {
            count = matching.Count,
            entities = shaped,
        });
    }
}
