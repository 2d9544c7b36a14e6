// Stand-in for the thermal engine's Windows sensor sources (PDH thermal zones, WMI, the graphics
// driver, drive and battery I/O), which this machine does not have. It hands each pass the
// readings it was last given, the way a source fills in a sample, under its own health row.
using CydeLix.Engines.Thermal;
using CydeLix.Engines.Thermal.Sources;

namespace CydeLix.Stubs.Thermal;

internal sealed class FakeThermalSource : IThermalSource
{
    private readonly List<RawSensor> _sensors = new();

    public ThermalSource Status { get; } = new() { Id = "fake", Name = "Test sensors", Available = true };

    public bool Cheap => true;

    /// <summary>Sets (or replaces) one sensor's reading; null stands for a sensor with no value.</summary>
    public void Set(string id, ThermalGroup group, double? celsius, bool firmwareZone = false, bool fine = false, bool secondary = false)
    {
        lock (_sensors)
        {
            _sensors.RemoveAll(s => s.Id == id);
            _sensors.Add(new RawSensor
            {
                Id = id, Name = id, Group = group, Source = "Test", Celsius = celsius,
                FirmwareZone = firmwareZone, Fine = fine, Secondary = secondary,
                Reason = celsius is null ? "No value." : null,
            });
        }
    }

    public void Sample(SampleContext ctx)
    {
        lock (_sensors)
        {
            foreach (var s in _sensors)
            {
                ctx.Sensors.Add(new RawSensor
                {
                    Id = s.Id, Name = s.Name, Group = s.Group, Source = s.Source, Celsius = s.Celsius,
                    FirmwareZone = s.FirmwareZone, Fine = s.Fine, Secondary = s.Secondary, Reason = s.Reason,
                });
            }
        }
    }

    public void Dispose() { }
}
