using Garneno.Core.Models;
using Garneno.Core.Timeline;
using Xunit;

namespace Garneno.Tests.Core;

public class TimelineBuilderTests
{
    [Fact]
    public void BucketsTimestampedLinesBySourceSeverityAndTemplate()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        var t0 = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);
        LogLine Line(Guid source, int seconds, Severity? severity, int? template) =>
            new(new LineRef(source, seconds), "x", t0.AddSeconds(seconds), null, severity, template);

        var lines = new[]
        {
            Line(a, 5, Severity.Error, 7), Line(b, 30, Severity.Error, 7), Line(a, 59, Severity.Info, 8),
            Line(a, 61, null, null),
            new LogLine(new LineRef(a, 99), "no time", null, null),
        };

        var buckets = new TimelineBuilder().Build(lines, TimeSpan.FromMinutes(1));

        Assert.Equal([t0, t0.AddMinutes(1)], buckets.Select(x => x.StartUtc));
        Assert.Equal(t0.AddMinutes(1), buckets[0].EndUtc);
        Assert.Equal(2, buckets[0].PerSourceCount[a]);
        Assert.Equal(2, buckets[0].SeverityBreakdown[Severity.Error]);
        Assert.Equal([7, 8], buckets[0].TopTemplateIds);
        Assert.Empty(buckets[1].SeverityBreakdown);
    }
}
