/*
 * Reads optional filter arguments from a JSON object, scans the context's lines in order, and
 * keeps those that pass every supplied filter until the result cap is reached. An argument that is
 * absent, of the wrong JSON kind or unparsable leaves its filter off instead of producing an
 * error. The kept lines go to ToolResultBudget for size bounding. Extra omission fields are added
 * to the response only when some rows were dropped.
 */
using System.Globalization;
using System.Text.Json;
using Garneno.Core.Models;

namespace Garneno.Agent.Tools;

/// <summary>
/// Returns a filtered subset of log lines. Supports source id, minimum severity,
/// template id, and time-range filters. Bounded to 500 results.
/// </summary>
public sealed class FilterTool : IAgentTool
{
    public string Name => "filter";
    public string Description => "Filter log lines by source ID, minimum severity, template ID, or UTC time range.";

    /// <summary>
    /// This schema is given to the caller but nothing here validates against it, so limits such as
    /// the 1-500 range are enforced in code below.
    /// </summary>
    public string ArgumentsSchema => """
    {
      "type": "object",
      "properties": {
        "source_id": {
          "type": "string",
          "description": "Restrict to a single source GUID."
        },
        "min_severity": {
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
        "template_id": {
          "type": "integer",
          "description": "Restrict to lines that match this template."
        },
        "from_utc": {
          "type": "string",
          "format": "date-time",
          "description": "Inclusive start (ISO 8601 UTC)."
        },
        "to_utc": {
          "type": "string",
          "format": "date-time",
          "description": "Inclusive end (ISO 8601 UTC)."
        },
        "max_results": {
          "type": "integer",
          "description": "Range 1-500."
        }
      },
      "required": [],
      "additionalProperties": false
    }
    """;

    public Task<object> InvokeAsync(
        IAgentContext context,
        JsonElement arguments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Every filter starts unset, meaning no restriction; only maxResults has a default, 50,
        // used when max_results is missing or not a number.
        Guid? sourceId = null;
        Severity? minSeverity = null;
        int? templateId = null;
        DateTimeOffset? fromUtc = null;
        DateTimeOffset? toUtc = null;
        int maxResults = 50;

        // Arguments that are not a JSON object, such as null or an array, skip all parsing, so the
        // call acts like one with no filters and a cap of 50.
        if (arguments.ValueKind == JsonValueKind.Object)
        {
            // A source_id that is not a parsable GUID string is silently ignored, which widens the
            // result to all sources.
            if (arguments.TryGetProperty("source_id", out var sid)
                && sid.ValueKind == JsonValueKind.String
                && Guid.TryParse(sid.GetString(), out var g))
            {
                sourceId = g;
            }

            // Names match case-insensitively, so "warn" and "WARN" parse to the same member.
            if (arguments.TryGetProperty("min_severity", out var ms)
                && ms.ValueKind == JsonValueKind.String
                && Enum.TryParse<Severity>(ms.GetString(), ignoreCase: true, out var sv))
            {
                minSeverity = sv;
            }

            if (arguments.TryGetProperty("template_id", out var tid)
                && tid.ValueKind == JsonValueKind.Number)
            {
                templateId = tid.GetInt32();
            }

            // AssumeUniversal reads a time without an offset as UTC; an explicit offset is
            // converted, so 12:00+02:00 becomes 10:00 UTC.
            if (arguments.TryGetProperty("from_utc", out var from)
                && from.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(from.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var f))
            {
                fromUtc = f.ToUniversalTime();
            }

            if (arguments.TryGetProperty("to_utc", out var to)
                && to.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(to.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t))
            {
                toUtc = t.ToUniversalTime();
            }

            if (arguments.TryGetProperty("max_results", out var mr)
                && mr.ValueKind == JsonValueKind.Number)
            {
                // Out-of-range values are pulled to the bounds: 0 becomes 1 and 1000 becomes 500.
                maxResults = Math.Clamp(mr.GetInt32(), 1, 500);
            }
        }

        var matches = new List<LogLine>();
        foreach (var line in context.Lines)
        {
            // The check runs before filtering, so the scan stops as soon as maxResults lines have
            // matched, and Count later never exceeds the cap.
            if (matches.Count >= maxResults)
            {
                break;
            }

            if (sourceId.HasValue && line.Ref.SourceId != sourceId.Value)
            {
                continue;
            }

            if (minSeverity.HasValue)
            {
                // A line with no parsed severity never passes a severity filter; the enum
                // comparison keeps lines equal to the minimum.
                if (line.Severity is null || line.Severity < minSeverity)
                {
                    continue;
                }
            }

            if (templateId.HasValue && line.TemplateId != templateId)
            {
                continue;
            }

            // Both time bounds are inclusive, and a line without a timestamp is dropped whenever
            // either bound is given.
            if (fromUtc.HasValue && (line.TimestampUtc is null || line.TimestampUtc < fromUtc))
            {
                continue;
            }

            if (toUtc.HasValue && (line.TimestampUtc is null || line.TimestampUtc > toUtc))
            {
                continue;
            }

            matches.Add(line);
        }

        // Byte-bound the result rows; the total match count is reported even
        // when some rows are omitted.
        var bounded = ToolResultBudget.BoundLineRows(
            matches,
            line => line.Text,
            (line, text) => new
            {
                SourceId = line.Ref.SourceId.ToString("D", CultureInfo.InvariantCulture),
                LineNumber = line.Ref.LineNumber,
                Text = text,
                TimestampUtc = line.TimestampUtc?.ToString("o", CultureInfo.InvariantCulture),
                Severity = line.Severity?.ToString(),
                TemplateId = line.TemplateId
            });

        // With nothing omitted the response holds only Count and Results; otherwise it adds
        // ShownCount, OmittedCount and a Truncated hint naming filters to narrow.
        if (bounded.Omitted == 0)
        {
            return Task.FromResult<object>(new { Count = matches.Count, Results = bounded.Rows });
        }

        return Task.FromResult<object>(new
        {
            Count = matches.Count,
            ShownCount = bounded.Rows.Length,
            Results = bounded.Rows,
            OmittedCount = bounded.Omitted,
            Truncated = string.Create(CultureInfo.InvariantCulture,
                $"{bounded.Omitted} more matching lines are not shown, to keep this result within the size limit. Narrow the filter (from_utc / to_utc, source_id, template_id, or a higher min_severity) to see them."),
        });
    }
}
