using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using NodaTime;

namespace Garneno.Core.Parsing.Evtx;

internal sealed partial class BinXmlDecoder
{
    /// <summary>
    /// Renders one non-array BinXml value as event-log text: strings as written, integers in
    /// decimal, the hex types and size_t in hex, GUIDs braced, SIDs as S-1-…, and FILETIME/SYSTEMTIME
    /// as a UTC instant (also returned as <see cref="RenderedValue.Time"/>). Data too short for its
    /// type, and unknown types, render as hex.
    /// </summary>
    private static RenderedValue RenderScalar(byte baseType, ReadOnlySpan<byte> data)
    {
        var c = CultureInfo.InvariantCulture;
        string? text = baseType switch
        {
            ValueNull => string.Empty,
            ValueString => DecodeUtf16(data),
            ValueAnsiString => Encoding.Latin1.GetString(data).TrimEnd('\0'),
            ValueInt8 when data.Length >= 1 => ((sbyte)data[0]).ToString(c),
            ValueUInt8 when data.Length >= 1 => data[0].ToString(c),
            ValueInt16 when data.Length >= 2 => BinaryPrimitives.ReadInt16LittleEndian(data).ToString(c),
            ValueUInt16 when data.Length >= 2 => BinaryPrimitives.ReadUInt16LittleEndian(data).ToString(c),
            ValueInt32 when data.Length >= 4 => BinaryPrimitives.ReadInt32LittleEndian(data).ToString(c),
            ValueUInt32 when data.Length >= 4 => BinaryPrimitives.ReadUInt32LittleEndian(data).ToString(c),
            ValueInt64 when data.Length >= 8 => BinaryPrimitives.ReadInt64LittleEndian(data).ToString(c),
            ValueUInt64 when data.Length >= 8 => BinaryPrimitives.ReadUInt64LittleEndian(data).ToString(c),
            ValueReal32 when data.Length >= 4 => BinaryPrimitives.ReadSingleLittleEndian(data).ToString(c),
            ValueReal64 when data.Length >= 8 => BinaryPrimitives.ReadDoubleLittleEndian(data).ToString(c),
            ValueBool when data.Length >= 1 => data.IndexOfAnyExcept((byte)0) >= 0 ? "true" : "false",
            ValueGuid when data.Length >= 16 => new Guid(data[..16]).ToString("B", c).ToUpperInvariant(),
            ValueSizeT or ValueHexInt32 or ValueHexInt64 => RenderHex(data),
            ValueSid => RenderSid(data),
            ValueFileTime or ValueSysTime => null,
            _ => null,
        };
        if (text is not null)
        {
            return new RenderedValue(text, null);
        }

        Instant? time = baseType switch
        {
            ValueFileTime when data.Length >= 8 => FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(data)),
            ValueSysTime when data.Length >= 16 => FromSystemTime(data),
            _ => null,
        };
        return time is null && baseType is not (ValueFileTime or ValueSysTime)
            ? new RenderedValue(RenderHex(data), null)
            : new RenderedValue(FormatInstant(time), time);
    }

    /// <summary>A FILETIME (100 ns ticks since 1601-01-01 UTC); null when out of range.</summary>
    internal static Instant? FromFileTime(long fileTime)
    {
        var ticks = fileTime + new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        return fileTime <= 0 || ticks > DateTime.MaxValue.Ticks
            ? null
            : Instant.FromDateTimeUtc(new DateTime(ticks, DateTimeKind.Utc));
    }

    private static Instant? FromSystemTime(ReadOnlySpan<byte> data)
    {
        var f = new int[8];
        for (var i = 0; i < 8; i++) f[i] = BinaryPrimitives.ReadUInt16LittleEndian(data[(i * 2)..]);
        try
        {
            // Fields: year, month, day-of-week, day, hour, minute, second, milliseconds.
            return Instant.FromDateTimeUtc(new DateTime(f[0], f[1], f[3], f[4], f[5], f[6], f[7],
                DateTimeKind.Utc));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
