using System.Globalization;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>One Aruba ClearPass authentication record, from its syslog (CEF/LEEF) or Insight CSV export.</summary>
internal sealed record ClearPassRecord(
    string? Hostname,
    string? Event,
    string? Username,
    string? ClientMac,
    string? NasIp,
    string? Service,
    string? Ssid,
    string? Roles,
    string? EnforcementProfiles,
    string? PostureStatus,
    string? RawLoginStatus,
    int? ErrorCode);

/// <summary>ClearPass field semantics shared by the syslog and Insight CSV parsers.</summary>
internal static class ClearPassSchema
{
    private static readonly string[] TimestampFormats =
    [
        "yyyy-MM-dd HH:mm:ss.FFFFFFFzzz",
        "yyyy-MM-dd HH:mm:ss.FFFFFFFzz",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF zzz",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFFK",
        "MMM dd yyyy HH:mm:ss",
        "MMM dd yyyy HH:mm:ss.fff",
    ];

    /// <summary>
    /// A ClearPass time: ISO-like with or without an offset (read as UTC without), the CEF
    /// <c>MMM dd yyyy HH:mm:ss</c> form, or epoch milliseconds. The token is returned as written,
    /// with a null instant when it does not parse.
    /// </summary>
    internal static (DateTimeOffset? Timestamp, string Raw) ParseTimestamp(string raw)
    {
        var text = raw?.Trim() ?? string.Empty;
        if (text.Length >= 12 && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var epochMs)
            && epochMs < 253_402_300_799_000L)
        {
            return (DateTimeOffset.FromUnixTimeMilliseconds(epochMs), text);
        }
        return DateTimeOffset.TryParseExact(text, TimestampFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? (parsed, text)
            : (null, text);
    }

    /// <summary>Allow/Accept Info; Reject/Deny/Fail Error; Timeout/Unknown Warn; anything else null.</summary>
    internal static Severity? MapLoginStatusSeverity(string? status) => status?.Trim().ToUpperInvariant() switch
    {
        "ACCEPT" or "ALLOW" or "ACCEPTED" or "ALLOWED" or "SUCCESS" => Severity.Info,
        "REJECT" or "DENY" or "REJECTED" or "DENIED" or "FAIL" or "FAILED" or "FAILURE" => Severity.Error,
        "TIMEOUT" or "UNKNOWN" or "DROP" or "DROPPED" => Severity.Warn,
        _ => null
    };

    /// <summary>Error code 0 is success (Info); any other code is a failed authentication (Error).</summary>
    internal static Severity? MapErrorCodeSeverity(int code) => code == 0 ? Severity.Info : Severity.Error;

    /// <summary>CEF header severity 0-10: 0-3 Info, 4-6 Warn, 7-8 Error, 9-10 Critical.</summary>
    internal static Severity? MapCefSeverity(int level) => level switch
    {
        <= 3 => Severity.Info,
        <= 6 => Severity.Warn,
        <= 8 => Severity.Error,
        _ => Severity.Critical
    };

    /// <summary>"ClearPass Event user=… mac=… nas=… …", with absent fields left out.</summary>
    internal static string ComposeText(ClearPassRecord r)
    {
        var sb = new System.Text.StringBuilder(160);
        sb.Append("ClearPass");
        Append(sb, null, r.Event);
        Append(sb, "user", r.Username);
        Append(sb, "mac", r.ClientMac);
        Append(sb, "nas", r.NasIp);
        Append(sb, "service", r.Service);
        Append(sb, "ssid", r.Ssid);
        Append(sb, "roles", r.Roles);
        Append(sb, "profiles", r.EnforcementProfiles);
        Append(sb, "posture", r.PostureStatus);
        Append(sb, "status", r.RawLoginStatus);
        if (r.ErrorCode is { } code) sb.Append(CultureInfo.InvariantCulture, $" error={code}");
        Append(sb, "host", r.Hostname);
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
