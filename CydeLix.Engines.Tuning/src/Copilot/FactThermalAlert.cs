namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// A single in-app Thermal Guard notification.
/// </summary>
/// <param name="Id">Identifier of the alert.</param>
/// <param name="Utc">UTC timestamp when the alert fired.</param>
/// <param name="SensorId">The sensor's stable id.</param>
/// <param name="SensorName">Friendly sensor name for the toast / dialog.</param>
/// <param name="Group">Group key the sensor came from.</param>
/// <param name="Celsius">The reading that triggered the alert.</param>
/// <param name="SustainedSeconds">How long the reading stayed above the threshold before the alert fired.</param>
/// <param name="Severity">Severity label of the alert.</param>
/// <param name="Message">Toast-ready message body.</param>
/// <param name="Delivered">Channel set that delivered the alert.</param>
public sealed record FactThermalAlert(
    string Id = "",
    DateTime Utc = default,
    string SensorId = "",
    string SensorName = "",
    string Group = "other",
    double Celsius = 0d,
    double SustainedSeconds = 0d,
    string Severity = "warning",
    string Message = "",
    string[]? Delivered = null);
