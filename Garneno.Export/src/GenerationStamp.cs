using System;
using System.Globalization;

namespace Garneno.Export;

/// <summary>
/// Formats the report generation timestamp and its UTC offset zone for display.
/// Shared by all exporters so the printed zone is always the offset the
/// timestamp was captured with.
/// </summary>
internal static class GenerationStamp
{
    /// <summary>
    /// "yyyy-MM-dd HH:mm:ss {zone}", e.g. "2026-06-25 14:03:12 UTC+11:00".
    /// </summary>
    public static string Format(DateTimeOffset generatedAt) =>
        $"{generatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {Zone(generatedAt.Offset)}";

    /// <summary>
    /// Hours come from the absolute offset and the sign is written separately, so -3:30 prints as
    /// "UTC-03:30" instead of a negative minutes field. A zero offset prints as plain "UTC".
    /// </summary>
    public static string Zone(TimeSpan offset) =>
        offset == TimeSpan.Zero
            ? "UTC"
            : $"UTC{(offset < TimeSpan.Zero ? "-" : "+")}{(int)offset.Duration().TotalHours:00}:{offset.Duration().Minutes:00}";
}
