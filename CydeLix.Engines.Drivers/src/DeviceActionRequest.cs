/*
 * Describes one device action; nullable acknowledgement flags keep an omitted value distinct from
 * false.
 */
namespace CydeLix.Engines.Drivers;

public sealed record DeviceActionRequest
{
    public string InstanceId { get; init; } = "";
    public DeviceAction Action { get; init; }
    public string? ExpectedName { get; init; }
    public bool? AcknowledgeCritical { get; init; }
    public bool? AcknowledgeNoRestorePoint { get; init; }
}
