using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Garneno.Storage.Tiers;
using Xunit;

namespace Garneno.Tests.Storage;

public sealed class SessionStoreTests : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);
    private readonly string _file = Path.GetTempFileName();
    private readonly LogSource _source;
    private readonly LogLine[] _lines;

    public SessionStoreTests()
    {
        string[] texts = ["boot ok", "disk error on sda", "user login"];
        // The lines are joined with CRLF and end with a lone LF, so each tier must strip both
        // endings before the texts compare equal.
        File.WriteAllText(_file, string.Join("\r\n", texts) + "\n");
        var utc = new SourceTimezone(TimeZoneInfo.Utc, null, null, TimeZoneInfo.Utc, TimezoneConfidence.High, "test");
        _source = new LogSource(Guid.NewGuid(), _file, "syslog", "syslog", new FileInfo(_file).Length, 3, utc, T0, T0.AddMinutes(2));
        Severity[] severities = [Severity.Info, Severity.Error, Severity.Info];
        // Lines are one minute apart from T0 and carry one-based line numbers in their LineRef.
        _lines = [.. texts.Select((t, i) => new LogLine(new LineRef(_source.Id, i + 1), t, T0.AddMinutes(i), null, severities[i], i))];
    }

    public void Dispose() => File.Delete(_file);

    /// <summary>
    /// The default 500 MiB flash ceiling is far above this session, so no fallback happens unless a
    /// test lowers it.
    /// </summary>
    private Task<TierSelection> Create(string tier, long flashCeilingBytes = 500L * 1024 * 1024) =>
        SessionStoreFactory.CreateAsync(Guid.NewGuid(), _source.ByteLength, [_source], _lines, [], [], tier, flashCeilingBytes: flashCeilingBytes);

    [Theory]
    [InlineData("flash", TierMode.Flash)]
    [InlineData("hybrid", TierMode.Hybrid)]
    [InlineData("indexed", TierMode.Indexed)]
    public async Task EachTierStoresAndQueriesTheLines(string setting, TierMode tier)
    {
        await using var selection = await Create(setting);
        var store = selection.Store;
        Assert.Equal(tier, store.Tier);
        Assert.Equal(TierFallbackReason.None, selection.FallbackReason);

        var texts = new List<string>();
        await foreach (var line in store.GetLinesAsync(new LineFilter(), CancellationToken.None))
        {
            texts.Add(line.Text);
        }
        Assert.Equal(["boot ok", "disk error on sda", "user login"], texts);

        // "ERROR" finds the lower-case "disk error", so the plain search ignores case.
        Assert.Equal([_lines[1].Ref], await store.SearchAsync("ERROR", isRegex: false, CancellationToken.None));
        Assert.Equal([_lines[2].Ref], await store.SearchAsync("^user\\s", isRegex: true, CancellationToken.None));
        Assert.Equal([_lines[1].Ref], await store.FilterAsync(new LineFilter(MinSeverity: Severity.Warn), CancellationToken.None));
        // To is exclusive: the line stamped exactly T0 + 2 min is left out.
        Assert.Equal([_lines[0].Ref, _lines[1].Ref],
            await store.FilterAsync(new LineFilter(From: T0, To: T0.AddMinutes(2)), CancellationToken.None));
        // The window is 1.5 min ± 30 s, so the lines at 1 and 2 minutes fall inside, with both
        // edges included.
        Assert.Equal([_lines[1].Ref, _lines[2].Ref],
            await store.FindEventsNearTimeAsync(T0.AddMinutes(1.5), TimeSpan.FromSeconds(30), CancellationToken.None));

        // Two-minute buckets from T0: the first holds minutes 0 and 1, the second holds minute 2,
        // giving counts 2 and 1.
        var timeline = await store.GetTimelineAsync(TimeSpan.FromMinutes(2), CancellationToken.None);
        Assert.Equal([2, 1], timeline.Select(b => b.PerSourceCount[_source.Id]));
        Assert.Equal(1, timeline[0].SeverityBreakdown[Severity.Error]);
    }

    [Fact]
    public async Task FactoryFallsBackToHybridWhenFlashOverflowsAndWeighsAutoBySize()
    {
        // A 100-byte ceiling is too small even for three lines, so flash gives way to hybrid,
        // which still holds every line.
        await using var selection = await Create("flash", flashCeilingBytes: 100);
        Assert.Equal(TierMode.Flash, selection.RequestedTier);
        Assert.Equal(TierMode.Hybrid, selection.ActualTier);
        Assert.Equal(TierFallbackReason.FlashCapacityExceeded, selection.FallbackReason);
        Assert.Equal(3, (await selection.Store.FilterAsync(new LineFilter(), CancellationToken.None)).Count);

        const long GiB = 1L << 30;
        // Auto weighs byte size and line count: about 1 MB stays in flash, 1 GiB goes hybrid and 6
        // GiB goes indexed.
        Assert.Equal(TierMode.Flash, SessionStoreFactory.SelectAutoTier(1_000_000, 10_000));
        Assert.Equal(TierMode.Hybrid, SessionStoreFactory.SelectAutoTier(GiB, 5_000_000));
        Assert.Equal(TierMode.Indexed, SessionStoreFactory.SelectAutoTier(6 * GiB, 50_000_000));
    }

    [Fact]
    public async Task HybridStoreLoadsASessionThatIncludesAnEmptyFile()
    {
        var empty = Path.GetTempFileName();
        try
        {
            // A zero-byte source with no lines must not stop the hybrid store from loading the
            // other source.
            var emptySource = _source with { Id = Guid.NewGuid(), FilePath = empty, ByteLength = 0, LineCount = 0 };
            await using var store = await HybridSessionStore.CreateAsync(Guid.NewGuid(), [_source, emptySource], _lines, [], []);
            Assert.Equal([_lines[1].Ref], await store.SearchAsync("error", regex: false, CancellationToken.None));
        }
        finally
        {
            File.Delete(empty);
        }
    }
}
