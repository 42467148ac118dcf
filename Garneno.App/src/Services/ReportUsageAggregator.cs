/*
 * Sums the input, output and cached-input token counts of "llm" audit entries into one
 * ReportUsage, or returns null when every sum is zero. When the log reports trimmed session lines
 * and exposes a session file, FromAuditLogAsync first totals that file, reading one JSON object
 * per line. It falls back to summing the in-memory entries when the file can't be read or yields
 * no tokens. Both paths parse counts with the same string parser and build the result through
 * ToUsage, so they treat values alike.
 */
using System.Text.Json;
using Garneno.Core.Audit;
using Garneno.Core.Models;

namespace Garneno.App.Services;

public static class ReportUsageAggregator
{
    public static async Task<ReportUsage?> FromAuditLogAsync(
        IAuditLog auditLog,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(auditLog);

        // When the mirror has trimmed any session lines, aggregate the
        // session file directly so the report's token counts cover the
        // whole session rather than just the mirror's retained window.
        // The mirror aggregate below stays the fallback when the file
        // cannot be read or carries no tokens.
        if (
            auditLog is IAuditCaptureDiagnostics diagnostics &&
            diagnostics.SessionTrimmed > 0 &&
            auditLog.CurrentSessionFilePath is { } sessionFile)
        {
            // Cancellation is not caught inside the file read, so a cancelled token reaches the
            // caller instead of falling back to the mirror.
            var fileUsage = await TryAggregateSessionFileAsync(sessionFile, cancellationToken)
                .ConfigureAwait(false);
            if (fileUsage is not null)
            {
                return fileUsage;
            }
        }

        return AggregateMirror(auditLog);
    }

    private static ReportUsage? AggregateMirror(IAuditLog auditLog)
    {
        long input = 0;
        long output = 0;
        long cached = 0;

        foreach (var entry in auditLog.Entries)
        {
            // The category match is ordinal and case-sensitive, so an entry categorised "LLM" is
            // skipped.
            if (!string.Equals(entry.Category, "llm", StringComparison.Ordinal))
            {
                continue;
            }

            var payload = entry.Payload;
            if (payload is null)
            {
                continue;
            }

            input += ParseTokenCount(payload, "input_tokens");
            output += ParseTokenCount(payload, "output_tokens");
            cached += ParseTokenCount(payload, "cached_input_tokens");
        }

        return ToUsage(input, output, cached);
    }

    private static async Task<ReportUsage?> TryAggregateSessionFileAsync(
        string sessionFile,
        CancellationToken cancellationToken)
    {
        long input = 0, output = 0, cached = 0;

        // An IO or access failure partway through discards the sums gathered so far and returns
        // null, so the caller uses the mirror total rather than a partial one.
        try
        {
            // FileShare.ReadWrite lets the file open while another handle still has it open for
            // writing.
            await using var stream = new FileStream(
                sessionFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                bufferSize: 64 * 1024,
                useAsync: true);
            using var reader = new StreamReader(stream);

            while (true)
            {
                var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }

                if (line.Length == 0)
                {
                    continue;
                }

                try
                {
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    // Each line must be a JSON object whose "cat" string is exactly "llm" and
                    // whose "p" property is an object; any other shape is skipped.
                    if (root.ValueKind != JsonValueKind.Object ||
                        !root.TryGetProperty("cat", out var categoryElement) ||
                        categoryElement.ValueKind != JsonValueKind.String ||
                        !string.Equals(categoryElement.GetString(), "llm", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (!root.TryGetProperty("p", out var payload) ||
                        payload.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    input += ParseTokenCount(payload, "input_tokens");
                    output += ParseTokenCount(payload, "output_tokens");
                    cached += ParseTokenCount(payload, "cached_input_tokens");
                }
                catch (JsonException)
                {
                    // A torn or malformed line is skipped.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A session file that can't be read is not an error at this
            // level — the caller falls back to the mirror aggregate.
            return null;
        }

        return ToUsage(input, output, cached);
    }

    /// <summary>
    /// For example, (0, 0, 0) gives null, while (0, 0, 5) gives a usage holding only cached tokens.
    /// </summary>
    private static ReportUsage? ToUsage(long input, long output, long cached) =>
        input == 0 && output == 0 && cached == 0
            ? null
            : new ReportUsage(input, output, cached);

    private static long ParseTokenCount(
        IReadOnlyDictionary<string, string> payload,
        string key)
    {
        // A missing key counts as 0, so a payload holding only "output_tokens" adds nothing to the
        // other two sums.
        if (!payload.TryGetValue(key, out var raw))
        {
            return 0;
        }

        return ParseTokenCount(raw);
    }

    /// <summary>
    /// Only string-valued properties are read: {"input_tokens":"42"} yields 42, but the JSON number
    /// 42 yields 0.
    /// </summary>
    private static long ParseTokenCount(JsonElement payload, string key)
    {
        if (!payload.TryGetProperty(key, out var element) ||
            element.ValueKind != JsonValueKind.String)
        {
            return 0;
        }

        var raw = element.GetString();
        return raw is null ? 0 : ParseTokenCount(raw);
    }

    /// <summary>
    /// Negative, zero, fractional, non-numeric and out-of-range values all count as 0. For example,
    /// "-5", "1.5" and "abc" each give 0, while " 42 " gives 42 because the Integer style allows
    /// surrounding whitespace.
    /// </summary>
    private static long ParseTokenCount(string raw)
    {
        return long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value) &&
            value > 0
            ? value
            : 0;
    }
}
