/*
 * Reports the timezone settings of every loaded log source, or only of the source whose Id equals
 * the parsed source_id. Each entry gives the effective zone id, the confidence and inference
 * reason, and any declared or user-override zone id.
 */
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>
/// Returns timezone information for all loaded sources or a specific one.
/// </summary>
public sealed class GetSourceTimezoneTool : IAgentTool
{
    public string Name => "get_source_timezone";

    public string Description =>
        "Return timezone information for all loaded log sources or a specific source. "
        + "Includes effective timezone, confidence level, and inference reason.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "source_id": {
              "type": "string",
              "description": "Optional source GUID. Omit to return all sources."
            }
          },
          "required": [],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The filter stays null unless arguments is an object with a string source_id that parses
        // as a Guid. A missing, non-string or unparsable id falls back to listing all sources
        // rather than none.
        Guid? filter = null;
        if (arguments.ValueKind == JsonValueKind.Object
            && arguments.TryGetProperty("source_id", out var sidEl)
            && sidEl.ValueKind == JsonValueKind.String
            && Guid.TryParse(sidEl.GetString(), out var parsed))
        {
            filter = parsed;
        }

        // A well-formed Guid that matches no source gives an empty sources array, not an error.
        var selectedSources = filter is null
            ? context.Sources
            : context.Sources.Where(s => s.Id == filter.Value);

        var result = new
        {
            sources = selectedSources.Select(s => (object)new
            {
                // Format "D" writes the hyphenated form without braces. declared and userOverride
                // become null when the source has no such zone.
                id = s.Id.ToString("D"),
                displayName = s.DisplayName,
                effectiveTimezone = s.Timezone.Effective.Id,
                confidence = s.Timezone.Confidence.ToString(),
                inferenceReason = s.Timezone.InferenceReason,
                declared = s.Timezone.Declared?.Id,
                userOverride = s.Timezone.UserOverride?.Id,
            }).ToArray(),
        };

        return Task.FromResult<object>(result);
    }
}
