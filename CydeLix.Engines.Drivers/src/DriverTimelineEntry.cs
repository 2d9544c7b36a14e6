/*
 * One timeline event: timestamp, kind and title, with optional detail and device text.
 */
namespace CydeLix.Engines.Drivers;

public sealed record DriverTimelineEntry
{
    public DateTime Utc { get; init; }
    public TimelineKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string? Detail { get; init; }
    public string? Device { get; init; }
}
