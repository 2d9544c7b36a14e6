using System.Globalization;
using System.Management;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>
/// What the WMI sensor sources share: one query per full pass, administrator rights (these classes
/// refuse a standard user), and a source that stops asking once Windows says the namespace or
/// class is not on this PC (the PC-maker's tool is not installed).
/// </summary>
internal abstract class WmiSensorSource : IThermalSource
{
    readonly string _id, _name, _scope, _query, _missing;
    readonly Func<bool> _isElevated;
    bool _absent;

    protected WmiSensorSource(string id, string name, string scope, string query, string missing, Func<bool> isElevated)
    {
        (_id, _name, _scope, _query, _missing, _isElevated) = (id, name, scope, query, missing, isElevated);
        Status = new ThermalSource { Id = id, Name = name, Available = false, Reason = "Not checked yet." };
    }

    public ThermalSource Status { get; private set; }

    /// <summary>WMI queries take tens to hundreds of milliseconds, so only full passes make them.</summary>
    public bool Cheap => false;

    public void Sample(SampleContext ctx)
    {
        if (_absent) return;
        if (!_isElevated())
        {
            Status = new ThermalSource { Id = _id, Name = _name, Available = false, NeedsElevation = true, Reason = "Needs administrator rights." };
            return;
        }

        try
        {
            using var searcher = new ManagementObjectSearcher(new ManagementScope(_scope), new ObjectQuery(_query));
            var rows = 0;
            var read = 0;
            foreach (ManagementObject o in searcher.Get())
            using (o)
            {
                if (Read(o, rows) is not { } raw) continue;
                rows++;
                if (raw.Celsius is not null) read++;
                ctx.Sensors.Add(raw);
            }

            Status = new ThermalSource
            {
                Id = _id, Name = _name, Available = read > 0,
                Reason = read > 0 ? null : rows > 0 ? "The sensors are listed but give no reading." : "No temperature sensors are listed.",
            };
        }
        catch (ManagementException e) when (e.ErrorCode is ManagementStatus.InvalidNamespace or ManagementStatus.InvalidClass or ManagementStatus.NotFound)
        {
            _absent = true;
            Status = new ThermalSource { Id = _id, Name = _name, Available = false, Reason = _missing };
        }
        catch (Exception e)
        {
            Log.Debug($"Thermal: {_name} unavailable: {e.Message}");
            Status = new ThermalSource { Id = _id, Name = _name, Available = false, Reason = "Windows did not answer: " + e.Message };
        }
    }

    /// <summary>The sensor in one WMI object, or null when the object is not a temperature.</summary>
    protected abstract RawSensor? Read(ManagementBaseObject o, int index);

    /// <summary>A property's value, or null when the class does not have it.</summary>
    protected static object? Prop(ManagementBaseObject o, string name)
    {
        try { return o[name]; }
        catch (ManagementException) { return null; }
    }

    protected static double? Number(ManagementBaseObject o, string name)
    {
        try { return Prop(o, name) is { } v ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : null; }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    /// <summary>
    /// A CIM_NumericSensor value in °C: the reading times 10^UnitModifier, in the sensor's
    /// BaseUnits (2 = °C, 3 = °F, 4 = K).
    /// </summary>
    protected static double? CimCelsius(ManagementBaseObject o, string name)
    {
        if (Number(o, name) is not { } v) return null;
        v *= Math.Pow(10, Number(o, "UnitModifier") ?? 0);
        double c = (Number(o, "BaseUnits") ?? 2) switch
        {
            3 => (v - 32) * 5 / 9,
            4 => ThermalUnits.KelvinToCelsius(v),
            _ => v,
        };
        return ThermalUnits.IsPlausible(c) ? Math.Round(c, 1) : null;
    }

    /// <summary>The part a PC-maker's sensor belongs to, from its name.</summary>
    protected static ThermalGroup GroupOf(string name)
    {
        var n = name.ToLowerInvariant();
        if (n.Contains("gpu") || n.Contains("graphics") || n.Contains("vga")) return ThermalGroup.Gpu;
        if (n.Contains("cpu") || n.Contains("processor")) return ThermalGroup.Cpu;
        if (n.Contains("dimm") || n.Contains("memory")) return ThermalGroup.Memory;
        if (n.Contains("battery")) return ThermalGroup.Battery;
        if (n.Contains("ssd") || n.Contains("nvme") || n.Contains("drive") || n.Contains("hdd") || n.Contains("storage")) return ThermalGroup.Storage;
        if (n.Contains("chipset") || n.Contains("pch") || n.Contains("board") || n.Contains("system") || n.Contains("ambient")) return ThermalGroup.Chipset;
        return ThermalGroup.Other;
    }

    public void Dispose() { }
}
