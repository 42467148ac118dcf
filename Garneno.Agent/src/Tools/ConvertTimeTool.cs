/*
 * Shows one UTC instant in the local time of each loaded log source. InvokeAsync reads
 * timestamp_utc and an optional source_id from the JSON arguments. If no timestamp parses, it
 * returns an error object. Otherwise it converts the instant with each candidate source's
 * effective time zone. The result pairs the UTC string with one conversion record per source, in
 * the order context.Sources yields them.
 */
using System.Globalization;
using System.Text.Json;
using Garneno.Core.Models;

namespace Garneno.Agent.Tools;

/// <summary>
/// Convert a UTC timestamp to each source's effective timezone.
/// </summary>
public sealed class ConvertTimeTool : IAgentTool
{
    /// <inheritdoc />
    public string Name => "convert_time";

    /// <inheritdoc />
    public string Description =>
        "Convert a UTC timestamp to the effective timezone(s) of loaded " +
        "sources. Optionally restrict to a single source.";

    /// <inheritdoc />
    public string ArgumentsSchema =>
        """
        {
          "type": "object",
          "properties": {
            "timestamp_utc": {
              "type": "string",
              "format": "date-time",
              "description": "UTC timestamp to convert (ISO 8601)."
            },
            "source_id": {
              "type": "string",
              "description": "Optional source GUID; omit to convert for all sources."
            }
          },
          "required": [
            "timestamp_utc"
          ],
          "additionalProperties": false
        }
        """;

    /// <inheritdoc />
    public Task<object> InvokeAsync(IAgentContext context, JsonElement arguments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        DateTimeOffset? utc = null;
        // This stays null when source_id is missing, is not a string or is not a valid GUID, so in
        // all of those cases every source is converted and the call does not fail.
        Guid? sourceFilter = null;

        if (arguments.ValueKind == JsonValueKind.Object)
        {
            if (arguments.TryGetProperty("timestamp_utc", out JsonElement tsElem)
                && tsElem.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(tsElem.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
            {
                // Any offset in the string is kept, and a string with no offset is read as UTC.
                // Either way the value is then normalised to UTC. For example, 10:00+02:00 becomes
                // 08:00Z.
                utc = parsed.ToUniversalTime();
            }
            if (arguments.TryGetProperty("source_id", out JsonElement srcElem)
                && srcElem.ValueKind == JsonValueKind.String
                && Guid.TryParse(srcElem.GetString(), out Guid gid))
            {
                sourceFilter = gid;
            }
        }

        if (utc is null)
        {
            return Task.FromResult<object>(new
            {
                error = "timestamp_utc is required and must be a valid ISO 8601 date-time."
            });
        }

        // A source_id that matches no loaded source gives an empty conversions array, not an
        // error.
        IEnumerable<LogSource> candidates = sourceFilter is null
            ? context.Sources
            : context.Sources.Where(s => s.Id == sourceFilter.Value);

        DateTimeOffset utcValue = utc.Value;
        // ToArray runs the conversions here, so the returned object holds finished values rather
        // than a deferred query over context.Sources.
        var results = candidates.Select(s =>
        {
            // The zone's offset is taken for this exact instant, so daylight saving is applied per
            // date; for example 08:00Z in a zone at +02:00 that day gives 10:00+02:00.
            DateTimeOffset local = TimeZoneInfo.ConvertTime(utcValue, s.Timezone.Effective);
            return (object)new
            {
                // TimeSpan's hh\:mm format drops the sign, so the offset field adds a minus by
                // hand: an offset of -05:00 gives "-05:00", while +05:30 gives "05:30" with no
                // plus sign.
                source_id = s.Id.ToString("D"),
                source_name = s.DisplayName,
                tz = s.Timezone.Effective.Id,
                local_at = local.ToString("o", CultureInfo.InvariantCulture),
                offset = (local.Offset < TimeSpan.Zero ? "-" : "") + local.Offset.ToString(@"hh\:mm", CultureInfo.InvariantCulture),
            };
        }).ToArray();

        return Task.FromResult<object>(new
        {
            utc = utcValue.ToString("o", CultureInfo.InvariantCulture),
            conversions = results,
        });
    }
}
