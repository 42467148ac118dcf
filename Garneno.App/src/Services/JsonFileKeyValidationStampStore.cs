using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

/// <summary>Persists the key-validation stamp as its own small JSON file. Reads fail soft: a
/// missing or corrupt file is the same as "no stamp" — reported as <see langword="null"/> — so a
/// bad write can cost one avoidable re-verification at most.</summary>
public sealed partial class JsonFileKeyValidationStampStore : IKeyValidationStampStore, IDisposable
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    /// <summary>Racing callers wait rather than clobber each other's write/clear. Cross-instance
    /// safety is handled separately, by the file lock. Callers MUST NOT re-enter this same store
    /// (LoadAsync / SaveAsync / ClearAsync) from inside one of those calls: SemaphoreSlim is not
    /// re-entrant, so such a nested call would deadlock waiting on a gate the outer call still
    /// holds.</summary>
    private readonly SemaphoreSlim _ioGate = new(1, 1);

    private readonly string _path;
    private readonly ILogger<JsonFileKeyValidationStampStore> _logger;
    private readonly TimeProvider _timeProvider;
    private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(50);
    private const int MaxLockAttempts = 200;

    /// <summary>Any <c>.tmp</c> staging file older than this is swept lazily, at the start of the
    /// next save.</summary>
    private static readonly TimeSpan OrphanedTempMaxAge = TimeSpan.FromDays(1);

    public JsonFileKeyValidationStampStore(string path, ILogger<JsonFileKeyValidationStampStore> logger, TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(logger);
        _path = path;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Reads without <see cref="AcquireLockAsync(CancellationToken)"/>: the destination
    /// path always points at either the old or the fully-written new file, never a half-written
    /// one (SaveCoreAsync stages into a temp file and then moves it into place).</summary>
    public async Task<KeyValidationStamp?> LoadAsync(CancellationToken ct = default)
    {
        // The in-process gate is still taken on reads, so a load never overlaps a save or clear
        // from this same instance.
        await _ioGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An absent file is the normal "no stamp" case and returns null without logging.
            if (!File.Exists(_path))
            {
                return null;
            }

            await using var stream = new FileStream(
                _path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return await JsonSerializer.DeserializeAsync<KeyValidationStamp>(stream, SerializerOptions, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LogStampLoadFailed(ex);
            return null;
        }
        finally
        {
            _ioGate.Release();
        }
    }

    /// <summary>Serialized through the same one-at-a-time gate as load and clear (see
    /// <see cref="_ioGate"/>). Cross-process contention is handled inside
    /// <see cref="SaveCoreAsync"/> by the exclusive lock file.</summary>
    public async Task SaveAsync(KeyValidationStamp stamp, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stamp);
        await _ioGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await SaveCoreAsync(stamp, ct).ConfigureAwait(false);
        }
        finally
        {
            _ioGate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        await _ioGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Early return without the lock when nothing is there. The check is repeated under the
            // lock below.
            if (!File.Exists(_path))
            {
                return;
            }

            // The re-check and the delete share one exclusive section, so another process
            // cannot stamp this file between the check and File.Delete.
            await using var exclusiveLock = await AcquireLockAsync(ct).ConfigureAwait(false);
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        finally
        {
            _ioGate.Release();
        }
    }

    public void Dispose() => _ioGate.Dispose();

    /// <summary>Best-effort cross-process mutual exclusion around the stamp file: opens ".lock"
    /// with OpenOrCreate/ReadWrite/FileShare.None/DeleteOnClose. Another process holding the same
    /// lock surfaces as IOException (or UnauthorizedAccessException); this retries a bounded number
    /// of times with a short delay (TimeProvider-driven, so tests stay deterministic), then lets
    /// the original exception propagate, so a stranded lock can never hang a caller forever.</summary>
    private async Task<FileStream> AcquireLockAsync(CancellationToken ct)
    {
        // The lock file sits next to the stamp file, so every instance that uses the same path
        // contends on the same lock.
        var lockPath = _path + ".lock";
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
            catch (IOException) when (attempt < MaxLockAttempts)
            {
                // Cancellation during the wait throws out of the loop and ends the retries.
                await Task.Delay(LockRetryDelay, _timeProvider, ct).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException) when (attempt < MaxLockAttempts)
            {
                await Task.Delay(LockRetryDelay, _timeProvider, ct).ConfigureAwait(false);
            }
            // The counter is only reached after a caught failure, because a successful open
            // returns straight away.
            attempt++;
        }
    }

    /// <summary>Atomic, tear-proof write: stage the whole new stamp into a UNIQUE temp file
    /// (a load racing this save can therefore never see a torn destination), then move it over
    /// the destination.</summary>
    private async Task SaveCoreAsync(KeyValidationStamp stamp, CancellationToken ct)
    {
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
        {
            // Creates the parent directory on first save. A bare file name has no directory part,
            // so this is skipped.
            Directory.CreateDirectory(dir);
        }

        // The cross-process lock covers the whole write, not just the final move, so saves and
        // clears from other instances serialize against this one.
        await using var exclusiveLock = await AcquireLockAsync(ct).ConfigureAwait(false);

        // Lazy sweep of staging temps left behind by interrupted saves, run only once this
        // process holds the exclusive lock.
        SweepOrphanedTempFiles(dir);

        // Unique per attempt — a shared fixed ".tmp" could be stale from a crash, or
        // concurrently staged by another process against the same file.
        string tempPath = _path + "." + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".tmp";
        try
        {
            // The stream is closed before the move. Moving a file that is still open for writing
            // can fail.
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, stamp, SerializerOptions, ct).ConfigureAwait(false);
            }

            // The move replaces the destination in one step, so readers see either the old stamp
            // or the complete new one.
            File.Move(tempPath, _path, overwrite: true);
        }
        catch
        {
            // Any failure after the temp path is chosen, including cancellation, removes that temp
            // file before the exception is rethrown.
            TryDeleteTempFile(tempPath);
            throw;
        }
    }

    /// <summary>Best-effort cleanup of stale <c>.tmp</c> staging files left in this file's
    /// directory. Only <c>.tmp</c> files older than <see cref="OrphanedTempMaxAge"/> are touched —
    /// a fresh one could belong to another process mid-flight. Never throws into a caller: any IO /
    /// permission problem is logged and swallowed, so a failure to sweep never fails the save that
    /// triggered it.</summary>
    private void SweepOrphanedTempFiles(string? directory)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        try
        {
            // Last-write times are compared in UTC. With a one-day age limit, a temp written 25
            // hours ago is deleted and one written 2 hours ago is kept.
            var cutoff = _timeProvider.GetUtcNow() - OrphanedTempMaxAge;
            // The pattern is the stamp file name followed by anything and ".tmp", so only staging
            // files for this stamp are candidates.
            foreach (var candidate in Directory.EnumerateFiles(directory, Path.GetFileName(_path) + "*.tmp"))
            {
                if (File.GetLastWriteTimeUtc(candidate) < cutoff.UtcDateTime)
                {
                    File.Delete(candidate);
                    LogSweptOrphanedTemp(candidate);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogTempSweepFailed(ex, directory);
        }
    }

    /// <summary>Called when a save fails after choosing its temp path: remove whatever temp file
    /// that save may have orphaned. Best-effort and never throws — the original save failure
    /// still propagates.</summary>
    private void TryDeleteTempFile(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogTempSweepFailed(ex, tempPath);
        }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "Key-validation stamp load failed; treating as no prior proof")]
    private partial void LogStampLoadFailed(Exception ex);

    [LoggerMessage(EventId = 2, Level = LogLevel.Debug, Message = "Swept orphaned key-validation staging temp {TempPath}.")]
    private partial void LogSweptOrphanedTemp(string tempPath);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning, Message = "Best-effort key-validation temp cleanup failed under {Path}.")]
    private partial void LogTempSweepFailed(Exception ex, string path);
}
