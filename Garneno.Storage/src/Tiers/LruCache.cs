/*
 * Keeps at most a fixed number of entries, with a linked list ordered from most to least recently
 * used and a dictionary mapping each key to its list node. Every member takes the same lock, so
 * reordering and eviction stay consistent across threads.
 */
using System.Threading;

namespace Garneno.Storage.Tiers;

/// <summary>
/// Thread-safe fixed-capacity LRU cache. Lock protects a dictionary + linked list.
/// </summary>
internal sealed class LruCache<TKey, TValue> where TKey : notnull
{
    private readonly int _maxCount;
    private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _map;
    private readonly LinkedList<KeyValuePair<TKey, TValue>> _list = new();
    private readonly Lock _lock = new();

    public LruCache(int maxCount)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxCount, 1);
        _maxCount = maxCount;
        _map = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(maxCount);
    }

    public int Count
    {
        get
        {
            using var _ = _lock.EnterScope();
            return _map.Count;
        }
    }

    public bool TryGet(TKey key, out TValue value)
    {
        using var _ = _lock.EnterScope();
        if (_map.TryGetValue(key, out var node))
        {
            // A hit moves the node to the front, so reads also protect an entry from eviction.
            _list.Remove(node);
            _list.AddFirst(node);
            value = node.Value.Value;
            return true;
        }

        value = default!;
        return false;
    }

    public void Set(TKey key, TValue value)
    {
        using var _ = _lock.EnterScope();
        // Replacing an existing key never evicts, because the count does not grow.
        if (_map.TryGetValue(key, out var existing))
        {
            _list.Remove(existing);
            _map.Remove(key);
        }
        else if (_map.Count >= _maxCount)
        {
            // The tail is least recently used: with capacity 2, Set(a), Set(b), TryGet(a), then
            // Set(c) evicts b.
            var last = _list.Last;
            if (last is not null)
            {
                _list.RemoveLast();
                _map.Remove(last.Value.Key);
            }
        }

        var node = new LinkedListNode<KeyValuePair<TKey, TValue>>(new KeyValuePair<TKey, TValue>(key, value));
        _list.AddFirst(node);
        _map[key] = node;
    }
}
