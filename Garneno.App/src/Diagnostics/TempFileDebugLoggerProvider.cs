using System.Globalization;

using Garneno.App.Logging;
using Garneno.Core.Diagnostics;

using Microsoft.Extensions.Logging;

namespace Garneno.App.Diagnostics;

/// <summary>Writes DEBUG+ log entries to a temporary file, only when enabled.</summary>
internal sealed class TempFileDebugLoggerProvider : ILoggerProvider, IDisposable, ITempDebugLogController, IFlushableLoggerProvider
{
    // Asymmetric single-file roll-over. While disabled, the provider is inert: no file is
    // created or touched. While enabled, all log entries (DEBUG+) are appended to ONE file at a time,
    // keeping the 10 most-recent log files on disk.
    // The LogDirectory is injectable so the loader can route per-instance logs to a
    // GUID-namespaced subfolder; tests target a temp folder. The production no-arg call site
    // falls back to the canonical default.
    public const int RetainedFileCount = 10;
    public const string FileNamePrefix = "garneno-debug-";
    public const string FileSearchPattern = FileNamePrefix + "*.log";

    // The filename session-token source.
    private readonly IInstanceIdentity? _instanceIdentity;
    /// <summary>
    /// Guards the writer and current path; the active flag is also set and cleared only under this
    /// lock so Write never sees a half-torn-down writer.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly TimeProvider _time;

    // Mutable state protected by _lock.
    private StreamWriter? _writer;
    private string? _currentLogFilePath;

    // Volatile read for fast-path enabled check without lock.
    private volatile bool _active;

    public TempFileDebugLoggerProvider(string? logDirectory = null, TimeProvider? timeProvider = null, IInstanceIdentity? instanceIdentity = null)
    {
        _instanceIdentity = instanceIdentity;
        // Injected so tests can pin the file-name stamp and entry timestamps; TimeProvider.System
        // otherwise.
        _time = timeProvider ?? TimeProvider.System;
        LogDirectory = logDirectory ?? Path.Combine(Path.GetTempPath(), "GarnenoForVeeam");
    }

    /// <summary>The canonical temp-folder path where temporary debug logs are stored.</summary>
    public string LogDirectory { get; }

    public bool IsActive
    {
        get
        {
            return _active;
        }
    }

    public string? CurrentLogFilePath
    {
        get
        {
            lock (_lock)
            {
                return _currentLogFilePath;
            }
        }
    }

    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            Enable();
            return;
        }

        Disable();
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new TempFileLogger(this, categoryName);
    }

    public void Flush()
    {
        lock (_lock)
        {
            StreamWriter? writer = _writer;
            if (writer is null)
            {
                return;
            }
            writer.Flush();
        }
    }

    public void Dispose()
    {
        Disable();
    }

    /// <summary>
    /// Re-activating logging (e.g. after Report-a-Bug disabled it) with an instance
    /// identity reuses the session's stamp, so it appends to the session's log file; two distinct
    /// startup sessions still get distinct tokens. Idempotent when already active.
    /// The file is created on the first actual write (lazy), so enabling
    /// while disabled never touches the disk until a log entry arrives.
    /// </summary>
    private void Enable()
    {
        lock (_lock)
        {
            if (_active)
            {
                return;
            }

            // The identity stamp wins so re-enabling in one session reuses the same file name and
            // FileMode.Append continues it; without an identity the fallback stamp is
            // second-resolution UTC plus process id, so two processes started in the same second
            // still get distinct files.
            string sessionTimestamp = _instanceIdentity?.Stamp
                ?? string.Create(CultureInfo.InvariantCulture, $"{_time.GetUtcNow().UtcDateTime:yyyyMMdd-HHmmss}-p{Environment.ProcessId}")!;

            _currentLogFilePath = Path.Combine(LogDirectory, string.Create(CultureInfo.InvariantCulture, $"{FileNamePrefix}{sessionTimestamp}.log"));

            // Set last, after the path is assigned, so a writer seeing _active true under the lock
            // always has a non-null path.
            _active = true;
        }

        // Prune old log files after claiming the logger active so older files from
        // previous sessions don't just sit in the folder. The current file isn't created yet — it
        // gets created on the first write.
        PruneOldLogs();
    }

    private void Disable()
    {
        lock (_lock)
        {
            // Cleared before the writer is disposed; the lock keeps a concurrent Write from
            // reopening the file mid-teardown.
            _active = false;

            _writer?.Dispose();
            _writer = null;
            // Nulling the path means a later Enable computes it afresh rather than reusing a stale
            // one.
            _currentLogFilePath = null;
        }
    }

    /// <summary>
    /// <para>Enforce the <see cref="RetainedFileCount"/> log-file retention policy, deleting
    /// the oldest on-disk logs so at most <see cref="RetainedFileCount"/> remain. Sorting is by
    /// last-write time (newest first); because the file name carries the launch timestamp, the
    /// theoretical equal-timestamp tie is the nondeterministic file order rather than a reliable
    /// content sort.</para>
    ///<para>Called from <see cref="Enable"/> after claiming the logger active so new log entries
    /// don't accumulate past the retention cap. Best-effort cleanup: individual-file delete errors are
    /// swallowed so one stuck log doesn't sink creation of the next.</para>
    /// </summary>
    private void PruneOldLogs()
    {
        try
        {
            DirectoryInfo dir = new(LogDirectory);
            if (!dir.Exists)
            {
                return;
            }

            // Newest first, so indices from RetainedFileCount upward are exactly the surplus; with
            // 13 files, indices 10 to 12 are deleted.
            FileInfo[] logFiles = dir.GetFiles(FileSearchPattern)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToArray();

            // Runs before the current file exists, so up to ten older files survive alongside the
            // new one until the next Enable prunes again.
            for (int i = RetainedFileCount; i < logFiles.Length; i++)
            {
                try
                {
                    logFiles[i].Delete();
                }
                catch (IOException) { /* best-effort */ }
                catch (UnauthorizedAccessException) { /* best-effort */ }
            }
        }
        catch (IOException) { /* best-effort */ }
        catch (UnauthorizedAccessException) { /* best-effort */ }
        catch (System.Security.SecurityException) { /* best-effort */ }
    }

    /// <summary>
    /// Write a single log entry to the current file, creating it and its
    /// directory if needed. No-op when inactive. The file stays open across writes until
    /// <see cref="Disable"/> disposes the writer.
    /// </summary>
    private void Write(string text)
    {
        lock (_lock)
        {
            if (!_active)
            {
                return;
            }

            // Lazy open: the directory and file are created only on the first entry after
            // enabling.
            if (_writer is null)
            {
                try
                {
                    Directory.CreateDirectory(LogDirectory);
                    // FileShare.Read lets a viewer open the log while it is being written; Append
                    // continues an existing file with the same stamp.
                    FileStream stream = new(_currentLogFilePath!, FileMode.Append, FileAccess.Write, FileShare.Read);
                    _writer = new StreamWriter(stream, System.Text.Encoding.UTF8)
                    {
                        AutoFlush = true,
                    };
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // If we can't create or open the file, disable logging silently — don't crash the app.
                    _active = false;
                    // Clearing the path as well means only a fresh Enable, with a new path, can
                    // resume logging after an open failure.
                    _currentLogFilePath = null;
                    return;
                }
            }

            // AutoFlush makes each line hit the file as it is written, so a crash loses at most
            // the entry in flight.
            _writer.WriteLine(text);
        }
    }

    /// <summary>
    /// Logger that writes to a provider's single temporary debug log file, only while enabled.
    /// It defers to the provider so all entries (DEBUG+) go to one file and the 10-file retention
    /// window gets enforced.
    /// </summary>
    private sealed class TempFileLogger : ILogger
    {
        private readonly TempFileDebugLoggerProvider _owner;
        private readonly string _category;

        public TempFileLogger(TempFileDebugLoggerProvider owner, string category)
        {
            _owner = owner;
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Reads the volatile flag without the lock; a race with Disable is harmless because
            // Write rechecks under the lock.
            return _owner._active && logLevel != LogLevel.None && logLevel >= LogLevel.Debug;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Checked before the enabled test so a null formatter throws even while logging is
            // off.
            ArgumentNullException.ThrowIfNull(formatter);

            if (!IsEnabled(logLevel))
            {
                return;
            }

            string level = logLevel switch
            {
                LogLevel.Debug => "DBUG",
                LogLevel.Information => "INFO",
                LogLevel.Warning => "WARN",
                LogLevel.Error => "FAIL",
                LogLevel.Critical => "CRIT",
                _ => "????",
            };

            string message = formatter(state, exception);
            // Provider clock in UTC with a literal Z appended; the invariant culture keeps the
            // format stable across locales.
            string stamp = _owner._time.GetUtcNow().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            string text = exception is null
                ? string.Create(CultureInfo.InvariantCulture, $"{stamp}Z [{level}] {_category}: {message}")!
                : string.Create(CultureInfo.InvariantCulture, $"{stamp}Z [{level}] {_category}: {message}{Environment.NewLine}{exception}")!;

            _owner.Write(text);
        }
    }
}
