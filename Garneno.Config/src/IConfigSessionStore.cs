namespace Garneno.Config;

/// <summary>
/// Read-only byte accounting for the sources a session holds, used by the session memory budget.
/// </summary>
public interface IConfigMemoryAccounting
{
    /// <summary>Sum of every held source's byte length (ConfigSource.ByteLength): file size, not resident bytes.</summary>
    long TotalBytes { get; }

    /// <summary>Number of held sources.</summary>
    int SourceCount { get; }
}

/// <summary>
/// Holds N parsed sources for one browser session, plus byte accounting for the session memory
/// budget and a navigation seam (FindNode) that resolves a source id and node path into a live
/// node.
/// </summary>
public interface IConfigSessionStore : IConfigMemoryAccounting
{
    /// <summary>The sources held in this session.</summary>
    IReadOnlyList<ConfigSource> Sources { get; }

    /// <summary>
    /// Count of held sources; sits next to SourceCount from the accounting interface.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Raised when the held set changes through Register, Close or Reset; the sender and args carry
    /// no detail, so handlers re-read Sources.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>Adds a parsed source.</summary>
    void Register(ConfigSource source);

    /// <summary>Closes one source, releasing its tree for GC; returns false if the id was unknown.</summary>
    bool Close(Guid id);

    /// <summary>Closes all sources: the session ends.</summary>
    void Reset();

    /// <summary>Returns the source with this id, or null if unknown.</summary>
    ConfigSource? Get(Guid id);

    /// <summary>
    /// Resolves a node path within the held source with the given id, or returns null when no
    /// such node is held.
    /// </summary>
    ConfigNode? FindNode(Guid sourceId, ConfigNodePath path);
}
