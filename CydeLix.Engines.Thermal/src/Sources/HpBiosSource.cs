using System.Management;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>
/// HP business PCs publish their BIOS sensors in WMI as HP_BIOSNumericSensor (root\HP\InstrumentedBIOS),
/// CIM numeric sensors of which SensorType 2 are temperatures.
/// </summary>
internal sealed class HpBiosSource(Func<bool> isElevated) : WmiSensorSource(
    "hp-bios", "HP BIOS sensors", @"root\HP\InstrumentedBIOS", "SELECT * FROM HP_BIOSNumericSensor",
    "This is not an HP PC with BIOS sensors in WMI.", isElevated)
{
    protected override RawSensor? Read(ManagementBaseObject o, int index)
    {
        if (Number(o, "SensorType") != 2) return null;
        var name = (Prop(o, "Name") as string)?.Trim() is { Length: > 0 } n ? n : $"Sensor {index + 1}";
        var raw = new RawSensor
        {
            Id = "hp:" + name, Name = name, Group = GroupOf(name), Hardware = "HP BIOS", Source = "HP BIOS",
            Celsius = CimCelsius(o, "CurrentReading"),
        };
        if (raw.Celsius is null) raw.Reason = "The BIOS lists this sensor but gives no reading.";
        return raw;
    }
}
