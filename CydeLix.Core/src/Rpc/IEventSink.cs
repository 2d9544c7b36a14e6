/*
 * Contract for publishing a named event with an optional payload object.
 */
namespace CydeLix.Core.Rpc;

public interface IEventSink
{
    void Publish(string eventName, object? payload);
}
