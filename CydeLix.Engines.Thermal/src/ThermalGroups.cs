namespace CydeLix.Engines.Thermal;

/// <summary>
/// The part a sensor belongs to. The order is the order of the sensor list. On the wire the
/// names are camelCase ("cpu", "gpu", ...).
/// </summary>
public enum ThermalGroup
{
    Cpu,
    Gpu,
    Storage,
    Memory,
    Chipset,
    Battery,
    Other,
}

/// <summary>How the latest reading compares with the sensor's limits. Idle until classified.</summary>
public enum ThermalStatus
{
    Idle,
    Ok,
    Warm,
    Hot,
    Critical,
    Unavailable,
}

public enum ThermalSeverity
{
    Warning,
    Critical,
}

/// <summary>
/// Curve targets name a group by its wire key. The board's curve is called "motherboard" (the
/// key the presets and the recommendations use) and covers the Chipset group.
/// </summary>
public static class ThermalGroups
{
    private static readonly Dictionary<string, ThermalGroup> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cpu"] = ThermalGroup.Cpu,
        ["gpu"] = ThermalGroup.Gpu,
        ["storage"] = ThermalGroup.Storage,
        ["memory"] = ThermalGroup.Memory,
        ["motherboard"] = ThermalGroup.Chipset,
        ["chipset"] = ThermalGroup.Chipset,
        ["battery"] = ThermalGroup.Battery,
        ["other"] = ThermalGroup.Other,
    };

    /// <summary>Whether a curve target names a group. Any other target is a sensor id.</summary>
    public static bool TryParse(string? target, out ThermalGroup group) =>
        Keys.TryGetValue(target?.Trim() ?? "", out group);
}
