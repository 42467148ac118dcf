using System.Globalization;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>One Cisco ISE syslog record: the delivery header fields and the attributes the parser promotes.</summary>
internal sealed record CiscoIseRecord(
    string? Node,
    string? Category,
    int? MessageCode,
    string? SeverityWord,
    string? EventType,
    string? EventDetail,
    string? UserName,
    string? CallingStationId,
    string? CalledStationId,
    string? NasIpAddress,
    string? DeviceIpAddress,
    string? NetworkDeviceName,
    string? FramedIpAddress,
    string? AuthenticationMethod,
    string? AccessService,
    string? AcctStatusType,
    string? FailureReason);

/// <summary>
/// Cisco ISE field semantics: the payload timestamp, the severity words and categories, and the
/// one-line summary of a record.
/// </summary>
internal static class CiscoIseSchema
{
    private static readonly string[] TimestampFormats =
    [
        "yyyy-MM-dd HH:mm:ss.FFFFFFF zzz",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF",
    ];

    /// <summary>
    /// The payload stamp (<c>2024-03-05 10:20:30.123 +01:00</c>): an instant when it carries its
    /// offset, read as UTC when it does not. The wire text is returned either way.
    /// </summary>
    internal static (DateTimeOffset? Timestamp, string? Wire) ParseTimestamp(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, null);
        return DateTimeOffset.TryParseExact(text, TimestampFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? (parsed, text)
            : (null, text);
    }

    /// <summary>The ISE severity words (FATAL, ERROR, WARN, NOTICE, INFO, DEBUG); null for any other.</summary>
    internal static Severity? MapSeverityWord(string word) => word.ToUpperInvariant() switch
    {
        "FATAL" => Severity.Critical,
        "ERROR" => Severity.Error,
        "WARN" or "WARNING" => Severity.Warn,
        "NOTICE" or "INFO" => Severity.Info,
        "DEBUG" => Severity.Debug,
        _ => null
    };

    /// <summary>Failed attempts and alarms are errors, everything else informational.</summary>
    internal static Severity MapCategorySeverity(string category) =>
        category.Contains("Failed", StringComparison.OrdinalIgnoreCase) ? Severity.Error
        : category.Contains("Alarm", StringComparison.OrdinalIgnoreCase) ? Severity.Warn
        : Severity.Info;

    /// <summary>"ISE CISE_Category code: Event: detail user=… mac=… nas=… …", with absent fields left out.</summary>
    internal static string ComposeText(CiscoIseRecord r)
    {
        var sb = new System.Text.StringBuilder(160);
        sb.Append("ISE");
        Append(sb, null, r.Category);
        if (r.MessageCode is { } code) sb.Append(CultureInfo.InvariantCulture, $" {code}:");
        if (r.EventType is not null) sb.Append(' ').Append(r.EventType).Append(r.EventDetail is null ? string.Empty : ":");
        Append(sb, null, r.EventDetail);
        Append(sb, "user", r.UserName);
        Append(sb, "mac", r.CallingStationId);
        Append(sb, "called", r.CalledStationId);
        Append(sb, "nas", r.NasIpAddress);
        Append(sb, "device", r.NetworkDeviceName);
        Append(sb, "device-ip", r.DeviceIpAddress);
        Append(sb, "framed-ip", r.FramedIpAddress);
        Append(sb, "method", r.AuthenticationMethod);
        Append(sb, "service", r.AccessService);
        Append(sb, "acct", r.AcctStatusType);
        Append(sb, "reason", r.FailureReason);
        Append(sb, "node", r.Node);
        return sb.ToString();
    }

    private static void Append(System.Text.StringBuilder sb, string? key, string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        sb.Append(' ');
        if (key is not null) sb.Append(key).Append('=');
        sb.Append(value);
    }
}
