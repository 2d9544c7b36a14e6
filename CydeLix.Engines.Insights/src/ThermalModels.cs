/*
 * Records describing thermal state: a snapshot of sensors together with a throttling state, and a
 * single temperature alert. Collections default to empty arrays, so an omitted list reads as empty
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Insights;

public sealed record ThermalSnapshotDto
{
    public IReadOnlyList<ThermalSensorDto> Sensors { get; init; } = Array.Empty<ThermalSensorDto>();
    public ThermalThrottlingDto Throttling { get; init; } = new();
}

public sealed record ThermalThrottlingDto
{
    public bool Active { get; init; }
    /// <summary>
    /// Nullable, so an absent limit stays distinct from a limit of zero.
    /// </summary>
    public double? CpuLimitPercent { get; init; }
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
}

public sealed record ThermalAlertDto
{
    public string Id { get; init; } = "";
    public DateTime Utc { get; init; }
    public string SensorId { get; init; } = "";
    public string SensorName { get; init; } = "";
    public string Group { get; init; } = "other";
    public double Celsius { get; init; }
    public string Severity { get; init; } = "warning";
}
