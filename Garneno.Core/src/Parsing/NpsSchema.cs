namespace Garneno.Core.Parsing;

/// <summary>
/// NPS field naming, severity mapping, timestamp parsing and summary-text composition.
/// The RADIUS packet-type and reason-code names are fixed, well-known constants.
/// </summary>
internal static class NpsSchema
{
    // Timestamps are recorded as "M/d/yyyy H:mm:ss.fff" or without the fraction;
    // invariant culture keeps parsing stable across host locales.
    private static readonly string[] TimeFormats =
    [
        "M/d/yyyy H:mm:ss.fff",
        "M/d/yyyy H:mm:ss",
    ];

    /// <summary>
    ///   RADIUS packet-type names per RFC 2865/2866. Unrecognized codes fall through to
    ///   <c>packet-type=N</c> rendering in <see cref="ComposeText"/>.
    /// </summary>
    internal static string? PacketTypeName(int code) => code switch
    {
        1 => "Access-Request",
        2 => "Access-Accept",
        3 => "Access-Reject",
        4 => "Accounting-Request",
        5 => "Accounting-Response",
        11 => "Access-Challenge",
        _ => null,
    };

    /// <summary>
    ///   NPS reason-code names. Codes without a known name return <see langword="null"/>.
    /// </summary>
    internal static string? ReasonCodeName(int code) => code switch
    {
        0 => "Success",
        1 => "Internal error",
        2 => "Access denied",
        4 => "Global catalog unavailable",
        5 => "Domain unavailable",
        6 => "Server unavailable",
        7 => "No such domain",
        8 => "No such user",
        16 => "Authentication failure: bad credentials",
        17 => "Change-password failure",
        18 => "Unsupported authentication type",
        22 => "EAP type cannot be processed",
        23 => "Unexpected EAP error",
        32 => "Local users only",
        33 => "Password must change",
        34 => "Account disabled",
        35 => "Account expired",
        36 => "Account locked out",
        37 => "Outside logon hours",
        48 => "No network policy matched",
        49 => "No connection request policy matched",
        64 => "Dial-in locked",
        65 => "Dial-in disabled",
        66 => "Authentication type not allowed by policy",
        112 => "Proxy: remote server did not respond",
        265 => "Untrusted CA",
        266 => "Malformed certificate",
        283 => "Certificate revoked",
        _ => null,
    };

    /// <summary>
    ///   Per-record severity floor: Access-Reject (packet-type 3) maps to Warn.
    ///   Access-Accept, Access-Request, the accounting pair, and Access-Challenge are
    ///   routine — Info. Unrecognized packet-types return <see langword="null"/>.
    /// </summary>
    internal static Garneno.Core.Models.Severity? MapPacketTypeSeverity(int code) => code switch
    {
        3 => Garneno.Core.Models.Severity.Warn,
        1 or 2 or 4 or 5 or 11 => Garneno.Core.Models.Severity.Info,
        _ => null,
    };

    /// <summary>
    ///   Combines date (<c>M/d/yyyy</c>) + time (<c>H:mm:ss</c>) text and parses it. Returns
    ///   <c>(null, null)</c> when both inputs are empty; delegates to the single-arg
    ///   overload otherwise.
    /// </summary>
    internal static (DateTimeOffset? RecordedAt, string? Category) ParseTimestamp(string dateText, string timeText)
    {
        // Both halves empty gives no instant and no category.
        if (dateText.Length == 0 && timeText.Length == 0)
        {
            return (null, null);
        }

        // With one half empty, the other half is parsed alone. A bare date fails both formats and
        // yields a null instant with the text kept.
        if (dateText.Length == 0)
        {
            return ParseTimestamp(timeText);
        }

        if (timeText.Length == 0)
        {
            return ParseTimestamp(dateText);
        }

        // The joined text has the shape "M/d/yyyy H:mm:ss[.fff]" that the formats expect.
        return ParseTimestamp(dateText + " " + timeText);
    }

    /// <summary>
    ///   Resolves timestamp text to a UTC instant. The verbatim text is returned alongside;
    ///   when the format is unrecognized the instant is <see langword="null"/>.
    /// </summary>
    internal static (DateTimeOffset? RecordedAt, string? Category) ParseTimestamp(string timestampText)
    {
        // Empty text gives no instant and no category, unlike unparsable text, which keeps its
        // text.
        if (timestampText.Length == 0)
        {
            return (null, null);
        }

        // Text is read as UTC, so the host's local time zone never shifts the instant. A
        // single-digit month or hour matches because the formats use M and H.
        if (DateTime.TryParseExact(
                timestampText,
                TimeFormats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal,
                out DateTime parsed))
        {
            // TryParseExact marks the result Kind Utc when adjusting to universal; SpecifyKind
            // repeats that so the zero offset matches the Kind. Example: "3/7/2024 14:05:09.250"
            // becomes 2024-03-07 14:05:09.250 +00:00.
            return (new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Utc),
                                       TimeSpan.Zero),
                    timestampText);
        }

        // Unrecognized text is still returned so the row keeps its verbatim timestamp even without
        // an instant.
        return (null, timestampText);
    }

    /// <summary>
    ///   Composes a one-line summary from the parsed fields —
    ///   <c>NPS Access-Request user=… nas=… …</c> style. The rendering is deterministic in
    ///   field order.
    /// </summary>
    internal static string ComposeText(NpsRecord r)
    {
        // The summary always begins with "NPS" even when every field is empty.
        var sb = new System.Text.StringBuilder(160);
        sb.Append("NPS");

        if (r.PacketType is { } pt)
        {
            string? name = PacketTypeName(pt);
            if (name is null)
            {
                // Unnamed packet types print their raw number, e.g. 12 gives " packet-type=12".
                // Invariant culture keeps the digits the same on every host.
                sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                          $" packet-type={pt}");
            }
            else
            {
                sb.Append(' ').Append(name);
            }
        }

        // Segment order is fixed, so the same record always yields the same text. Null and empty
        // values are both skipped.
        AppendSegment(sb, "user", r.UserName);
        AppendSegment(sb, "fqdn", r.FullyQualifiedUserName);
        AppendSegment(sb, "nas", r.NasIpAddress);
        AppendSegment(sb, "nas-id", r.NasIdentifier);
        AppendSegment(sb, "mac", r.CallingStationId);
        AppendSegment(sb, "called", r.CalledStationId);
        AppendSegment(sb, "framed-ip", r.FramedIpAddress);

        // The client IP is printed first with its friendly name in parentheses. The friendly name
        // stands in as the value only when the IP is missing.
        if (!string.IsNullOrEmpty(r.ClientIpAddress))
        {
            sb.Append(" client=").Append(r.ClientIpAddress);
            if (!string.IsNullOrEmpty(r.ClientFriendlyName))
            {
                sb.Append(" (").Append(r.ClientFriendlyName).Append(')');
            }
        }
        else if (!string.IsNullOrEmpty(r.ClientFriendlyName))
        {
            sb.Append(" client=").Append(r.ClientFriendlyName);
        }

        if (!string.IsNullOrEmpty(r.PolicyName))
        {
            sb.Append(" policy=");
            // Policy names with spaces are quoted so the value reads as one token. Other
            // characters, including quotes, are not escaped.
            if (!r.PolicyName.Contains(' ', StringComparison.Ordinal))
            {
                sb.Append(r.PolicyName);
            }
            else
            {
                sb.Append('"').Append(r.PolicyName).Append('"');
            }
        }

        if (r.ReasonCode is { } rc)
        {
            sb.Append(System.Globalization.CultureInfo.InvariantCulture, $" reason={rc}");
            // Reason 0 prints only "reason=0". A nonzero code without a name prints only its
            // number.
            if (rc != 0)
            {
                string? reason = ReasonCodeName(rc);
                if (reason is not null)
                {
                    sb.Append(" (").Append(reason).Append(')');
                }
            }
        }

        // The server name goes last, after an em dash. It is left out when empty.
        if (!string.IsNullOrEmpty(r.ServerName))
        {
            sb.Append(" — ").Append(r.ServerName);
        }

        return sb.ToString();
    }

    private static void AppendSegment(System.Text.StringBuilder sb, string key, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        sb.Append(' ').Append(key).Append('=').Append(value);
    }
}
