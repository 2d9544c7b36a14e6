namespace CydeLix.Engines.Thermal;

/// <summary>One alert as it was delivered: kept in thermal/alerts.json and emitted as "thermal.alert".</summary>
public sealed record ThermalAlertEvent
{
    public string Id { get; init; } = "";
    public DateTime Utc { get; init; }
    public string SensorId { get; init; } = "";
    public string SensorName { get; init; } = "";
    public ThermalGroup Group { get; init; } = ThermalGroup.Other;
    public double Celsius { get; init; }
    public double SustainedSeconds { get; init; }
    public ThermalSeverity Severity { get; init; }
    public string Message { get; init; } = "";
    /// <summary>The channels that took the alert: "windows", "copilot", "inApp".</summary>
    public IReadOnlyList<string> Delivered { get; init; } = Array.Empty<string>();
}
