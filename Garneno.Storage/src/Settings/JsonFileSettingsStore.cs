/*
 * Persists application settings as an indented JSON file and coordinates writers within one
 * process and across processes. Loads migrate older schema versions forward and record the result
 * as this instance's last observed snapshot. Saves take an exclusive lock file, re-read the disk
 * copy and three-way merge it against that snapshot, so fields the caller left unchanged keep
 * another writer's values. The result is written to a temp file and moved over the target.
 * UpdateAsync chains load-mutate-save cycles on one in-process queue so updates through the same
 * instance run one after another, and later saves sweep stale temp files.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Garneno.Storage.Settings;

public sealed partial class JsonFileSettingsStore : ISettingsStore
{
    /// <summary>
    /// Shared by every read, write and merge so the JSON shape stays identical. Nulls are omitted,
    /// so a null property is simply absent from the merge's node trees, and enums round-trip as
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public string FilePath { get; }

    /// <summary>
    /// Uses the per-user default location and a no-op logger.
    /// </summary>
    public JsonFileSettingsStore() : this(DefaultPath()) { }

    /// <summary>
    /// Uses the system clock, a 50 ms retry delay and 200 lock retries.
    /// </summary>
    public JsonFileSettingsStore(string filePath, ILogger<JsonFileSettingsStore>? logger = null)
        : this(filePath, logger, null, null, DefaultMaxLockAttempts)
    {
    }

    private readonly ILogger<JsonFileSettingsStore> _logger;

    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _lockRetryDelay;
    private readonly int _maxLockAttempts;

    /// <summary>
    /// Snapshot this instance last loaded or wrote, which SaveAsync uses as the merge baseline. It
    /// stays null until the first load or save, and is read and written only under _observedGate.
    /// </summary>
    private AppSettings _lastObserved;
    private readonly Lock _observedGate = new();
    private readonly Lock _updateQueueGate = new();
    /// <summary>
    /// Tail of the in-process update chain; each new update awaits the task stored here and then
    /// replaces it, under _updateQueueGate.
    /// </summary>
    private Task _updateQueue = Task.CompletedTask;

    /// <summary>
    /// Lets the clock, retry delay and attempt cap be injected. With maxLockAttempts of zero or
    /// below, the first failed lock open is thrown at once.
    /// </summary>
    internal JsonFileSettingsStore(
        string filePath,
        ILogger<JsonFileSettingsStore>? logger,
        TimeProvider? timeProvider,
        TimeSpan? lockRetryDelay,
        int maxLockAttempts)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        FilePath = filePath;
        _logger = logger ?? NullLogger<JsonFileSettingsStore>.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _lockRetryDelay = lockRetryDelay ?? DefaultLockRetryDelay;
        _maxLockAttempts = maxLockAttempts;
    }

    private static readonly TimeSpan DefaultLockRetryDelay = TimeSpan.FromMilliseconds(50);
    private const int DefaultMaxLockAttempts = 200;
    /// <summary>
    /// Temp files younger than this are left alone by the sweep.
    /// </summary>
    private static readonly TimeSpan OrphanedTempMaxAge = TimeSpan.FromDays(1);

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file yields fresh defaults, which also become the merge baseline.
        if (!File.Exists(FilePath))
        {
            return ObserveDefaults();
        }

        // The share flags let another process write, replace or delete the file while this read is
        // open, rather than failing on a sharing violation.
        await using var stream = new FileStream(
            FilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        // Unlike the merge read, a malformed file here is not caught, so the JsonException reaches
        // the caller.
        var loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions, cancellationToken).ConfigureAwait(false);
        // A file whose content is the JSON literal null deserializes to null and is treated like a
        // missing file.
        if (loaded is null)
        {
            return ObserveDefaults();
        }

        var migrated = Migrate(loaded);
        lock (_observedGate)
        {
            _lastObserved = migrated;
        }

        return migrated;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Read under the gate because LoadAsync or another save may replace the snapshot
        // concurrently.
        AppSettings baseline;
        lock (_observedGate)
        {
            baseline = _lastObserved;
        }

        // Held until the method returns, so the re-read, merge and move happen while no other
        // writer using the same lock file can hold it.
        await using var lockFile = await AcquireLockAsync(cancellationToken).ConfigureAwait(false);

        var toWrite = settings;
        // With no baseline (this instance has never loaded or saved), nothing tells which fields
        // the caller changed, so the full snapshot is written.
        if (baseline is not null)
        {
            var onDisk = await TryReadForMergeAsync(cancellationToken).ConfigureAwait(false);
            // An absent or unreadable disk file also falls back to writing the caller's object as
            // is.
            if (onDisk is not null)
            {
                toWrite = Merge(settings, baseline, onDisk);
            }
        }

        SweepOrphanedTempFiles(directory);

        // The name is the target path plus a dot, 32 hex digits and ".tmp", which the sweep
        // pattern matches.
        var tempPath = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{FilePath}.{Guid.NewGuid():N}.tmp");

        try
        {
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, toWrite, SerializerOptions, cancellationToken).ConfigureAwait(false);
            }

            // The target is replaced only once the temp file is fully written and closed, so a
            // failed serialization leaves the previous file untouched.
            File.Move(tempPath, FilePath, overwrite: true);
        }
        catch
        {
            // Deletion failures are only logged, so the original exception is what propagates.
            TryDeleteTempFile(tempPath);
            throw;
        }

        lock (_observedGate)
        {
            // The merged result, not the argument, becomes the next baseline, since that is what
            // is now on disk.
            _lastObserved = toWrite;
        }
    }

    /// <summary>
    /// Each caller receives its own link in the chain. A mutate that returns the very instance it
    /// was given skips the save, so only a new record, for example one made with a with-expression,
    /// triggers a write.
    /// </summary>
    public Task<AppSettings> UpdateAsync(Func<AppSettings, AppSettings> mutate, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutate);

        Task<AppSettings> task;
        lock (_updateQueueGate)
        {
            // Only creates the task under the lock; the forced yield in the callee means no load
            // or save runs while the gate is held.
            task = ApplyUpdateAfterAsync(_updateQueue, mutate, cancellationToken);
            _updateQueue = task;
        }

        return task;
    }

    private async Task<AppSettings> ApplyUpdateAfterAsync(
        Task predecessor,
        Func<AppSettings, AppSettings> mutate,
        CancellationToken cancellationToken)
    {
        // Forces the rest of the method to continue asynchronously, so it returns a pending task
        // to UpdateAsync immediately.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

        try
        {
            // A failed or cancelled predecessor is swallowed so one bad update does not block
            // every later one; that update's own caller still sees the failure through its task.
            await predecessor.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
        }

        // Checked after waiting, so an update cancelled while queued does no work, and its
        // successors still proceed.
        cancellationToken.ThrowIfCancellationRequested();

        // Loading fresh each time means mutate sees the previous update's result and any saves
        // from other processes.
        var loaded = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var updated = mutate(loaded);
        if (ReferenceEquals(updated, loaded))
        {
            return loaded;
        }

        await SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        return updated;
    }

    private AppSettings ObserveDefaults()
    {
        var defaults = AppSettings.CreateDefault();
        lock (_observedGate)
        {
            _lastObserved = defaults;
        }

        return defaults;
    }

    /// <summary>
    /// FileShare.None makes a second open fail with an IOException or UnauthorizedAccessException
    /// while another holder has the lock. DeleteOnClose removes the file when the returned stream
    /// is disposed.
    /// </summary>
    private async Task<FileStream> AcquireLockAsync(CancellationToken cancellationToken)
    {
        var lockPath = FilePath + ".lock";
        var attempt = 0;
        while (true)
        {
            try
            {
                return new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.DeleteOnClose);
            }
            catch (IOException) when (attempt < _maxLockAttempts)
            {
                // The delay uses the injected TimeProvider and observes cancellation, which ends
                // the wait with an exception.
                await Task.Delay(_lockRetryDelay, _timeProvider, cancellationToken).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException) when (attempt < _maxLockAttempts)
            {
                await Task.Delay(_lockRetryDelay, _timeProvider, cancellationToken).ConfigureAwait(false);
            }

            // Incremented after each failed try. With defaults, 200 retries at 50 ms wait about 10
            // seconds, and the 201st failure no longer matches the filters and propagates.
            attempt++;
        }
    }

    /// <summary>
    /// Runs while the lock is held. JSON and IO errors are logged and return null, so the save
    /// proceeds with the caller's object unmerged.
    /// </summary>
    private async Task<AppSettings?> TryReadForMergeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }

        try
        {
            await using var stream = new FileStream(
                FilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            var loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions, cancellationToken).ConfigureAwait(false);
            // Migrated so its shape matches the incoming and baseline objects before comparison.
            return loaded is null ? null : Migrate(loaded);
        }
        catch (JsonException ex)
        {
            LogUnreadableOnDiskState(ex, FilePath);
            return null;
        }
        catch (IOException ex)
        {
            LogUnreadableOnDiskState(ex, FilePath);
            return null;
        }
    }

    /// <summary>
    /// Converts all three objects to JsonNode trees so properties can be compared generically. If
    /// the merged tree deserializes to null, the incoming object is used.
    /// </summary>
    private static AppSettings Merge(AppSettings incoming, AppSettings baseline, AppSettings onDisk)
    {
        var incomingNode = JsonSerializer.SerializeToNode(incoming, SerializerOptions)!.AsObject();
        var baselineNode = JsonSerializer.SerializeToNode(baseline, SerializerOptions)!.AsObject();
        var onDiskNode = JsonSerializer.SerializeToNode(onDisk, SerializerOptions)!.AsObject();
        var merged = MergeObjects(incomingNode, baselineNode, onDiskNode);
        return JsonSerializer.Deserialize<AppSettings>(merged, SerializerOptions) ?? incoming;
    }

    /// <summary>
    /// Keys come from incoming first, then those found only on disk. A value equal to the baseline
    /// takes the disk value, three objects recurse, and otherwise incoming wins. For example,
    /// baseline {a:1,b:1}, incoming {a:2,b:1} and disk {a:1,b:3} give {a:2,b:3}. Keys found only in
    /// the baseline disappear, and a null chosen value drops its key.
    /// </summary>
    private static JsonObject MergeObjects(JsonObject incoming, JsonObject baseline, JsonObject onDisk)
    {
        var keys = new List<string>(incoming.Count + onDisk.Count);
        foreach (var (key, _) in incoming)
        {
            keys.Add(key);
        }

        foreach (var (key, _) in onDisk)
        {
            if (!incoming.ContainsKey(key))
            {
                keys.Add(key);
            }
        }

        var merged = new JsonObject();
        foreach (var key in keys)
        {
            var incomingValue = incoming[key];
            var baselineValue = baseline[key];
            var onDiskValue = onDisk[key];

            JsonNode? chosen;
            // A key present only on disk is missing from incoming and baseline alike; both sides
            // are null and compare equal, so another writer's new keys survive.
            if (JsonNode.DeepEquals(incomingValue, baselineValue))
            {
                chosen = onDiskValue;
            }
            else if (incomingValue is JsonObject incomingObject
                     && baselineValue is JsonObject baselineObject
                     && onDiskValue is JsonObject onDiskObject)
            {
                // Arrays and scalars are not merged element by element; a changed array replaces
                // the disk array wholesale.
                chosen = MergeObjects(incomingObject, baselineObject, onDiskObject);
            }
            else
            {
                chosen = incomingValue;
            }

            if (chosen is not null)
            {
                // A node already attached to a parent cannot be added to another, so the chosen
                // value is cloned out of its source tree.
                merged[key] = chosen.DeepClone();
            }
        }

        return merged;
    }

    /// <summary>
    /// Runs under the save lock. It deletes only files matching the target's file name followed by
    /// "*.tmp" and last written more than a day before the clock's current time.
    /// </summary>
    private void SweepOrphanedTempFiles(string directory)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        try
        {
            var cutoff = _timeProvider.GetUtcNow() - OrphanedTempMaxAge;
            foreach (var path in Directory.EnumerateFiles(directory, Path.GetFileName(FilePath) + "*.tmp"))
            {
                if (File.GetLastWriteTimeUtc(path) < cutoff.UtcDateTime)
                {
                    File.Delete(path);
                    LogSweptOrphanedTemp(path);
                }
            }
        }
        catch (IOException ex)
        {
            // A failure stops the sweep for this save but never fails the save.
            LogTempSweepFailed(ex, directory);
        }
        catch (UnauthorizedAccessException ex)
        {
            LogTempSweepFailed(ex, directory);
        }
    }

    /// <summary>
    /// Best effort: failures are logged with the cleanup warning and swallowed.
    /// </summary>
    private void TryDeleteTempFile(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch (IOException ex)
        {
            LogTempSweepFailed(ex, tempPath);
        }
        catch (UnauthorizedAccessException ex)
        {
            LogTempSweepFailed(ex, tempPath);
        }
    }

    /// <summary>
    /// The logging source generator supplies these partial method bodies.
    /// </summary>
    [LoggerMessage(EventId = 4301, Level = LogLevel.Warning, Message = "Settings file {FilePath} was unreadable during merge-on-save; writing the full snapshot instead.")]
    private partial void LogUnreadableOnDiskState(Exception ex, string filePath);

    [LoggerMessage(EventId = 4302, Level = LogLevel.Debug, Message = "Swept orphaned settings staging temp {TempPath}.")]
    private partial void LogSweptOrphanedTemp(string tempPath);

    [LoggerMessage(EventId = 4303, Level = LogLevel.Warning, Message = "Best-effort settings temp cleanup failed under {Path}.")]
    private partial void LogTempSweepFailed(Exception ex, string path);

    /// <summary>
    /// Falls back to a .config folder in the user profile when the platform reports no
    /// application-data folder.
    /// </summary>
    public static string DefaultPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        if (string.IsNullOrEmpty(appData))
        {
            appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        }

        return Path.Combine(appData, "Garneno", "settings.json");
    }

    /// <summary>
    /// Steps run in order, each gated on the loaded SchemaVersion, since none of them changes it. A
    /// version-6 file skips the first step, runs the other three, then is stamped with the current
    /// version. A file already at the current version is returned untouched.
    /// </summary>
    private static AppSettings Migrate(AppSettings loaded)
    {
        if (loaded.SchemaVersion == AppSettings.CurrentSchemaVersion)
        {
            return loaded;
        }

        if (loaded.SchemaVersion < 5)
        {
            loaded = MigrateV4ToV5(loaded);
        }

        if (loaded.SchemaVersion < 8)
        {
            loaded = MigrateV7ToV8(loaded);
        }

        if (loaded.SchemaVersion < 9)
        {
            loaded = MigrateV8ToV9(loaded);
        }

        if (loaded.SchemaVersion < 16)
        {
            loaded = MigrateV15ToV16(loaded);
        }

        return loaded with { SchemaVersion = AppSettings.CurrentSchemaVersion };
    }

    /// <summary>
    /// Replaces one specific default model id with another. A per-purpose fallback chain is
    /// replaced only when it matches that purpose's listed chain exactly and in order, so edited
    /// chains and unlisted purposes are kept.
    /// </summary>
    private static AppSettings MigrateV15ToV16(AppSettings s)
    {
        var newDefault = string.Equals(s.LlmModel, "claude-opus-4-8[1m]", StringComparison.Ordinal)
            ? "claude-opus-5"
            : s.LlmModel;

        var v15FallbackDefaults = new Dictionary<string, (string[] v15, string[] v16)>(StringComparer.Ordinal)
        {
            ["FirstPassAnalysis"] = (
                v15: ["claude-opus-4-8[1m]", "claude-sonnet-4-6"],
                v16: ["claude-opus-5", "claude-sonnet-5"]),
            ["ChatAgent"] = (
                v15: ["claude-opus-4-8[1m]", "claude-sonnet-4-6", "claude-haiku-4-5-20251001"],
                v16: ["claude-opus-5", "claude-sonnet-5", "claude-haiku-4-5-20251001"]),
            ["LogTypeDetection"] = (
                v15: ["claude-haiku-4-5-20251001", "claude-sonnet-4-6"],
                v16: ["claude-haiku-4-5-20251001", "claude-sonnet-5"]),
            ["ExhaustiveAnalysisBatch"] = (
                v15: ["claude-sonnet-4-6", "claude-haiku-4-5-20251001"],
                v16: ["claude-sonnet-5", "claude-haiku-4-5-20251001"]),
            ["DumpTroubleshoot"] = (
                v15: ["claude-opus-4-8[1m]", "claude-sonnet-4-6"],
                v16: ["claude-opus-5", "claude-sonnet-5"]),
        };

        var newFallback = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var (purpose, chain) in s.PurposeModelFallbackChain)
        {
            if (v15FallbackDefaults.TryGetValue(purpose, out var pair)
                && ((IReadOnlyList<string>)chain).SequenceEqual(pair.v15, StringComparer.Ordinal))
            {
                newFallback[purpose] = pair.v16;
                continue;
            }

            newFallback[purpose] = chain;
        }

        return s with { LlmModel = newDefault, PurposeModelFallbackChain = newFallback };
    }

    /// <summary>
    /// Converts each integer thinking budget per purpose to an effort name, with 0 becoming "Off".
    /// The base effort becomes "Medium" only when extended thinking was on and no per-purpose
    /// budgets existed, and the old fields are then cleared.
    /// </summary>
    private static AppSettings MigrateV4ToV5(AppSettings s)
    {
        var effortOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (purpose, budget) in s.PurposeThinkingBudgetOverrides)
        {
            effortOverrides[purpose] = budget == 0 ? "Off" : BudgetToEffortName(budget);
        }

        var baseEffort = (s?.ExtendedThinkingEnabled == true && s.PurposeThinkingBudgetOverrides?.Count == 0)
            ? "Medium"
            : s!.LlmReasoningEffort;

        return s! with
        {
            LlmReasoningEffort = baseEffort,
            PurposeReasoningEffortOverrides = effortOverrides,
            ExtendedThinkingEnabled = false,
            PurposeThinkingBudgetOverrides = new Dictionary<string, int>(StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// Only fills a missing effort; an existing value is kept.
    /// </summary>
    private static AppSettings MigrateV8ToV9(AppSettings s)
    {
        if (s.LlmReasoningEffort is not null)
        {
            return s;
        }

        return s with { LlmReasoningEffort = "Max" };
    }

    /// <summary>
    /// Swaps one specific model id for another in the default model, in each per-purpose override
    /// and in every fallback chain entry. A chat chain still holding exactly its two listed entries
    /// is then expanded to three, with the new model first.
    /// </summary>
    private static AppSettings MigrateV7ToV8(AppSettings s)
    {
        var newModel = string.Equals(s.LlmModel, "claude-opus-4-7", StringComparison.Ordinal)
            ? "claude-opus-4-8[1m]"
            : s.LlmModel;

        var perTaskMigrated = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (purpose, model) in s.PurposeModelOverrides)
        {
            perTaskMigrated[purpose] = string.Equals(model, "claude-opus-4-7", StringComparison.Ordinal)
                ? "claude-opus-4-8[1m]"
                : model;
        }

        var fallbackChainMigrated = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var (purpose, chain) in s.PurposeModelFallbackChain)
        {
            var migratedChain = new List<string>(chain.Count);
            foreach (var modelId in chain)
            {
                migratedChain.Add(string.Equals(modelId, "claude-opus-4-7", StringComparison.Ordinal)
                    ? "claude-opus-4-8[1m]"
                    : modelId);
            }

            fallbackChainMigrated[purpose] = migratedChain;
        }

        if (fallbackChainMigrated.TryGetValue("ChatAgent", out var chatChain)
            && chatChain.Count == 2
            && string.Equals(chatChain[0], "claude-sonnet-4-6", StringComparison.Ordinal)
            && string.Equals(chatChain[1], "claude-haiku-4-5-20251001", StringComparison.Ordinal))
        {
            fallbackChainMigrated["ChatAgent"] = ["claude-opus-4-8[1m]", "claude-sonnet-4-6", "claude-haiku-4-5-20251001"];
        }

        return s with
        {
            LlmModel = newModel,
            PurposeModelOverrides = perTaskMigrated,
            PurposeModelFallbackChain = fallbackChainMigrated,
        };
    }

    /// <summary>
    /// Bands are below 5000 Low, below 16000 Medium, below 28000 High, and Max otherwise; 5000
    /// gives Medium, 28000 gives Max, and negative budgets land in Low.
    /// </summary>
    private static string BudgetToEffortName(int budget)
    {
        if (budget < 5000)
        {
            return "Low";
        }

        if (budget < 16000)
        {
            return "Medium";
        }

        if (budget < 28000)
        {
            return "High";
        }

        return "Max";
    }
}
