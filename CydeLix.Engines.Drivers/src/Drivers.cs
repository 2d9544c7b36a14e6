/*
 * Defines the records that carry known driver updates and the outcome of a check, plus a
 * lock-guarded cache that shares one background task until it expires or fails.
 */
using CydeLix.Core;
using CydeLix.Core.Logging;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Drivers;

public sealed record KnownUpdate
{
    public string Title { get; init; } = "";
    public string? Provider { get; init; }
    public string? DriverClass { get; init; }
    public string? Version { get; init; }
    public DateTime? DateUtc { get; init; }
    public string? Model { get; init; }
}

public sealed record KnownUpdatesResult
{
    public bool Available { get; init; }
    public string? Reason { get; init; }
    public DateTime? CheckedUtc { get; init; }
    public IReadOnlyList<KnownUpdate> Updates { get; init; } = [];
}

/// <summary>One cached async result, refreshed after its time-to-live.</summary>
internal sealed class TtlCache<T>
{
    private readonly TimeSpan _ttl;
    private Task<T>? _task;
    private DateTime _at;
    private readonly object _gate = new();

    public TtlCache(TimeSpan ttl) { _ttl = ttl; }

    /// <summary>
    /// Starts factory on the thread pool when there is no task, when the last one faulted or was
    /// canceled, or when the TTL has passed since it started; otherwise every caller gets the same
    /// task, whether it is running or finished.
    /// </summary>
    public Task<T> GetAsync(Func<T> factory)
    {
        lock (_gate)
        {
            if (_task is null || _task.IsFaulted || _task.IsCanceled
                || DateTime.UtcNow - _at >= _ttl)
            {
                _at = DateTime.UtcNow;
                _task = Task.Run(factory);
            }
            return _task;
        }
    }

    /// <summary>
    /// The next GetAsync starts a fresh task; callers that already hold the old task keep it.
    /// </summary>
    public void Invalidate() { lock (_gate) _task = null; }
}
