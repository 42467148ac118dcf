using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.App.Operations;

/// <summary>
/// Counts for a single sweep pass.
/// </summary>
/// <param name="DeletedCount">Number of temp files and directories successfully deleted.</param>
/// <param name="SkippedCount">Number of stale items that could not be deleted (locked by another process, deleted mid-enumeration, or unreadable).</param>
/// <param name="BytesFreed">Combined size of the files removed by the deleted items.</param>
public readonly record struct TempSweepResult(int DeletedCount, int SkippedCount, long BytesFreed);

/// <summary>
/// Periodic age-based sweeper of the app's own transient temp material: pasted-log, capture-staging,
/// TSF-proxy, project-extract, editcap-split, upgrade and capture-spool scratch outputs.
/// </summary>
/// <remarks>
/// Only the app's OWN transient surfaces are swept:
/// <list type="bullet">
/// <item><description><c>Path.GetTempPath()/garneno/pasted/pasted-log-*.log</c> and
/// <c>Path.GetTempPath()/garneno-syslog-capture/syslog-capture-*.log</c>.</description></item>
/// <item><description><c>Path.GetTempPath()/garneno-tsf-*</c> staging directories.</description></item>
/// <item><description><c>Path.GetTempPath()/.garneno-tsf-del-*</c> deletion staging directories.</description></item>
/// <item><description><c>Path.GetTempPath()/garneno/project-extract-*</c>, swept after
/// <see cref="ProjectExtractRetention"/> rather than the full <see cref="DefaultRetention"/>.</description></item>
/// <item><description><c>Path.GetTempPath()/garneno/editcap-*</c> split staging directories.</description></item>
/// <item><description><c>Path.GetTempPath()/garneno/upgrade-*</c> upgrade staging roots.</description></item>
/// <item><description><c>capture-*</c> spool roots under the configured syslog spool root; the
/// directory the live capture session currently uses is never deleted, whatever its age.</description></item>
/// </list>
/// </remarks>
public partial class TempMaterialSweeper
{
    /// <summary>
    /// Age-based retention — items whose last-write time is older than `now - Retention` are eligible.
    /// </summary>
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(7);

    /// <summary>
    /// Age-based retention for the <c>Path.GetTempPath()/garneno/project-extract-*</c> prefix
    /// alone.
    /// </summary>
    public static readonly TimeSpan ProjectExtractRetention = TimeSpan.FromDays(1);

    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;
    private readonly string _tempRoot;
    private readonly TimeSpan _retention;
    private readonly TimeSpan _projectExtractRetention;
    private readonly string? _syslogSpoolRoot;
    private readonly Func<string?>? _activeSpoolDirectory;

    public TempMaterialSweeper(
        TimeProvider timeProvider,
        ILogger<TempMaterialSweeper>? logger = null,
        string? tempRootOverride = null,
        TimeSpan? retention = null,
        string? syslogSpoolRoot = null,
        Func<string?>? activeSpoolDirectory = null,
        TimeSpan? projectExtractRetention = null)
    {
        // This is the only place the sweeper throws. Everything after construction is best-effort.
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
        _logger = logger ?? NullLogger<TempMaterialSweeper>.Instance;
        // The override replaces the OS temp root for every location except the syslog spool root,
        // which is configured separately.
        _tempRoot = tempRootOverride ?? Path.GetTempPath();
        _retention = retention ?? DefaultRetention;
        _projectExtractRetention = projectExtractRetention ?? ProjectExtractRetention;
        _syslogSpoolRoot = syslogSpoolRoot;
        _activeSpoolDirectory = activeSpoolDirectory;
    }

    /// <summary>
    /// Runs one age-based sweep pass over the app's own transient temp material, deleting anything
    /// last written before the retention cutoff. Filesystem work runs on the thread pool; cancellation
    /// cancels the enumeration. Never throws (logs at DEBUG/WARNING).
    /// </summary>
    public virtual async Task<TempSweepResult> SweepAsync(CancellationToken ct = default)
    {
        try
        {
            // Passing ct to Task.Run means an already-cancelled token never starts the pass.
            // Cancellation mid-pass lands in the catch below, which returns zeros even if some
            // items were already deleted.
            var result = await Task.Run(() => SweepCore(ct), ct).ConfigureAwait(false);
            if (result.DeletedCount > 0 || result.SkippedCount > 0)
            {
                // Only the default retention is reported. The shorter project-extract cutoff never
                // shows in these messages.
                LogSweepSummary(result.DeletedCount, result.SkippedCount, result.BytesFreed, _retention.TotalDays);
            }
            else
            {
                LogSweepNothingToClean(_retention.TotalDays);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            LogSweepCancelled();
            return default;
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            // Best-effort cleanup: a failed pass must not fault the caller's task.
            LogSweepFailed(ex);
            return default;
        }
    }

    /// <summary>
    /// Sums the per-location tuples into one total; no parts gives all zeros.
    /// </summary>
    private static (int Deleted, int Skipped, long Bytes) Combine(params (int Deleted, int Skipped, long Bytes)[] parts)
    {
        var deleted = 0;
        var skipped = 0;
        long bytes = 0;
        foreach (var (d, s, b) in parts)
        {
            deleted += d;
            skipped += s;
            bytes += b;
        }

        return (deleted, skipped, bytes);
    }

    private TempSweepResult SweepCore(CancellationToken ct)
    {
        var now = _timeProvider.GetUtcNow();
        // The cutoff is taken once, so every prefix in the pass is judged against the same
        // instant. With 7 days of retention, an item written 8 days ago goes and one written 6
        // days ago stays.
        var cutoffUtc = (now - _retention).UtcDateTime;

        // project-extract uses its own, shorter cutoff — every other prefix here
        // keeps the full retention.
        var projectExtractCutoffUtc = (now - _projectExtractRetention).UtcDateTime;

        var counts = Combine(
            // Path.GetTempPath()/garneno/pasted/pasted-log-*.log and
            // Path.GetTempPath()/garneno-syslog-capture/syslog-capture-*.log.
            SweepFiles(Path.Combine(_tempRoot, "garneno", "pasted"), "pasted-log-*.log", "pasted-log-", cutoffUtc, ct),
            SweepFiles(Path.Combine(_tempRoot, "garneno-syslog-capture"), "syslog-capture-*.log", "syslog-capture-", cutoffUtc, ct),

            // Path.GetTempPath()/garneno-tsf-* and Path.GetTempPath()/.garneno-tsf-del-*
            // sit directly in the OS temp root.
            SweepDirectories(_tempRoot, "garneno-tsf-*", "garneno-tsf-", cutoffUtc, ct),
            SweepDirectories(_tempRoot, ".garneno-tsf-del-*", ".garneno-tsf-del-", cutoffUtc, ct),

            // Path.GetTempPath()/garneno/project-extract-* on the shorter cutoff.
            SweepDirectories(Path.Combine(_tempRoot, "garneno"), "project-extract-*", "project-extract-", projectExtractCutoffUtc, ct),

            // Path.GetTempPath()/garneno/editcap-* split staging dirs.
            SweepDirectories(Path.Combine(_tempRoot, "garneno"), "editcap-*", "editcap-", cutoffUtc, ct),

            // Path.GetTempPath()/garneno/upgrade-* staging roots.
            SweepDirectories(Path.Combine(_tempRoot, "garneno"), "upgrade-*", "upgrade-", cutoffUtc, ct),

            // capture-* spool roots under the configured syslog spool root.
            SweepSyslogSpoolRoot(cutoffUtc, ct));
        var deleted = counts.Item1;
        var skipped = counts.Item2;
        var freed = counts.Item3;

        return new TempSweepResult(deleted, skipped, freed);
    }

    /// <summary>
    /// Sweeps the <c>capture-*</c> spool roots under the configured syslog spool root with
    /// <paramref name="cutoffUtc"/>, excluding the directory the live capture session currently uses.
    /// A failure to resolve that directory skips the whole root and counts as one skipped item.
    /// </summary>
    private (int Deleted, int Skipped, long Bytes) SweepSyslogSpoolRoot(DateTime cutoffUtc, CancellationToken ct)
    {
        // Without a spool root there is nothing to sweep there, and nothing is counted.
        if (_syslogSpoolRoot == null)
        {
            return (0, 0, 0);
        }

        string? activeSpoolDirectory;
        try
        {
            // The live directory is read once, before enumeration. A session that switches
            // directories during the pass is not seen. If the resolver throws, the live directory
            // is unknown, so nothing under the spool root is touched.
            activeSpoolDirectory = _activeSpoolDirectory?.Invoke();
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            LogSweepItemSkipped(ex, _syslogSpoolRoot);
            return (0, 1, 0);
        }

        return SweepDirectories(
            _syslogSpoolRoot,
            "capture-*",
            "capture-",
            cutoffUtc,
            ct,
            activeSpoolDirectory);
    }

    /// <summary>
    /// Deletes <c>{requiredPrefix}*.log</c> FILES (OrdinalIgnoreCase on both prefix and <c>.log</c>
    /// suffix) in <paramref name="directory"/> whose last-write time is older than
    /// <paramref name="cutoffUtc"/>. A missing <paramref name="directory"/> returns zeros immediately.
    /// A failed enumeration counts as one skip; any per-file IO exception (locked file, permissions,
    /// mid-enumeration disappearance) is caught per-item, counted into the skip bucket, and logged at
    /// DEBUG — one undeletable file never aborts the pass.
    /// </summary>
    private (int Deleted, int Skipped, long Bytes) SweepFiles(string directory, string searchPattern, string requiredPrefix, DateTime cutoffUtc, CancellationToken ct)
    {
        // A missing directory is normal when the feature has not run yet, so it is not a skip. If
        // it vanishes before GetFiles, that counts as one skip.
        if (!Directory.Exists(directory))
        {
            return (0, 0, 0);
        }

        string[] candidates;
        try
        {
            candidates = Directory.GetFiles(directory, searchPattern);
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            LogSweepItemSkipped(ex, directory);
            return (0, 1, 0);
        }

        var deleted = 0;
        var skipped = 0;
        long bytes = 0;

        foreach (var candidate in candidates)
        {
            // Cancellation is checked only between candidates. A single file delete is never
            // interrupted.
            ct.ThrowIfCancellationRequested();
            var fileName = Path.GetFileName(candidate);
            // The search pattern is only a first filter. On Windows "*.log" can also match longer
            // extensions such as ".logx", so the ordinal prefix and suffix checks decide.
            if (!fileName.StartsWith(requiredPrefix, StringComparison.OrdinalIgnoreCase) ||
                !fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                var info = new FileInfo(candidate);
                // An item written exactly at the cutoff is kept. Only strictly older items are
                // deleted.
                if (info.LastWriteTimeUtc >= cutoffUtc)
                {
                    continue;
                }

                // The length is read before the delete, and bytes are added only after the delete
                // succeeds. A failed delete therefore frees nothing in the totals.
                var freed = info.Length;
                info.Delete();
                deleted++;
                bytes += freed;
            }
            catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException or OperationCanceledException))
            {
                skipped++;
                LogSweepItemSkipped(ex, candidate);
            }
        }

        return (deleted, skipped, bytes);
    }

    /// <summary>
    /// Deletes scratch directories whose NAME (OrdinalIgnoreCase) begins with
    /// <paramref name="requiredPrefix"/> directly under <paramref name="parentDirectory"/>. A dir is
    /// removed only when it AND every file/subdir anywhere beneath it (via
    /// <see cref="DirectoryInfo.EnumerateFileSystemInfos(string, SearchOption)"/> with
    /// <see cref="SearchOption.AllDirectories"/>) have a last-write time older than
    /// <paramref name="cutoffUtc"/> — a fresh file inside an otherwise-old dir keeps the whole
    /// dir. <paramref name="excludeDirectory"/>, when given, is never deleted. Bytes count only
    /// the files of directories actually deleted.
    /// </summary>
    private (int Deleted, int Skipped, long Bytes) SweepDirectories(string parentDirectory, string searchPattern, string requiredPrefix, DateTime cutoffUtc, CancellationToken ct, string? excludeDirectory = null)
    {
        // Same rule as for files: an absent parent returns zeros, and a failed listing is one
        // skip.
        if (!Directory.Exists(parentDirectory))
        {
            return (0, 0, 0);
        }

        string[] candidates;
        try
        {
            candidates = Directory.GetDirectories(parentDirectory, searchPattern);
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            LogSweepItemSkipped(ex, parentDirectory);
            return (0, 1, 0);
        }

        var deleted = 0;
        var skipped = 0;
        long bytes = 0;

        foreach (var candidate in candidates)
        {
            // A large tree's enumeration and recursive delete run to completion once started. The
            // token is not consulted inside them.
            ct.ThrowIfCancellationRequested();
            var dirName = Path.GetFileName(candidate);
            // As with files, the pattern match can be broader than the prefix, for example through
            // short names on Windows. This ordinal check is the rule that decides.
            if (!dirName.StartsWith(requiredPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Independent of the age test below: never sweep the excluded (live) directory.
            if (excludeDirectory != null &&
                string.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate)),
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(excludeDirectory)),
                    OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                var info = new DirectoryInfo(candidate);
                // The directory's own write time is the starting point. It changes when entries
                // are added or removed, so an emptied-but-recent dir still counts as fresh.
                var newestWriteUtc = info.LastWriteTimeUtc;
                long freed = 0;
                // The whole tree is enumerated before any delete. An enumeration error anywhere
                // beneath skips the entire dir as one item.
                foreach (var entry in info.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                {
                    if (entry.LastWriteTimeUtc > newestWriteUtc)
                    {
                        newestWriteUtc = entry.LastWriteTimeUtc;
                    }

                    if (entry is FileInfo file)
                    {
                        freed += file.Length;
                    }
                }

                if (newestWriteUtc >= cutoffUtc)
                {
                    // Fresh content anywhere in the tree keeps the whole dir (never partially
                    // deletes a dir's contents, even its old ones).
                    continue;
                }

                // If the recursive delete fails partway, part of the tree may already be gone. The
                // dir is still counted as skipped, with none of its bytes.
                info.Delete(true);
                deleted++;
                // The bytes come from the listing taken above. Files written between that listing
                // and the delete are not reflected.
                bytes += freed;
            }
            catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException or OperationCanceledException))
            {
                skipped++;
                LogSweepItemSkipped(ex, candidate);
            }
        }

        return (deleted, skipped, bytes);
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "Temp-material sweep: deleted {DeletedCount}, skipped {SkippedCount} (locked or unreadable), freed {BytesFreed} bytes (retention {RetentionDays} days)")]
    private partial void LogSweepSummary(int deletedCount, int skippedCount, long bytesFreed, double retentionDays);

    [LoggerMessage(EventId = 2, Level = LogLevel.Debug, Message = "Temp-material sweep: nothing older than {RetentionDays} days to clean")]
    private partial void LogSweepNothingToClean(double retentionDays);

    [LoggerMessage(EventId = 3, Level = LogLevel.Debug, Message = "Temp-material sweep skipped {Path}")]
    private partial void LogSweepItemSkipped(Exception ex, string path);

    [LoggerMessage(EventId = 4, Level = LogLevel.Warning, Message = "Temp-material sweep failed")]
    private partial void LogSweepFailed(Exception ex);

    [LoggerMessage(EventId = 5, Level = LogLevel.Debug, Message = "Temp-material sweep cancelled before completion")]
    private partial void LogSweepCancelled();
}
