using System.IO;
using System.Text;
using Garneno.Privacy;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Logging;

/// <summary>
/// Privacy-aware sibling of <see cref="FileLoggerProvider"/>.
/// Runs every formatted log line through
/// <see cref="Garneno.Privacy.ITokenizationService.Tokenize(string, TokenizationPolicy, TokenMap, CancellationToken)"/>
/// BEFORE writing, so host names, IPs, SIDs, emails, AWS access-key IDs, and
/// operator-selected secret values are replaced with stable per-session
/// <c>[REDACTED-&lt;KIND&gt;-NNN]</c> placeholders. Identical input values
/// across log lines and entries reuse the same placeholder via the shared
/// <see cref="TokenMap"/> captured at construction.
///
/// <para>
/// Source extraction artifacts (privilege-log rows, support-bundle entries)
/// remain unredacted on disk: the upstream <see cref="PrivilegeLogImporter"/>
/// and <see cref="TsfImporter"/> only read those file bytes. This provider
/// only rewrites log lines emitted to the application's log directory after
/// the scrub seam lands.
/// </para>
/// </summary>
sealed class ScrubbingFileLoggerProvider : ILoggerProvider, IFlushableLoggerProvider
{
    private readonly StreamWriter _writer;
    private readonly object _writeLock = new();
    private readonly ITokenizationService _tokens;
    private readonly TokenizationPolicy _policy;

    /// <summary>
    /// Builds a new provider writing to
    /// <c>{logDirectory}/garneno-{yyyyMMdd-HHmmss}.log</c>. Each
    /// <see cref="CreateLogger(string)"/> call shares the provider's
    /// <see cref="TokenMap"/> so identical PII values produce identical
    /// placeholders across the whole log file and across log categories.
    /// </summary>
    public ScrubbingFileLoggerProvider(
        string logDirectory,
        ITokenizationService tokens,
        TokenizationPolicy policy,
        string? fileNameOverride = null)
    {
        // All three checks run before the directory or file is touched, so a bad argument leaves
        // nothing created on disk.
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(policy);

        Directory.CreateDirectory(logDirectory);
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // An override replaces the whole name, timestamp and extension included. Without one, two
        // providers started in the same second share a file name and the second truncates it.
        var fileName = fileNameOverride ?? $"garneno-{stamp}.log";
        var path = Path.Combine(logDirectory, fileName);
        _writer = new StreamWriter(path, append: false, encoding: Encoding.UTF8)
        {
            AutoFlush = true
        };

        _tokens = tokens;
        _policy = policy;
        // A fresh map per provider means placeholder numbering restarts only when a new provider
        // is built.
        SharedMap = new TokenMap();
    }

    /// <summary>
    /// Per-session token registry shared across every logger produced by this
    /// provider. Cold-restart this provider via <see cref="Dispose"/> +
    /// re-construction (or a fresh <see cref="TokenMap"/>) to reset the
    /// placeholder space.
    /// </summary>
    public TokenMap SharedMap { get; }

    /// <summary>
    /// Loggers get the provider's writer, lock, policy and map by reference, so placeholders stay
    /// consistent across categories.
    /// </summary>
    public ILogger CreateLogger(string categoryName)
        => new ScrubbingFileLogger(categoryName, _writer, _writeLock, _tokens, _policy, SharedMap);

    /// <summary>
    /// Forces any buffered log lines to disk without disposing the writer.
    /// Caller (e.g. <see cref="Garneno.App.Commands.AppCommandBus.RestartAsync"/>)
    /// can flush before tearing down the host so the next session's fresh
    /// provider sees a consistent log layout.
    /// </summary>
    public void Flush()
    {
        // AutoFlush already writes on every line. This lock only keeps an explicit flush from
        // running in the middle of a logger's write.
        lock (_writeLock)
            _writer.Flush();
    }

    public void Dispose() => _writer.Dispose();

    sealed class ScrubbingFileLogger : ILogger
    {
        private readonly string _category;
        private readonly StreamWriter _writer;
        private readonly object _writeLock;
        private readonly ITokenizationService _tokens;
        private readonly TokenizationPolicy _policy;
        private readonly TokenMap _sharedMap;

        public ScrubbingFileLogger(
            string category,
            StreamWriter writer,
            object writeLock,
            ITokenizationService tokens,
            TokenizationPolicy policy,
            TokenMap sharedMap)
        {
            _category = category;
            _writer = writer;
            _writeLock = writeLock;
            _tokens = tokens;
            _policy = policy;
            _sharedMap = sharedMap;
        }

        /// <summary>
        /// Scopes are dropped. Returning null is allowed by the ILogger signature.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // This throws on a null formatter even when the level would be ignored.
            ArgumentNullException.ThrowIfNull(formatter);
            if (!IsEnabled(logLevel)) return;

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

            var rawMessage = formatter(state, exception);

            // Scrub message + exception independently. The exception's
            // ToString() frequently echoes file paths (including TempPath
            // extraction trees) and operator workspace paths.
            var message = ScrubSafelyImpl(_tokens, _policy, _sharedMap, rawMessage);
            // Both texts go through the same map, so a value seen in the message and in the stack
            // trace gets the same placeholder.
            var exText = exception is null ? null : ScrubSafelyImpl(_tokens, _policy, _sharedMap, exception.ToString());

            var stamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            var line = $"{stamp}Z [{levelLabel}] {_category}: {message}";

            // Scrubbing has already finished here, so only the two writes are serialized. They
            // stay adjacent in the file.
            lock (_writeLock)
            {
                _writer.WriteLine(line);
                if (exText is not null) _writer.WriteLine(exText);
            }
        }

        /// <summary>
        /// Wraps the per-line scrub call so a tokenizer exception never
        /// blocks the log line from being written. On failure the line is
        /// emitted with a terse "[REDACTED-scrub-error: {ExceptionType}]"
        /// placeholder instead of the raw input — fail-safe stance: a bug in
        /// the scrubber must NOT result in PII leaking by default.
        /// OperationCanceledException is propagated to preserve caller
        /// cancellation semantics.
        /// </summary>
        private static string ScrubSafelyImpl(
            ITokenizationService tokens,
            TokenizationPolicy policy,
            TokenMap sharedMap,
            string raw)
        {
            try
            {
                // CancellationToken.None is passed, so an OperationCanceledException can only come
                // from inside the tokenizer itself. It propagates out of Log and the line is not
                // written.
                return tokens.Tokenize(raw, policy, sharedMap, CancellationToken.None).Content;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the exception type name is emitted, never its message. The message could
                // echo the raw input being scrubbed.
                return $"[REDACTED-scrub-error: {ex.GetType().Name}]";
            }
        }
    }
}
