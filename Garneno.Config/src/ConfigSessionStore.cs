/*
 * Keeps an ordered set of loaded config sources, keyed by Id, and publishes them as one array.
 * Writers copy and swap that array under a lock, while readers take it with a volatile read.
 * Register, Close and Reset each build a new array, publish it, then raise Changed after leaving
 * the lock. Get, FindNode, Count and TotalBytes each work on whichever array they read. A
 * published array is never modified afterwards, so a snapshot stays consistent while writes
 * continue.
 */
namespace Garneno.Config;

/// <summary>
/// Thread-safe ordered store for loaded config sources (multi-session, spec §5.16).
/// Writes replace the published array atomically; readers snapshot without locking.
/// </summary>
public sealed class ConfigSessionStore : IConfigSessionStore, IConfigMemoryAccounting
{
    /// <summary>
    /// Serializes writers only; no reader takes it.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Starts as an empty array so readers never see null; it is only ever replaced as a whole,
    /// never written into.
    /// </summary>
    private ConfigSource[] _sources = [];

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public IReadOnlyList<ConfigSource> Sources =>
        Volatile.Read(ref _sources);

    /// <inheritdoc />
    public int Count => Volatile.Read(ref _sources).Length;

    /// <inheritdoc />
    public long TotalBytes
    {
        get
        {
            // Sums over a single snapshot, so a concurrent write cannot mix sources from two
            // different arrays into the total.
            long total = 0;
            foreach (ConfigSource source in Volatile.Read(ref _sources))
                total += source.EstimatedMemoryBytes;
            return total;
        }
    }

    /// <inheritdoc />
    public int SourceCount => Count;

    /// <inheritdoc />
    public void Register(ConfigSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        using (_gate.EnterScope())
        {
            // A plain read is enough here because only the lock holder ever writes the field.
            ConfigSource[] current = _sources;
            int index = IndexOf(current, source.Id);
            ConfigSource[] updated;
            // An existing Id is replaced in its own slot so the order is kept; a new Id is
            // appended at the end.
            if (index >= 0)
            {
                updated = (ConfigSource[])current.Clone();
                updated[index] = source;
            }
            else
            {
                updated = new ConfigSource[current.Length + 1];
                Array.Copy(current, updated, current.Length);
                updated[current.Length] = source;
            }

            Volatile.Write(ref _sources, updated);
        }

        // Raised after the lock is released, so handlers run without holding the gate and do not
        // hold up other writers.
        RaiseChanged();
    }

    /// <inheritdoc />
    public bool Close(Guid id)
    {
        bool removed;
        using (_gate.EnterScope())
        {
            ConfigSource[] current = _sources;
            int index = IndexOf(current, id);
            if (index < 0)
                return false;

            // Example: removing index 1 of [A, B, C] copies A, then copies C into slot 1, giving
            // [A, C].
            ConfigSource[] updated = new ConfigSource[current.Length - 1];
            Array.Copy(current, 0, updated, 0, index);
            Array.Copy(current, index + 1, updated, index, current.Length - index - 1);
            Volatile.Write(ref _sources, updated);
            removed = true;
        }

        if (removed)
            RaiseChanged();
        return removed;
    }

    /// <inheritdoc />
    public void Reset()
    {
        bool hadSources;
        using (_gate.EnterScope())
        {
            // Changed fires only if something was actually removed; resetting an empty store
            // raises nothing.
            hadSources = _sources.Length > 0;
            Volatile.Write(ref _sources, []);
        }

        if (hadSources)
            RaiseChanged();
    }

    /// <inheritdoc />
    public ConfigSource? Get(Guid id)
    {
        ConfigSource[] snapshot = Volatile.Read(ref _sources);
        int index = IndexOf(snapshot, id);
        return index < 0 ? null : snapshot[index];
    }

    /// <inheritdoc />
    public ConfigNode? FindNode(Guid sourceId, ConfigNodePath path)
    {
        ArgumentNullException.ThrowIfNull(path);
        ConfigSource? source = Get(sourceId);
        return source?.Document.FindNode(path);
    }

    /// <summary>
    /// Linear scan returning the first match; Register keeps Ids unique because it replaces a match
    /// instead of appending a duplicate.
    /// </summary>
    private static int IndexOf(ConfigSource[] sources, Guid id)
    {
        for (int i = 0; i < sources.Length; i++)
        {
            if (sources[i].Id == id)
                return i;
        }

        return -1;
    }

    private void RaiseChanged() =>
        Changed?.Invoke(this, EventArgs.Empty);
}
