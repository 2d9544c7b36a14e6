using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.AutoBeast.Infrastructure;

/// <summary>Buffers one or more named events so a caller can await a match that may arrive
/// before or after the await begins. Dispose unsubscribes.</summary>
public sealed class EventCapture : IDisposable
{
    /// <summary>
    /// The capture subscribes in the constructor and must be disposed, or the router keeps calling
    /// OnEvent for the router's lifetime.
    /// </summary>
    private readonly RpcRouter _router;
    private readonly HashSet<string> _names;
    private readonly List<(string Name, JsonElement Payload)> _buffer = [];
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
        if (!_names.Contains(name)) return;
        JsonElement json;
        // A JsonElement is cloned so the buffered copy outlives the document it came from; a
        // payload that fails to convert is logged and dropped.
        try { json = payload is JsonElement element ? element.Clone() : RpcJson.ToElement(payload); }
        catch (Exception ex) { Log.Warn($"Event {name} could not be captured: {ex.Message}"); return; }
        lock (_gate)
        {
            // Checked under the lock, so once Dispose has taken it no event can still be added.
            if (_disposed) return;   // a late delivery no longer flows into this phase
            _buffer.Add((name, json));
            // Capped at 256 entries; the oldest is dropped first, so an unmatched flood can push
            // out an event a later wait wanted.
            if (_buffer.Count > 256) _buffer.RemoveAt(0);   // bounded; never unbounded growth
            // Wakes every current waiter, which then rescans the buffer; a signal already completed
            // is left as it is.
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
                // The buffer is scanned before waiting, so an event that arrived before the call
                // is still found; the first match is removed so it is consumed once.
                var index = _buffer.FindIndex(e => match(e.Name, e.Payload));
                if (index >= 0) { var hit = _buffer[index]; _buffer.RemoveAt(index); return hit; }
                // A fresh signal once the last one fired, shared by every waiter meanwhile;
                // continuations run asynchronously so a waiter does not resume inside OnEvent
                // while the lock is held.
                if (_signal is null || _signal.Task.IsCompleted)
                    _signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                signal = _signal;
            }
            // One deadline spans every pass, so repeated non-matching events cannot extend the
            // total wait beyond the timeout.
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) throw new TimeoutException($"Timed out waiting for {string.Join("/", _names)}");
            await signal.Task.WaitAsync(remaining, ct).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        // Set before unsubscribing so a delivery already inside OnEvent stops buffering.
        lock (_gate) _disposed = true;   // deliveries mid-flight see this and stop buffering
        _router.EventEmitted -= OnEvent;
    }
}

public static class RouterExtensions
{
    /// <summary>Best-effort invocation: null if the method is absent or fails.</summary>
    public static async Task<T?> TryInvokeAsync<T>(this RpcRouter router, string method, object? @params, TimeSpan timeout, CancellationToken ct = default)
    {
        // An unregistered method returns default without being called.
        if (!router.Has(method)) return default;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            // The timeout both cancels the call's token and bounds the await, in case the call
            // does not honour cancellation.
            return await router.InvokeAsync<T>(method, @params, cts.Token).WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { Log.Debug($"Best-effort call {method} unavailable: {ex.Message}"); return default; }
    }

    /// <summary>Sends a cancel request, waiting at most five seconds; failures are only logged.</summary>
    public static async Task CancelQuietlyAsync(this RpcRouter router, string method, object? @params)
    {
        if (!router.Has(method)) return;
        // Not tied to any caller token, so the cancel request is still sent while the run itself
        // is being cancelled.
        try { await router.InvokeAsync<object>(method, @params, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (Exception ex) { Log.Debug($"{method} could not be sent: {ex.Message}"); }
    }
}

internal static class JsonUtil
{
    /// <summary>
    /// Null unless el is an object holding a string property of that name; a number or null value
    /// also gives null.
    /// </summary>
    public static string? GetString(JsonElement el, string name)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;
}
