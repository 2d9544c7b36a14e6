/*
 * Two event sinks: one discards every event, and the other keeps events in publish order in a
 * list, using the list itself as its lock.
 */
namespace CydeLix.Core.Rpc;

public sealed class NullEventSink : IEventSink
{
    public static readonly NullEventSink Instance = new();

    public void Publish(string eventName, object? payload)
    {
    }
}

public sealed class RecordingEventSink : IEventSink
{
    private readonly List<(string, object?)> _events = new();

    public IReadOnlyList<(string, object?)> Events
    {
        get
        {
            // Returns a copy, so callers can enumerate it while other threads keep publishing.
            lock (_events)
                return _events.ToList();
        }
    }

    public void Publish(string eventName, object? payload)
    {
        lock (_events)
            _events.Add((eventName, payload));
    }

    public void Clear()
    {
        lock (_events)
            _events.Clear();
    }
}
