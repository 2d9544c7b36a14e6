using System;
using System.Collections.Generic;
using System.Threading;

namespace CydeLix.App.Bridge;

/// <summary>
/// Bounded, priority-aware outbound queue for WebView2 messages. One item per event/response.
/// (1) enqueue is non-blocking (a short lock) and immediately returns;
/// (2) when the backlog overflows, the oldest *droppable* item — a periodic report or progress
///     snapshot — is discarded;
/// (3) request responses and all other events are never dropped.
/// </summary>
internal sealed class OutboundQueue
{
    private readonly record struct Item(string Json, string? EventName);
    private readonly LinkedList<Item> _items = new();
    private readonly object _gate = new();
    private long _dropped;

    public OutboundQueue(int maxBacklog = 500)
    {
        // A zero or negative cap becomes 1, so the overflow check in Enqueue always has a positive
        // bound.
        MaxBacklog = Math.Max(1, maxBacklog);
    }

    public int MaxBacklog { get; }

    public int Count { get { lock (_gate) return _items.Count; } }

    public long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>True for high-frequency, lossy-to-drop events.</summary>
    public static bool IsDroppable(string? eventName)
    {
        if (eventName is null) return false;
        // Exact names first: monitor.tick and job.progress are snapshot cadences.
        if (eventName == "monitor.tick" || eventName == "job.progress") return true;
        // Never drop app.* events.
        if (eventName.StartsWith("app.", StringComparison.Ordinal)) return false;
        // "app." is tested before the suffix, so "app.progress" is kept while "scan.progress" is
        // droppable; "monitor.tick" and "job.progress" are always droppable.
        return eventName.EndsWith(".progress", StringComparison.Ordinal);
    }

    /// <summary>Non-blocking. Returns the number of items dropped to stay within the backlog cap.</summary>
    public int Enqueue(string json, string? eventName)
    {
        lock (_gate)
        {
            // The new item is added before the cap check, so if it is the only droppable entry, it
            // is the one removed.
            _items.AddLast(new Item(json, eventName));
            // At most one item is removed per call. When nothing is droppable, the count stays
            // above MaxBacklog.
            if (_items.Count <= MaxBacklog) return 0;

            var dropped = 0;
            for (var node = _items.First; node is not null; node = node.Next)
            {
                if (!IsDroppable(node.Value.EventName)) continue;
                _items.Remove(node);
                Interlocked.Increment(ref _dropped);
                dropped++;
                break; // drop the oldest droppable item only
            }

            return dropped;
        }
    }

    /// <summary>Moves up to <paramref name="max"/> queued JSON strings into <paramref name="batch"/>.</summary>
    public int Drain(List<string> batch, int max)
    {
        lock (_gate)
        {
            var taken = 0;
            // A max of zero or less takes nothing and returns 0.
            while (taken < max)
            {
                var first = _items.First;
                if (first is null) break;
                batch.Add(first.Value.Json);
                _items.RemoveFirst();
                taken++;
            }

            return taken;
        }
    }

    /// <summary>Discards the whole backlog.</summary>
    public void Clear()
    {
        lock (_gate) _items.Clear();
    }
}
