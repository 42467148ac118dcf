/*
 * Writes log lines from any number of category loggers into one UTF-8 file, which is created in
 * the given directory and named by the UTC start time to the second. The provider owns one
 * auto-flushing writer and one lock. It passes both to every logger it creates, so lines from all
 * categories go into the same file one at a time. Dispose closes the shared writer for all
 * loggers.
 */
using Microsoft.Extensions.Logging;

namespace Garneno.App.Logging;

sealed class FileLoggerProvider : ILoggerProvider, IFlushableLoggerProvider
{
    private readonly StreamWriter _writer;
    /// <summary>
    /// Shared with every FileLogger so that writes and Flush never overlap on the writer.
    /// </summary>
    private readonly object _lock = new();

    public FileLoggerProvider(string logDirectory)
    {
        Directory.CreateDirectory(logDirectory);
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var path = Path.Combine(logDirectory, $"garneno-{stamp}.log");
        // append: false truncates any existing file at this path, and AutoFlush sends each
        // WriteLine to the file as it is written.
        _writer = new StreamWriter(path, append: false, encoding: System.Text.Encoding.UTF8)
        {
            AutoFlush = true
        };
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, _writer, _lock);

    public void Flush()
    {
        lock (_lock)
            _writer.Flush();
    }

    public void Dispose() => _writer.Dispose();

    sealed class FileLogger : ILogger
    {
        private readonly string _category;
        private readonly StreamWriter _writer;
        private readonly object _writeLock;

        public FileLogger(string category, StreamWriter writer, object writeLock)
        {
            _category = category;
            _writer = writer;
            _writeLock = writeLock;
        }

        /// <summary>
        /// Every call returns the same do-nothing scope, so scope state is never written.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => NullScope.Instance;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // Every label is four characters wide so the category column lines up, and a value
            // outside the defined levels prints as "????".
            var levelLabel = logLevel switch
            {
                LogLevel.Trace       => "TRCE",
                LogLevel.Debug       => "DBUG",
                LogLevel.Information => "INFO",
                LogLevel.Warning     => "WARN",
                LogLevel.Error       => "FAIL",
                LogLevel.Critical    => "CRIT",
                _                    => "????"
            };
            var msg = formatter(state, exception);
            var stamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            var line = $"{stamp}Z [{levelLabel}] {_category}: {msg}";
            // Holding the lock across both writes keeps an exception's text directly under its
            // message line.
            lock (_writeLock)
            {
                _writer.WriteLine(line);
                if (exception is not null) _writer.WriteLine(exception);
            }
        }
    }

    sealed class NullScope : IDisposable
    {
        private NullScope() { }
        public static readonly NullScope Instance = new();
        public void Dispose() { }
    }
}
