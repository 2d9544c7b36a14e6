using CydeLix.Engines.Thermal.Sources;

namespace CydeLix.Engines.Thermal;

/// <summary>The engine's other half: turning what a source found into the sensor row the page shows.</summary>
internal sealed partial class ThermalEngine
{
    /// <summary>
    /// Builds a sensor row and keeps its running min, max and last value. A firmware zone whose
    /// value has not moved since it was first seen is being checked: a fine (tenths of a kelvin)
    /// zone for <see cref="FixedAfterFine"/>, a coarse one for <see cref="FixedAfterCoarse"/>.
    /// Past that it counts as a fixed value: shown as unavailable, with no reading, and never
    /// alerted on. A zone that moves later is live again.
    /// </summary>
    ThermalSensor BuildSensor(RawSensor raw, DateTime now, out bool alertable, out bool isFixed)
    {
        if (!_tracks.TryGetValue(raw.Id, out var track))
        {
            _tracks[raw.Id] = track = new Track { FirstSeen = now };
        }

        double? celsius = raw.Celsius is { } value ? Math.Round(value, 1) : null;
        if (celsius is { } c)
        {
            if (!double.IsNaN(track.Last) && c != track.Last) track.Changed = true;
            track.Last = c;
            track.Min = Math.Min(track.Min, c);
            track.Max = Math.Max(track.Max, c);
        }

        isFixed = false;
        var checking = false;
        if (raw.FirmwareZone && celsius is not null && !track.Changed)
        {
            isFixed = now - track.FirstSeen >= (raw.Fine ? FixedAfterFine : FixedAfterCoarse);
            checking = !isFixed;
        }

        alertable = celsius is not null && !isFixed && !checking;
        var sensor = new ThermalSensor
        {
            Id = raw.Id,
            Name = raw.Name,
            Group = raw.Group,
            Hardware = raw.Hardware ?? "",
            Source = raw.Source,
            MinCelsius = track.Min <= track.Max ? track.Min : null,
            MaxCelsius = track.Min <= track.Max ? track.Max : null,
            WarningCelsius = raw.Warning,
            CriticalCelsius = raw.Critical,
            Extra = raw.Extra ?? [],
        };

        if (celsius is null || isFixed)
        {
            return sensor with
            {
                Status = ThermalStatus.Unavailable,
                Reason = isFixed
                    ? $"This firmware zone has read exactly {ThermalMessages.Temp(celsius!.Value)} since CydeLix started watching, so it is a fixed value, not a live temperature."
                    : raw.Reason ?? "This sensor gave no reading.",
            };
        }

        // The part's own limits come first; without them the alert curve it follows stands in:
        // its lowest point as the warning level, its critical limit as the critical one.
        var curve = _evaluator.CurveFor(raw.Id, raw.Group);
        var warn = raw.Warning ?? curve?.Points.FirstOrDefault()?.Celsius;
        var critical = raw.Critical ?? curve?.CriticalCelsius;
        var (status, reason) = celsius.Value switch
        {
            var t when critical is { } k && t >= k => (ThermalStatus.Critical, $"At or over its critical limit of {ThermalMessages.Temp(k)}."),
            var t when warn is { } w && t >= w => (ThermalStatus.Hot, $"{ThermalMessages.Temp(t - w)} over its warning level of {ThermalMessages.Temp(w)}."),
            var t when warn is { } w && t >= w - 10 => (ThermalStatus.Warm, $"Within 10 °C of its warning level of {ThermalMessages.Temp(w)}."),
            _ => (ThermalStatus.Ok, ""),
        };

        // The "Checking whether" wording is read by the Copilot, which treats such a reading as
        // not yet verified.
        return sensor with
        {
            Celsius = celsius,
            Status = status,
            Reason = checking
                ? "Checking whether this firmware zone is live: its value has not changed since CydeLix started watching."
                : raw.Reason ?? reason,
        };
    }

    /// <summary>A board reading other than a firmware thermal zone (a PC-maker or probe sensor).</summary>
    static bool IsBoardSensor(ThermalSensor s) =>
        s.Group == ThermalGroup.Chipset && s.Celsius is not null && !s.Id.StartsWith("acpi:", StringComparison.Ordinal);

    static bool IsCpuTemperature(ThermalSensor s) => s.Group == ThermalGroup.Cpu && s.Celsius is not null;
}
