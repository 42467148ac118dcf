using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Two-tier cache for synthesized playbook payloads: a
/// <see cref="ConcurrentDictionary{TKey,TValue}"/> memory tier backed by one JSON
/// file per cache key under <c>{localRoot}/synthesized-playbooks/</c>. Disk writes
/// go to a temp file and then atomically rename into place.
///
/// Positive and negative results share disk paths by envelope shape. Negative
/// envelopes without a class are deleted on the next status read. The
/// call-failed class is memory-only; every other class is persisted.
/// </summary>
public sealed partial class SynthesizedPlaybookCache : ISynthesizedPlaybookCache, IDisposable
{
    private const int EntrySchemaVersion = 1;
    private const string CacheDirectoryName = "synthesized-playbooks";
    private const string MarkdownDirectoryName = "md";
    private const string UnknownModelId = "unknown";

    private static readonly TimeSpan DurableNegativeTtl = TimeSpan.FromDays(7);

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly TimeProvider _clock;
    private readonly ILogger<SynthesizedPlaybookCache> _logger;
    private readonly ConcurrentDictionary<string, PositiveRecord> _memoryPositive = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, NegativeRecord> _memoryNegative = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _diskGate = new(1, 1);

    public SynthesizedPlaybookCache(string localRoot, TimeProvider clock, ILogger<SynthesizedPlaybookCache> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localRoot);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        CacheDirectory = Path.Combine(localRoot, CacheDirectoryName);
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Where on-disk entries land.</summary>
    public string CacheDirectory { get; }

    public void Dispose()
    {
        // Calls made after Dispose fail when they wait on the gate. Calls that touch only memory
        // keep working.
        _diskGate.Dispose();
    }

    /// <inheritdoc />
    public bool TryGet(string cacheKey, [MaybeNullWhen(false)] out AnalysisPlaybook playbook)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheKey);
        // Memory tier only — positive entries are promoted here on first async
        // hit and fresh puts land here, so a memory miss is a plain miss and a
        // sync caller never spins a disk read.
        if (_memoryPositive.TryGetValue(cacheKey, out var record))
        {
            playbook = record.Playbook;
            return true;
        }

        playbook = null;
        return false;
    }

    /// <inheritdoc />
    public bool HasNegative(string cacheKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheKey);
        return _memoryNegative.ContainsKey(cacheKey);
    }

    /// <inheritdoc />
    public async ValueTask<AnalysisPlaybook?> GetAsync(string cacheKey, CancellationToken ct = default)
        => (await GetPositiveAsync(cacheKey, ct).ConfigureAwait(false))?.Playbook;

    /// <inheritdoc />
    public async ValueTask<SynthesizedPlaybookCacheHit?> GetPositiveAsync(string cacheKey, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheKey);
        if (_memoryPositive.TryGetValue(cacheKey, out var hot))
        {
            return hot.ToHit(fromMemoryTier: true);
        }

        // A memory negative answers the read without touching disk.
        if (_memoryNegative.ContainsKey(cacheKey))
        {
            return null;
        }

        // Reached only on a miss in both memory tiers, so each key is read from disk at most once
        // per instance once it has been promoted.
        var entry = await ReadEntryAsync(cacheKey, ct).ConfigureAwait(false);
        if (entry is null)
        {
            return null;
        }

        if (entry.Negative)
        {
            // Promote to memory so this instance doesn't re-read disk per call;
            // the read is a miss either way.
            _memoryNegative[cacheKey] = NegativeRecordFrom(entry);
            return null;
        }

        var record = PositiveRecordFrom(entry);
        _memoryPositive[cacheKey] = record;
        return record.ToHit(fromMemoryTier: false);
    }

    /// <inheritdoc />
    public async ValueTask<string?> PutAsync(
        string cacheKey,
        AnalysisPlaybook playbook,
        SynthesisProvenance? provenance = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheKey);
        ArgumentNullException.ThrowIfNull(playbook);

        var entry = new SynthesizedPlaybookEntry(
            SchemaVersion: EntrySchemaVersion,
            CacheKey: cacheKey,
            DetectorLabel: playbook.DisplayName,
            SynthesizedUtc: _clock.GetUtcNow(),
            SynthesisModelId: provenance?.ModelId ?? UnknownModelId,
            Negative: false,
            Playbook: playbook,
            Provenance: provenance,
            NegativeClass: null,
            PromptVersion: provenance?.PromptVersion,
            RefreshAttemptCount: null,
            LastRefreshFailureUtc: null,
            RefreshTargetModelId: null,
            RefreshTargetPromptVersion: null);

        // Update memory BEFORE the disk write so the synthesizing instance sees
        // the playbook even when the write fails (EACCES/ENOSPC/lock/crash).
        _memoryPositive[cacheKey] = PositiveRecordFrom(entry);
        // A fresh positive replaces any negative for the key, so HasNegative and the status reads
        // stop reporting the earlier failure.
        _memoryNegative.TryRemove(cacheKey, out _);

        return await PersistEntryAsync(entry, playbook, provenance, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask PutNegativeAsync(
        string cacheKey,
        string detectorLabel,
        SynthesizedNegativeClass negativeClass,
        SynthesisNegativeContext context,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheKey);
        ArgumentNullException.ThrowIfNull(context);

        var modelId = context.ResolvedModelId ?? UnknownModelId;
        _memoryNegative[cacheKey] = new NegativeRecord(
            SynthesizedNegativeClassWire.ToWire(negativeClass),
            negativeClass,
            _clock.GetUtcNow(),
            context.PromptVersion,
            modelId);
        // The same exclusivity applies the other way: a negative hides any cached playbook from
        // TryGet and GetPositiveAsync.
        _memoryPositive.TryRemove(cacheKey, out _);

        // Forbidden at the write site: a call-failed negative is memory-only
        // and never reaches disk.
        if (negativeClass == SynthesizedNegativeClass.CallFailed)
        {
            return;
        }

        var entry = new SynthesizedPlaybookEntry(
            SchemaVersion: EntrySchemaVersion,
            CacheKey: cacheKey,
            DetectorLabel: detectorLabel ?? string.Empty,
            SynthesizedUtc: _clock.GetUtcNow(),
            SynthesisModelId: modelId,
            Negative: true,
            Playbook: null,
            Provenance: null,
            NegativeClass: SynthesizedNegativeClassWire.ToWire(negativeClass),
            PromptVersion: context.PromptVersion,
            RefreshAttemptCount: null,
            LastRefreshFailureUtc: null,
            RefreshTargetModelId: null,
            RefreshTargetPromptVersion: null);
        await PersistEntryAsync(entry, null, null, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<bool> HasNegativeAsync(string cacheKey, SynthesisNegativeContext current, CancellationToken ct = default)
        => await GetNegativeStatusCoreAsync(cacheKey, current, deleteExpired: true, ct).ConfigureAwait(false)
            == SynthesizedNegativeStatus.Durable;

    /// <inheritdoc />
    public ValueTask<SynthesizedNegativeStatus> GetNegativeStatusAsync(
        string cacheKey,
        SynthesisNegativeContext current,
        CancellationToken ct = default)
        => GetNegativeStatusCoreAsync(cacheKey, current, deleteExpired: false, ct);

    private async ValueTask<SynthesizedNegativeStatus> GetNegativeStatusCoreAsync(
        string cacheKey,
        SynthesisNegativeContext current,
        bool deleteExpired,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheKey);
        ArgumentNullException.ThrowIfNull(current);

        if (_memoryNegative.TryGetValue(cacheKey, out var record))
        {
            return await EvaluateNegativeAsync(cacheKey, record, current, deleteExpired, ct).ConfigureAwait(false);
        }

        if (_memoryPositive.ContainsKey(cacheKey))
        {
            return SynthesizedNegativeStatus.None;
        }

        var entry = await ReadEntryAsync(cacheKey, ct).ConfigureAwait(false);
        // Covers a missing file, an unreadable or mismatched-schema file, and a positive entry
        // alike: none of them is a negative.
        if (entry?.Negative != true)
        {
            return SynthesizedNegativeStatus.None;
        }

        record = NegativeRecordFrom(entry);
        var status = await EvaluateNegativeAsync(cacheKey, record, current, deleteExpired, ct).ConfigureAwait(false);
        // Only a durable result is promoted to memory. An inconclusive record stays on disk only,
        // so the next status read evaluates it again against the current context.
        if (status == SynthesizedNegativeStatus.Durable)
        {
            _memoryNegative[cacheKey] = record;
        }

        return status;
    }

    private async ValueTask<SynthesizedNegativeStatus> EvaluateNegativeAsync(
        string cacheKey,
        NegativeRecord record,
        SynthesisNegativeContext current,
        bool deleteExpired,
        CancellationToken ct)
    {
        // An unclassified envelope (pre-taxonomy) has an unknowable cause: it is
        // deleted, never migrated, so the type gets one fresh attempt.
        if (record.RawClass is null)
        {
            LogLegacyNegativeDeleted(cacheKey);
            _memoryNegative.TryRemove(cacheKey, out _);
            await DeleteEntryFileAsync(cacheKey, ct).ConfigureAwait(false);
            return SynthesizedNegativeStatus.None;
        }

        // RawClass is present but does not map to a known class. The file is kept so the build
        // that wrote it can still read it.
        if (record.Class is not { } negativeClass)
        {
            // A class this build does not know (written by a newer build) fails
            // closed: never durable, and the file is left in place.
            LogNegativeClassUnrecognized(cacheKey, record.RawClass);
            return SynthesizedNegativeStatus.Inconclusive;
        }

        bool live;
        switch (negativeClass)
        {
            // This class is never written to disk, so a record of it can only come from memory and
            // lasts until the process ends.
            case SynthesizedNegativeClass.CallFailed:
                // Memory-only class: holds for the rest of this session.
                return SynthesizedNegativeStatus.Durable;
            case SynthesizedNegativeClass.LlmSetupSpecific:
            case SynthesizedNegativeClass.LlmCallNotExecuted:
                // Durable for the retention window.
                live = _clock.GetUtcNow() - record.RecordedUtc < DurableNegativeTtl;
                // Expired entries are removed only on the HasNegativeAsync path.
                // GetNegativeStatusAsync reports without side effects and leaves both tiers
                // untouched.
                if (!live && deleteExpired)
                {
                    _memoryNegative.TryRemove(cacheKey, out _);
                    await DeleteEntryFileAsync(cacheKey, ct).ConfigureAwait(false);
                }

                return live ? SynthesizedNegativeStatus.Durable : SynthesizedNegativeStatus.Inconclusive;
            case SynthesizedNegativeClass.TerminalNoCallSpecific:
                // Durable only while the persisted prompt version and model still
                // match the current configuration.
                live = record.PromptVersion is int cachedPromptVersion
                    && cachedPromptVersion >= current.PromptVersion
                    && string.Equals(record.ModelId, current.ResolvedModelId ?? UnknownModelId, StringComparison.Ordinal);
                if (!live && deleteExpired)
                {
                    _memoryNegative.TryRemove(cacheKey, out _);
                    await DeleteEntryFileAsync(cacheKey, ct).ConfigureAwait(false);
                }

                return live ? SynthesizedNegativeStatus.Durable : SynthesizedNegativeStatus.Inconclusive;
            // An enum value this switch does not handle is treated like an unknown class: never
            // durable and never deleted.
            default:
                return SynthesizedNegativeStatus.Inconclusive;
        }
    }

    /// <inheritdoc />
    public async ValueTask RecordRefreshFailureAsync(string cacheKey, SynthesisNegativeContext target, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheKey);
        ArgumentNullException.ThrowIfNull(target);

        var resolvedModelId = target.ResolvedModelId ?? UnknownModelId;
        var entry = await ReadEntryAsync(cacheKey, ct).ConfigureAwait(false);
        // The disk entry is preferred because it carries the stored refresh counters. Rewriting it
        // keeps the count across restarts.
        if (entry is not null && !entry.Negative && entry.Playbook is not null)
        {
            var sameTarget = string.Equals(entry.RefreshTargetModelId, resolvedModelId, StringComparison.Ordinal)
                && entry.RefreshTargetPromptVersion == target.PromptVersion;
            var updated = entry with
            {
                RefreshAttemptCount = sameTarget ? (entry.RefreshAttemptCount ?? 0) + 1 : 1,
                LastRefreshFailureUtc = _clock.GetUtcNow(),
                RefreshTargetModelId = resolvedModelId,
                RefreshTargetPromptVersion = target.PromptVersion,
            };
            _memoryPositive[cacheKey] = PositiveRecordFrom(updated);

            // Refresh fallback must never rewrite the cached playbook body, and a
            // refresh failure does not cross into the negative store.
            await PersistEntryAsync(updated, null, null, ct).ConfigureAwait(false);
            return;
        }

        // Used when there is no readable positive entry on disk. The counters are updated in
        // memory only and last for this session.
        if (_memoryPositive.TryGetValue(cacheKey, out var record))
        {
            var sameTarget = string.Equals(record.RefreshTargetModelId, resolvedModelId, StringComparison.Ordinal)
                && record.RefreshTargetPromptVersion == target.PromptVersion;
            _memoryPositive[cacheKey] = record with
            {
                RefreshAttemptCount = sameTarget ? record.RefreshAttemptCount + 1 : 1,
                LastRefreshFailureUtc = _clock.GetUtcNow(),
                RefreshTargetModelId = resolvedModelId,
                RefreshTargetPromptVersion = target.PromptVersion,
            };
        }

        // A missing positive entry is not materialized as one.
    }

    /// <summary>
    /// The class is kept both as raw text and as the parsed value, so an unknown class can be
    /// logged verbatim while still being told apart from a missing one.
    /// </summary>
    private static NegativeRecord NegativeRecordFrom(SynthesizedPlaybookEntry entry)
        => new(
            entry.NegativeClass,
            SynthesizedNegativeClassWire.FromWire(entry.NegativeClass),
            entry.SynthesizedUtc,
            entry.PromptVersion,
            entry.SynthesisModelId);

    /// <summary>
    /// This is only valid for non-negative entries. The reader rejects a positive entry without a
    /// playbook, and PutAsync always supplies one.
    /// </summary>
    private static PositiveRecord PositiveRecordFrom(SynthesizedPlaybookEntry entry)
        => new(entry.Playbook!, entry.SynthesisModelId, entry.PromptVersion, entry.SynthesizedUtc,
            entry.RefreshAttemptCount ?? 0, entry.LastRefreshFailureUtc,
            entry.RefreshTargetModelId, entry.RefreshTargetPromptVersion);

    /// <summary>
    /// The consumer artifact path for a <paramref name="playbookKey"/> under
    /// <paramref name="cacheKey"/>: <c>{CacheDirectory}/md/&lt;sanitized
    /// playbookKey&gt;-&lt;first-8-of-sha256(cacheKey)&gt;.md</c>. Equal playbook
    /// keys under different cache keys never collide on disk.
    /// </summary>
    public string ArtifactPathFor(string playbookKey, string cacheKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playbookKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheKey);
        // Filesystem-safe: characters invalid in a file name on this platform
        // are replaced with '-'.
        var invalid = Path.GetInvalidFileNameChars();
        // Replacement is one character for one, so the sanitized name has the same length as the
        // key. Two keys that differ only in invalid characters map to the same prefix.
        var safe = new string(playbookKey.Select(c => invalid.Contains(c) ? '-' : c).ToArray());
        // Eight hex characters are the first 32 bits of the digest, which is enough to separate
        // the same playbook key under different cache keys.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(cacheKey)))[..8];
        return Path.Combine(CacheDirectory, MarkdownDirectoryName, $"{safe}-{hash}.md");
    }

    private async ValueTask<string?> PersistEntryAsync(
        SynthesizedPlaybookEntry entry,
        AnalysisPlaybook? playbook,
        SynthesisProvenance? provenance,
        CancellationToken ct)
    {
        var cacheKey = entry.CacheKey;
        string? persistedAbsolutePath = null;
        // Every write, read and delete of an entry file goes through this gate, so within one
        // instance a read never sees a file another call is half-way through replacing.
        await _diskGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(CacheDirectory);
            var path = EntryPath(cacheKey);
            // The temp name carries the clock ticks, so a crash leaves only a stray .tmp file and
            // the entry path only ever holds a complete document. File.Move with overwrite
            // replaces the old entry in one step.
            var tempPath = string.Create(CultureInfo.InvariantCulture, $"{path}.{_clock.GetUtcNow().Ticks}.tmp");
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, entry, SerializerOptions, ct).ConfigureAwait(false);
            }

            File.Move(tempPath, path, overwrite: true);

            // Consumer artifact: rendered and scanned in memory first, so a
            // suppressed artifact never leaves a partial file behind. A
            // suppressed artifact logs and the cache entry still stands.
            if (playbook is not null && provenance is not null)
            {
                var document = SynthesizedPlaybookMarkdownRenderer.Render(entry);
                if (SynthesizedPlaybookGuard.IsCleanText(document, out var badRuleId))
                {
                    // The artifact is named from playbook.Key, while the envelope's DetectorLabel
                    // holds the DisplayName.
                    var artifactPath = ArtifactPathFor(playbook.Key, cacheKey);
                    var artifactDir = Path.GetDirectoryName(artifactPath)!;
                    Directory.CreateDirectory(artifactDir);
                    var artifactTemp = string.Create(CultureInfo.InvariantCulture, $"{artifactPath}.{_clock.GetUtcNow().Ticks}.tmp");
                    await File.WriteAllTextAsync(artifactTemp, document, ct).ConfigureAwait(false);
                    File.Move(artifactTemp, artifactPath, overwrite: true);
                    persistedAbsolutePath = artifactPath;
                }
                else
                {
                    LogArtifactSuppressed(cacheKey, badRuleId ?? "unspecified");
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Non-fatal: the memory tier already holds the result for this session.
            LogDiskWriteFailed(cacheKey, ex);
        }
        finally
        {
            _diskGate.Release();
        }

        // Stays null when the artifact was suppressed, skipped or failed, even if the JSON entry
        // itself was written.
        return persistedAbsolutePath;
    }

    private async ValueTask<SynthesizedPlaybookEntry?> ReadEntryAsync(string cacheKey, CancellationToken ct)
    {
        var path = EntryPath(cacheKey);
        // The existence check runs outside the gate. A file that disappears before the open
        // surfaces as an IOException and is reported as a miss.
        if (!File.Exists(path))
        {
            return null;
        }

        await _diskGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var stream = File.OpenRead(path);
            var entry = await JsonSerializer
                .DeserializeAsync<SynthesizedPlaybookEntry>(stream, SerializerOptions, ct)
                .ConfigureAwait(false);
            // Entries with any other schema version are treated as a miss and are left on disk
            // untouched.
            if (entry is null || entry.SchemaVersion != EntrySchemaVersion)
            {
                return null;
            }

            if (!entry.Negative && entry.Playbook is null)
            {
                // A non-negative entry without a playbook is corrupt or foreign.
                LogDiskEntryInconsistent(cacheKey);
                return null;
            }

            if (entry.Negative && SynthesizedNegativeClassWire.FromWire(entry.NegativeClass)
                == SynthesizedNegativeClass.CallFailed)
            {
                // The write policy refuses call-failed, so a disk entry carrying
                // it is out-of-policy: delete it and serve the read as a miss.
                LogForbiddenCallFailedOnDisk(cacheKey);
                // Deleted while the gate is held, so no write for this key can slip in between the
                // check and the delete.
                File.Delete(path);
                return null;
            }

            return entry;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            LogDiskReadFailed(cacheKey, ex);
            return null;
        }
        finally
        {
            _diskGate.Release();
        }
    }

    private string EntryPath(string cacheKey)
    {
        // Entries are named by the SHA of the key rather than the key itself:
        // keys can outgrow filesystem name limits and may contain separators.
        var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(cacheKey)));
        return Path.Combine(CacheDirectory, $"{name}.json");
    }

    private async ValueTask DeleteEntryFileAsync(string cacheKey, CancellationToken ct)
    {
        var path = EntryPath(cacheKey);
        await _diskGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        // Transient disk faults are absorbed like every other disk op in this
        // file: the caller's memory decision holds for the session, and a later
        // read retries the delete.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogDiskDeleteFailed(cacheKey, ex);
        }
        finally
        {
            _diskGate.Release();
        }
    }

    [LoggerMessage(
        EventId = 6611,
        Level = LogLevel.Warning,
        Message = "Failed to write synthesized-playbook cache entry for key '{CacheKey}'; the in-memory result still applies for this session.")]
    private partial void LogDiskWriteFailed(string cacheKey, Exception exception);

    [LoggerMessage(
        EventId = 6612,
        Level = LogLevel.Warning,
        Message = "Failed to read synthesized-playbook cache entry for key '{CacheKey}'; treating as a miss.")]
    private partial void LogDiskReadFailed(string cacheKey, Exception exception);

    [LoggerMessage(
        EventId = 6613,
        Level = LogLevel.Warning,
        Message = "Synthesized-playbook cache entry for key '{CacheKey}' was a non-negative entry with no playbook; treating as a miss.")]
    private partial void LogDiskEntryInconsistent(string cacheKey);

    [LoggerMessage(
        EventId = 6614,
        Level = LogLevel.Warning,
        Message = "Suppressed the .md provenance artifact for key '{CacheKey}': the rendered document failed the identity scan ({Reason}). The cache entry itself was written.")]
    private partial void LogArtifactSuppressed(string cacheKey, string reason);

    [LoggerMessage(
        EventId = 6615,
        Level = LogLevel.Information,
        Message = "Deleting legacy unclassified negative cache entry for key '{CacheKey}': its cause is unknowable (possibly a transient failure), so the type gets one fresh synthesis attempt (#1054).")]
    private partial void LogLegacyNegativeDeleted(string cacheKey);

    [LoggerMessage(
        EventId = 6616,
        Level = LogLevel.Warning,
        Message = "Negative cache entry for key '{CacheKey}' carries unrecognized class '{NegativeClass}' (written by a newer build?); treating it as expired so the type gets a fresh attempt.")]
    private partial void LogNegativeClassUnrecognized(string cacheKey, string negativeClass);

    [LoggerMessage(
        EventId = 6617,
        Level = LogLevel.Warning,
        Message = "Failed to delete the negative cache entry file for key '{CacheKey}'; the type still re-attempts this session and the delete is retried on the next read.")]
    private partial void LogDiskDeleteFailed(string cacheKey, Exception exception);

    [LoggerMessage(
        EventId = 6618,
        Level = LogLevel.Warning,
        Message = "Negative cache entry for key '{CacheKey}' carries class 'call-failed' ON DISK — the write policy forbids that class ever reaching disk (#1054). Deleting the file and treating it as a miss so the type re-attempts.")]
    private partial void LogForbiddenCallFailedOnDisk(string cacheKey);

    private readonly record struct PositiveRecord(
        AnalysisPlaybook Playbook,
        string ModelId,
        int? PromptVersion,
        DateTimeOffset SynthesizedUtc,
        int RefreshAttemptCount,
        DateTimeOffset? LastRefreshFailureUtc,
        string? RefreshTargetModelId,
        int? RefreshTargetPromptVersion)
    {
        public SynthesizedPlaybookCacheHit ToHit(bool fromMemoryTier)
            => new(
                Playbook,
                ModelId,
                PromptVersion,
                SynthesizedUtc,
                fromMemoryTier,
                RefreshAttemptCount,
                LastRefreshFailureUtc,
                RefreshTargetModelId,
                RefreshTargetPromptVersion);
    }

    /// <summary>
    /// Memory-tier negative record. <paramref name="RawClass"/> is the wire
    /// string verbatim; <paramref name="Class"/> is null when this build does
    /// not recognize it.
    /// </summary>
    private readonly record struct NegativeRecord(
        string? RawClass,
        SynthesizedNegativeClass? Class,
        DateTimeOffset RecordedUtc,
        int? PromptVersion,
        string ModelId);
}
