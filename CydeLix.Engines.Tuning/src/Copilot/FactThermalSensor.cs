namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// One thermal sensor reading (or an unavailable slot).
/// <paramref name="Celsius"/> is null when Status is "unavailable" / "source-unavailable".
/// </summary>
public sealed record FactThermalSensor(
    string Id = "",
    string Name = "",
    string Group = "other",
    string? Hardware = null,
    string Source = "",
    double? Celsius = null,
    double? MinCelsius = null,
    double? MaxCelsius = null,
    double? WarningCelsius = null,
    double? CriticalCelsius = null,
    string Status = "ok",
    string? Reason = null,
    FactThermalExtra[]? Extra = null)
{
    /// <summary>True only when a non-NaN Celsius reading is present and the status is not "unavailable".</summary>
    public bool HasReading => Celsius is { } c && !double.IsNaN(c)
        && !string.Equals(Status, "unavailable", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A key/value pair of vendor-specific detail on a <see cref="FactThermalSensor"/>.</summary>
public sealed record FactThermalExtra(string Label = "", string Value = "");
