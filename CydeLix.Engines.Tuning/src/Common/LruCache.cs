namespace CydeLix.Engines.Tuning.Common;

/// <summary>
/// A small thread-safe cache holding at most <c>capacity</c> entries, each good for <c>ttl</c>;
/// the least recently used entry is dropped first when the cache is full.
/// </summary>
public sealed class LruCache<TKey, TValue> where TKey : notnull
{
    private readonly int _capacity;
    private readonly TimeSpan _ttl;
    private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime ExpiresUtc)>> _map;
    private readonly LinkedList<(TKey Key, TValue Value, DateTime ExpiresUtc)> _order = new();

    public LruCache(int capacity, TimeSpan ttl, IEqualityComparer<TKey>? comparer = null)
    {
        _capacity = Math.Max(1, capacity);
        _ttl = ttl;
        _map = new(comparer);
    }

    public bool TryGet(TKey key, out TValue value)
    {
        lock (_order)
        {
            if (_map.TryGetValue(key, out var node))
            {
                if (node.Value.ExpiresUtc > DateTime.UtcNow)
                {
                    _order.Remove(node);
                    _order.AddFirst(node);
                    value = node.Value.Value;
                    return true;
                }
                // An expired entry is dropped on the read that finds it.
                _order.Remove(node);
                _map.Remove(key);
            }
        }
        value = default!;
        return false;
    }

    public void Set(TKey key, TValue value)
    {
        lock (_order)
        {
            if (_map.TryGetValue(key, out var old)) _order.Remove(old);
            _map[key] = _order.AddFirst((key, value, DateTime.UtcNow + _ttl));
            while (_map.Count > _capacity && _order.Last is { } last)
            {
                _order.RemoveLast();
                _map.Remove(last.Value.Key);
            }
        }
    }
}
