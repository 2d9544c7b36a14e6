namespace CydeLix.Engines.Thermal;

/// <summary>Cleans curves as they come from a file or a patch.</summary>
public static class ThermalCurves
{
    /// <summary>
    /// Group targets become their lower-case key, points with an implausible temperature or a
    /// negative hold are dropped, one point is kept per temperature (the shortest hold) and the
    /// points are sorted by temperature. A curve with no target, or with neither a point nor a
    /// critical limit left, is dropped; so is a second curve for the same target.
    /// </summary>
    public static List<ThermalCurve> NormalizeAll(IEnumerable<ThermalCurve?>? curves)
    {
        var result = new List<ThermalCurve>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in curves ?? [])
        {
            var target = c?.Target?.Trim() ?? "";
            if (c is null || target.Length == 0) continue;
            if (ThermalGroups.TryParse(target, out _)) target = target.ToLowerInvariant();

            var points = (c.Points ?? [])
                .Where(p => p is not null && ThermalUnits.IsPlausible(p.Celsius) && double.IsFinite(p.Seconds) && p.Seconds >= 0)
                .GroupBy(p => p.Celsius)
                .Select(g => new ThermalCurvePoint(g.Key, g.Min(p => p.Seconds)))
                .OrderBy(p => p.Celsius)
                .ToList();
            double? critical = c.CriticalCelsius is { } crit && ThermalUnits.IsPlausible(crit) ? crit : null;
            if (points.Count == 0 && critical is null) continue;
            if (!seen.Add(target)) continue;

            result.Add(c with { Target = target, Points = points, CriticalCelsius = critical });
        }

        return result;
    }
}
