using System;

namespace Garneno.Core.Parsing;

/// <summary>
/// Interpret a wall-clock timestamp that carries no zone as the instant it denotes in the zone
/// it was written to. A null zone is treated as UTC; a time that falls in a DST gap is converted
/// with the zone's base offset. Returns null for an out-of-range component set.
/// </summary>
public static class NaiveTimestamp
{
    public static DateTimeOffset? ToUtc(
        int year, int month, int day, int hour, int minute, int second, TimeZoneInfo assumedZone)
    {
        try
        {
            // Most captures are UTC; the conversion would be the identity, so take the cheap
            // unambiguous path.
            if (assumedZone?.Equals(TimeZoneInfo.Utc) ?? true)
            {
                // A null zone reaches here too, since the null-conditional yields null and the
                // coalesce makes it true.
                return new DateTimeOffset(year, month, day, hour, minute, second, TimeSpan.Zero);
            }

            var naive = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified);
            if (assumedZone.IsInvalidTime(naive))
            {
                // IsInvalidTime flags a wall-clock time skipped by a DST jump; ConvertTimeToUtc
                // would throw on it, so the base offset is applied instead.
                return new DateTimeOffset(naive, assumedZone.BaseUtcOffset).ToUniversalTime();
            }
            // Ambiguous fall-back times are resolved by ConvertTimeToUtc using the zone's standard
            // offset.
            return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(naive, assumedZone), TimeSpan.Zero);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Bad month, day or hour values make the constructors throw this; callers see null
            // rather than an exception.
            return null;
        }
    }
}
