/*
 * Buffers named router events so a caller can await one that matches a predicate, even if it fired
 * before the wait began. The constructor subscribes OnEvent to the router. Each captured payload
 * becomes a JsonElement and is appended under _gate. WaitAsync scans that same buffer under the
 * lock and removes the first match. A shared TaskCompletionSource acts as the wake-up: OnEvent
 * completes it and WaitAsync replaces it once it has completed. Dispose stops further capture and
 * unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Insights;

public sealed class EventCapture : IDisposable
{
    private readonly RpcRouter _router;
    private readonly HashSet<string> _names;
    private readonly List<(string Name, JsonElement Payload)> _buffer = new();
    private readonly object _gate = new();
    private TaskCompletionSource<bool>? _signal;
    private bool _disposed;

    public EventCapture(RpcRouter router, params string[] names)
    {
        _router = router;
        _names = new HashSet<string>(names, StringComparer.Ordinal);
        _router.EventEmitted += OnEvent;
    }

    private void OnEvent(string name, object? payload)
    {
        if (!_names.Contains(name))
        {
            return;
        }

        JsonElement element;

        try
        {
            // Cloning detaches the element from its parent JsonDocument, so it stays readable
            // after that document is disposed.
            element = payload is JsonElement je ? je.Clone() : RpcJson.ToElement(payload);
        }
        catch (Exception ex)
        {
            Log.Warn($"Event {name} could not be captured: {ex.Message}");
            return;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _buffer.Add((name, element));

            // Caps the buffer at 256 entries by dropping the oldest, so the 257th event evicts the
            // first unclaimed one.
            if (_buffer.Count > 256)
            {
                _buffer.RemoveAt(0);
            }

            // Wakes every current waiter; a waiter that finds no match rescans after being
            // woken.
            _signal?.TrySetResult(true);
        }
    }

    public async Task<(string Name, JsonElement Payload)> WaitAsync(
        Func<string, JsonElement, bool> match, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;

        while (true)
        {
            TaskCompletionSource<bool> signal;

            lock (_gate)
            {
                var idx = _buffer.FindIndex(e => match(e.Name, e.Payload));

                if (idx >= 0)
                {
                    var hit = _buffer[idx];
                    _buffer.RemoveAt(idx);
                    return hit;
                }

                // A completed signal has already fired, so a fresh one is needed; otherwise the
                // next await would return at once and the loop would spin.
                if (_signal == null || _signal.Task.IsCompleted)
                {
                    _signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                signal = _signal;
            }

            var remaining = deadline - DateTime.UtcNow;

            if (remaining <= TimeSpan.Zero)
            {
                throw new TimeoutException("Timed out waiting for " + string.Join("/", _names));
            }

            await signal.Task.WaitAsync(remaining, ct).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }

        _router.EventEmitted -= OnEvent;
    }
}
