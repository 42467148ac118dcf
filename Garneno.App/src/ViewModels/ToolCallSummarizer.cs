/*
 * Turns a tool name and its raw input JSON into a (glyph, summary) pair for a collapsed tool-call
 * row. Summarize parses the JSON once, keeps a clone of the root and records whether it is an
 * object, then dispatches on the exact tool name to one formatter per known tool. Each formatter
 * reads optional fields through TryGetString and TryGetInt32, which yield null for missing or
 * wrongly typed values, and substitutes placeholders such as "?" or "all sources". Long values are
 * shortened by Truncate before they reach the summary.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace Garneno.App.ViewModels;

/// <summary>
/// Converts a tool name + raw input JSON into a one-line
/// user-facing summary and a leading glyph for the collapsed view of a tool-call
/// entry. Unknown tools fall through to a generic display; malformed input still
/// renders (never throws).
///
/// Kept internal; used by <see cref="ToolCallItem"/>.
/// </summary>
internal static class ToolCallSummarizer
{
    /// <summary>
    /// Returns a (glyph, summary) pair for the given tool call. <c>glyph</c> is a
    /// single leading icon chosen per tool.
    /// </summary>
    public static (string Glyph, string Summary) Summarize(string toolName, string inputJson)
    {
        ArgumentNullException.ThrowIfNull(toolName);
        ArgumentNullException.ThrowIfNull(inputJson);

        // hasInput starts false so that, if parsing fails or the root is not an object, the field
        // helpers return null instead of calling TryGetProperty on a default, array or scalar
        // element, which would throw InvalidOperationException.
        JsonElement input = default;
        bool hasInput = false;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(inputJson);
            // Clone is needed because the document is disposed when the try block ends, and the
            // root element would otherwise point into released memory.
            input = doc.RootElement.Clone();
            // Non-object roots parse fine but leave hasInput false, so every field falls back to
            // its placeholder; for example, "[1]" for search gives Searched for "(no query)".
            hasInput = input.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            // Only JsonException is caught; for example, input "{" for filter returns ("⚠",
            // "filter (unparseable input)") without reaching the switch.
            return ("⚠", $"{toolName} (unparseable input)");
        }

        // Matching is exact and case-sensitive, so "Search" goes to the default branch; search and
        // find_correlated_events share 🔍, and filter shares 🔧 with the default.
        switch (toolName)
        {
            case "search":
                return ("🔍", FormatSearch(input, hasInput));
            case "filter":
                return ("🔧", FormatFilter(input, hasInput));
            case "get_lines":
                return ("📜", FormatGetLines(input, hasInput));
            case "count_by_template":
                return ("🧮", FormatCountByTemplate(input, hasInput));
            case "list_entities":
                return ("🏷", FormatListEntities(input, hasInput));
            case "list_shared_entities":
                return ("🔗", FormatListShared(input, hasInput));
            case "find_correlated_events":
                return ("🔍", FormatFindCorrelated(input, hasInput));
            case "summarize_cluster":
                return ("📋", FormatSummarizeCluster(input, hasInput));
            case "plot_timeline":
                return ("📈", FormatPlotTimeline(input, hasInput));
            case "get_source_timezone":
                return ("🌐", FormatGetTimezone(input, hasInput));
            case "find_causal_chain":
                return ("🧭", FormatCausalChain(input, hasInput));
            case "analyze_time_window":
                return ("⏱", FormatAnalyzeWindow(input, hasInput));
            case "show_chart":
                return ("📊", FormatShowChart(input, hasInput));
            case "convert_time":
                return ("🕐", FormatConvertTime(input, hasInput));
            default:
                // The default branch passes the raw JSON text rather than the parsed element, so
                // unknown tools show their input even when it is not an object.
                return ("🔧", FormatUnknown(toolName, inputJson));
        }
    }

    private static string FormatSearch(JsonElement input, bool hasInput)
    {
        string query = TryGetString(input, "query", hasInput) ?? "(no query)";
        // The scope suffix appears only when source_id is a JSON string;
        // {"query":"timeout","source_id":"web-01"} gives Searched for "timeout" in source
        // `web-01`.
        string scope = TryGetString(input, "source_id", hasInput) is { } s
            ? $" in source `{Truncate(s, 16)}`"
            : string.Empty;
        return $"Searched for \"{Truncate(query, 60)}\"{scope}";
    }

    private static string FormatFilter(JsonElement input, bool hasInput)
    {
        // Fragments always appear in this fixed order, whatever the key order in the JSON;
        // {"template_id":7,"level":"error"} gives "Filtered level=error, template=7".
        var parts = new System.Collections.Generic.List<string>();
        AddString(parts, input, "level", hasInput, v => $"level={v}");
        AddString(parts, input, "source_id", hasInput, v => $"source=`{Truncate(v, 16)}`");
        AddString(parts, input, "start_time", hasInput, v => $"from {v}");
        AddString(parts, input, "end_time", hasInput, v => $"to {v}");
        AddInt(parts, input, "template_id", hasInput, v => $"template={v.ToString(CultureInfo.InvariantCulture)}");
        return parts.Count == 0
            ? "Filtered (no constraints)"
            : "Filtered " + string.Join(", ", parts);
    }

    private static void AddString(
        System.Collections.Generic.List<string> parts,
        JsonElement input, string property, bool hasInput,
        Func<string, string> formatter)
    {
        // The formatter runs only for a present string value, so an absent key, or a level given
        // as a number, adds no fragment.
        string? v = TryGetString(input, property, hasInput);
        if (v is not null) parts.Add(formatter(v));
    }

    private static void AddInt(
        System.Collections.Generic.List<string> parts,
        JsonElement input, string property, bool hasInput,
        Func<int, string> formatter)
    {
        // Floats and numbers outside the Int32 range come back null here, so a template_id of 7.5
        // is left out.
        int? v = TryGetInt32(input, property, hasInput);
        if (v is int value) parts.Add(formatter(value));
    }

    private static string FormatGetLines(JsonElement input, bool hasInput)
    {
        string id = TryGetString(input, "source_id", hasInput) ?? "?";
        string start = TryGetInt32(input, "start_line", hasInput) is int s
            ? s.ToString(CultureInfo.InvariantCulture)
            : "?";
        string end = TryGetInt32(input, "end_line", hasInput) is int e
            ? e.ToString(CultureInfo.InvariantCulture)
            : "?";
        return $"Read lines {start}–{end} from source `{Truncate(id, 16)}`";
    }

    private static string FormatCountByTemplate(JsonElement input, bool hasInput)
    {
        string scope = TryGetString(input, "source_id", hasInput) is { } s
            ? $"`{Truncate(s, 16)}`"
            : "all sources";
        return $"Counted templates in {scope}";
    }

    private static string FormatListEntities(JsonElement input, bool hasInput)
    {
        string scope = TryGetString(input, "source_id", hasInput) is { } s
            ? $"`{Truncate(s, 16)}`"
            : "all sources";
        return $"Listed entities in {scope}";
    }

    private static string FormatListShared(JsonElement input, bool hasInput)
    {
        // When min_sources is absent or not an Int32, the label shows 2.
        int min = TryGetInt32(input, "min_sources", hasInput) ?? 2;
        return $"Listed entities shared across ≥{min.ToString(CultureInfo.InvariantCulture)} sources";
    }

    private static string FormatFindCorrelated(JsonElement input, bool hasInput)
    {
        string anchor = TryGetString(input, "anchor_query", hasInput) ?? "(no anchor)";
        string window = TryGetInt32(input, "window_seconds", hasInput) is int w
            ? $" within {w.ToString(CultureInfo.InvariantCulture)}s"
            : string.Empty;
        return $"Found events correlated with \"{Truncate(anchor, 50)}\"{window}";
    }

    private static string FormatSummarizeCluster(JsonElement input, bool hasInput)
    {
        // Any Int32 is shown, including zero or negative ids; otherwise the id is left out.
        if (TryGetInt32(input, "template_id", hasInput) is int id)
        {
            return $"Summarized template cluster #{id.ToString(CultureInfo.InvariantCulture)}";
        }
        return "Summarized template cluster";
    }

    private static string FormatPlotTimeline(JsonElement input, bool hasInput)
    {
        // {"bucket_minutes":5} gives Plotted timeline (5-min buckets, all sources).
        string bucket = TryGetInt32(input, "bucket_minutes", hasInput) is int b
            ? $"{b.ToString(CultureInfo.InvariantCulture)}-min buckets"
            : "default buckets";
        string scope = TryGetString(input, "source_id", hasInput) is { } s
            ? $"source `{Truncate(s, 16)}`"
            : "all sources";
        return $"Plotted timeline ({bucket}, {scope})";
    }

    private static string FormatGetTimezone(JsonElement input, bool hasInput)
    {
        string id = TryGetString(input, "source_id", hasInput) ?? "?";
        return $"Read timezone for source `{Truncate(id, 16)}`";
    }

    private static string FormatCausalChain(JsonElement input, bool hasInput)
    {
        string anchor = TryGetString(input, "anchor_query", hasInput) ?? "(no anchor)";
        string hops = TryGetInt32(input, "max_hops", hasInput) is int h
            ? $" (max {h.ToString(CultureInfo.InvariantCulture)} hops)"
            : string.Empty;
        return $"Walked causal chain from \"{Truncate(anchor, 40)}\"{hops}";
    }

    private static string FormatAnalyzeWindow(JsonElement input, bool hasInput)
    {
        string start = TryGetString(input, "start_time", hasInput) ?? "?";
        string end = TryGetString(input, "end_time", hasInput) ?? "?";
        return $"Analyzed window {start} → {end}";
    }

    private static string FormatShowChart(JsonElement input, bool hasInput)
    {
        string kind = TryGetString(input, "kind", hasInput) ?? "?";
        string title = TryGetString(input, "title", hasInput) ?? "(untitled)";
        return $"Rendered {kind} chart: \"{Truncate(title, 40)}\"";
    }

    private static string FormatConvertTime(JsonElement input, bool hasInput)
    {
        string ts = TryGetString(input, "timestamp", hasInput) ?? "?";
        string zone = TryGetString(input, "to_timezone", hasInput) ?? "?";
        return $"Converted {ts} → {zone}";
    }

    private static string FormatUnknown(string toolName, string inputJson)
    {
        // At most 80 characters of the raw JSON are shown.
        return $"{toolName}({Truncate(inputJson, 80)})";
    }

    private static string? TryGetString(JsonElement obj, string property, bool hasInput)
    {
        if (!hasInput) return null;
        // TryGetProperty matches property names case-sensitively, so "Query" is not read as
        // "query".
        if (!obj.TryGetProperty(property, out JsonElement value)) return null;
        // Only JSON strings count; numbers, booleans and JSON null all yield null, and the
        // caller's placeholder applies.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static int? TryGetInt32(JsonElement obj, string property, bool hasInput)
    {
        if (!hasInput) return null;
        if (!obj.TryGetProperty(property, out JsonElement value)) return null;
        // The kind check comes first so that a quoted number such as "12" is treated as absent.
        if (value.ValueKind != JsonValueKind.Number) return null;
        // TryGetInt32 returns false rather than throwing for 3.5 or 3000000000, and that case maps
        // to null.
        return value.TryGetInt32(out int n) ? n : null;
    }

    private static string Truncate(string s, int max)
    {
        // Keeps max − 1 characters plus the ellipsis, so the result is exactly max long; a
        // 20-character id with max 16 becomes its first 15 characters followed by "…". max must be
        // at least 1, and every caller passes 16 or more.
        return s.Length > max ? s.Substring(0, max - 1) + "…" : s;
    }
}
