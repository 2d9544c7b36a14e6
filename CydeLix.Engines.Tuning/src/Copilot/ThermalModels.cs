using System;
using System.Linq;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>One detected probing channel the agent can sample.</summary>
public sealed record FactThermalSource(
    string Id = "",
    string Name = "",
    bool Available = false,
    string? Reason = null,
    bool NeedsElevation = false);

/// <summary>The single hottest real reading across every source.</summary>
public sealed record FactThermalHottest(
    string SensorId = "",
    double Celsius = 0);

/// <summary>Elastic best-effort cap computed from thermal state. Never a promise.</summary>
public sealed record FactThermalThrottling(
    bool Active = false,
    double? CpuLimitPercent = null,
    string[]? Reasons = null);

/// <summary>
/// A single tick of the steady cadence — every sensor currently advertised with its
/// real °C, plus admin/source state and the derived hottest and throttle posture.
/// </summary>
public sealed record FactThermalSnapshot(
    DateTime SampledUtc = default,
    bool IsElevated = false,
    FactThermalSensor[]? Sensors = null,
    FactThermalSource[]? Sources = null,
    FactThermalHottest? Hottest = null,
    FactThermalThrottling? Throttling = null,
    string[]? Notes = null)
{
    /// <summary>Only the sensors that actually read.</summary>
    public System.Collections.Generic.IEnumerable<FactThermalSensor> Readings =>
        (Sensors ?? Array.Empty<FactThermalSensor>()).Where(s => s.HasReading);
}

/// <summary>A point on a response curve: degrees Celsius mapped to seconds.</summary>
public sealed record FactThermalCurvePoint(double Celsius = 0, double Seconds = 0);

/// <summary>A user response curve keyed by its target and an optional critical temp.</summary>
public sealed record FactThermalCurve(
    string Target = "",
    bool Enabled = true,
    FactThermalCurvePoint[]? Points = null,
    double? CriticalCelsius = null);

/// <summary>Which output channels a reading is fanned across.</summary>
public sealed record FactThermalChannels(
    bool Windows = false,
    bool InApp = false,
    bool Copilot = false);
