using System.Diagnostics;
using System.Management;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Monitor.Sampling;

/// <summary>
/// Temperatures from the ACPI thermal zones (WMI) and from NVIDIA cards (nvidia-smi). The zones
/// are read at most every 5 s: the WMI query costs far more than a tick.
/// </summary>
internal sealed class ThermalSampler
{
    private static readonly TimeSpan ZoneTtl = TimeSpan.FromSeconds(5);

    private readonly NvidiaSmi _nvidia;
    private IReadOnlyList<TempStats> _zones = Array.Empty<TempStats>();
    private long _zonesTicks;

    public ThermalSampler(NvidiaSmi nvidia) => _nvidia = nvidia;

    public IReadOnlyList<TempStats> Sample()
    {
        var temps = new List<TempStats>(Zones());
        foreach (var gpu in _nvidia.Latest())
        {
            if (gpu.TemperatureC is { } c)
                temps.Add(new TempStats { Sensor = gpu.Name, Celsius = c, Source = TempSource.Nvidia });
        }
        return temps;
    }

    private IReadOnlyList<TempStats> Zones()
    {
        if (_zonesTicks != 0 && Stopwatch.GetElapsedTime(_zonesTicks) < ZoneTtl) return _zones;
        // A failed query also waits out the TTL; the class usually needs administrator rights.
        _zonesTicks = Stopwatch.GetTimestamp();
        var zones = new List<TempStats>();
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI",
                "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    // Tenths of a kelvin. Firmware placeholders (0 K, 2732 = 0 °C) and values
                    // outside any real sensor's range are dropped.
                    var celsius = Math.Round(Convert.ToDouble(mo["CurrentTemperature"]) / 10.0 - 273.15, 1);
                    if (celsius is <= 0 or >= 150) continue;
                    zones.Add(new TempStats { Sensor = mo["InstanceName"] as string ?? "ACPI", Celsius = celsius, Source = TempSource.Wmi });
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("ACPI thermal zones unavailable: " + ex.Message);
        }
        return _zones = zones;
    }
}
