using System.Data.Common;
using Garneno.Analytics;
using Garneno.Core.Models;
using Xunit;

namespace Garneno.Tests.Analytics;

public class InMemoryAnalyticsServiceTests
{
    /// <summary>
    /// A fixed UTC origin puts the one-hour buckets exactly at T0 and T0+1h.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2024, 3, 1, 8, 0, 0, TimeSpan.Zero);
    private static readonly Guid Web = Guid.NewGuid(), Db = Guid.NewGuid();

    private static LogSource Source(Guid id, string name)
    {
        // Each source is declared UTC with certain confidence, so no offset can move a line into
        // another hour.
        var utc = new SourceTimezone(null, null, null, TimeZoneInfo.Utc, TimezoneConfidence.Certain, "test");
        return new LogSource(id, "/logs/" + name, name, "syslog", 0, 0, utc, null, null);
    }

    /// <summary>web: 3 lines in the first hour, 1 in the second; db: 2 in the second hour.</summary>
    private static readonly List<LogLine> Lines = new()
    {
        new(new LineRef(Web, 1), "GET /", T0.AddMinutes(5), null, Severity.Info, 1),
        new(new LineRef(Web, 2), "GET /a", T0.AddMinutes(10), null, Severity.Info, 1),
        new(new LineRef(Web, 3), "500 error", T0.AddMinutes(20), null, Severity.Error, 2),
        new(new LineRef(Web, 4), "GET /b", T0.AddMinutes(70), null, Severity.Info, 1),
        new(new LineRef(Db, 1), "deadlock", T0.AddMinutes(65), null, Severity.Error, 3),
        new(new LineRef(Db, 2), "deadlock", T0.AddMinutes(80), null, Severity.Error, 3),
    };

    private static async Task<InMemoryAnalyticsService> LoadedAsync()
    {
        var service = new InMemoryAnalyticsService();
        await service.LoadAsync(Lines, [Source(Web, "web.log"), Source(Db, "db.log")]);
        return service;
    }

    [Fact]
    public async Task Lines_of_two_sources_give_histogram_ranking_pivot_and_sql_count()
    {
        using var service = await LoadedAsync();

        var hours = await service.HistogramAsync(T0, T0.AddHours(2), TimeSpan.FromHours(1));
        // First hour: web lines at minutes 5, 10 and 20. Second hour: web at 70, plus db at 65 and
        // 80. That makes 3 and 3.
        Assert.Equal([3, 3], hours.Select(b => b.TotalCount));
        // The second hour's errors are the two db deadlocks. The web 500 falls in the first hour.
        Assert.Equal(2, hours[1].BySeverity[Severity.Error]);

        var top = await service.TopByAsync(RankingField.Source, 1);
        // web.log has 4 lines to db.log's 2, so it alone fills a top-1 ranking.
        Assert.Equal(("web.log", 4), (top[0].Key, top[0].Count));

        var pivot = await service.PivotAsync(PivotField.Source, PivotField.Severity);
        var db = Assert.Single(pivot.Rows, r => r.RowKey == "db.log");
        Assert.Equal(2, db.RowTotal);
        Assert.Equal(4, pivot.Rows.Single(r => r.RowKey == "web.log").RowTotal);

        var count = await service.RawSqlAsync("SELECT count(*) FROM lines");
        // Convert.ToInt64 accepts whichever integer type the count comes back as.
        Assert.Equal(6L, Convert.ToInt64(count.Rows[0][0]));

        var filtered = await service.HistogramAsync(T0, T0.AddHours(2), TimeSpan.FromHours(1),
            new AnalyticsFilter { SourceIds = new HashSet<Guid> { Db } });
        // With the filter, the first hour is kept as an empty bucket rather than dropped.
        Assert.Equal([0, 2], filtered.Select(b => b.TotalCount));

        // The deadlock template comes all at once at the end: it spikes harder than steady GETs.
        var templates = new[] { 1, 3 }.Select(id => new Template(id, "t", 2, [], null, new HashSet<Guid>())).ToList();
        // Template ids 1 and 3 match the last LogLine field. The scores are read back by those ids
        // over 30-minute windows.
        var z = AnomalyDetector.ComputeZScores(Lines, templates, TimeSpan.FromMinutes(30));
        Assert.True(z[3] > z[1]);
    }

    [Fact]
    public async Task Bad_or_writing_sql_raises_the_errors_the_panel_shows()
    {
        using var service = await LoadedAsync();

        // A syntax error reaches the caller as the provider's DbException.
        await Assert.ThrowsAnyAsync<DbException>(() => service.RawSqlAsync("SELEC count(*) FROM lines"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RawSqlAsync("SELECT 1; DROP TABLE lines"));
        // A second statement is refused before anything runs. This holds even when the semicolon
        // follows a quoted "--", which must not be read as a comment.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RawSqlAsync("SELECT '--'; DROP TABLE lines"));
        // Text after a real line comment is no statement, so the query runs and returns its one
        // row.
        Assert.Single((await service.RawSqlAsync("SELECT 1 -- DROP TABLE lines")).Rows);
    }
}
