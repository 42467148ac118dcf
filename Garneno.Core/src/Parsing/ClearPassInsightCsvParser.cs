/*
 * Turns a ClearPass Insight authentication CSV into LogLine records, one for each non-blank line.
 * The first non-blank line is tried as a header. If ColumnMap.TryCreate finds Username and Login
 * Status columns there, that line is consumed and each later line is split on commas and read by
 * column index. Otherwise every line, including that first one, passes through as raw text with no
 * timestamp or severity. Data lines build a ClearPassRecord, and its composed text, the parsed
 * timestamp and the derived severity make up the LogLine. Data lines with no username, status or
 * timestamp also fall back to passthrough.
 */
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Parses a ClearPass Insight raw authentication report exported as CSV. These exports carry a
/// ClearPass-specific vocabulary (<c>Username</c>, <c>Login Status</c>, <c>Enforcement Profiles</c>,
/// <c>Error Code</c> …).
/// </summary>
public sealed class ClearPassInsightCsvParser : ILogParser
{
    public string FormatToken => "clearpass-insight-csv";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        // ParseAsyncCore is an async iterator and runs nothing until enumeration starts, so the
        // path is checked here to make a bad argument throw at call time.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    /// <summary>
    /// Detection is stricter than parsing: besides the Username and Login Status columns that
    /// TryCreate requires, the header must also contain a request timestamp column, so a header
    /// lacking one is still parsed as records once this parser is chosen.
    /// </summary>
    internal static bool IsHeaderMatch(string firstLine) =>
        ColumnMap.TryCreate(DelimitedLineSplitter.Split(firstLine, ',')) is { RequestTimestamp: >= 0 };

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Counts every line read, blanks and header included, so each LineRef number is the line's
        // 1-based position in the decoded file.
        long lineNumber = 0;
        ColumnMap? columns = null;
        var headerScanned = false;

        var encoding = EncodingDetector.DetectEncoding(path);
        var lines = DecompressionHelper.ReadLinesAsync(path, encoding, cancellationToken).ConfigureAwait(false);

        await foreach (var raw in lines)
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // Only the first non-blank line is inspected; if it is not a header, columns stays
            // null and the whole file is passthrough, even if a header appears further down.
            if (!headerScanned)
            {
                headerScanned = true;
                columns = ColumnMap.TryCreate(DelimitedLineSplitter.Split(raw, ','));
                if (columns is not null)
                {
                    continue;
                }
            }

            yield return columns is null
                ? Passthrough(sourceId, lineNumber, raw)
                : ParseDataLine(columns, sourceId, lineNumber, raw);

            await Task.Yield();
        }
    }

    private static LogLine Passthrough(Guid sourceId, long lineNumber, string raw) =>
        new(new LineRef(sourceId, lineNumber), raw, null, null, null, null);

    private static LogLine ParseDataLine(ColumnMap map, Guid sourceId, long lineNumber, string raw)
    {
        var fields = DelimitedLineSplitter.Split(raw, ',');
        var username = FieldOrEmpty(fields, map.Username);
        var loginStatus = FieldOrEmpty(fields, map.LoginStatus);
        var timestamp = FieldOrEmpty(fields, map.RequestTimestamp);

        // A CSV that resembles this export but carries no populated authentication fields cannot be
        // modelled as a ClearPass record; keep it intact rather than emitting an empty synthesized line.
        if (username.Length == 0 && loginStatus.Length == 0 && timestamp.Length == 0)
        {
            return Passthrough(sourceId, lineNumber, raw);
        }

        string? statusValue = null;
        int? errorCode = null;
        if (loginStatus.Length > 0)
        {
            // NumberStyles.None accepts bare digits only, with no sign or surrounding whitespace,
            // so "0" becomes error code 0 while "ACCEPT", "-1" or a value too large for int stays
            // as RawLoginStatus text.
            if (int.TryParse(loginStatus, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var numericStatus))
            {
                errorCode = numericStatus;
            }
            else
            {
                statusValue = loginStatus;
            }
        }

        var errorCodeField = FieldOrEmpty(fields, map.ErrorCode);
        // A numeric Error Code overrides a numeric Login Status: Login Status "0" with Error Code
        // "206" yields ErrorCode 206, while an empty or non-numeric Error Code keeps the earlier
        // value.
        if (errorCodeField.Length > 0 && int.TryParse(errorCodeField, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var explicitCode))
        {
            errorCode = explicitCode;
        }

        var record = new ClearPassRecord(
            Hostname: NullIfEmpty(FieldOrEmpty(fields, map.Server)),
            Event: null,
            Username: NullIfEmpty(username),
            ClientMac: NullIfEmpty(FieldOrEmpty(fields, map.HostMac)),
            NasIp: NullIfEmpty(FieldOrEmpty(fields, map.NadIp)),
            Service: NullIfEmpty(FieldOrEmpty(fields, map.Service)),
            Ssid: NullIfEmpty(FieldOrEmpty(fields, map.Ssid)),
            Roles: NullIfEmpty(FieldOrEmpty(fields, map.Roles)),
            EnforcementProfiles: NullIfEmpty(FieldOrEmpty(fields, map.EnforcementProfiles)),
            PostureStatus: NullIfEmpty(FieldOrEmpty(fields, map.Posture)),
            RawLoginStatus: statusValue,
            ErrorCode: errorCode);

        var (timestampValue, timestampRaw) = ClearPassSchema.ParseTimestamp(timestamp);
        // The textual login status decides severity first; the error code is mapped only when that
        // returns null, which includes every numeric status because statusValue is then null.
        var severity = ClearPassSchema.MapLoginStatusSeverity(statusValue)
            ?? (errorCode is int code ? ClearPassSchema.MapErrorCodeSeverity(code) : (Severity?)null);

        return new LogLine(
            new LineRef(sourceId, lineNumber),
            ClearPassSchema.ComposeText(record),
            timestampValue,
            timestampRaw,
            severity,
            null);
    }

    /// <summary>
    /// A negative index marks a column absent from the header, and a row shorter than the header
    /// also lacks it; both yield an empty string, and present values are trimmed.
    /// </summary>
    private static string FieldOrEmpty(string[] fields, int index) =>
        index < 0 || index >= fields.Length ? string.Empty : fields[index].Trim();

    /// <summary>
    /// Converts the empty string from FieldOrEmpty to null so that absent and blank fields both
    /// reach the record as null.
    /// </summary>
    private static string? NullIfEmpty(string value) => value.Length > 0 ? value : null;

    private sealed record ColumnMap(
        int Server,
        int Username,
        int Service,
        int LoginStatus,
        int RequestTimestamp,
        int NadIp,
        int HostMac,
        int EnforcementProfiles,
        int ErrorCode,
        int Roles,
        int Ssid,
        int Posture)
    {
        /// <summary>
        /// Resolves a column map from a raw authentication export header. The leading metadata
        /// columns that precede the header vary between ClearPass versions, so correlation happens
        /// by column name. Returns <c>null</c> when the file is missing the required columns.
        /// </summary>
        public static ColumnMap? TryCreate(string[] header)
        {
            // Only these two columns are required; every other index may be -1, which FieldOrEmpty
            // treats as an empty field.
            var username = IndexOf(header, "Username", "Auth.Username", "User Name");
            var loginStatus = IndexOf(header, "Login Status", "Auth.Login-Status");
            if (username < 0 || loginStatus < 0)
            {
                return null;
            }

            return new ColumnMap(
                Server: IndexOf(header, "Server", "CPPM Server"),
                Username: username,
                Service: IndexOf(header, "Service", "Auth.Service", "Service Name"),
                LoginStatus: loginStatus,
                RequestTimestamp: IndexOf(header, "Request Timestamp", "Auth.Request-Timestamp", "Timestamp"),
                NadIp: IndexOf(header, "NAS IP", "NAS IP Address", "NAD IP", "NAD IP Address", "Auth.NAS-IP-Address"),
                HostMac: IndexOf(header, "Host MAC", "MAC Address", "Auth.Host-MAC-Address", "Auth.Client-Mac-Address"),
                EnforcementProfiles: IndexOf(header, "Enforcement Profiles", "Auth.Enforcement-Profiles"),
                ErrorCode: IndexOf(header, "Error Code", "Auth.Error-Code"),
                Roles: IndexOf(header, "Roles", "Auth.Roles"),
                Ssid: IndexOf(header, "SSID", "Auth.SSID"),
                Posture: IndexOf(header, "Posture", "Posture Status", "Auth.Posture"));
        }

        /// <summary>
        /// Compares trimmed header cells to the aliases ignoring case and scans columns left to
        /// right, so the leftmost matching column wins whatever the alias order; for example, with
        /// headers "Timestamp" then "Request Timestamp", index 0 is returned.
        /// </summary>
        private static int IndexOf(string[] header, params string[] names)
        {
            for (var i = 0; i < header.Length; i++)
            {
                var column = header[i].Trim();
                foreach (var name in names)
                {
                    if (string.Equals(column, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }

            return -1;
        }
    }
}
