/*
 * Tests for TimezoneService: how it infers a log source's time zone from its file name and sample
 * lines, how it resolves user-entered zone ids, and how it converts and formats wall-clock times.
 * Infer returns an effective zone and a confidence level. NormalizeToUtc and Format then take that
 * inference as input.
 */
using Garneno.Core.Models;
using Garneno.Time;
using Xunit;

namespace Garneno.Tests.Time;

public class TimezoneServiceTests
{
    /// <summary>
    /// The service is built with no arguments, and every test here uses this one instance.
    /// </summary>
    private readonly TimezoneService _service = new();

    [Fact]
    public void Source_without_offsets_is_inferred_from_its_name_and_reinterpreted_to_utc()
    {
        // Neither sample line carries an offset or a zone abbreviation, so the zone can only come
        // from the "eu-central-1" part of the path, which is why confidence is Medium and not
        // High.
        var tz = _service.Infer("/logs/gateway-eu-central-1.log", ["2024-07-01 12:00:00 service started", "2024-07-01 12:00:05 ready"]);

        Assert.Equal("Europe/Berlin", tz.Effective.Id);
        Assert.Equal(TimezoneConfidence.Medium, tz.Confidence);
        // A wall-clock 12:00 read with a zero offset, as a parser does when the line has no offset
        // of its own.
        var wall = new DateTimeOffset(2024, 7, 1, 12, 0, 0, TimeSpan.Zero);
        // On 1 July Berlin is at +02:00, so reinterpreting 12:00 local time gives 10:00 UTC.
        Assert.Equal(new DateTimeOffset(2024, 7, 1, 10, 0, 0, TimeSpan.Zero), _service.NormalizeToUtc(wall, tz));
        // Format takes the true instant, 10:00 UTC, and renders it back in the inferred zone as
        // 12:00 with its +02:00 offset.
        Assert.Equal("2024-07-01 12:00:00 +02:00", _service.Format(wall.AddHours(-2), tz, DisplayMode.Inferred));
    }

    [Fact]
    public void Unknown_zone_id_is_refused()
    {
        // An id the time zone database does not know and a whitespace-only id both give null,
        // while a valid IANA id resolves.
        Assert.Null(_service.ResolveCustomZone("Mars/Olympus_Mons"));
        Assert.Null(_service.ResolveCustomZone("  "));
        Assert.Equal("Asia/Tokyo", _service.ResolveCustomZone("Asia/Tokyo")!.Id);
    }

    /// <summary>
    /// Each row tests one rung of the precedence order. An explicit "Z" outranks "EST", "EST"
    /// outranks a bare "UTC" mention, a lone "UTC" mention gives Medium, and no clue at all falls
    /// back to UTC with None.
    /// </summary>
    [Theory]
    [InlineData("2024-01-15T12:00:00Z start 12:00:01 EST x", "UTC", TimezoneConfidence.High)]
    [InlineData("2024-01-15 12:00:01 EST job failed, UTC", "America/New_York", TimezoneConfidence.High)]
    [InlineData("clock set to UTC\n2024-01-15 12:00:01 start", "UTC", TimezoneConfidence.Medium)]
    [InlineData("2024-01-15 12:00:01 start", "UTC", TimezoneConfidence.None)]
    public void Explicit_offset_beats_abbreviation_beats_utc_mention(string sample, string zone, TimezoneConfidence confidence)
    {
        // Splitting on '\n' makes the third row into two sample lines, so the UTC mention and the
        // timestamp sit on separate lines.
        var tz = _service.Infer("app.log", sample.Split('\n'));
        Assert.Equal((zone, confidence), (tz.Effective.Id, tz.Confidence));
    }
}
