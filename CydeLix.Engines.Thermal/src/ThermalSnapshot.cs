using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Engines.Thermal;

/// <summary>
/// Label/value pair of extra metadata attached to a sensor.
/// </summary>
public sealed record ThermalExtra(
    string Label,
    string Value);

/// <summary>
/// One temperature reading from one backend.
/// </summary>
public sealed record ThermalSensor
{
    /// <summary>Stable ID from the backend ("lhm/cpu-package", "zen/k10temp/tdie", "acpi/zone0", ...).</summary>
    public required string Id { get; init; } = "";

    /// <summary>Display name ("CPU Package", "Core #0", "SODIMM", "Drive", etc).</summary>
    public required string Name { get; init; } = "";

    /// <summary>
    /// Sensors that are not given a group fall back to Other.
    /// </summary>
    public ThermalGroup Group { get; init; } = ThermalGroup.Other;

    /// <summary>Hardware the sensor belongs to. Empty if unknown.</summary>
    public string Hardware { get; init; } = "";

    /// <summary>Which backend produced this reading. Stable key for the test UI.</summary>
    public string Source { get; init; } = "";

    /// <summary>The reading itself, in Celsius.</summary>
    public double? Celsius { get; init; }

    /// <summary>Min observed during this run.</summary>
    public double? MinCelsius { get; init; }

    /// <summary>Max observed during this run.</summary>
    public double? MaxCelsius { get; init; }

    /// <summary>Hardware-declared warning threshold (if any). Null when not surfaced.</summary>
    public double? WarningCelsius { get; init; }

    /// <summary>Hardware-declared critical / shut-down threshold (if any). Null when not surfaced.</summary>
    public double? CriticalCelsius { get; init; }

    /// <summary>Status of the latest reading. See <see cref="ThermalStatus"/>.</summary>
    public ThermalStatus Status { get; init; } = ThermalStatus.Idle;

    /// <summary>Human-readable reason a status was chosen ("over warn threshold by 4°C", etc).</summary>
    public string Reason { get; init; } = "";

    /// <summary>Extra metadata the backend wants surfaced ("Resolution", "Resistance", etc).</summary>
    public IReadOnlyList<ThermalExtra> Extra { get; init; } = Array.Empty<ThermalExtra>();

    /// <summary>True when the user has toggled "Ignore for thermal verdicts" on this row.</summary>
    public bool? Ignored { get; init; }
}

/// <summary>
/// Backend health row.
/// </summary>
public sealed record ThermalSource
{
    /// <summary>
    /// Backend key. It defaults to empty, so a row built without an Id can still be shown.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// False means the backend produced no readings, and Reason is expected to say why.
    /// </summary>
    public bool Available { get; init; }
    public string? Reason { get; init; }

    /// <summary>
    /// When true the backend's useful sensors require admin elevation.
    /// Surfacing this lets the UI offer a "Restart as Admin" option
    /// instead of an opaque Not-available row.
    /// </summary>
    public bool? NeedsElevation { get; init; }
}

/// <summary>
/// Hottest sensor on the rig right now.
/// </summary>
public sealed record ThermalHottest(
    string SensorId,
    double Celsius);

/// <summary>
/// Throttle status. Throttling means the CPU is dropping clocks under
/// thermal / current pressure, which is what hurts game FPS.
/// </summary>
public sealed record ThermalThrottling
{
    public bool Active { get; init; }
    /// <summary>
    /// Null when the backend gives no CPU limit figure. Only the name ties it to a percentage.
    /// </summary>
    public double? CpuLimitPercent { get; init; }
    /// <summary>
    /// Defaults to an empty list, never null, so the UI can enumerate it directly.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
}

/// <summary>
/// The shape of a single thermal read: sensors, backend health, hottest
/// sensor, throttling and notes.
/// </summary>
public sealed record ThermalSnapshot
{
    /// <summary>
    /// Timestamp of the read in UTC. It is required, so every snapshot carries a time even when no
    /// sensors or sources were read.
    /// </summary>
    public required DateTime SampledUtc { get; init; }
    /// <summary>
    /// Whether this read ran elevated. Compare it with ThermalSource.NeedsElevation to decide
    /// whether to offer a restart.
    /// </summary>
    public bool IsElevated { get; init; }
    public IReadOnlyList<ThermalSensor> Sensors { get; init; } = Array.Empty<ThermalSensor>();
    public IReadOnlyList<ThermalSource> Sources { get; init; } = Array.Empty<ThermalSource>();
    /// <summary>
    /// Null when no hottest sensor was set, for example when no sensor produced a Celsius value.
    /// </summary>
    public ThermalHottest? Hottest { get; init; }
    /// <summary>
    /// Defaults to an inactive throttle record with no reasons, so callers can read
    /// Throttling.Active without a null check.
    /// </summary>
    public ThermalThrottling Throttling { get; init; } = new();

    /// <summary>
    /// Free-text notes (e.g. "Run as admin to unlock SMART/drive temps").
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
