/*
 * Summarizes one template by id. It finds the template, collects the loaded lines carrying that
 * template id, and takes the first and last seen times from those lines' timestamps. Source ids
 * are mapped to display names. The samples are the first five matching lines in loaded order, with
 * their text clipped by ToolResultBudget.ClipLine.
 */
using System.Globalization;
using System.Text.Json;

namespace Garneno.Agent.Tools;

/// <summary>
/// Summarizes one mined template: its pattern, count, severity, the sources it occurs in, when
/// it was first and last seen, and a few sample lines.
/// </summary>
public sealed class SummarizeClusterTool : IAgentTool
{
    private const int MaxSamples = 5;

    public string Name => "summarize_cluster";

    public string Description =>
        "Summarize one template cluster (a family of lines with the same shape): its pattern, " +
        "occurrence count, severity, the sources it appears in, first and last time seen, and " +
        "sample lines. Get template ids from count_by_template.";

    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "template_id": { "type": "integer", "description": "The template id." }
          },
          "required": ["template_id"],
          "additionalProperties": false
        }
        """;

    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A missing or non-integer template_id reads as -1, which fails the lookup below unless
        // some template has that id.
        var id = CaptureChatTooling.ReadInt(arguments, "template_id", -1, int.MinValue, int.MaxValue);
        var template = context.Templates.FirstOrDefault(t => t.Id == id);
        if (template is null)
        {
            return Task.FromResult<object>(new { error = $"no template with id {id}" });
        }

        var lines = context.Lines.Where(l => l.TemplateId == id).ToList();
        // Lines without a timestamp are left out; when none has one, both seen times are null
        // instead of Min and Max throwing on an empty list.
        var times = lines.Where(l => l.TimestampUtc is not null).Select(l => l.TimestampUtc!.Value).ToList();
        // A template source id that has no entry in this map falls back to its GUID in "D" format.
        var names = context.Sources.ToDictionary(s => s.Id, s => s.DisplayName);
        // occurrences comes from the template's own count, not from the number of lines matched
        // above.
        return Task.FromResult<object>(new
        {
            templateId = template.Id,
            pattern = template.Pattern,
            occurrences = template.OccurrenceCount,
            severity = template.Severity?.ToString(),
            sources = template.SourceIds.Select(s => names.GetValueOrDefault(s, s.ToString("D"))).ToArray(),
            firstSeenUtc = times.Count == 0 ? null : times.Min().ToString("o", CultureInfo.InvariantCulture),
            lastSeenUtc = times.Count == 0 ? null : times.Max().ToString("o", CultureInfo.InvariantCulture),
            samples = lines.Take(MaxSamples).Select(l => new
            {
                sourceId = l.Ref.SourceId.ToString("D", CultureInfo.InvariantCulture),
                line = l.Ref.LineNumber,
                text = ToolResultBudget.ClipLine(l.Text).Text,
            }).ToArray(),
        });
    }
}
