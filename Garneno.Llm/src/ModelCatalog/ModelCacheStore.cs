using System.Text.Json;

namespace Garneno.Llm.ModelCatalog;

/// <summary>One provider's cached model list: when it was fetched and when its key last tested OK.</summary>
public sealed record CachedModelEntry(
    IReadOnlyList<ModelEntry> Models,
    DateTimeOffset FetchedUtc,
    DateTimeOffset? LastTestedUtc = null)
{
    /// <summary>True once <see cref="FetchedUtc"/> is older than the store's time-to-live.</summary>
    public bool IsStale { get; init; }
}

/// <summary>
/// The models each provider listed, cached in one JSON file (<c>model-cache.json</c>) keyed by
/// provider id, so the pickers have a list before the next live refresh.
/// </summary>
public sealed class ModelCacheStore
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromDays(7);

    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly TimeSpan _ttl;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ModelCacheStore(string path, TimeProvider timeProvider, TimeSpan ttl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _path = path;
        _time = timeProvider;
        _ttl = ttl;
    }

    public async Task<CachedModelEntry?> GetAsync(string providerId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var all = await ReadAsync(cancellationToken).ConfigureAwait(false);
            if (!all.TryGetValue(providerId, out var entry))
            {
                return null;
            }
            return entry with { IsStale = _time.GetUtcNow() - entry.FetchedUtc > _ttl };
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task SetAsync(string providerId, IReadOnlyList<ModelEntry> models, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(models);
        return UpdateAsync(providerId, old => new CachedModelEntry([.. models], _time.GetUtcNow(), old?.LastTestedUtc), cancellationToken);
    }

    public Task StampLastTestedAsync(string providerId, CancellationToken cancellationToken = default) =>
        UpdateAsync(providerId, old => (old ?? new CachedModelEntry([], _time.GetUtcNow())) with { LastTestedUtc = _time.GetUtcNow() },
            cancellationToken);

    private async Task UpdateAsync(string providerId, Func<CachedModelEntry?, CachedModelEntry> update, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var all = await ReadAsync(cancellationToken).ConfigureAwait(false);
            all[providerId] = update(all.GetValueOrDefault(providerId)) with { IsStale = false };
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(all, ModelCatalogLoader.JsonOptions), cancellationToken)
                .ConfigureAwait(false);
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Dictionary<string, CachedModelEntry>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
        try
        {
            var json = await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false);
            var read = JsonSerializer.Deserialize<Dictionary<string, CachedModelEntry>>(json, ModelCatalogLoader.JsonOptions);
            return new(read ?? [], StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            // A corrupt cache is dropped; the next live refresh rewrites it.
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
