using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garneno.Core.Analysis;
using Garneno.Core.Investigation;
using Garneno.Privacy;
using Microsoft.Extensions.Logging;

namespace Garneno.Agent.Analysis;

/// <summary>
/// The durable, content-free <see cref="IDetectionLabelCache"/> behind the fast loading tier (DESIGN §7.1.3
/// durable entry): one JSON file under <c>%LOCALAPPDATA%\Garneno\detection-labels\</c>, created on the
/// first write and named exactly <see cref="CacheFileName"/>.
/// </summary>
/// <remarks>
/// <para>
/// A cached entry is re-served WITHOUT the detection call, so the cache re-establishes — per text, both
/// write-side and read-side — the very condition that made detection safe: the privacy detectors plus the
/// forced <see cref="PatternCatalog"/> classes find nothing in the text. A label that fails the check —
/// identities of any strength — is not stored at all (<see cref="PutAsync"/>); and an entry loaded from a
/// file written before that check existed is not served (its schema version says so) and reads as the miss
/// it deserves to be. <see cref="FileSchemaVersion"/> exists for exactly this reuse —
/// <c>PersistedSessionState.CurrentSchemaVersion</c>'s convention.
/// </para>
/// <para>
/// Disposing the cache only releases its gated-write lock — the file itself is an ordinary file the next
/// session loads. The app keeps one singleton for the process (it owns no other disposable). Unlike the
/// diagnostics ring files, the labels file holds no personal data, so it is not under the exit-wipe
/// contract (WipeLedger § "DESIGN contracts… NOT in the ledger").
/// </para>
/// </remarks>
public sealed partial class DetectionLabelCache : IDetectionLabelCache, IDisposable
{
    /// <summary>File schema marker — bumped when an already-shipped entry shape changes.</summary>
    /// <remarks>
    /// Version 3 adds the per-text privacy check on both tiers (write refusal in <see cref="PutAsync"/>,
    /// read-side miss in <see cref="EnsureLoadedAsync"/>) and lowers <see cref="MaxLabelLength"/> to 120.
    /// Version 4 re-keys the shape key on the normalized shape (case/extension folding and archive
    /// structure unwrapping): version 3 labels under the old keys can never be hit again and are deleted on
    /// load, like an unchecked file.
    /// </remarks>
    internal const int FileSchemaVersion = 4;
    /// <summary>Maximum number of entries the gated write retains (oldest pruned first).</summary>
    internal const int MaxEntries = 500;

    /// <summary>Maximum number of label characters the gated write accepts.</summary>
    internal const int MaxLabelLength = 120;

    /// <summary>Directory under the local application-data root that holds the cache file.</summary>
    internal const string CacheDirectoryName = "detection-labels";

    /// <summary>Exact cache-file name the boundary contract promises.</summary>
    internal const string CacheFileName = "labels.json";

    private static readonly JsonSerializerOptions SerializerOptions =
        new() { WriteIndented = true };

    /// <summary>
    /// Every current privacy type checked at once — the same family <see cref="ILogTypeClassifier"/> gates
    /// a label on (the prompt builder redacts with the catalog enabled). The cache is content-free, so any
    /// detected value at all fails the shape, identities included.
    /// </summary>
    private static readonly TokenizationPolicy EveryTypeChecked = new(
        Enum.GetValues<TokenType>().ToDictionary(type => type, _ => TypeAction.Tokenize),
        SessionSeed: 0,
        AssumeContextWords: true);

    private readonly TimeProvider _clock;
    private readonly ILogger<DetectionLabelCache> _logger;
    private readonly ITokenizationService _tokens;

    /// <summary>volatile: read lock-free on the request path; set once the file load completes.</summary>
    private volatile bool _loaded;

    /// <summary>Whole-cache in-memory mirror (≤ <see cref="MaxEntries"/>).</summary>
    private readonly ConcurrentDictionary<string, DetectionLabelCacheEntry> _memory =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Serializes the cache's ONE write path — the single lazy file load and every full atomic rewrite —
    /// so concurrent callers can neither double-load nor race two writers on the same temp file.
    /// </summary>
    /// <remarks>The DESIGN gated-write discipline: single in-flight writer; a failed hint costs only the next load its saved detection call, never the session.</remarks>
    private readonly SemaphoreSlim _diskGate = new(1, 1);

    public DetectionLabelCache(
        string localRoot,
        TimeProvider clock,
        ILogger<DetectionLabelCache> logger,
        ITokenizationService tokens)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localRoot);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(tokens);
        CacheFilePath = Path.Combine(localRoot, CacheDirectoryName, CacheFileName);
        _clock = clock;
        _logger = logger;
        _tokens = tokens;
    }

    /// <summary>Absolute path of the cache file (<c>…\Garneno\detection-labels\labels.json</c>).</summary>
    /// <remarks>Public for tests, tooling, and the fixtured `CacheFilesExist` ledger check that scans for the file.</remarks>
    public string CacheFilePath { get; }

    /// <summary>The shared detector — exposed internal so tests can pin value-entropy behavior through the real one.</summary>
    internal ITokenizationService TokenizationServiceForTests => _tokens;

    /// <summary>
    /// How many labels the cache file currently holds — a cheap synchronous disk read, no detectors, for
    /// startup telemetry only. Unlike <see cref="CountAsync"/>, which primes the whole in-memory tier off
    /// this exact file, this only reads the file. Run it BEFORE the first load primes the
    /// cache, or the count reflects this session's loads rather than the file.
    /// </summary>
    /// <remarks>
    /// 0 for ANY unreadable / missing / wrong-schema file — the same files the per-session load reads as a
    /// clean miss. Best-effort on the logging path: an unexpected exception class propagates to
    /// the one caller, which swallows it (<c>GarnenoApp.ReportInitialLoadIfReady</c>).
    /// </remarks>
    public static int CountPersistedEntries(string localRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localRoot);
        var path = Path.Combine(localRoot, CacheDirectoryName, CacheFileName);
        try
        {
            if (!File.Exists(path)) return 0;
            using var stream = File.OpenRead(path);
            var file = JsonSerializer.Deserialize<CacheFile>(stream, SerializerOptions);
            return file is { SchemaVersion: FileSchemaVersion } ? file.Entries?.Count ?? 0 : 0;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    public void Dispose() => _diskGate.Dispose();

    /// <inheritdoc />
    public async ValueTask<DetectionLabelCacheEntry?> GetAsync(string shapeKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shapeKey);
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        return _memory.TryGetValue(shapeKey, out var entry) ? entry : null;
    }

    /// <inheritdoc />
    public async ValueTask PutAsync(string shapeKey, string label, double confidence, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shapeKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        if (HoldsIdentity(shapeKey, label, ct)) return;
        var normalized = LogTypeLabelNormalizer.NormalizeKey(label);
        if (normalized.Length > MaxLabelLength)
        {
            normalized = normalized[..TokenizerSafeCut.FindCutWithinNames(normalized, MaxLabelLength)].TrimEnd();
        }
        if (normalized.Length == 0) return;
        // Truncation can change what the detectors find at the cut, so the check re-runs on the STORED
        // shape — anything found here isn't stored either.
        if (HoldsIdentity(shapeKey, normalized, ct)) return;
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        _memory[shapeKey] = new DetectionLabelCacheEntry(shapeKey, normalized, confidence, 2, _clock.GetUtcNow());
        if (_memory.Count > MaxEntries)
        {
            foreach (var stale in _memory.Values.OrderBy(static e => e.CreatedUtc)
                                        .Take(_memory.Count - MaxEntries))
            {
                _memory.TryRemove(stale.ShapeKey, out _);
            }
        }
        await PersistAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<int> ClearAsync(CancellationToken ct = default)
    {
        // EnsureLoadedAsync also takes _diskGate — acquire it only after the prime returns, never nested.
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        var removed = _memory.Count;
        _memory.Clear();
        await _diskGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (File.Exists(CacheFilePath))
            {
                File.Delete(CacheFilePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Hard-delete is terminal (there is no fallback path past it): surface the non-deletion so
            // Settings can TellUser it ("retry later") rather than report success and silently restart
            // EVERY shape from scratch. The in-memory tier is already empty for this session.
            LogClearDeleteFailed(CacheFilePath, ex);
            throw;
        }
        finally
        {
            _diskGate.Release();
        }
        return removed;
    }

    /// <inheritdoc />
    public async ValueTask<int> CountAsync(CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        return _memory.Count;
    }

    /// <summary>
    /// True when the text holds a private-domain value — i.e. persisting it would violate the "no values,
    /// counts only" durable contract. Detection problems demote the same way: caching without the feature
    /// is indefensible when the point of the store is privacy.
    /// </summary>
    private bool HoldsIdentity(string shapeKey, string text, CancellationToken ct)
    {
        TokenizationStats stats;
        try
        {
            stats = _tokens.Tokenize(text, EveryTypeChecked, cancellationToken: ct).Stats;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogIdentityCheckFailed(shapeKey, ex);
            return true;
        }
        if (stats.TotalValuesDetected == 0) return false;
        LogLabelNotStored(shapeKey, string.Join(", ", stats.ByType.Keys.Order()));
        return true;
    }

    /// <summary>Loads the cache file into memory exactly once; double-checked inside <see cref="_diskGate"/>.</summary>
    private async ValueTask EnsureLoadedAsync(CancellationToken ct)
    {
        if (_loaded) return;
        await _diskGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_loaded) return;
            if (File.Exists(CacheFilePath))
            {
                CacheFile? file;
                await using (var stream = File.OpenRead(CacheFilePath))
                {
                    file = await JsonSerializer.DeserializeAsync<CacheFile>(stream, SerializerOptions, ct)
                                               .ConfigureAwait(false);
                }
                if (file is { SchemaVersion: FileSchemaVersion })
                {
                    foreach (var entry in file.Entries ?? [])
                    {
                        // A row with a missing half is dropped on load — it could never serve a hit and
                        // would pad the ≤500 cap.
                        if (entry is { ShapeKey.Length: > 0, Label.Length: > 0 })
                        {
                            _memory[entry.ShapeKey] = entry;
                        }
                    }
                }
                else if (file is not null)
                {
                    // A valid file with an older schema stored its labels without the current privacy
                    // check, so it is NOT served and is deleted as it is first seen. A read above the
                    // current schema (a NEWER build's file) is never deleted: that file is still that
                    // build's cache. Best-effort only: a failed delete leaves the file reading as a clean
                    // miss — this load and every later one — until something else removes it.
                    if (file.SchemaVersion < FileSchemaVersion) DeleteUncheckedFile(file.SchemaVersion);
                }
                // Absent/empty file (no entries yet) is the normal first-run state — stay silent.
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            LogLoadFailed(CacheFilePath, ex);
        }
        finally
        {
            _loaded = true;
            _diskGate.Release();
        }
    }

    /// <summary>
    /// Deletes a file whose labels predate the current privacy check — none of them is ever served.
    /// Best-effort: a failed delete is logged, never rethrown.
    /// </summary>
    private void DeleteUncheckedFile(int schemaVersion)
    {
        try
        {
            File.Delete(CacheFilePath);
            LogUncheckedFileDeleted(CacheFilePath, schemaVersion);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogUncheckedFileDeleteFailed(CacheFilePath, schemaVersion, ex);
        }
    }

    /// <summary>
    /// Durable write: serialize the whole in-memory mirror to a sibling temp file, push it to disk
    /// (<see cref="FileStream.DisposeAsync"/> flushes and closes), then atomically replace the real one — a
    /// crash mid-write leaves the old file intact. The cache is a hint store, so a failed persist is
    /// logged, never rethrown: the in-memory tier still serves the session.
    /// </summary>
    /// <param name="ct">Observed by the gate wait and serialization; a cancelled persist propagates.</param>
    /// <remarks>
    /// Readers see either the old file or the new one, never a half-written file.
    /// </remarks>
    private async ValueTask PersistAsync(CancellationToken ct)
    {
        await _diskGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFilePath)!);
            var payload = new CacheFile(
                FileSchemaVersion,
                (from entry in _memory.Values
                 orderby entry.CreatedUtc
                 select entry).ToList());
            var tempPath = string.Create(
                CultureInfo.InvariantCulture,
                $"{CacheFilePath}.{_clock.GetUtcNow().Ticks}.tmp");
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, payload, SerializerOptions, ct).ConfigureAwait(false);
            }
            File.Move(tempPath, CacheFilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogPersistFailed(CacheFilePath, ex);
        }
        finally
        {
            _diskGate.Release();
        }
    }

    // ---- logging (the messages name only paths, type words, and IDs — never label text) ----

    [LoggerMessage(Level = LogLevel.Warning, EventId = 6631,
        Message = "Failed to read the detection-label cache at '{Path}'; starting empty (repeat loads re-pay detection until the next successful write).")]
    private partial void LogLoadFailed(string path, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, EventId = 6632,
        Message = "Failed to persist the detection-label cache at '{Path}'; the in-memory entries still serve this session.")]
    private partial void LogPersistFailed(string path, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, EventId = 6633,
        Message = "Clear-detection-cache could not delete '{Path}' — the durable tier may survive this clear; retry after closing other Garneno instances.")]
    private partial void LogClearDeleteFailed(string path, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, EventId = 6634,
        Message = "Detection label for shape '{ShapeKey}' not cached: the privacy detectors found {Types} in it. Sources of this shape are detected again on each load.")]
    private partial void LogLabelNotStored(string shapeKey, string types);

    [LoggerMessage(Level = LogLevel.Warning, EventId = 6635,
        Message = "Detection label for shape '{ShapeKey}' not cached: the privacy check on it failed. Sources of this shape are detected again on the next load.")]
    private partial void LogIdentityCheckFailed(string shapeKey, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, EventId = 6636,
        Message = "Deleted the detection-label cache at '{Path}': schema v{SchemaVersion} stored labels without the current privacy check. Each shape is detected once more.")]
    private partial void LogUncheckedFileDeleted(string path, int schemaVersion);

    [LoggerMessage(Level = LogLevel.Warning, EventId = 6637,
        Message = "Could not delete the detection-label cache at '{Path}' (schema v{SchemaVersion}, stored without the current privacy check). Its labels are not served; the next cached detection overwrites it.")]
    private partial void LogUncheckedFileDeleteFailed(string path, int schemaVersion, Exception exception);

    /// <summary>On-disk shape: the file schema marker + the entries.</summary>
    private sealed record CacheFile(int SchemaVersion, IReadOnlyList<DetectionLabelCacheEntry>? Entries);
}
