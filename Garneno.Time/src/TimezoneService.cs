/*
 * Infers a log source's time zone from up to its first 100 sample lines and its file name,
 * converts wall-clock timestamps to UTC in that zone, and formats UTC instants for display. Infer
 * tries its signals in a fixed order and returns at the first hit: an explicit offset on a time,
 * an abbreviation after a time, a UTC/GMT mention, then a cloud-region token in the file name. If
 * none of these hits, it defaults to UTC with no confidence. Every zone id passes through
 * TryGetZone, which checks it against tzdb and then resolves it to an OS TimeZoneInfo.
 * NormalizeToUtc and Format then read Effective or UserOverride from the returned SourceTimezone.
 * The only shared state is static read-only tables and generated regexes.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Garneno.Core.Models;
using Garneno.Core.Time;
using NodaTime.TimeZones;

namespace Garneno.Time;

/// <summary>
/// Timezone inference, UTC conversion, and display formatting service.
/// </summary>
public sealed partial class TimezoneService : ITimezoneService, ISourceTimezoneInferer
{
    /// <summary>
    /// Used only as an existence check: TryGetZone rejects any id unknown to tzdb before asking the
    /// OS.
    /// </summary>
    private static readonly NodaTime.IDateTimeZoneProvider ZoneProvider = NodaTime.DateTimeZoneProviders.Tzdb;

    // Comprehensive TZ abbreviation → (canonical IANA zone, fixed offset indicator).
    // Ordinal comparison (abbreviations are case-sensitive).
    // DST-variation abbreviations are modelled with the canonical zone and
    // TimeZoneInfo handles the DST rules.
    private static readonly Dictionary<string, (string ZoneId, bool IsFixedOffset)> TzAbbreviationMap =
        new(StringComparer.Ordinal)
        {
            // North America
            ["EST"]  = ("America/New_York", IsFixedOffset: true),
            ["EDT"]  = ("America/New_York", false),
            ["CST"]  = ("America/Chicago", IsFixedOffset: true),
            ["CDT"]  = ("America/Chicago", false),
            ["MST"]  = ("America/Denver", false),
            ["MDT"]  = ("America/Denver", false),
            ["PST"]  = ("America/Los_Angeles", false),
            ["PDT"]  = ("America/Los_Angeles", false),
            ["AKST"] = ("America/Anchorage", false),
            ["AKDT"] = ("America/Anchorage", false),
            ["HST"]  = ("Pacific/Honolulu", false),
            ["AST"]  = ("America/Halifax", true),
            ["ADT"]  = ("America/Halifax", false),

            // Europe
            ["CET"]  = ("Europe/Paris", false),
            ["CEST"] = ("Europe/Paris", false),
            ["EET"]  = ("Europe/Helsinki", false),
            ["EEST"] = ("Europe/Helsinki", false),
            ["MSK"]  = ("Europe/Moscow", false),
            ["BST"]  = ("Europe/London", IsFixedOffset: true),
            ["WET"]  = ("Europe/Lisbon", false),
            ["WEST"] = ("Europe/Lisbon", false),

            // Asia
            ["IST"]  = ("Asia/Kolkata", IsFixedOffset: true),
            ["JST"]  = ("Asia/Tokyo", false),
            ["KST"]  = ("Asia/Seoul", false),
            ["HKT"]  = ("Asia/Hong_Kong", false),
            ["SGT"]  = ("Asia/Singapore", false),

            // Oceania
            ["AEST"] = ("Australia/Sydney", false),
            ["AEDT"] = ("Australia/Sydney", false),
            ["ACST"] = ("Australia/Adelaide", false),
            ["ACDT"] = ("Australia/Adelaide", false),
            ["AWST"] = ("Australia/Perth", false),
            ["NZST"] = ("Pacific/Auckland", false),
            ["NZDT"] = ("Pacific/Auckland", false),
        };

    // Well-known cloud / region tokens in filenames → canonical IANA zone.
    private static readonly Dictionary<string, string> FilenameZoneMap = new(StringComparer.Ordinal)
    {
        // AWS regions
        ["us-east-1"]      = "America/New_York",
        ["us-east-2"]      = "America/New_York",
        ["useast1"]        = "America/New_York",
        ["useast"]         = "America/New_York",
        ["us-west-1"]      = "America/Los_Angeles",
        ["us-west-2"]      = "America/Los_Angeles",
        ["uswest1"]        = "America/Los_Angeles",
        ["uswest2"]        = "America/Los_Angeles",
        ["ca-central-1"]   = "America/Toronto",
        ["eu-west-1"]      = "Europe/Dublin",
        ["eu-west-2"]      = "Europe/London",
        ["eu-west-3"]      = "Europe/Paris",
        ["euwest1"]        = "Europe/Dublin",
        ["eu-central-1"]   = "Europe/Berlin",
        ["eucentral1"]     = "Europe/Berlin",
        ["eu-north-1"]     = "Europe/Stockholm",
        ["eu-south-1"]     = "Europe/Rome",
        ["ap-southeast-1"] = "Asia/Singapore",
        ["apsoutheast1"]   = "Asia/Singapore",
        ["ap-southeast-2"] = "Australia/Sydney",
        ["ap-northeast-1"] = "Asia/Tokyo",
        ["apnortheast1"]   = "Asia/Tokyo",
        ["ap-northeast-2"] = "Asia/Seoul",
        ["ap-northeast-3"] = "Asia/Tokyo",
        ["ap-south-1"]     = "Asia/Kolkata",
        ["ap-east-1"]      = "Asia/Hong_Kong",
        ["sa-east-1"]      = "America/Sao_Paulo",
        ["me-south-1"]     = "Asia/Bahrain",
        ["af-south-1"]     = "Africa/Johannesburg",

        // Google Cloud zones
        ["us-central1"]    = "America/Chicago",
        ["us-east1"]       = "America/New_York",
        ["us-east4"]       = "America/New_York",
        ["us-west1"]       = "America/Los_Angeles",
        ["us-west2"]       = "America/Los_Angeles",
        ["us-west3"]       = "America/Denver",
        ["us-west4"]       = "America/Los_Angeles",
        ["europe-west1"]   = "Europe/Brussels",
        ["europe-west2"]   = "Europe/London",
        ["europe-west3"]   = "Europe/Frankfurt",
        ["europe-west4"]   = "Europe/Amsterdam",
        ["europe-west6"]   = "Europe/Zurich",
        ["europe-north1"]  = "Europe/Helsinki",
        ["europe-central2"]= "Europe/Warsaw",
        ["asia-east1"]     = "Asia/Taipei",
        ["asia-east2"]     = "Asia/Hong_Kong",
        ["asia-northeast1"]= "Asia/Tokyo",
        ["asia-northeast2"]= "Asia/Tokyo",
        ["asia-northeast3"]= "Asia/Seoul",
        ["asia-southeast1"]= "Asia/Singapore",
        ["asia-southeast2"]= "Asia/Jakarta",
        ["asia-south1"]    = "Asia/Kolkata",
        ["asia-south2"]    = "Asia/Karachi",
        ["australia-southeast1"] = "Australia/Sydney",
        ["southamerica-east1"]   = "America/Sao_Paulo",

        // Azure regions
        ["eastus"]         = "America/New_York",
        ["eastus2"]        = "America/New_York",
        ["westus"]         = "America/Los_Angeles",
        ["westus2"]        = "America/Los_Angeles",
        ["westus3"]        = "America/Phoenix",
        ["centralus"]      = "America/Chicago",
        ["northcentralus"] = "America/Chicago",
        ["southcentralus"] = "America/Chicago",
        ["northeurope"]    = "Europe/Dublin",
        ["westeurope"]     = "Europe/Amsterdam",
        ["japaneast"]      = "Asia/Tokyo",
        ["japanwest"]      = "Asia/Tokyo",
        ["australiaeast"]  = "Australia/Sydney",
        ["australiasoutheast"] = "Australia/Melbourne",
        ["brazilsouth"]    = "America/Sao_Paulo",
        ["canadacentral"]  = "America/Toronto",
        ["canadaeast"]     = "America/Halifax",
        ["uksouth"]        = "Europe/London",
        ["ukwest"]         = "Europe/London",
        ["southeastasia"]  = "Asia/Singapore",
        ["eastasia"]       = "Asia/Hong_Kong",
        ["koreacentral"]   = "Asia/Seoul",
        ["koreasouth"]     = "Asia/Seoul",
    };

    /// <inheritdoc />
    public SourceTimezone Infer(string filePath, IReadOnlyList<string> sampleLines)
    {
        // A null, empty or whitespace path throws. An empty sampleLines list is accepted: content
        // becomes "", so only the filename and default branches can apply.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(sampleLines);

        // Joining into one string lets each regex scan all lines in one pass. Because \s+ in the
        // abbreviation regex matches '\n', a time at the end of one line followed by an
        // abbreviation at the start of the next still counts.
        var content = string.Join('\n', sampleLines.Take(100));

        // Explicit offset (Z or ±HH:MM suffix on timestamps)
        if (ContainsExplicitOffset(content))
        {
            // An offset on the timestamps means each value carries its own instant. NormalizeToUtc
            // uses ToUniversalTime for any non-zero offset, so UTC is only the fallback for values
            // whose offset is zero.
            return new SourceTimezone(
                Inferred: TimeZoneInfo.Utc,
                UserOverride: null,
                Declared: null,
                Effective: TimeZoneInfo.Utc,
                Confidence: TimezoneConfidence.High,
                InferenceReason: "explicit offset / Z suffix on timestamps");
        }

        // TZ abbreviation adjacent to a timestamp time token (not random words)
        var (abbrZone, abbrIsFixed, abbrFound) = InferFromAbbreviation(content);
        // Null when no time-plus-abbreviation match exists or when the zone id cannot be resolved
        // on this OS; either way inference falls through to the UTC-mention check.
        if (abbrZone is not null)
        {
            // For "10:15:30 PST" the zone is America/Los_Angeles. The abbreviation does not fix
            // the offset: a July timestamp still converts at -07:00 under that zone's DST rules.
            return new SourceTimezone(
                Inferred: abbrZone,
                UserOverride: null,
                Declared: null,
                Effective: abbrZone,
                Confidence: TimezoneConfidence.High,
                InferenceReason: $"TZ abbreviation '{abbrFound}' adjacent to timestamp");
        }

        // "UTC" or "GMT" mentioned
        if (ContainsUtcMention(content))
        {
            // Only Medium because the word may appear anywhere in the sampled lines, not
            // necessarily beside a timestamp.
            return new SourceTimezone(
                Inferred: TimeZoneInfo.Utc,
                UserOverride: null,
                Declared: null,
                Effective: TimeZoneInfo.Utc,
                Confidence: TimezoneConfidence.Medium,
                InferenceReason: "content mentions 'UTC' or 'GMT' near start of file");
        }

        // Filename hints (cloud regions)
        var filenameZone = InferFromFilename(filePath);
        // Null when no region token is found or the token is not in FilenameZoneMap; then the UTC
        // default with None confidence is returned.
        if (filenameZone is not null)
        {
            // The filename zone is stored as UserOverride with Inferred left null, so Format's
            // Custom mode picks it up as well as Effective.
            return new SourceTimezone(
                Inferred: null,
                UserOverride: filenameZone,
                Declared: null,
                Effective: filenameZone,
                Confidence: TimezoneConfidence.Medium,
                InferenceReason: "filename contains a recognizable zone token");
        }

        // Default / unknown
        return new SourceTimezone(
            Inferred: null,
            UserOverride: null,
            Declared: null,
            Effective: TimeZoneInfo.Utc,
            Confidence: TimezoneConfidence.None,
            InferenceReason: "no timezone signal; defaulted to UTC");
    }

    /// <inheritdoc />
    public DateTimeOffset NormalizeToUtc(DateTimeOffset localWallClock, SourceTimezone tz)
    {
        // Null tz throws before any conversion.
        ArgumentNullException.ThrowIfNull(tz);

        // A non-zero offset already fixes the instant, so the source zone is ignored. A zero
        // offset is read as "no offset known" and reinterpreted as a wall clock in tz.Effective.
        if (localWallClock.Offset != TimeSpan.Zero)
            return localWallClock.ToUniversalTime();

        // Example: 2024-01-15 09:00 +00:00 with Effective America/New_York gives 14:00 UTC.
        var zone = tz.Effective;

        // With zero offset, UtcDateTime equals the wall clock, so no zone rules are needed.
        if (zone.Equals(TimeZoneInfo.Utc))
            return new DateTimeOffset(localWallClock.UtcDateTime, TimeSpan.Zero);

        // Unspecified kind makes ConvertTimeToUtc read the value as a wall clock in zone. A Utc or
        // Local kind paired with a different zone makes that call throw.
        var wallTime = DateTime.SpecifyKind(localWallClock.DateTime, DateTimeKind.Unspecified);
        // A time inside a spring-forward gap is invalid in zone and throws ArgumentException. An
        // ambiguous fall-back time is taken as standard time.
        var utc = TimeZoneInfo.ConvertTimeToUtc(wallTime, zone);
        return new DateTimeOffset(utc, TimeSpan.Zero);
    }

    /// <inheritdoc />
    public string Format(DateTimeOffset utcTimestamp, SourceTimezone sourceTz, DisplayMode mode)
    {
        // Null sourceTz throws even for Utc and Local modes, which do not use it.
        ArgumentNullException.ThrowIfNull(sourceTz);

        // Utc mode prints the value's own clock fields with a literal UTC label. Local mode uses
        // the machine's zone and prints a literal "Local" instead of a numeric offset. Custom
        // prefers UserOverride and falls back to Effective. Inferred and any undefined enum value
        // use Effective.
        return mode switch
        {
            DisplayMode.Utc =>
                utcTimestamp.ToString(
                    "yyyy-MM-dd HH:mm:ss 'UTC'",
                    CultureInfo.InvariantCulture),

            DisplayMode.Local =>
                TimeZoneInfo.ConvertTimeFromUtc(
                    utcTimestamp.UtcDateTime,
                    TimeZoneInfo.Local)
                .ToString(
                    "yyyy-MM-dd HH:mm:ss 'Local'",
                    CultureInfo.InvariantCulture),

            DisplayMode.Custom =>
                FormatInZone(utcTimestamp, sourceTz.UserOverride ?? sourceTz.Effective),

            DisplayMode.Inferred =>
                FormatInZone(utcTimestamp, sourceTz.Effective),

            _ =>
                FormatInZone(utcTimestamp, sourceTz.Effective),
        };
    }

    /// <summary>
    /// Resolves an IANA id to a <see cref="TimeZoneInfo"/> on the current OS, translating through
    /// NodaTime's Windows ↔ Tzdb mapping on Windows. Returns null if unavailable.
    /// </summary>
    /// <remarks>
    /// Use-case: user enters an IANA id in the picker's "Custom Zone..." field. On Linux that
    /// resolves directly via <see cref="TimeZoneInfo.FindSystemTimeZoneById"/>; on Windows .NET
    /// expects the Windows id, so we look it up via the reverse NodaTime mapping.
    /// </remarks>
    public TimeZoneInfo? ResolveCustomZone(string ianaId)
    {
        // Blank input returns null without any lookup.
        if (string.IsNullOrWhiteSpace(ianaId)) return null;
        return TryGetZone(ianaId);
    }

    private static bool ContainsExplicitOffset(string sample)
    {
        // A single match anywhere in the sample is enough.
        return ExplicitOffsetRegex().IsMatch(sample);
    }

    private static bool ContainsUtcMention(string sample)
    {
        // Case-sensitive whole-word match, so "utc" or "UTCX" does not count.
        return UtcMentionRegex().IsMatch(sample);
    }

    private static (TimeZoneInfo? Zone, bool IsFixedOffset, string Abbreviation) InferFromAbbreviation(
        string content)
    {
        // Only the first match is used; later abbreviations with different zones are ignored.
        var match = TzAbbreviationRegex().Match(content);
        if (!match.Success)
            return (null, false, string.Empty);

        var found = match.Groups["abbr"].Value;
        // A miss returns the same empty triple as no regex match, so callers cannot tell the two
        // cases apart.
        if (!TzAbbreviationMap.TryGetValue(found, out var entry))
            return (null, false, string.Empty);

        // The zone may be null here while the flag and abbreviation are still set; Infer tests
        // only the zone.
        return (TryGetZone(entry.ZoneId), entry.IsFixedOffset, found);
    }

    private static TimeZoneInfo? InferFromFilename(string filePath)
    {
        // Only the last path segment is searched, so a directory such as "us-east-1/app.log" gives
        // no hint.
        var fileName = Path.GetFileName(filePath);

        // Case-insensitive first match. It accepts hyphen or underscore region forms such as
        // "eu_west_1" or "asia-east1", or listed Azure names such as "westus2".
        var match = FilenameZoneRegex().Match(fileName);
        if (!match.Success)
            return null;

        // Normalising to hyphens and lower case lets ordinal map keys match: "App_EU_WEST_1.log"
        // yields "eu-west-1", which resolves to Europe/Dublin. Tokens the regex accepts but the
        // map lacks, such as "us-north-1", return null.
        var token = match.Value
            .Replace('_', '-')
            .ToLowerInvariant();

        if (!FilenameZoneMap.TryGetValue(token, out var zoneId))
            return null;

        return TryGetZone(zoneId);
    }

    private static string FormatInZone(DateTimeOffset utcTimestamp, TimeZoneInfo zone)
    {
        // Example: 2024-07-01 12:00 UTC in Europe/Paris becomes 14:00 local. The offset is then
        // read for that local time so it reflects DST, giving "2024-07-01 14:00:00 +02:00".
        var local = TimeZoneInfo.ConvertTimeFromUtc(utcTimestamp.UtcDateTime, zone);
        var offset = zone.GetUtcOffset(local);
        var offsetStr = FormatOffset(offset);

        return string.Create(CultureInfo.InvariantCulture,
            $"{local:yyyy-MM-dd HH:mm:ss} {offsetStr}");
    }

    private static string FormatOffset(TimeSpan offset)
    {
        // The sign comes from the ticks because Duration drops it. -03:30 gives "-03:30", and zero
        // gives "+00:00".
        char sign = offset.Ticks >= 0 ? '+' : '-';
        var d = offset.Duration();
        // Only the Hours and Minutes components are printed; the zone offsets TimeZoneInfo
        // provides are under a day, so no days part is lost.
        return string.Create(CultureInfo.InvariantCulture,
            $"{sign}{d.Hours:D2}:{d.Minutes:D2}");
    }

    /// <summary>
    /// The tzdb check comes first, so an id is accepted only if NodaTime knows it and the OS can
    /// map it to a zone.
    /// </summary>
    private static TimeZoneInfo? TryGetZone(string ianaId)
    {
        if (ZoneProvider.GetZoneOrNull(ianaId) == null)
            return null;

        try
        {
            // Succeeds where the OS accepts IANA ids directly; otherwise the Windows id is tried.
            return TimeZoneInfo.FindSystemTimeZoneById(ianaId);
        }
        catch (TimeZoneNotFoundException) { /* fall through to reverse mapping */ }
        catch (InvalidTimeZoneException) { /* fall through to reverse mapping */ }

        // Takes the first mapping entry whose tzdb ids include this id, using ordinal comparison.
        var windowsId = TzdbDateTimeZoneSource.Default.WindowsMapping.MapZones
            .FirstOrDefault(mz => mz.TzdbIds.Contains(ianaId, StringComparer.Ordinal))
            ?.WindowsId;

        if (windowsId is null)
            return null;

        try
        {
            // Any failure resolving the Windows id also returns null rather than throwing.
            return TimeZoneInfo.FindSystemTimeZoneById(windowsId);
        }
        catch (TimeZoneNotFoundException) { return null; }
        catch (InvalidTimeZoneException) { return null; }
    }

    /// <summary>
    /// Needs HH:MM:SS, an optional fraction, then Z or ±HHMM / ±HH:MM with no space before it.
    /// "12:00:00.5+0530" and "08:01:02Z" match, but "12:00:00 +02:00" does not.
    /// </summary>
    [GeneratedRegex(@"\d{2}:\d{2}:\d{2}(?:\.\d+)?(?:Z|[+-]\d{2}:?\d{2})",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex ExplicitOffsetRegex();

    /// <summary>
    /// Bare words anywhere in the sample count, with no tie to a timestamp.
    /// </summary>
    [GeneratedRegex(@"\b(?:UTC|GMT)\b",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex UtcMentionRegex();

    /// <summary>
    /// Needs whitespace between the time and the abbreviation and a word boundary after it. The
    /// alternatives are the same 33 keys as TzAbbreviationMap, matched case-sensitively.
    /// </summary>
    [GeneratedRegex(@"\d{2}:\d{2}:\d{2}(?:\.\d+)?\s+(?<abbr>AKST|AKDT|AEST|AEDT|ACST|ACDT|AWST|NZST|NZDT|CEST|EEST|WEST|HKT|SGT|JST|KST|IST|MSK|CET|EET|WET|BST|AST|ADT|CST|CDT|EST|EDT|MST|MDT|PST|PDT|HST)\b",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex TzAbbreviationRegex();

    // Hyphenated / underscored AWS and GCP region tokens, or known Azure region names.
    [GeneratedRegex(@"(?:us|ca|eu|ap|sa|me|af|southamerica|australia|europe|asia)[-_](?:northeast|northwest|southeast|southwest|east|west|north|south|central)(?:[-_]\d|\d)?|northcentralus|southcentralus|australiasoutheast|southeastasia|eastus\d?|westus\d?|centralus|northeurope|westeurope|japaneast|japanwest|australiaeast|brazilsouth|canadacentral|canadaeast|uksouth|ukwest|eastasia|koreacentral|koreasouth",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex FilenameZoneRegex();
}
