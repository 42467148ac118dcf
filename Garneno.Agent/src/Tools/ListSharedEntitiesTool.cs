using System.Text.Json;
using Garneno.Llm;

namespace Garneno.Agent.Tools;

/// <summary>
/// Entities visible across multiple sources. Handy for "which hosts
/// actually talk to each other / appear in multiple feeds?" questions
/// without the model having to enumerate.
/// </summary>
public sealed class ListSharedEntitiesTool : IAgentTool
{
    public string Name => "list_shared_entities";

    public string Description =>
        "List entities (IPs, FQDNs, users, ...) that appear in multiple sources. Use to find cross-cutting actors.";

    public string ArgumentsSchema => """
        {
          "type": "object",
          "properties": {
            "min_sources": {
              "type": "integer",
              "description": "Range 2-20."
            },
            "limit": {
              "type": "integer",
              "description": "Range 1-100."
            }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        int minSources = 2;
        int limit = 25;
        // Missing or non-object arguments keep the defaults of 2 sources and 25 entities rather
        // than failing the call.
        if (arguments.ValueKind == JsonValueKind.Object)
        {
            if (arguments.TryGetProperty("min_sources", out var m) && m.ValueKind == JsonValueKind.Number)
            {
                // Out-of-range values are clamped, not rejected: 1 becomes 2 and 50 becomes 20. A
                // number outside the int range makes GetInt32 throw.
                minSources = Math.Clamp(m.GetInt32(), 2, 20);
            }
            if (arguments.TryGetProperty("limit", out var l) && l.ValueKind == JsonValueKind.Number)
            {
                limit = Math.Clamp(l.GetInt32(), 1, 100);
            }
        }

        // Ranked by source count first, then by total occurrences. So an entity seen in 3 sources
        // outranks one seen 1000 times in 2.
        var hits = context.Entities
            .Where(e => e.PerSourceCounts.Count >= minSources)
            .OrderByDescending(e => e.PerSourceCounts.Count)
            .ThenByDescending(e => e.TotalOccurrences)
            .Take(limit)
            .Select(e => new
            {
                type = e.Type,
                // Escape the value against the entity's (observed, possibly
                // remote-influenced) `type` so the boundary wrapper on the
                // returned tool result cannot be closed or spoofed by a token
                // like `</garneno:tool_result>`.
                value = TypedValueMarkup.Mark(e.Type, e.Value),
                source_count = e.PerSourceCounts.Count,
                total_occurrences = e.TotalOccurrences,
            })
            .ToArray();

        // total is the count after the limit is applied, not the number of all qualifying
        // entities.
        return Task.FromResult<object>(new
        {
            min_sources = minSources,
            total = hits.Length,
            entities = hits,
        });
    }
}
