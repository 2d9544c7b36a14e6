using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CydeLix.App.Host;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using Microsoft.Web.WebView2.Core;

namespace CydeLix.App.Bridge;

/// <summary>
/// Host half of the web↔desktop protocol. Inbound requests run on the thread pool; outbound messages
/// land in a bounded, priority-aware queue and are drained by a single dispatcher pump.
/// </summary>
internal sealed class RpcBridge : IEventSink, IDisposable
{
    /// <summary>Maximum messages posted to the UI per pump iteration; the pump re-schedules itself.</summary>
    public const int BatchSize = 50;

    /// <summary>Backlog cap. Droppable progress/tick work is discarded oldest-first above it.</summary>
    public const int MaxBacklog = 500;

    private readonly RpcRouter _router;
    private readonly Dispatcher _dispatcher;
    private readonly CancellationToken _shutdown;
    private readonly OutboundQueue _queue = new(MaxBacklog);

    private CoreWebView2? _core;
    private int _pumpScheduled; // ≤1 pump queued on the dispatcher at any time
    private int _inFlight;
    private long _requests;
    /// <summary>
    /// Reused across pumps without locking; only Pump touches it, and at most one pump runs at a
    /// time on the dispatcher.
    /// </summary>
    private readonly List<string> _batch = new(BatchSize);
    private long _lastDropLogTicks; // throttles overflow warnings to ≤1 per 10 s
    private volatile bool _held; // pump parked while held
    private bool _disposed;

    public RpcBridge(RpcRouter router, Dispatcher dispatcher, CancellationToken shutdown)
    {
        _router = router;
        _dispatcher = dispatcher;
        _shutdown = shutdown;
    }

    public int InFlight => Volatile.Read(ref _inFlight);

    public long Requests => Interlocked.Read(ref _requests);

    /// <summary>Messages waiting to reach the UI (the pump posts up to <see cref="BatchSize"/> per tick).</summary>
    public int Backlog => _queue.Count;

    /// <summary>Progress/tick messages discarded to keep <see cref="Backlog"/> bounded.</summary>
    public long Dropped => _queue.Dropped;

    /// <summary>True once <see cref="Attach"/> has run.</summary>
    public bool IsAttached => _core is not null;

    /// <summary>
    /// When true the pump stops delivering to the UI (messages keep accumulating, bounded by the backlog cap).
    /// Clearing it wakes the pump immediately.
    /// </summary>
    public bool Held
    {
        get => _held;
        set
        {
            if (_held == value) return;
            _held = value;
            if (!value) SchedulePump(); // backlog accumulated while held drains now
        }
    }

    /// <summary>
    /// Invoked after any work-indicating event is published
    /// (see <see cref="Host.BackgroundActivity.IsWorkEvent"/>); other events never fire it.
    /// </summary>
    public event Action? WorkActivity;

    /// <summary>
    /// Origin allowed to invoke the host. null = every document may call the host; otherwise only
    /// documents whose source matches this origin by scheme, host and port.
    /// </summary>
    public string? TrustedOrigin { get; set; }

    /// <summary>
    /// Invoked per received web message (trusted or not), before any other handling.
    /// </summary>
    public event Action? MessageReceived;

    /// <summary>
    /// True when a web message comes from the expected document: always when
    /// <paramref name="trustedOrigin"/> is null or empty; otherwise the source URL must have
    /// the same scheme, host and port as the trusted origin. Matching by scheme/host/port rather
    /// than raw string prefix rejects look-alike hosts that merely start with the trusted host.
    /// Null/empty/unparsable sources are never trusted once an origin is set.
    /// </summary>
    internal static bool IsTrustedSource(string? source, string? trustedOrigin)
    {
        if (string.IsNullOrEmpty(trustedOrigin)) return true;
        if (string.IsNullOrEmpty(source)) return false;
        if (!Uri.TryCreate(source, UriKind.Absolute, out var got)) return false;
        // An unparsable trusted origin rejects every source.
        if (!Uri.TryCreate(trustedOrigin, UriKind.Absolute, out var want)) return false;
        return string.Equals(got.Scheme, want.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(got.Host, want.Host, StringComparison.OrdinalIgnoreCase)
               && got.Port == want.Port;
    }

    // ------------------------------------------------------------------ lifecycle

    /// <summary>Starts pumping. Must run on the dispatcher (CoreWebView2 is an STA COM object).</summary>
    public void Attach(CoreWebView2 core)
    {
        _dispatcher.VerifyAccess();
        // Unsubscribes the previous core first, so re-attaching never leaves two handlers
        // delivering the same message.
        Detach();
        _core = core;
        core.WebMessageReceived += OnWebMessageReceived;
        // Starts draining anything queued while no core was attached.
        SchedulePump();
    }

    /// <summary>Stops pumping (e.g. page navigated away). Must run on the dispatcher.</summary>
    public void Detach()
    {
        _dispatcher.VerifyAccess();
        var core = _core;
        if (core is null) return;
        try { core.WebMessageReceived -= OnWebMessageReceived; }
        catch { /* page may already be torn down */ }
        _core = null;
    }

    /// <summary>Discards queued-but-unposted messages.</summary>
    public void ClearBacklog() => _queue.Clear();

    // ------------------------------------------------------------------ inbound

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Runs before the trust check, so rejected and malformed messages also raise it.
        try { MessageReceived?.Invoke(); }
        catch (Exception ex) { Log.Warn("MessageReceived handler failed: " + ex.Message); }

        string? source = null;
        try { source = e.Source; } catch { /* unreadable source ⇒ treated as untrusted below */ }
        if (!IsTrustedSource(source, TrustedOrigin))
        {
            Log.Warn($"Ignored a web message from an untrusted document ({Truncate(source ?? "?", 120)}); only {TrustedOrigin} may call the host.");
            return;
        }

        string raw;
        try { raw = e.TryGetWebMessageAsString(); }
        catch { Log.Warn("Ignored a non-string web message (the UI must post JSON strings)."); return; }
        if (raw is null)
        {
            Log.Warn("Ignored a non-string web message (the UI must post JSON strings).");
            return;
        }

        var parsed = JsonRpc.Parse(raw);
        if (!parsed.Ok)
        {
            Log.Warn($"Ignored malformed RPC message: {parsed.Error} ({Truncate(raw, 200)})");
            // A reply is only possible when the parser recovered an id; otherwise the message is
            // dropped with just the log line.
            if (parsed.Id is { } badId)
            {
                var code = parsed.Status == JsonRpcParseStatus.ParseError
                    ? RpcErrorCodes.ParseError
                    : RpcErrorCodes.InvalidRequest;
                Post(JsonRpc.Error(badId, code, parsed.Error ?? "Malformed request."));
            }

            return;
        }

        var request = parsed.Request!;
        // Counted before Task.Run so InFlight includes work still waiting for a pool thread;
        // DispatchAsync decrements it in its finally.
        Interlocked.Increment(ref _inFlight);
        Interlocked.Increment(ref _requests);
        // Task.Run keeps router work off the UI thread, which raises this event.
        _ = Task.Run(() => DispatchAsync(request)); // fire-and-forget: errors are converted to JSON-RPC responses inside
    }

    private async Task DispatchAsync(JsonRpcRequest request)
    {
        string? response = null;
        try
        {
            object? result;
            try
            {
                result = await _router.InvokeAsync(request.Method, request.Params, _shutdown).ConfigureAwait(false);
                // Requests without an id get no response, whether they succeed or fail.
                if (request.Id is { } successId) response = JsonRpc.Result(successId, result);
            }
            catch (Exception ex)
            {
                var (code, message, data) = JsonRpc.MapException(ex, request.Method);
                if (code == RpcErrorCodes.InternalError) Log.Error("RPC " + request.Method + " failed", ex);
                else if (code != -32000) Log.Debug($"RPC {request.Method} → {code}: {message}");

                if (request.Id is { } errorId)
                {
                    // If the error data cannot be serialized, the error is resent without data so
                    // the caller still gets a reply.
                    try { response = JsonRpc.Error(errorId, code, message, data); }
                    catch (Exception serializeEx)
                    {
                        Log.Warn("Error data for " + request.Method + " could not be serialized: " + serializeEx.Message);
                        response = JsonRpc.Error(errorId, code, message);
                    }
                }
            }
        }
        finally
        {
            // Decremented before the response is queued, so InFlight can read 0 while the reply is
            // still waiting in the backlog.
            Interlocked.Decrement(ref _inFlight);
        }

        if (response is not null) Post(response); // responses are never dropped, even under overload
    }

    // ------------------------------------------------------------------ outbound

    /// <summary>Emits a push event. Safe from any thread; serialization happens on the calling thread.</summary>
    public void Publish(string eventName, object? payload)
    {
        if (_disposed) return;
        string json;
        try { json = JsonRpc.Event(eventName, payload); }
        catch (Exception ex) { Log.Warn("Event " + eventName + " could not be serialized: " + ex.Message); return; }

        // WorkActivity fires only after the event is queued. Handler exceptions are logged and
        // never reach the publisher.
        Post(json, eventName);

        // Only work-indicating events count as background activity.
        if (BackgroundActivity.IsWorkEvent(eventName))
        {
            try { WorkActivity?.Invoke(); }
            catch (Exception ex) { Log.Debug("WorkActivity handler failed: " + ex.Message); }
        }
    }

    private void Post(string json, string? eventName = null)
    {
        if (_disposed) return;

        // The queue never blocks: overflow sheds the oldest progress/tick event, while responses and
        // other events are always retained. The pump below is coalesced (≤1 per dispatcher).
        var dropped = _queue.Enqueue(json, eventName);
        if (dropped > 0)
        {
            var now = DateTime.UtcNow.Ticks;
            // Logs at most once per 10 s (100,000,000 ticks), however many items are dropped in
            // between.
            if (now - Interlocked.Read(ref _lastDropLogTicks) > TimeSpan.TicksPerSecond * 10)
            {
                Interlocked.Exchange(ref _lastDropLogTicks, now);
                Log.Warn($"UI message backlog exceeded {MaxBacklog}; dropping oldest progress/tick events (total dropped: {_queue.Dropped}).");
            }
        }

        SchedulePump();
    }

    private void SchedulePump()
    {
        // At most one pump *scheduled* at any moment (queued on the dispatcher or executing).
        if (Interlocked.CompareExchange(ref _pumpScheduled, 1, 0) != 0) return;
        try
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)Pump);
        }
        catch (Exception ex)
        {
            // Resets the flag so a later Post can schedule again; otherwise it would stay 1 and no
            // pump would ever run.
            Interlocked.Exchange(ref _pumpScheduled, 0);
            Log.Warn("UI pump could not be scheduled: " + ex.Message);
        }
    }

    private void Pump()
    {
        // Cleared before the early return, so a later Post, Attach or Held = false can schedule
        // the next pump.
        Interlocked.Exchange(ref _pumpScheduled, 0);
        var core = _core;
        if (core is null || _disposed || _held) return; // items stay queued (bounded) until attached/unheld

        _batch.Clear();
        // At most BatchSize items per dispatcher turn, so other UI work runs between batches; the
        // re-schedule below continues the drain.
        _queue.Drain(_batch, BatchSize);

        foreach (var json in _batch)
        {
            try { core.PostWebMessageAsString(json); }
            catch (Exception ex) { Log.Warn("Message could not be posted to the UI: " + ex.Message); break; }
        }

        _batch.Clear();
        if (_queue.Count > 0) SchedulePump();
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Detach verifies dispatcher access, so it only runs when Dispose is called on the
        // dispatcher thread.
        if (_dispatcher.CheckAccess()) Detach();
        _queue.Clear();
    }
}
