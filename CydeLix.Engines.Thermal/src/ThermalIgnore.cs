using CydeLix.Core.Ignore;

namespace CydeLix.Engines.Thermal;

/// <summary>Applies the ignore list's "sensor" entries to a snapshot on its way out.</summary>
internal static class ThermalIgnore
{
    /// <summary>
    /// Ignored sensors are dropped, or kept and marked when <paramref name="showIgnored"/> is set.
    /// The list is read on every call, because snapshots are cached and shared across callers.
    /// The hottest sensor is picked again from the sensors that are neither ignored nor hidden.
    /// </summary>
    public static ThermalSnapshot Apply(ThermalSnapshot snap, IIgnoreList ignore, bool showIgnored)
    {
        var sensors = new List<ThermalSensor>(snap.Sensors.Count);
        ThermalHottest? hottest = null;
        foreach (var s in snap.Sensors)
        {
            var ignored = ignore.IsIgnoredItem("sensor", s.Id);
            if (ignored && !showIgnored) continue;
            sensors.Add(s with { Ignored = ignored ? true : null });
            if (!ignored && s.Celsius is { } c && (hottest is null || c > hottest.Celsius))
            {
                hottest = new ThermalHottest(s.Id, c);
            }
        }

        return snap with { Sensors = sensors, Hottest = hottest };
    }
}
