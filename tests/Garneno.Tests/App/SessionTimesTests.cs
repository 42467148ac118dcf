using System.Globalization;
using System.Text;
using Garneno.App;
using Garneno.App.ViewModels;
using LiveChartsCore.Defaults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Garneno.Tests.App;

/// <summary>What the session's panels show of its times, through the program's own service graph.</summary>
public sealed class SessionTimesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and host.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("garneno-times-").FullName;
    private readonly IHost _host;

    /// <summary>
    /// Both data roots sit under the temp folder, so the host writes nothing into the user's real
    /// profile.
    /// </summary>
    public SessionTimesTests() =>
        _host = Host.CreateApplicationBuilder()
            .ConfigureGarnenoServices(new GarnenoDataRoots(Path.Combine(_root, "roaming"), Path.Combine(_root, "local")))
            .Build();

    public void Dispose()
    {
        _host.Dispose();
        try
        {
            Directory.Delete(_root, true);
        }
        catch (IOException)
        {
            // The session-recovery snapshot a load queues may still be writing under the data root.
        }
    }

    [Fact]
    public async Task AnOutageInAWebServerAndItsDatabaseIsListedAsAnIncident()
    {
        // A quiet line a minute in each log; at 10:20 the database fails and the web server answers 502.
        var t0 = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);
        var web = new StringBuilder();
        var db = new StringBuilder();
        // Forty minutes at one line each; minute 20 has 15 lines, seconds 0 to 14, in both logs at
        // once, which forms the shared spike.
        for (var minute = 0; minute < 40; minute++)
        {
            var at = t0.AddMinutes(minute);
            var burst = minute == 20 ? 15 : 1;
            for (var i = 0; i < burst; i++)
            {
                var stamp = at.AddSeconds(i);
                // The invariant culture keeps the month abbreviation the same on any machine. In
                // the database line, syslog priority 11 is user.err and 14 is user.info.
                web.Append(CultureInfo.InvariantCulture,
                    $"10.0.0.5 - - [{stamp:dd/MMM/yyyy:HH:mm:ss} +0000] \"GET /orders HTTP/1.1\" {(burst > 1 ? 502 : 200)} 612 \"-\" \"curl/8.0\"\n");
                db.Append(CultureInfo.InvariantCulture,
                    $"<{(burst > 1 ? 11 : 14)}>1 {stamp:yyyy-MM-ddTHH:mm:ss}Z db01 postgres 42 - - {(burst > 1 ? "FATAL: too many connections for 10.0.0.5" : "checkpoint complete")}\n");
            }
        }
        var webLog = Path.Combine(_root, "access.log");
        var dbLog = Path.Combine(_root, "postgres.log");
        await File.WriteAllTextAsync(webLog, web.ToString());
        await File.WriteAllTextAsync(dbLog, db.ToString());
        var vm = _host.Services.GetRequiredService<MainWindowViewModel>();

        await vm.LoadStartupPathsAsync(StartupArguments.Parse([webLog, dbLog]));

        // Exactly one cross-source incident is expected, not one per log.
        var incident = Assert.Single(vm.TimelinePanel.Incidents, c => c.Title.StartsWith("Cross-source spike", StringComparison.Ordinal));
        Assert.Equal("05-01 10:20 → 10:21 UTC", incident.TimeRangeDisplay);
        // Sorted, because only which logs contribute is checked, not their order.
        Assert.Equal(["access.log", "postgres.log"], incident.Contributors.Select(c => c.SourceName).Order());
    }

    [Fact]
    public async Task AfterAssignTimezoneTheReadTabsTableAndTheTimelineShowTheShiftedTimes()
    {
        var log = Path.Combine(_root, "Job.log");
        await File.WriteAllTextAsync(log,
            "[05.03.2024 10:20:30] <01> Info     [Job] started\n[05.03.2024 10:21:30] <01> Info     [Job] finished\n");
        var vm = _host.Services.GetRequiredService<MainWindowViewModel>();
        await vm.LoadStartupPathsAsync(StartupArguments.Parse([log]));
        var table = vm.ReadPanel.LogExplorer;
        var before = table.Rows[0].TimestampDisplay;
        // A custom zone with a fixed offset and no daylight saving keeps the result independent of
        // the machine's zone data: 10:20:30 at +3 h is 07:20:30 UTC.
        var plus3 = TimeZoneInfo.CreateCustomTimeZone("plus3", TimeSpan.FromHours(3), "plus3", "plus3");

        vm.SourceSidebar.SelectedSource = vm.SourceSidebar.OpenSources[0];
        var targets = vm.SourceSidebar.ResolveTimezoneConfirmTargets(vm.SourceSidebar.OpenSources[0].SourceId, false);
        // The subtype as type detection writes it onto the row (the source holds none).
        (vm.SourceSidebar.OpenSources[0].DetectedSubtype, vm.SourceSidebar.OpenSources[0].DetectionConfidence) = ("veeam-job", 0.8);
        await vm.SessionLoad.ConfirmSourcesTimezoneAsync(targets, plus3);

        Assert.Equal("2024-03-05 07:20:30.000", table.Rows[0].TimestampDisplay);
        Assert.NotEqual(before, table.Rows[0].TimestampDisplay);
        // The rebuilt row keeps the load's done stages and subtype, so no worker shows as running.
        var row = vm.SourceSidebar.OpenSources[0];
        // A confidence of 0.8 is shown as "80 %".
        Assert.Equal((LoadStage.Done, true, "veeam-job (80 %)"), (row.Stage, row.IsTypeStageComplete, row.SubtypeStatus));
        // The selected row, rebuilt for its new times, stays selected.
        Assert.Same(row, vm.SourceSidebar.SelectedSource);
        // Refreshed first, so the worker flag reflects the state after the rebuild.
        vm.StatusBar.RefreshPerfSnapshot();
        Assert.False(vm.StatusBar.HasActiveWorkers);
        // The first bar moves with the line: 10:20:30 less 3 h.
        var firstBucket = vm.TimelinePanel.Series[0].Values!.Cast<DateTimePoint>().First().DateTime;
        Assert.Equal(new DateTime(2024, 3, 5, 7, 20, 30), firstBucket);
    }

    [Fact]
    public async Task ATimelineOverADayAndAHalfKeepsEachHourOnABarOfItsOwn()
    {
        var log = Path.Combine(_root, "Job.log");
        // 36 hourly lines, from midnight through 11:00 the next day, so hour-of-day labels repeat
        // for twelve hours.
        var t0 = new DateTime(2024, 3, 5, 0, 0, 0);
        await File.WriteAllLinesAsync(log, Enumerable.Range(0, 36).Select(h =>
            string.Create(CultureInfo.InvariantCulture, $"[{t0.AddHours(h):dd.MM.yyyy HH:mm:ss}] <01> Info     [Job] tick {h}")));
        var vm = _host.Services.GetRequiredService<MainWindowViewModel>();

        await vm.LoadStartupPathsAsync(StartupArguments.Parse([log]));

        var bars = System.Text.Json.JsonSerializer.Deserialize<Garneno.Core.Models.StackedBarChartData>(
            vm.TimelinePanel.ExportChartSpec!.DataPayload)!.Segments.Select(s => s.Category).ToList();
        // More than 24 bars means hours were not merged into wider buckets, and distinct
        // categories mean the same hour on two days does not share a bar.
        Assert.True(bars.Count > 24);
        Assert.Equal(bars.Count, bars.Distinct().Count());
    }
}
