using System.Text.Json;
using Garneno.Core.Insights;

namespace Garneno.Agent.Tools;

// Shared argument reading and result shaping for the capture tools.
internal static class CaptureChatTooling
{
    // Returned by a capture tool when no capture insights are loaded.
    public static object NoCaptureResult(string toolName) => new
    {
        error = "no_capture_loaded",
        tool = toolName,
        hint = "No packet capture with computed insights is loaded in this session. " +
               "Load a .pcap/.pcapng capture or a NetScaler nstrace (drag-and-drop or File > Open), " +
               "let the load finish, then ask again. This tool answers only over computed capture insights.",
    };

    // All loaded captures, or only those whose source name contains the
    // optional `source` argument (case-insensitive).
    public static IReadOnlyList<SourceCaptureInsights> SelectSources(IAgentContext context, JsonElement arguments)
    {
        var all = context.CaptureInsights;
        // Filtering is by substring, so one filter can select several captures.
        var filter = ReadString(arguments, "source");
        // Without a filter the context's own list is returned, not a copy.
        if (filter is null) return all;
        // A filter that matches nothing yields an empty list rather than all captures, so callers
        // must handle empty.
        return [.. all.Where(s => s.SourceName.Contains(filter, StringComparison.OrdinalIgnoreCase))];
    }

    // Optional string argument; null when absent, not a string, or blank.
    public static string? ReadString(JsonElement arguments, string name)
    {
        if (arguments.ValueKind == JsonValueKind.Object
            && arguments.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String)
        {
            var s = v.GetString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        return null;
    }

    // Integer argument clamped to [min, max]; `fallback` when absent or not an int.
    public static int ReadInt(JsonElement arguments, string name, int fallback, int min, int max)
    {
        // TryGetInt32 rejects fractional values and values outside the int range, so these get the
        // fallback instead of being clamped. The fallback itself is not clamped. Math.Clamp throws
        // if min exceeds max.
        if (arguments.ValueKind == JsonValueKind.Object
            && arguments.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n))
            return Math.Clamp(n, min, max);
        return fallback;
    }

    // Wire shape of one capture finding.
    public static object ShapeFinding(CaptureIssueFinding finding) => new
    {
        detector = finding.DetectorId,
        severity = finding.Severity.ToString(),
        title = finding.Title,
        summary = finding.Summary,
        detail = finding.Detail,
        remediation = finding.Remediation,
    };
}
