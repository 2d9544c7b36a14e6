/*
 * Immutable records describing thermal sensor readings, per-day summaries, history results, the
 * request shapes used to ask for sensors and history, and temperature curves made of point lists.
 * They hold data only, with no behaviour.
 */
using System.Collections.Generic;

namespace CydeLix.Engines.Thermal;

public sealed record ThermalPoint(System.DateTime Utc, double Celsius);
public sealed record ThermalSeries(string SensorId, IReadOnlyList<ThermalPoint> Points);
public sealed record ThermalDaily(string Date, ThermalGroup Group, double MinCelsius, double AvgCelsius, double MaxCelsius);

public sealed record ThermalHistory
{
    public System.DateTime FromUtc    { get; init; }
    public System.DateTime ToUtc      { get; init; }
    public int            StepSec     { get; init; }
    /// <summary>
    /// Series and Daily start as empty arrays, so a history built without them has empty lists
    /// rather than null ones.
    /// </summary>
    public IReadOnlyList<ThermalSeries> Series { get; init; } = System.Array.Empty<ThermalSeries>();
    public IReadOnlyList<ThermalDaily>  Daily  { get; init; } = System.Array.Empty<ThermalDaily>();
}

public sealed record ThermalSensorsRequest
{
    /// <summary>
    /// Each request field is nullable, so a value left out stays distinct from false or zero.
    /// </summary>
    public bool? ShowIgnored { get; init; }
    public bool? Background  { get; init; }
}

public sealed record ThermalHistoryRequest
{
    public int?      Minutes     { get; init; }
    public string[]? SensorIds   { get; init; }
    public bool?     ShowIgnored { get; init; }
}
public sealed record ThermalCurvePoint(double Celsius, double Seconds);

public sealed record ThermalCurve
{
    public string Target { get; init; } = "";
    /// <summary>
    /// A curve that sets none of its properties is enabled, targets an empty string and has no
    /// points.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public IReadOnlyList<ThermalCurvePoint> Points { get; init; } = System.Array.Empty<ThermalCurvePoint>();
    public double? CriticalCelsius { get; init; }
}
