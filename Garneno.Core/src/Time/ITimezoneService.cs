using Garneno.Core.Models;

namespace Garneno.Core.Time;

/// <summary>Works out the timezone a log was written in from its path and first lines.</summary>
public interface ISourceTimezoneInferer
{
    SourceTimezone Infer(string filePath, IReadOnlyList<string> sampleLines);
}

/// <summary>Converts and shows timestamps in a source's timezone and the user's display mode.</summary>
public interface ITimezoneService
{
    /// <summary>The UTC instant of a wall-clock time read in the source's effective zone.</summary>
    DateTimeOffset NormalizeToUtc(DateTimeOffset localWallClock, SourceTimezone tz);

    /// <summary>A UTC instant shown in the zone that <paramref name="mode"/> selects.</summary>
    string Format(DateTimeOffset utcTimestamp, SourceTimezone sourceTz, DisplayMode mode);

    /// <summary>The zone of an IANA id, or null when it is unknown.</summary>
    TimeZoneInfo? ResolveCustomZone(string ianaId);
}
