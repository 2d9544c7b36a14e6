using System;
using System.Collections.Generic;
using System.Diagnostics;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>
/// WMI <c>MSAcpi_ThermalZoneTemperature</c>. One object per thermal zone.
///
/// What it gives: the firmware's own CriticalTripPoint and PassiveTripPoint for each zone,
/// keyed by the zone's friendly name.
///
/// The query is slow, so the ten-minute TTL keeps it off most passes.
/// </summary>
internal sealed class AcpiTripSource : IThermalSource
{
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);

    private long _ticks;

    private readonly Func<bool> _isElevated;

    /// Passive and critical trip points per thermal zone, in Celsius.
    public Dictionary<string, (double? Passive, double? Critical)> Trips { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    public AcpiTripSource(Func<bool>? isElevated = null)
    {
        // Elevation can be injected so the check can be swapped out; by default it reads the
        // platform flag on every pass.
        _isElevated = isElevated ?? (() => Core.Platform.IsElevated);
        Status = new ThermalSource
        {
            Id = "acpi-trips", Name = "ACPI trip points (WMI)",
            Available = false, NeedsElevation = true, Reason = "Not checked yet.",
        };
    }

    public ThermalSource Status { get; private set; }

    // Never on the cheap pass. Needs elevation because the zones are under root\WMI.
    public bool Cheap => false;

    public void Sample(SampleContext ctx)
    {
        // Elevation is checked before the TTL, so losing rights updates Status at once while the
        // stored trips stay as they were.
        if (!_isElevated())
        {
            Status = new ThermalSource
            {
                Id = "acpi-trips", Name = "ACPI trip points (WMI)",
                Available = false, NeedsElevation = true, Reason =
                    "The firmware's own warning and critical temperatures need administrator rights. " +
                    "CydeLix uses default limits until then.",
            };
            return;
        }
        // A zero timestamp means never queried, so the first elevated pass always runs the query.
        // The stamp is taken before the query, so a failed query also waits the full ten minutes.
        if (_ticks != 0 && Stopwatch.GetElapsedTime(_ticks) < Ttl) return;
        _ticks = Stopwatch.GetTimestamp();

        var fresh = new Dictionary<string, (double?, double?)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var zones = new System.Management.ManagementObjectSearcher(
                new System.Management.ManagementScope(@"root\WMI"),
                new System.Management.ObjectQuery(
                    "SELECT InstanceName, CriticalTripPoint, PassiveTripPoint FROM MSAcpi_ThermalZoneTemperature"));
            foreach (System.Management.ManagementObject z in zones.Get())
            using (z)
            {
                // A zone with no instance name still gets an entry, and zones whose friendly names
                // collide keep the last one seen.
                var zone = ThermalUnits.FriendlyZoneName(z["InstanceName"] as string ?? "");
                fresh[zone] = (Trip(z["PassiveTripPoint"]), Trip(z["CriticalTripPoint"]));
            }
            // Trips is swapped whole only on success, so a failed query keeps the last good set
            // and readers never see a half-filled map.
            Trips = fresh;
            Status = new ThermalSource
            {
                Id = "acpi-trips", Name = "ACPI trip points (WMI)",
                Available = fresh.Count > 0,
                Reason = fresh.Count > 0 ? null : "The firmware lists no trip points.",
            };
        }
        catch (Exception e)
        {
            Log.Debug("Thermal: ACPI trip points unavailable: " + e.Message);
            Status = new ThermalSource
            {
                Id = "acpi-trips", Name = "ACPI trip points (WMI)",
                Available = false, Reason = "Windows did not return trip points: " + e.Message,
            };
        }
    }

    /// Trip points come in tenths of a kelvin; implausible values are dropped.
    private static double? Trip(object? v)
    {
        if (v == null) return null;
        try
        {
            // Any value Convert cannot turn into a number yields null rather than failing the
            // whole zone.
            double c = ThermalUnits.DeciKelvinToCelsius(Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture));
            return ThermalUnits.IsPlausible(c) ? c : null;
        }
        catch { return null; }
    }

    public void Dispose() { }
}
