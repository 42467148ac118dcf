using Microsoft.Extensions.Logging;

namespace Garneno.Llm.ModelCatalog.OutOfBand;

/// <summary>
/// Fetches a newer model catalog from a feed between releases, caches it beside the settings and
/// hands it to the <see cref="IOutOfBandCatalogSink"/>. A cycle runs only when the policy allows
/// out-of-band traffic and the cache is older than a day. With no feed address configured every
/// cycle is <see cref="OutOfBandRefreshOutcome.SkippedOffline"/>.
/// </summary>
public sealed partial class OutOfBandCatalogRefreshService : IOutOfBandCatalogRefresher
{
    public static readonly TimeSpan FreshFor = TimeSpan.FromDays(1);

    private readonly HttpClient _http;
    private readonly string _cachePath;
    private readonly IOutOfBandCatalogPolicy _policy;
    private readonly IOutOfBandCatalogSink _sink;
    private readonly TimeProvider _time;
    private readonly ILogger<OutOfBandCatalogRefreshService> _logger;
    private readonly Uri? _feedUrl;

    public OutOfBandCatalogRefreshService(
        HttpClient http,
        string cachePath,
        IOutOfBandCatalogPolicy policy,
        IOutOfBandCatalogSink sink,
        TimeProvider time,
        ILogger<OutOfBandCatalogRefreshService> logger,
        Uri? feedUrl = null)
    {
        _http = http;
        _cachePath = cachePath;
        _policy = policy;
        _sink = sink;
        _time = time;
        _logger = logger;
        _feedUrl = feedUrl;
    }

    public async Task IngestCachedAsync(CancellationToken cancellationToken)
    {
        if (ReadCached() is { } cached)
        {
            _sink.Ingest(cached, cached.UpdatedUtc);
        }
        await Task.CompletedTask.ConfigureAwait(false);
    }

    public async Task<OutOfBandRefreshOutcome> RefreshAsync(CancellationToken cancellationToken)
    {
        if (!_policy.IsFetchAllowed())
        {
            return OutOfBandRefreshOutcome.SkippedAiOff;
        }
        if (File.Exists(_cachePath) && _time.GetUtcNow() - File.GetLastWriteTimeUtc(_cachePath) < FreshFor)
        {
            return OutOfBandRefreshOutcome.SkippedFresh;
        }
        if (_feedUrl is null)
        {
            return OutOfBandRefreshOutcome.SkippedOffline;
        }

        string json;
        try
        {
            json = await _http.GetStringAsync(_feedUrl, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            LogFeedUnreachable(_logger, ex.Message);
            return OutOfBandRefreshOutcome.SkippedOffline;
        }

        ModelCatalog fetched;
        try
        {
            fetched = ModelCatalogLoader.Parse(json);
        }
        catch (InvalidOperationException)
        {
            return OutOfBandRefreshOutcome.RejectedCorrupt;
        }
        if (fetched.SchemaVersion != 1)
        {
            return OutOfBandRefreshOutcome.RejectedSchema;
        }
        var cached = ReadCached();
        if (cached is not null && fetched.UpdatedUtc < cached.UpdatedUtc)
        {
            return OutOfBandRefreshOutcome.RejectedOlderCatalog;
        }
        if (cached is not null && fetched.UpdatedUtc == cached.UpdatedUtc)
        {
            File.SetLastWriteTimeUtc(_cachePath, _time.GetUtcNow().UtcDateTime);
            return OutOfBandRefreshOutcome.NotModified;
        }

        _sink.Ingest(fetched, fetched.UpdatedUtc);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_cachePath))!);
            await File.WriteAllTextAsync(_cachePath, json, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return OutOfBandRefreshOutcome.IngestedCacheWriteFailed;
        }
        return OutOfBandRefreshOutcome.Refreshed;
    }

    private ModelCatalog? ReadCached()
    {
        try
        {
            return File.Exists(_cachePath) ? ModelCatalogLoader.Parse(File.ReadAllText(_cachePath)) : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            return null;
        }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "Out-of-band model catalog feed unreachable: {Detail}")]
    private static partial void LogFeedUnreachable(ILogger logger, string detail);
}

/// <summary>A sink that records each out-of-band catalog in the log and keeps none of it.</summary>
public sealed partial class NullOutOfBandCatalogSink(ILogger<NullOutOfBandCatalogSink> logger) : IOutOfBandCatalogSink
{
    public void Ingest(ModelCatalog catalog, DateTimeOffset catalogDateUtc) => LogDropped(logger, catalogDateUtc);

    [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Out-of-band model catalog of {CatalogDate} not applied (null sink)")]
    private static partial void LogDropped(ILogger logger, DateTimeOffset catalogDate);
}
