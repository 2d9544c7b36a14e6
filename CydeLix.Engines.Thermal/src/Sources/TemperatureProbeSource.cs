/*
 * Turns each Win32_TemperatureProbe row into a board sensor during the shared WMI pass. Every row
 * is returned, even one with no reading, so the base class's count of listed rows includes it.
 */
using System.Management;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>
/// The SMBIOS temperature probes Windows lists as Win32_TemperatureProbe. Values are in tenths of
/// a degree Celsius; most firmware lists the probes without a current reading.
/// </summary>
internal sealed class TemperatureProbeSource(Func<bool> isElevated) : WmiSensorSource(
    "temperature-probe", "SMBIOS temperature probes", @"root\CIMV2",
    "SELECT DeviceID, Name, Description, CurrentReading, UpperThresholdNonCritical, UpperThresholdCritical FROM Win32_TemperatureProbe",
    "Windows does not list temperature probes on this PC.", isElevated)
{
    protected override RawSensor? Read(ManagementBaseObject o, int index)
    {
        // The index is the base pass's count of rows already kept; because this Read never returns
        // null, it equals the row's position.
        var id = (Prop(o, "DeviceID") as string)?.Trim() is { Length: > 0 } d ? d : index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A non-null but blank Description yields the default name; Name is not tried in that
        // case.
        var name = (Prop(o, "Description") as string ?? Prop(o, "Name") as string)?.Trim() is { Length: > 0 } n ? n : "Temperature probe";
        var raw = new RawSensor
        {
            Id = "probe:" + id, Name = name, Group = GroupOf(name), Hardware = "System board", Source = "SMBIOS probe",
            Celsius = Tenths(o, "CurrentReading"),
            Warning = Tenths(o, "UpperThresholdNonCritical"),
            Critical = Tenths(o, "UpperThresholdCritical"),
        };
        if (raw.Celsius is null) raw.Reason = "The firmware lists this probe but gives no reading.";
        return raw;
    }

    /// <summary>
    /// Yields null when the property is missing, not a number, or implausible after conversion from
    /// tenths.
    /// </summary>
    static double? Tenths(ManagementBaseObject o, string name) =>
        Number(o, name) is { } v && ThermalUnits.DeciCelsiusToCelsius(v) is var c && ThermalUnits.IsPlausible(c) ? c : null;
}
