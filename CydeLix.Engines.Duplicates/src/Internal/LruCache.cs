using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Engines.Duplicates.Internal;

/// <summary>
/// A fixed-capacity recency buffer: <see cref="Set"/> and <see cref="TryGet"/> move a key to the
/// front, and <see cref="Set"/> evicts from the back once the capacity is exceeded. Every
/// operation holds one lock, so keys, order and count never disagree for a concurrent reader.
/// </summary>
/// <remarks>
/// Eviction can be vetoed through the pin predicate: a pinned item stays put and the trim moves
/// on to the next one behind it. The eviction callback runs after the lock is released, once per
/// evicted value.
/// </remarks>
internal sealed class LruCache<TKey, TValue> where TKey : notnull
{
    private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value)>> _map;
    private readonly LinkedList<(TKey Key, TValue Value)> _order = new();
    private readonly Func<TValue, bool> _isPinned;
    private readonly Action<TValue>? _onEvict;
    private readonly object _gate = new();

    public LruCache(int capacity, Func<TValue, bool>? isPinned = null, Action<TValue>? onEvict = null,
        IEqualityComparer<TKey>? comparer = null)
    {
        // A capacity of zero or less is raised to 1, so Set always keeps at least the newest item.
        Capacity = Math.Max(1, capacity);
        _isPinned = isPinned ?? (_ => false);
        _onEvict = onEvict;
        _map = new Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value)>>(comparer);
    }

    public int Capacity { get; }

    public int Count { get { lock (_gate) { return _map.Count; } } }

    /// <summary>Values front-to-back — freshest first.</summary>
    public IReadOnlyList<TValue> Values { get { lock (_gate) return _order.Select(n => n.Value).ToArray(); } }

    /// <summary>Stores the value under the key, displacing an existing slot and evicting any
    /// overflow from the back.</summary>
    public void Set(TKey key, TValue value)
    {
        List<TValue>? evicted = null;
        lock (_gate)
        {
            // Replacing a key discards the old value without calling onEvict.
            if (_map.TryGetValue(key, out var existing)) { _order.Remove(existing); _map.Remove(key); }
            var node = new LinkedListNode<(TKey, TValue)>((key, value));
            _order.AddFirst(node);
            _map[key] = node;
            evicted = TrimLocked();
        }
        // Callbacks run outside the lock, so onEvict can call back into the cache without
        // deadlocking.
        if (evicted is not null && _onEvict is not null)
            foreach (var v in evicted) _onEvict(v);
    }

    /// <summary>Looks the key up and, on a hit, promotes it to the front.</summary>
    public bool TryGet(TKey key, out TValue value)
    {
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var node))
            {
                _order.Remove(node);
                _order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
        }
        value = default!;
        return false;
    }

    /// <summary>Removes the key WITHOUT invoking <c>onEvict</c> — it is an invalidation, not an
    /// eviction, and the caller owns the value's fate.</summary>
    public bool Remove(TKey key)
    {
        lock (_gate)
        {
            if (!_map.TryGetValue(key, out var node)) return false;
            _order.Remove(node);
            return _map.Remove(key);
        }
    }

    /// <returns>Evicted values, or null.</returns>
    private List<TValue>? TrimLocked()
    {
        List<TValue>? evicted = null;
        // Walk from the back; a pinned victim is skipped, never displaced.
        var node = _order.Last;
        // If every item behind the front is pinned, the walk ends with Count still above Capacity,
        // so the cache can stay oversized.
        while (_order.Count > Capacity && node is not null && node != _order.First)
        {
            // The previous node is captured before removal, since a removed node's Previous
            // becomes null.
            var candidate = node.Previous;
            if (!_isPinned(node.Value.Value))
            {
                _order.Remove(node);
                _map.Remove(node.Value.Key);
                (evicted ??= new List<TValue>()).Add(node.Value.Value);
            }
            node = candidate;
        }
        return evicted;
    }
}
