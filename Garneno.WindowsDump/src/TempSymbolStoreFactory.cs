using Microsoft.Extensions.Logging;

namespace Garneno.WindowsDump;

/// <summary>
/// Creates temporary symbol stores backed by a unique temp directory per analysis session.
/// </summary>
public sealed class TempSymbolStoreFactory : ISymbolStoreFactory
{
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Initializes the factory with application-wide logging.
    /// </summary>
    /// <param name="loggerFactory">Factory used to create store-specific loggers.</param>
    public TempSymbolStoreFactory(ILoggerFactory loggerFactory)
    {
        // The null check runs at construction so a missing logger factory fails at resolution, not
        // on first Create.
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <inheritdoc />
    public ISymbolStore Create(SymbolStoreOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Each call creates a new store with its own directory; the caller owns it and must
        // dispose it.
        return new TempSymbolStore(options, _loggerFactory.CreateLogger<TempSymbolStore>());
    }
}
