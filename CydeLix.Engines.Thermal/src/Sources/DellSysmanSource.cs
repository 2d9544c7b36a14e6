using System.Management;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>
/// Dell PCs with Dell Command | Monitor installed publish their sensors as DCIM_NumericSensor
/// (root\DCIM\SYSMAN), CIM numeric sensors of which SensorType 2 are temperatures, with the
/// board's own warning and critical levels.
/// </summary>
internal sealed class DellSysmanSource(Func<bool> isElevated) : WmiSensorSource(
    "dell-sysman", "Dell Command | Monitor sensors", @"root\DCIM\SYSMAN", "SELECT * FROM DCIM_NumericSensor",
    "Dell Command | Monitor is not installed.", isElevated)
{
    protected override RawSensor? Read(ManagementBaseObject o, int index)
    {
        if (Number(o, "SensorType") != 2) return null;
        var name = (Prop(o, "ElementName") as string)?.Trim() is { Length: > 0 } n ? n : $"Sensor {index + 1}";
        var raw = new RawSensor
        {
            Id = "dell:" + name, Name = name, Group = GroupOf(name), Hardware = "Dell system board", Source = "Dell Command | Monitor",
            Celsius = CimCelsius(o, "CurrentReading"),
            Warning = CimCelsius(o, "UpperThresholdNonCritical"),
            Critical = CimCelsius(o, "UpperThresholdCritical"),
        };
        if (raw.Celsius is null) raw.Reason = "Dell Command | Monitor lists this sensor but gives no reading.";
        return raw;
    }
}
