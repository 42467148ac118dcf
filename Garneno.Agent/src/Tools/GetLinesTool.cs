using System.Globalization;
using System.Text.Json;
using Garneno.Core.Models;

namespace Garneno.Agent.Tools;

/// <summary>Fetches specific lines by their source id and line number.</summary>
/// <remarks>
/// A line whose JSON is too long for one result is paged through a JSON tree (<see cref="JsonLineView"/>) rather than cut in half,
/// and is read on with from_char.
/// </remarks>
public sealed class GetLinesTool : IAgentTool
{
    /// <inheritdoc />
    public string Name => "get_lines";

    /// <inheritdoc />
    public string Description =>
        "Fetch specific log lines by their source ID and line number. Accepts an array of {source_id, line_number} objects; returns the matching line text, whole. " +
        "A JSON line too long for one result comes back in parts of whole values: request it again with from_char set to the part's nextFromChar to read on.";

    /// <inheritdoc />
    public string ArgumentsSchema => """
        {
          "type": "object",
          "properties": {
            "refs": {
              "type": "array",
              "items": {
                "type": "object",
                "properties": {
                  "source_id": {
                    "type": "string"
                  },
                  "line_number": {
                    "type": "integer",
                    "description": "Minimum 1."
                  },
                  "from_char": {
                    "type": "integer",
                    "description": "Optional offset to start a JSON line too long for one result at: the nextFromChar of the previous part. Default 0."
                  }
                },
                "required": [
                  "source_id",
                  "line_number"
                ],
                "additionalProperties": false
              },
              "minItems": 1,
              "description": "At most 50 items."
            }
          },
          "required": [
            "refs"
          ],
          "additionalProperties": false
        }
        """;

    /// <inheritdoc />
    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        var requestedRefs = new List<(Guid SourceId, long LineNumber)>();
        var partOffsets = new Dictionary<(Guid SourceId, long LineNumber), int>();
        if (arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty("refs", out var refsElement) && refsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in refsElement.EnumerateArray())
            {
                // Refs past the fiftieth are dropped without being listed in notFound or notShown.
                if (requestedRefs.Count >= 50)
                {
                    break;
                }

                // An item lacking a parseable source_id GUID or a numeric line_number is skipped
                // silently rather than reported.
                if (element.ValueKind == JsonValueKind.Object
                    && element.TryGetProperty("source_id", out var sourceIdElement)
                    && sourceIdElement.ValueKind == JsonValueKind.String
                    && Guid.TryParse(sourceIdElement.GetString(), out var sourceId)
                    && element.TryGetProperty("line_number", out var lineNumberElement)
                    && lineNumberElement.ValueKind == JsonValueKind.Number)
                {
                    // GetInt64 throws on a fractional or out-of-range number such as 1.5, even
                    // though ValueKind is Number.
                    var lineRef = (sourceId, lineNumberElement.GetInt64());
                    requestedRefs.Add(lineRef);
                    if (element.TryGetProperty("from_char", out var fromCharElement) && fromCharElement.ValueKind == JsonValueKind.Number && fromCharElement.TryGetInt64(out var fromChar))
                    {
                        // Only where the caller has not already asked for this line — the first request's part is the one being
                        // followed when the same ref appears twice.
                        partOffsets.TryAdd(lineRef, (int)Math.Clamp(fromChar, 0L, int.MaxValue));
                    }
                }
            }
        }

        // Duplicate refs collapse here, so a line asked for twice is served once, while
        // requestedRefs keeps the duplicates.
        var requested = new HashSet<(Guid SourceId, long LineNumber)>();
        foreach (var requestedRef in requestedRefs)
        {
            requested.Add(requestedRef);
        }

        var lines = new List<object>();
        var servedRefs = new List<(Guid SourceId, long LineNumber)>();
        var notFound = new List<object>();
        var served = new HashSet<(Guid SourceId, long LineNumber)>();
        // Rows follow the order of context.Lines, not the order of the request.
        foreach (var line in context.Lines)
        {
            var lineRef = (line.Ref.SourceId, line.Ref.LineNumber);
            // served.Add guards against context.Lines holding the same ref twice.
            if (requested.Contains(lineRef) && served.Add(lineRef))
            {
                // In the order the agent holds them: every requested line is served once (a JSON line that does not fit whole is
                // paged for instead).
                lines.Add(LineRow(line, partOffsets.GetValueOrDefault(lineRef)));
                servedRefs.Add(lineRef);
            }
        }
        // Walks requestedRefs, so a missing ref that was requested twice is listed twice in
        // notFound.
        foreach (var lineRef in requestedRefs)
        {
            if (!served.Contains(lineRef))
            {
                // Not in what the agent holds — absent of log (never attached, or trimmed away) is named alongside what did not fit.
                notFound.Add(new { sourceId = lineRef.SourceId.ToString("D"), lineNumber = lineRef.LineNumber });
            }
        }

        // Only a leading run of rows is kept; a row that does not fit ends the result even if
        // later rows are smaller.
        var shown = ToolResultBudget.CountRowsThatFit(lines);
        if (shown == lines.Count)
        {
            return Task.FromResult<object>(new { lines, notFound });
        }

        // The rows that did not fit are named, with the same identifier each served line carries (camelCase).
        var notShown = servedRefs.Skip(shown).Select(r => (object)new { sourceId = r.SourceId.ToString("D"), lineNumber = r.LineNumber }).ToArray();
        return Task.FromResult<object>(new
        {
            lines = lines.GetRange(0, shown),
            notFound,
            notShown,
            note = string.Create(CultureInfo.InvariantCulture, $"{lines.Count - shown} of the requested lines are not shown, to keep this result within the size limit. They are listed in notShown — request them in a separate get_lines call."),
        });
    }

    private static object LineRow(LogLine line, int fromChar)
    {
        var text = line.Text;
        JsonLineView? view = null;
        // 64512 is a char budget for one line's serialized text; any nonzero from_char forces the
        // JSON view even for a short line, so a follow-up request is read from the same character
        // count it was given.
        if (fromChar != 0 || ToolResultBudget.SerializedChars(text) > 64512)
        {
            // Past what goes in one result, or to be paged for: from here this line reads through its JSON tree. A line with no
            // JSON in it to find is returned whole.
            view = JsonLineView.TryCreate(text);
        }

        // TryCreate returning null means the text holds no JSON to page through, so the line goes
        // back whole even when it exceeds the budget or from_char was set.
        if (view is null)
        {
            return new
            {
                sourceId = line.Ref.SourceId.ToString("D"),
                lineNumber = line.Ref.LineNumber,
                text,
                timestampUtc = line.TimestampUtc?.ToString("o", CultureInfo.InvariantCulture),
                severity = line.Severity?.ToString(),
            };
        }

        var part = ToolResultBudget.ReadJsonPart(view, fromChar);
        // nextFromChar stays null once the part reaches Total, which is how the caller knows the
        // line has been read to its end.
        var cut = part.End < part.Total;
        return new
        {
            sourceId = line.Ref.SourceId.ToString("D"),
            lineNumber = line.Ref.LineNumber,
            text = part.Text,
            timestampUtc = line.TimestampUtc?.ToString("o", CultureInfo.InvariantCulture),
            severity = line.Severity?.ToString(),
            jsonTotalChars = part.Total,
            fromChar = part.From,
            nextFromChar = cut ? part.End : (int?)null,
            followNote = Continuation(part, cut),
        };
    }

    private static string Continuation(ToolResultBudget.LinePart part, bool more)
    {
        // Capacity 1 covers the usual case of a single note; the oversize and read-on notes are
        // appended only when they apply.
        var notes = new List<string>(1)
        {
            string.Create(
                CultureInfo.InvariantCulture,
                $"This JSON line comes back in well-formed parts of whole values: this one holds characters {part.From:N0} to {part.End:N0} of its {part.Total:N0} characters of values, with the keys that lead to them; from_char counts the same characters."),
        };
        // A single value longer than a result is sent whole, so End can sit further past From than
        // one result's budget.
        if (part.Oversize)
        {
            notes.Add(string.Create(CultureInfo.InvariantCulture, $"Characters {part.From:N0} to {part.End:N0} are one value longer than one result, sent whole rather than cut."));
        }

        if (more)
        {
            // The from_char to read on is End itself, the same value given as nextFromChar.
            notes.Add(string.Create(CultureInfo.InvariantCulture, $"{part.Total - part.End:N0} more characters of this line are not shown, to keep this result within the size limit — call get_lines for it again with from_char {part.End} to read on."));
        }

        return string.Join(' ', notes);
    }
}
