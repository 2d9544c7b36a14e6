using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Thermal;

/// <summary>
/// The three built-in temperature profiles plus the shared descriptors that
/// carry their display names and descriptions into the app.
///
/// A preset is just a full set of curves, so a custom profile needs no new
/// shape: it is the result of editing whichever preset we started from.
///
/// The same ladder runs through all of them, only shifted: a higher limit where
/// a system is built to run warm, a lower one where it has to stay quiet.
/// </summary>
public static class ThermalPresets
{
    /// <summary>
    /// Every built-in curve starts enabled; only the target, critical limit and (°C, seconds)
    /// points differ between groups.
    /// </summary>
    private static ThermalCurve C(string t, double crit, params (double, double)[] p)
    {
        return new ThermalCurve
        {
            Target          = t,
            Enabled         = true,
            CriticalCelsius = crit,
            Points          = p.Select(x => new ThermalCurvePoint(x.Item1, x.Item2)).ToList(),
        };
    }

    /// <summary>
    /// Each point reads as "at or above this many °C for this many seconds". CPU warns after 120 s
    /// at 85 °C, or after 30 s at 90 °C. Relaxed and Strict are derived from this list, so changing
    /// a value here moves all three presets.
    /// </summary>
    public static List<ThermalCurve> Balanced()
    {
        return new List<ThermalCurve>
        {
            C("cpu", 97, (85, 120), (90, 30)),
            C("gpu", 95, (83, 120), (88, 30)),
            C("storage", 72, (60, 300), (65, 60)),
            C("motherboard", 100, (80, 300), (88, 60)),
            C("battery", 58, (45, 300), (50, 60)),
            C("memory", 95, (80, 300), (90, 60)),
            C("other", 100, (85, 300), (92, 60)),
        };
    }

    /// <summary>Shifted up <paramref name="dTemp"/>°C and later by <paramref name="secFactor"/>.</summary>
    private static List<ThermalCurve> Shift(double dTemp, double dCrit, double secFactor)
    {
        // Example for CPU: Relaxed gives (89, 240), (94, 60) with a critical limit of 100, and
        // Strict gives (80, 60), (85, 15) with 94. The 5-second floor keeps a halved grace time
        // from reaching zero.
        return Balanced().Select(c => c with
        {
            CriticalCelsius = c.CriticalCelsius + dCrit,
            Points = c.Points.Select(p => new ThermalCurvePoint(
                p.Celsius + dTemp,
                // Round to the nearest 5 seconds, never below 5.
                Math.Max(5, Math.Round(p.Seconds * secFactor / 5) * 5)
            )).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Every threshold is 4 degrees higher, every critical limit 3 degrees higher, and every grace
    /// time doubled.
    /// </summary>
    public static List<ThermalCurve> Relaxed()
        => Shift(dTemp: 4, dCrit: 3, secFactor: 2.0);

    /// <summary>
    /// Stricter than Balanced: every threshold 5 degrees lower, every critical
    /// limit 3 degrees lower, and every grace time halved.
    /// </summary>
    public static List<ThermalCurve> Strict()
        => Shift(dTemp: -5, dCrit: -3, secFactor: 0.5);

    /// <summary>
    /// The curves are built fresh on each call, so a caller that edits the returned lists cannot
    /// change the presets.
    /// </summary>
    public static IReadOnlyList<ThermalPreset> All() => new[]
    {
        new ThermalPreset("relaxed", "Relaxed",
            "Waits longer and allows about 4 degrees more headroom. Good for gaming laptops that run warm by design.",
            Relaxed()),
        new ThermalPreset("balanced", "Balanced",
            "Speaks up when a part stays hot for a couple of minutes, or immediately near its limit.",
            Balanced()),
        new ThermalPreset("strict", "Strict",
            "Speaks up sooner and about 5 degrees earlier. Good for quiet small-form-factor builds.",
            Strict()),
    };

    /// <summary>
    /// A null id falls through to the default arm, as does an unknown one. Callers take null to
    /// mean "not a preset". Matching ignores case.
    /// </summary>
    public static List<ThermalCurve>? Curves(string? id) => (id?.ToLowerInvariant()) switch
    {
        "relaxed" => Relaxed(),
        "balanced" => Balanced(),
        "strict" => Strict(),
        _ => null,
    };

    /// <summary>
    /// Which preset the curves correspond to, or <c>custom</c>. Compared by
    /// value, ignoring curves whose target is not a known group.
    /// </summary>
    public static string Detect(IReadOnlyList<ThermalCurve> curves)
    {
        // Curves for targets outside the known groups are dropped before comparing, so user-added
        // curves never turn a preset into "custom". Both sides are normalized and sorted the same
        // way so the comparison is by position.
        var cur = ThermalCurves.NormalizeAll(curves.Where(c => ThermalGroups.TryParse(c.Target, out _)))
            .OrderBy(c => c.Target, StringComparer.Ordinal).ToList();

        // The first match wins, so Balanced is reported if two presets ever became identical.
        foreach (var id in new[] { "balanced", "relaxed", "strict" })
        {
            // Curves never returns null for these three ids.
            var preset = ThermalCurves.NormalizeAll(Curves(id)!)
                .OrderBy(c => c.Target, StringComparer.Ordinal).ToList();
            // Different counts mean a group is missing or duplicated, and the result is "custom".
            if (Same(cur, preset)) return id;
        }

        return "custom";
    }

    private static bool Same(List<ThermalCurve> a, List<ThermalCurve> b)
    {
        // A list with a group missing or a group added never matches a preset.
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            // A disabled group, or a single changed point, is enough to make the settings
            // "custom".
            if (a[i].Target != b[i].Target || a[i].Enabled != b[i].Enabled) return false;
            if (a[i].CriticalCelsius != b[i].CriticalCelsius || a[i].Points.Count != b[i].Points.Count) return false;
            for (int k = 0; k < a[i].Points.Count; k++)
                if (a[i].Points[k] != b[i].Points[k]) return false;
        }

        return true;
    }
}
