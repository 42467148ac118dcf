using System.Globalization;
using System.Runtime.CompilerServices;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Parses Windows Network Policy Server / Internet Authentication Service accounting CSVs.
/// Two observed shapes share the <c>IAS</c> service token: the legacy IAS.mdb layout and
/// the column-based <c>DatabaseLogging</c> layout.
///
/// CSV splitting uses double-quote awareness. Empty records are skipped without failing
/// the parse, and unrecognised or non-accounting records are dropped (returning null).
///
/// Known limitations: a double-quoted field is treated as an opaque unit, so a
/// user name with an embedded comma (for example <c>"DOMAIN\\test,user"</c>) offsets or
/// truncates the remainder of that line's field list. CSV column names are never used as
/// the semantic field source.
/// </summary>
public sealed class NpsIasParser : ILogParser
{
    private const int MinFieldCount = 6;

    // DatabaseLogging column layout (column count grows as logging categories are enabled).
    private const int DbComputerNameIndex = 0;
    private const int DbServiceNameIndex = 1;
    private const int DbRecordDateIndex = 2;
    private const int DbRecordTimeIndex = 3;
    private const int DbPacketTypeIndex = 4;
    private const int DbUserNameIndex = 5;
    private const int DbFullyQualifiedUserNameIndex = 6;
    private const int DbCalledStationIdIndex = 7;
    private const int DbCallingStationIdIndex = 8;
    private const int DbFramedIpAddressIndex = 10;
    private const int DbNasIdentifierIndex = 11;
    private const int DbNasIpAddressIndex = 12;
    private const int DbClientIpAddressIndex = 15;
    private const int DbClientFriendlyNameIndex = 16;
    private const int DbPolicyNameIndex = 24;
    private const int DbReasonCodeIndex = 25;

    // Legacy IAS.mdb layout: six fixed columns, then attribute/value pairs.
    private const int LegacyNasIpAddressIndex = 0;
    private const int LegacyUserNameIndex = 1;
    private const int LegacyRecordDateIndex = 2;
    private const int LegacyRecordTimeIndex = 3;
    private const int LegacyServiceNameIndex = 4;
    private const int LegacyComputerNameIndex = 5;
    private const int LegacyFirstAttributeIndex = 6;

    private const int AttrNasIpAddress = 4;
    private const int AttrFramedIpAddress = 8;
    private const int AttrCalledStationId = 30;
    private const int AttrCallingStationId = 31;
    private const int AttrNasIdentifier = 32;
    private const int AttrClientIpAddress = 4108;
    private const int AttrClientFriendlyName = 4128;
    private const int AttrSamAccountName = 4129;
    private const int AttrFullyQualifiedUserName = 4130;
    private const int AttrPacketType = 4136;
    private const int AttrReasonCode = 4142;
    private const int AttrNpPolicyName = 4149;
    private const int AttrProxyPolicyName = 4154;

    public string FormatToken => "nps-ias";

    public IAsyncEnumerable<LogLine?> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    /// <summary>
    /// True when the first line looks like an NPS/IAS accounting record in either the legacy
    /// IAS.mdb layout (service name in field 4, attribute pairs from field 6) or the
    /// column-based <c>DatabaseLogging</c> layout (service name in field 1, packet type in
    /// field 4).
    /// </summary>
    internal static bool IsRecordMatch(string firstLine)
    {
        var fields = DelimitedLineSplitter.Split(firstLine, ',');
        if (fields.Length < MinFieldCount)
        {
            return false;
        }

        // Database-layout probe: service token in field 1, the date and time in fields 2 and 3,
        // and a packet type that NpsSchema knows in field 4. This check is stricter than the one
        // in ParseOne, which only needs digits there, so a first line can fail detection and still
        // parse later.
        if (IsIasToken(fields[1])
            && LooksLikeDate(fields[LegacyRecordDateIndex])
            && LooksLikeTime(fields[LegacyRecordTimeIndex])
            && IsPacketTypeToken(fields[DbPacketTypeIndex]))
        {
            return true;
        }

        // Legacy-layout probe needs at least eight fields, meaning one full attribute/value pair
        // after the six fixed columns. A numeric first attribute key is what tells it apart from
        // random CSV that happens to carry an IAS token in column 4.
        return fields.Length >= 8
            && IsIasToken(fields[LegacyServiceNameIndex])
            && LooksLikeDate(fields[LegacyRecordDateIndex])
            && LooksLikeTime(fields[LegacyRecordTimeIndex])
            && IsAllDigits(fields[LegacyFirstAttributeIndex]);
    }

    /// <summary>
    /// Maps an NPS packet type to <see cref="Severity"/>, or <c>null</c> when the packet type
    /// is not known.
    /// </summary>
    public static Severity? MapPacketTypeSeverity(int packetType)
    {
        return NpsSchema.MapPacketTypeSeverity(packetType);
    }

    /// <summary>
    /// Parses a single NPS/IAS record line without reading the rest of the file. Returns null
    /// when the line is blank, has too few fields, or is not a recognised accounting record.
    /// </summary>
    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string? rawLine)
    {
        if (string.IsNullOrWhiteSpace(rawLine))
        {
            return null;
        }

        var fields = DelimitedLineSplitter.Split(rawLine, ',');
        if (fields.Length < MinFieldCount)
        {
            return null;
        }

        // The database layout is tried first. A legacy line whose user name field reads "IAS"
        // would also need a date in field 2, a time in field 3 and a digit-only service name in
        // field 4, so the two layouts are unlikely to both match.
        if (IsIasToken(fields[DbServiceNameIndex])
            && LooksLikeDate(fields[DbRecordDateIndex])
            && LooksLikeTime(fields[DbRecordTimeIndex])
            && IsAllDigits(fields[DbPacketTypeIndex]))
        {
            return ParseDatabaseRecord(sourceId, lineNumber, fields);
        }

        // Legacy records carry no packet-type gate here, so a legacy line with no 4136 attribute
        // still parses, just with a null severity.
        if (IsIasToken(fields[LegacyServiceNameIndex])
            && LooksLikeDate(fields[LegacyRecordDateIndex])
            && LooksLikeTime(fields[LegacyRecordTimeIndex]))
        {
            return ParseLegacyRecord(sourceId, lineNumber, fields);
        }

        return null;
    }

    private static async IAsyncEnumerable<LogLine?> ParseAsyncCore(string path, Guid sourceId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        long lineNumber = 0;
        var encoding = EncodingDetector.DetectEncoding(path);

        await foreach (var rawLine in DecompressionHelper.ReadLinesAsync(path, encoding, cancellationToken).ConfigureAwait(false))
        {
            // Line numbers count every physical line, including blank and dropped ones, so a
            // LineRef points back to the exact line in the source file.
            var currentLineNumber = ++lineNumber;
            var logLine = ParseOne(sourceId, currentLineNumber, rawLine);
            if (logLine != null)
            {
                yield return logLine;
            }

            // Yields on every line, including dropped ones. Without it, a long run of
            // synchronously completed reads would never return control to the caller.
            await Task.Yield();
        }
    }

    /// <summary>
    /// Parses a DatabaseLogging column-based record. Column count grows as logging
    /// categories are enabled, so only the indices listed above are read.
    /// </summary>
    private static LogLine ParseDatabaseRecord(Guid sourceId, long lineNumber, string[] fields)
    {
        var record = new NpsRecord(
            ServerName: FieldAt(fields, DbComputerNameIndex),
            PacketType: ParseIntField(fields, DbPacketTypeIndex),
            UserName: FieldAt(fields, DbUserNameIndex),
            FullyQualifiedUserName: FieldAt(fields, DbFullyQualifiedUserNameIndex),
            CalledStationId: FieldAt(fields, DbCalledStationIdIndex),
            CallingStationId: FieldAt(fields, DbCallingStationIdIndex),
            NasIpAddress: FieldAt(fields, DbNasIpAddressIndex),
            NasIdentifier: FieldAt(fields, DbNasIdentifierIndex),
            FramedIpAddress: FieldAt(fields, DbFramedIpAddressIndex),
            ClientFriendlyName: FieldAt(fields, DbClientFriendlyNameIndex),
            ClientIpAddress: FieldAt(fields, DbClientIpAddressIndex),
            PolicyName: FieldAt(fields, DbPolicyNameIndex),
            ProxyPolicyName: null,
            ReasonCode: ParseIntField(fields, DbReasonCodeIndex));

        return Emit(sourceId, lineNumber, fields[DbRecordDateIndex], fields[DbRecordTimeIndex], record);
    }

    /// <summary>
    /// Parses a legacy IAS.mdb record. After six fixed columns (NAS-IP-Address, User-Name,
    /// record date, record time, Service-Name, Computer-Name) the rest is a list of
    /// attribute/value pairs; a dangling key without a value is ignored.
    /// </summary>
    private static LogLine ParseLegacyRecord(Guid sourceId, long lineNumber, string[] fields)
    {
        var userName = FieldAt(fields, LegacyUserNameIndex);
        string? fullyQualifiedUserName = null;
        string? calledStationId = null;
        string? callingStationId = null;
        var nasIpAddress = FieldAt(fields, LegacyNasIpAddressIndex);
        string? nasIdentifier = null;
        string? framedIpAddress = null;
        string? clientFriendlyName = null;
        string? clientIpAddress = null;
        string? npPolicyName = null;
        string? proxyPolicyName = null;
        int? packetType = null;
        int? reasonCode = null;

        // Steps two fields at a time from index 6. The index + 1 bound stops at a trailing key
        // that has no value. For example, 9 fields give one pair (6,7) and then stop, because 8 +
        // 1 is not less than 9.
        for (var index = LegacyFirstAttributeIndex; index + 1 < fields.Length; index += 2)
        {
            // NumberStyles.None rejects signs, whitespace and separators, so a key such as " 4" is
            // skipped. Its value is skipped with it, because the stride stays at two.
            if (!int.TryParse(fields[index], NumberStyles.None, CultureInfo.InvariantCulture, out var attributeId))
            {
                continue;
            }

            var value = fields[index + 1];
            // An empty value never overwrites a fixed column. This means an empty 4 attribute
            // keeps the NAS-IP-Address taken from field 0.
            if (value.Length == 0)
            {
                continue;
            }

            switch (attributeId)
            {
                // When an attribute repeats, the last non-empty value wins, because each case
                // simply assigns.
                case AttrNasIpAddress:
                    nasIpAddress = value;
                    break;
                case AttrFramedIpAddress:
                    framedIpAddress = value;
                    break;
                case AttrCalledStationId:
                    calledStationId = value;
                    break;
                case AttrCallingStationId:
                    callingStationId = value;
                    break;
                case AttrNasIdentifier:
                    nasIdentifier = value;
                    break;
                case AttrClientIpAddress:
                    clientIpAddress = value;
                    break;
                case AttrClientFriendlyName:
                    clientFriendlyName = value;
                    break;
                // The SAM account name attribute replaces the User-Name from field 1 whenever it
                // is present and non-empty.
                case AttrSamAccountName:
                    userName = value;
                    break;
                case AttrFullyQualifiedUserName:
                    fullyQualifiedUserName = value;
                    break;
                case AttrPacketType:
                    // A packet type or reason code that does not parse as a plain non-negative int
                    // becomes null; it does not fail the record.
                    packetType = ParseIntToken(value);
                    break;
                case AttrReasonCode:
                    reasonCode = ParseIntToken(value);
                    break;
                case AttrNpPolicyName:
                    npPolicyName = value;
                    break;
                case AttrProxyPolicyName:
                    proxyPolicyName = value;
                    break;
            }
        }

        var record = new NpsRecord(
            ServerName: FieldAt(fields, LegacyComputerNameIndex),
            PacketType: packetType,
            UserName: userName,
            FullyQualifiedUserName: fullyQualifiedUserName,
            CalledStationId: calledStationId,
            CallingStationId: callingStationId,
            NasIpAddress: nasIpAddress,
            NasIdentifier: nasIdentifier,
            FramedIpAddress: framedIpAddress,
            ClientFriendlyName: clientFriendlyName,
            ClientIpAddress: clientIpAddress,
            PolicyName: npPolicyName,
            ProxyPolicyName: proxyPolicyName,
            ReasonCode: reasonCode);

        return Emit(sourceId, lineNumber, fields[LegacyRecordDateIndex], fields[LegacyRecordTimeIndex], record);
    }

    private static LogLine Emit(Guid sourceId, long lineNumber, string? dateText, string? timeText, NpsRecord record)
    {
        // The date and time strings are handed over unchanged. They have already passed
        // LooksLikeDate and LooksLikeTime, so only the shape is guaranteed, not that they form a
        // valid calendar date.
        var (timestamp, raw) = NpsSchema.ParseTimestamp(dateText, timeText);
        return new LogLine(
            Ref: new LineRef(sourceId, lineNumber),
            Text: NpsSchema.ComposeText(record),
            TimestampUtc: timestamp,
            TimestampRaw: raw,
            Severity: record.PacketType is { } code ? NpsSchema.MapPacketTypeSeverity(code) : null);
    }

    /// <summary>
    /// Returns the field at <paramref name="index"/>, or null when the column is
    /// absent or empty. Database columns can be present but empty, so both cases collapse
    /// to "no value".
    /// </summary>
    private static string? FieldAt(string[] fields, int index)
    {
        return index < fields.Length && fields[index].Length > 0 ? fields[index] : null;
    }

    private static int? ParseIntField(string[] fields, int index)
    {
        return index < fields.Length ? ParseIntToken(fields[index]) : null;
    }

    private static int? ParseIntToken(string value)
    {
        // NumberStyles.None with the invariant culture accepts only digits. A value beyond int
        // range, such as "3000000000", also yields null.
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    private static bool IsIasToken(string value)
    {
        // Trim lets a padded " ias " still count as the service token. Dates, times and attribute
        // keys are not trimmed, so padding there causes a mismatch.
        return string.Equals(value.Trim(), "IAS", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPacketTypeToken(string value)
    {
        // The IsAllDigits check comes before int.TryParse so that empty input is rejected without
        // a parse attempt. An all-digit value too large for int still fails at the TryParse step.
        return IsAllDigits(value)
            && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var code)
            && NpsSchema.PacketTypeName(code) is not null;
    }

    private static bool IsAllDigits(string value)
    {
        if (value.Length == 0)
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (!char.IsAsciiDigit(ch))
            {
                return false;
            }
        }

        return true;
    }

    private static bool LooksLikeDate(string value)
    {
        var index = 0;
        // This accepts shapes like 1/2/2024 or 12/31/2024. Day/month order is not checked, and
        // neither is the range of any part, so 99/99/0000 passes.
        return ConsumeDigits(value, ref index, 1, 2)
               && Consume(value, ref index, '/')
               && ConsumeDigits(value, ref index, 1, 2)
               && Consume(value, ref index, '/')
               && ConsumeDigits(value, ref index, 4, 4)
               && index == value.Length;
    }

    private static bool LooksLikeTime(string value)
    {
        var index = 0;
        // The hour takes one or two digits, while minutes and seconds need exactly two. So 9:05:07
        // and 23:59:59 pass, but 9:5:7 does not.
        return ConsumeDigits(value, ref index, 1, 2)
               && Consume(value, ref index, ':')
               && ConsumeDigits(value, ref index, 2, 2)
               && Consume(value, ref index, ':')
               && ConsumeDigits(value, ref index, 2, 2)
               && index == value.Length;
    }

    private static bool Consume(string value, ref int index, char expected)
    {
        if (index < value.Length && value[index] == expected)
        {
            index++;
            return true;
        }

        return false;
    }

    private static bool ConsumeDigits(string value, ref int index, int min, int max)
    {
        var count = 0;
        // Reads greedily up to max digits. A third digit in a 1–2 digit group is then left for the
        // following separator check, which rejects the value.
        while (index < value.Length && count < max && char.IsAsciiDigit(value[index]))
        {
            index++;
            count++;
        }

        return count >= min;
    }
}
