/*
 * Reads ACPI thermal zone counters from a shared PDH query and turns each zone into a RawSensor on
 * the sample context. It also raises throttle flags and reasons when a zone's passive limit or
 * throttle-reason counter says the zone is being clamped. The constructor registers four counters
 * and remembers which ones were accepted, and Sample reads only those. Status is replaced on every
 * Sample: it becomes unavailable when no zone instances come back and available once zones are
 * emitted. Warning and critical thresholds come from the trip source, looked up by the zone's
 * friendly name.
 */
using System.Globalization;
using CydeLix.Engines.Thermal.Native;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>
/// ACPI thermal zones through PDH. "\Thermal Zone Information(*)\Temperature" counts in Kelvin, and
/// "\Thermal Zone Information(*)\High Precision Temperature" counts in tenths of a Kelvin. "% Passive Limit"
/// says how far the firmware has clamped the zone. Boards that publish no zones leave the instance set empty.
/// In that case the source marks itself unavailable.
/// </summary>
internal sealed class AcpiZoneSource : IThermalSource
{
    public const string Temperature = @"\Thermal Zone Information(*)\Temperature";
    public const string HighPrecision = @"\Thermal Zone Information(*)\High Precision Temperature";
    public const string PassiveLimit = @"\Thermal Zone Information(*)\% Passive Limit";
    public const string ThrottleReasons = @"\Thermal Zone Information(*)\Throttle Reasons";

    private readonly PdhQuery _pdh;
    private readonly AcpiTripSource _trips;
    /// <summary>
    /// Results of pdh.Add. Sample gates each read on these flags, and the source counts as
    /// available only if at least one of the two temperature counters registered.
    /// </summary>
    private readonly bool _hasTemp, _hasPrecise, _hasPassive, _hasThrottle;
    /// <summary>
    /// One reusable buffer per counter, filled by _pdh.Array on each sample: A is Temperature, B is
    /// HighPrecision, C is PassiveLimit and D is ThrottleReasons.
    /// </summary>
    private readonly List<(string, double)> _bufA = [], _bufB = [], _bufC = [], _bufD = [];

    public AcpiZoneSource(PdhQuery pdh, AcpiTripSource trips)
    {
        _pdh = pdh;
        _trips = trips;
        _hasTemp = pdh.Add(Temperature);
        _hasPrecise = pdh.Add(HighPrecision);
        _hasPassive = pdh.Add(PassiveLimit);
        _hasThrottle = pdh.Add(ThrottleReasons);
        Status = new ThermalSource
        {
            Id = "acpi", Name = "ACPI thermal zones", Available = _hasTemp || _hasPrecise,
            Reason = _hasTemp || _hasPrecise ? null : "Windows does not provide the thermal zone performance counters on this PC.",
        };
    }

    public ThermalSource Status { get; private set; }
    public bool Cheap => true;

    public void Sample(SampleContext ctx)
    {
        // With neither temperature counter there is nothing to report, so Status keeps the value
        // the constructor set.
        if (!_hasTemp && !_hasPrecise) return;
        if (_hasTemp) _pdh.Array(Temperature, _bufA);
        if (_hasPrecise) _pdh.Array(HighPrecision, _bufB);
        if (_hasPassive) _pdh.Array(PassiveLimit, _bufC);
        if (_hasThrottle) _pdh.Array(ThrottleReasons, _bufD);

        // Either counter may publish instances the other does not; the union is the list of zones.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach ((string n, _) in _bufA) names.Add(n);
        foreach ((string n, _) in _bufB) names.Add(n);
        // An empty instance set makes the source unavailable for this sample only; a later sample
        // that finds zones sets it back to available.
        if (names.Count == 0)
        {
            Status = new ThermalSource { Id = "acpi", Name = "ACPI thermal zones", Available = false, Reason = "This PC's firmware exposes no ACPI thermal zones." };
            return;
        }

        foreach (string instance in names)
        {
            // The friendly name, not the raw instance, drives the sensor id, the CPU test and the
            // trip lookup, so two instances with the same friendly name give sensors with the same
            // id.
            string name = ThermalUnits.FriendlyZoneName(instance);
            bool cpu = ThermalUnits.IsCpuZoneName(name);
            double? celsius = null;
            bool fine = false;
            // The high-precision counter wins when it has a value.
            if (TryGet(_bufB, instance, out double deci) && deci > 0)
            {
                celsius = ThermalUnits.DeciKelvinToCelsius(deci);
                fine = true;
            }
            else if (TryGet(_bufA, instance, out double kelvin) && kelvin > 0)
                celsius = ThermalUnits.KelvinToCelsius(kelvin);

            var raw = new RawSensor
            {
                Id = "acpi:" + name,
                Name = (cpu ? "CPU zone " : "ACPI zone ") + name,
                Group = cpu ? ThermalGroup.Cpu : ThermalGroup.Chipset,
                Hardware = cpu ? "Processor" : "System board",
                Source = "ACPI thermal zone",
                FirmwareZone = true,
                Fine = fine,
            };
            // A zone whose value is missing or implausible is still added, carrying a Reason
            // instead of a reading.
            if (celsius is { } c && ThermalUnits.IsPlausible(c)) raw.Celsius = c;
            else raw.Reason = "The firmware reported no usable value for this zone.";
            // The trip tuple supplies the warning and critical thresholds in that order.
            if (_trips.Trips.TryGetValue(name, out var trips)) (raw.Warning, raw.Critical) = trips;
            if (TryGet(_bufC, instance, out double passive))
            {
                raw.AddExtra("Passive limit", passive.ToString("0", CultureInfo.InvariantCulture) + " %");
                // The passive limit is recorded as an extra for every value, including 100. Only a
                // value below 100 counts as clamping; for example, 75 adds the reason "limiting
                // performance to 75 %".
                if (passive < 100)
                {
                    ctx.ThermalThrottle = true;
                    ctx.ThrottleReasons.Add($"ACPI zone {name} is limiting performance to {passive:0} %");
                }
            }
            if (TryGet(_bufD, instance, out double reasons) && reasons > 0)
            {
                // The cast to uint drops any fraction before hex formatting; a value of 5 shows as
                // "flags 0x5".
                raw.AddExtra("Throttle reasons", "flags 0x" + ((uint)reasons).ToString("X"));
                ctx.ThermalThrottle = true;
                ctx.ThrottleReasons.Add($"ACPI zone {name} reports throttling (flags 0x{(uint)reasons:X})");
            }
            if (cpu) raw.AddExtra("Kind", "Package-level zone reported by firmware");
            ctx.Sensors.Add(raw);
        }
        // Marked available even if every zone lacked a usable value, because the zones themselves
        // were found.
        Status = new ThermalSource { Id = "acpi", Name = "ACPI thermal zones", Available = true };
    }

    /// <summary>
    /// Linear case-insensitive scan where the first match wins. Value is 0 when nothing matches, so
    /// callers must check the returned bool rather than the value.
    /// </summary>
    private static bool TryGet(List<(string, double)> list, string instance, out double value)
    {
        foreach ((string n, double v) in list)
            if (string.Equals(n, instance, StringComparison.OrdinalIgnoreCase)) { value = v; return true; }
        value = 0;
        return false;
    }

    /// <summary>
    /// Nothing to release here, because the PdhQuery is passed in and is not disposed by this
    /// source.
    /// </summary>
    public void Dispose() { }
}
