/*
 * Records for thermal alert configuration, presets, test runs and alert queries. Each settings
 * record has a patch twin whose nullable members let a caller leave any field unset.
 */
using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Thermal;

/// <summary>
/// By default, Windows and in-app delivery are on and Copilot is off, so a new settings record uses
/// two channels.
/// </summary>
public sealed record ThermalChannels
{
    public bool Windows { get; init; } = true;
    public bool InApp { get; init; } = true;
    public bool Copilot { get; init; } = false;
}

public sealed record ThermalChannelsPatch
{
    public bool? Windows { get; init; }
    public bool? InApp { get; init; }
    public bool? Copilot { get; init; }
}

public sealed record ThermalAlertSettings
{
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// Defaults to an empty array, so new settings start with no curves.
    /// </summary>
    public IReadOnlyList<ThermalCurve> Curves { get; init; } = Array.Empty<ThermalCurve>();
    public int CooldownMinutes { get; init; } = 15;
    public ThermalChannels Channels { get; init; } = new();
    public bool QuietWhileFullscreen { get; init; } = true;
    public int BackgroundIntervalSec { get; init; } = 15;
    public string Preset { get; init; } = "balanced";
}

public sealed record ThermalAlertSettingsPatch
{
    public bool? Enabled { get; init; }
    /// <summary>
    /// This is a mutable List, unlike the read-only list on the settings record. A null value and
    /// an empty list are distinct here.
    /// </summary>
    public List<ThermalCurve>? Curves { get; init; }
    public int? CooldownMinutes { get; init; }
    public ThermalChannelsPatch? Channels { get; init; }
    public bool? QuietWhileFullscreen { get; init; }
    public int? BackgroundIntervalSec { get; init; }
    public string? Preset { get; init; }
}

public sealed record ThermalPreset(string Id, string Label, string Description, IReadOnlyList<ThermalCurve> Curves);

public sealed record ThermalTestRequest
{
    public ThermalGroup? Group { get; init; }
}

public sealed record ThermalTestResult(IReadOnlyList<string> Delivered, string Message);

public sealed record ThermalAlertsRequest
{
    public int? Limit { get; init; }
}
