using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Diagnostics;

/// <summary>
/// In-memory log sink that retains recent lines for diagnostic packages.
/// </summary>
/// <remarks>
/// <para>
/// The provider is registered as a <see cref="ILoggerProvider"/> so every
/// <see cref="ILogger"/> emitted by the host flows through it. The buffer
/// holds at most <see cref="MaxLines"/> entries and/or
/// <see cref="MaxBytes"/> worth of formatted text; whichever cap is
/// reached first evicts the oldest lines.
/// </para>
/// <para>
/// <b>Defaults are tuned for end-user reports</b>: 10 000 lines and
/// ~8 MiB.
/// </para>
/// <para>
/// <b>No allocation amplification</b>: each line is formatted once into
/// a single heap string and stored as a single object. The cap is
/// enforced under a <see cref="Lock"/> so concurrent loggers (UI thread
/// + thread-pool worker writing simultaneously) can't observe a
/// half-evicted state.
/// </para>
/// </remarks>
internal sealed class RingBufferLoggerProvider : ILoggerProvider
{
    /// <summary>Default maximum retained lines.</summary>
    public const int DefaultMaxLines = 10_000;

    /// <summary>Default byte budget across all retained lines.</summary>
    public const long DefaultMaxBytes = 8L * 1024 * 1024;

    /// <summary>Per-line byte overhead used when sizing entries (text in
    /// UTF-16 + bookkeeping). Errs on the high side so memory pressure
    /// stays bounded even with large exception traces in the buffer.</summary>
    private const int PerLineOverheadBytes = 40;

    private readonly Lock _lock = new();
    private readonly Queue<RingLine> _lines = new();
    private readonly TimeProvider _time;

    // Running tallies — updated under _lock so a snapshot taken by the
    // diagnostic-bundle builder is internally consistent.
    private long _approxBytes;
    private long _totalDropped;

    /// <summary>
    /// Constructs the provider. Negative caps are treated as zero, which
    /// disables capture.
    /// </summary>
    public RingBufferLoggerProvider(
        int maxLines = DefaultMaxLines,
        long maxBytes = DefaultMaxBytes,
        TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        // Negative caps clamp to zero, which turns IsCaptureEnabled off.
        MaxLines = Math.Max(0, maxLines);
        MaxBytes = Math.Max(0, maxBytes);
    }

    /// <summary>Configured max retained lines. The ring evicts the
    /// oldest entry whenever a new one is appended and the buffer
    /// already holds <see cref="MaxLines"/> entries.</summary>
    public int MaxLines { get; }

    /// <summary>Configured max bytes across all retained lines.</summary>
    public long MaxBytes { get; }

    /// <summary>
    /// True iff the provider was constructed with caps that allow at
    /// least one line.
    /// </summary>
    public bool IsCaptureEnabled => MaxLines > 0 && MaxBytes > 0;

    /// <summary>Live line count (for diagnostics / tests).</summary>
    public int LineCount
    {
        get
        {
            // Locked so the count matches a consistent state while Append is mid-eviction.
            using (_lock.EnterScope())
            {
                return _lines.Count;
            }
        }
    }

    /// <summary>Live approximate byte total (for diagnostics / tests).
    /// Includes the per-line overhead constant so the value over-reports
    /// rather than under-reports memory consumption.</summary>
    public long ApproximateBytes => Interlocked.Read(ref _approxBytes);

    /// <summary>Cumulative count of lines dropped by the cap since
    /// provider construction. Useful in the diagnostic bundle to flag
    /// "ring buffer hit cap mid-incident" cases.</summary>
    public long TotalDropped => Interlocked.Read(ref _totalDropped);

    /// <summary>
    /// Snapshots the current lines into a single chronological array.
    /// The snapshot is bounded by the ring's caps so memory stays linear
    /// in <see cref="MaxBytes"/> rather than growing with uptime.
    /// </summary>
    public IReadOnlyList<string> Snapshot()
    {
        using (_lock.EnterScope())
        {
            var arr = new string[_lines.Count];
            var i = 0;
            foreach (var line in _lines)
            {
                arr[i++] = line.Text;
            }
            return arr;
        }
    }

    /// <summary>
    /// Returns at most <paramref name="maxCount"/> of the most recent
    /// lines (in chronological order — oldest first) without copying
    /// the entire ring.
    /// </summary>
    public IReadOnlyList<string> Tail(int maxCount)
    {
        // Zero or negative counts return an empty list without taking the lock.
        if (maxCount <= 0)
        {
            return Array.Empty<string>();
        }

        using (_lock.EnterScope())
        {
            var take = Math.Min(maxCount, _lines.Count);
            var arr = new string[take];
            // With 10 lines and maxCount 3, skip is 7, so the last 3 come back oldest first.
            var skip = _lines.Count - take;
            var i = 0;
            foreach (var line in _lines)
            {
                if (skip > 0)
                {
                    skip--;
                    continue;
                }
                arr[i++] = line.Text;
            }
            return arr;
        }
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName)
    {
        return new RingLogger(this, categoryName);
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }

    private void Append(string text)
    {
        // Sized as UTF-16 length plus fixed overhead, outside the lock. A 100-char line counts as
        // 100 * 2 + 40 = 240 bytes.
        var bytes = text.Length * sizeof(char) + PerLineOverheadBytes;

        using (_lock.EnterScope())
        {
            _lines.Enqueue(new RingLine(text, bytes));
            // Interlocked because ApproximateBytes reads the tally without taking the lock.
            Interlocked.Add(ref _approxBytes, bytes);

            // A single line larger than MaxBytes drains the whole queue, itself included, and each
            // removed line counts as dropped. With MaxLines at zero every line is evicted at once,
            // though IsEnabled keeps that path from being reached.
            while (_lines.Count > MaxLines
                || (Interlocked.Read(ref _approxBytes) > MaxBytes && _lines.Count > 0))
            {
                var dropped = _lines.Dequeue();
                Interlocked.Add(ref _approxBytes, -dropped.Bytes);
                Interlocked.Increment(ref _totalDropped);
            }
        }
    }

    /// <summary>
    /// Keeps the size computed at append, so eviction subtracts exactly what was added.
    /// </summary>
    private readonly record struct RingLine(string Text, int Bytes);

    /// <summary>Per-category logger that funnels every formatted message
    /// to the shared provider buffer. Implements
    /// <see cref="ILogger.IsEnabled"/> against
    /// <see cref="IsCaptureEnabled"/> so a disabled provider short-
    /// circuits the entire log call without running the formatter
    /// lambda.</summary>
    private sealed class RingLogger : ILogger
    {
        private readonly RingBufferLoggerProvider owner;
        private readonly string category;

        public RingLogger(RingBufferLoggerProvider owner, string category)
        {
            this.owner = owner;
            this.category = category;
        }

        /// <summary>
        /// Scopes are not recorded.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Trace sits below Debug, so it is never captured; None is excluded as well.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            owner.IsCaptureEnabled && logLevel != LogLevel.None && logLevel >= LogLevel.Debug;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Checked before IsEnabled, so a null formatter throws even when capture is disabled.
            ArgumentNullException.ThrowIfNull(formatter);

            if (!IsEnabled(logLevel))
            {
                return;
            }

            // Trace and None are filtered out above, so the fallback tag only covers values
            // outside the named levels.
            var levelTag = logLevel switch
            {
                LogLevel.Debug => "DBUG",
                LogLevel.Information => "INFO",
                LogLevel.Warning => "WARN",
                LogLevel.Error => "FAIL",
                LogLevel.Critical => "CRIT",
                _ => "????",
            };

            // Formatting runs before Append takes the lock, so a slow formatter never blocks other
            // loggers.
            var message = formatter(state, exception);
            var now = owner._time.GetUtcNow();
            // The format string has no offset, so the "Z" suffix below marks the value as UTC.
            var stamp = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

            // The exception text starts on its own line after the message, so one entry can span
            // several lines.
            string line = exception is null
                ? string.Create(CultureInfo.InvariantCulture,
                    $"{stamp}Z [{levelTag}] {category}: {message}")
                : string.Create(CultureInfo.InvariantCulture,
                    $"{stamp}Z [{levelTag}] {category}: {message}{Environment.NewLine}{exception}");

            owner.Append(line);
        }
    }
}
