namespace CydeLix.Engines.Thermal;

/// <summary>Unit conversions and names shared by the sources.</summary>
internal static class ThermalUnits
{
    public static double KelvinToCelsius(double kelvin) => kelvin - 273.15;

    /// <summary>ACPI and the high-precision zone counter count in tenths of a kelvin.</summary>
    public static double DeciKelvinToCelsius(double deciKelvin) => deciKelvin / 10.0 - 273.15;

    /// <summary>The graphics driver counts in tenths of a degree Celsius.</summary>
    public static double DeciCelsiusToCelsius(double deciCelsius) => deciCelsius / 10.0;

    /// <summary>
    /// A running part below freezing or at 150 °C and over is a sensor fault, not a temperature:
    /// an unset zone reads 0 K (-273 °C), a missing value often reads as 0 or 255.
    /// </summary>
    public static bool IsPlausible(double celsius) => double.IsFinite(celsius) && celsius > 0 && celsius < 150;

    /// <summary>
    /// The zone's own ACPI name. PDH calls a zone "\_TZ.TZ00" and WMI "ACPI\ThermalZone\TZ00_0";
    /// both give "TZ00", so trip points from one can be matched with readings from the other.
    /// </summary>
    public static string FriendlyZoneName(string instance)
    {
        var s = instance.Trim();
        var cut = s.LastIndexOfAny(['\\', '.']);
        if (cut >= 0) s = s[(cut + 1)..];
        // ACPI names are four characters; WMI appends "_<instance number>" to them.
        var us = s.LastIndexOf('_');
        if (us == 4 && s.Length > 5 && s[(us + 1)..].All(char.IsAsciiDigit)) s = s[..us];
        return s.Length == 0 ? "ZONE" : s.ToUpperInvariant();
    }

    public static bool IsCpuZoneName(string name) => name.Contains("CPU", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The processor's "Performance Limit Flags" in words. Bit 0 is the thermal limit; whatever
    /// else is set is a firmware or power-policy limit, named by its bits.
    /// </summary>
    public static string DescribeFlags(uint bits)
    {
        var parts = new List<string>(2);
        if ((bits & 0x1) != 0) parts.Add("held back to stay cool");
        var rest = bits & ~0x1u;
        if (rest != 0) parts.Add($"limited by firmware or power policy (flags 0x{rest:X})");
        return string.Join("; ", parts);
    }
}
