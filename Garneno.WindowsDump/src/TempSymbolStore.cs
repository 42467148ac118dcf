using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Garneno.WindowsDump;

/// <summary>
/// Temporary symbol cache backed by a unique directory under the OS temp folder.
/// </summary>
public sealed partial class TempSymbolStore : ISymbolStore
{
    /// <summary>Microsoft public symbol server base URL.</summary>
    public const string MsdlServer = "https://msdl.microsoft.com/download/symbols";

    private readonly bool _cleanOnExit;
    private readonly ILogger<TempSymbolStore> _logger;
    private bool _disposed;

    /// <summary>
    /// Initializes a temporary cache under a unique directory in the user's temp folder.
    /// </summary>
    /// <param name="options">Symbol store options including clean and override settings.</param>
    /// <param name="logger">Logger for non-fatal cleanup failures.</param>
    public TempSymbolStore(SymbolStoreOptions options, ILogger<TempSymbolStore> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
        _cleanOnExit = options.CleanOnExit;
        // A new GUID per instance keeps concurrent sessions from sharing or deleting each other's
        // cache.
        TempDirectory = Path.Combine(
            Path.GetTempPath(),
            string.Create(CultureInfo.InvariantCulture, $"garneno-symbols-{Guid.NewGuid():N}"));
        Directory.CreateDirectory(TempDirectory);

        // A non-blank override replaces the temp cache path entirely; the directory is still
        // created and still deleted on cleanup.
        SymbolPathValue = string.IsNullOrWhiteSpace(options.SymbolPathOverride)
            ? string.Create(CultureInfo.InvariantCulture, $"srv*{TempDirectory}*{MsdlServer}")
            : options.SymbolPathOverride;
    }

    /// <summary>Full <c>_NT_SYMBOL_PATH</c> value, either the override or the temp cache with MSDL.</summary>
    public string SymbolPathValue { get; }

    /// <summary>Per-session temporary directory created beneath the OS temp folder.</summary>
    public string TempDirectory { get; }

    /// <inheritdoc />
    public Task CleanAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        DeleteTempDirectory();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Repeat disposal is a no-op, so the directory is deleted at most once through this path.
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }

        _disposed = true;
        // CleanAsync deletes regardless of this flag; only disposal honours CleanOnExit.
        if (_cleanOnExit)
        {
            DeleteTempDirectory();
        }

        return ValueTask.CompletedTask;
    }

    private void DeleteTempDirectory()
    {
        if (!Directory.Exists(TempDirectory))
        {
            return;
        }

        // Delete failures are logged and swallowed so cleanup never throws from disposal; other
        // exception types still propagate.
        try
        {
            Directory.Delete(TempDirectory, recursive: true);
        }
        catch (IOException exception)
        {
            LogCleanupFailed(TempDirectory, exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            LogCleanupFailed(TempDirectory, exception);
        }
    }

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Failed to delete symbol scratch directory '{TempDirectory}'; leaving it for the OS temp cleaner.")]
    private partial void LogCleanupFailed(string tempDirectory, Exception exception);
}
