namespace CydeLix.Engines.Thermal;

/// <summary>An alert the evaluator decided to raise, with the sentence that tells of it.</summary>
internal sealed record ThermalTrigger(ThermalReading Reading, ThermalSeverity Severity, double SustainedSeconds, string Message);

/// <summary>
/// Decides when a temperature deserves an alert. A curve point reads "at or above this many °C
/// for this many seconds"; a curve's critical limit alerts on the first reading that reaches it.
/// A sensor follows the curve whose target is its own id, else the curve of its group. After an
/// alert the same sensor stays quiet at that severity for the cooldown.
///
/// Not thread-safe: the engine calls it under its gate.
/// </summary>
internal sealed class ThermalEvaluator
{
    /// <summary>
    /// Readings further apart than this do not count as one stretch: the watcher samples at most
    /// every 120 s, and PC-maker sensors are read only while the page is open.
    /// </summary>
    static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(3);

    /// <summary>At most this many readings are kept per sensor; at the page's 2 s cadence that is
    /// over an hour, longer than any hold.</summary>
    const int MaxKept = 2048;

    readonly Dictionary<string, ThermalCurve> _bySensor = new(StringComparer.Ordinal);
    readonly Dictionary<ThermalGroup, ThermalCurve> _byGroup = new();
    readonly Dictionary<string, List<(DateTime Utc, double Celsius)>> _recent = new(StringComparer.Ordinal);
    readonly Dictionary<(string SensorId, ThermalSeverity Severity), DateTime> _lastFired = new();
    TimeSpan _cooldown = TimeSpan.FromMinutes(15);
    TimeSpan _keep = MaxGap;

    /// <summary>
    /// Takes new curves and cooldown. The readings seen so far and the cooldowns already running
    /// are kept, so a settings change neither restarts a hold nor repeats an alert.
    /// </summary>
    public void Configure(IReadOnlyList<ThermalCurve> curves, int cooldownMinutes)
    {
        _bySensor.Clear();
        _byGroup.Clear();
        var normalized = ThermalCurves.NormalizeAll(curves);
        foreach (var curve in normalized)
        {
            if (ThermalGroups.TryParse(curve.Target, out var group)) _byGroup[group] = curve;
            else _bySensor[curve.Target] = curve;
        }

        _cooldown = TimeSpan.FromMinutes(Math.Max(1, cooldownMinutes));
        // Readings are kept as long as the longest hold needs them (a day at most).
        var longest = normalized.SelectMany(c => c.Points).Select(p => p.Seconds).DefaultIfEmpty(0).Max();
        _keep = TimeSpan.FromSeconds(Math.Min(longest, 86400)) + MaxGap;
    }

    /// <summary>Whether a curve targets this sensor by its id.</summary>
    public bool HasOwnCurve(string sensorId) => _bySensor.ContainsKey(sensorId);

    /// <summary>The curve a sensor follows, or null when it has none.</summary>
    public ThermalCurve? CurveFor(string sensorId, ThermalGroup group) =>
        _bySensor.TryGetValue(sensorId, out var own) ? own : _byGroup.GetValueOrDefault(group);

    /// <summary>Records the readings of one pass and returns the alerts that are due.</summary>
    public IReadOnlyList<ThermalTrigger> Evaluate(DateTime utc, IReadOnlyList<ThermalReading> readings)
    {
        var fired = new List<ThermalTrigger>();
        foreach (var r in readings)
        {
            var list = Remember(r.SensorId, utc, r.Celsius);
            if (CurveFor(r.SensorId, r.Group) is not { Enabled: true } curve) continue;

            // A critical reading outranks any warning in the same pass.
            if (curve.CriticalCelsius is { } critical && r.Celsius >= critical)
            {
                if (Due(r.SensorId, ThermalSeverity.Critical, utc))
                {
                    fired.Add(new ThermalTrigger(r, ThermalSeverity.Critical, Sustained(list, critical),
                        ThermalMessages.Critical(r.Group, r.Name, r.Celsius)));
                }

                continue;
            }

            // Of the points whose hold is met, the hottest is the one reported: it is the most
            // urgent, and its stretch is the one the sentence describes.
            foreach (var point in curve.Points.OrderByDescending(p => p.Celsius))
            {
                var held = Sustained(list, point.Celsius);
                if (r.Celsius < point.Celsius || held < point.Seconds) continue;
                if (Due(r.SensorId, ThermalSeverity.Warning, utc))
                {
                    fired.Add(new ThermalTrigger(r, ThermalSeverity.Warning, held,
                        ThermalMessages.Warning(r.Group, r.Name, r.Celsius, held)));
                }

                break;
            }
        }

        Forget(utc);
        return fired;
    }

    List<(DateTime Utc, double Celsius)> Remember(string sensorId, DateTime utc, double celsius)
    {
        if (!_recent.TryGetValue(sensorId, out var list)) _recent[sensorId] = list = new();
        // A gap breaks every stretch, so the readings before it no longer count.
        if (list.Count > 0 && utc - list[^1].Utc > MaxGap) list.Clear();
        list.Add((utc, celsius));
        if (list.Count > MaxKept) list.RemoveRange(0, list.Count - MaxKept);
        return list;
    }

    /// <summary>Seconds since the readings, newest first, have stayed at or above a temperature;
    /// 0 when only the newest one has.</summary>
    static double Sustained(List<(DateTime Utc, double Celsius)> list, double celsius)
    {
        var since = list[^1].Utc;
        for (var i = list.Count - 2; i >= 0 && list[i].Celsius >= celsius; i--) since = list[i].Utc;
        return (list[^1].Utc - since).TotalSeconds;
    }

    /// <summary>Whether the cooldown for this sensor and severity is over; if so it starts again now.</summary>
    bool Due(string sensorId, ThermalSeverity severity, DateTime utc)
    {
        if (_lastFired.TryGetValue((sensorId, severity), out var last) && utc - last < _cooldown) return false;
        _lastFired[(sensorId, severity)] = utc;
        return true;
    }

    /// <summary>Drops readings older than the longest hold, and sensors that have gone quiet.</summary>
    void Forget(DateTime utc)
    {
        foreach (var (id, list) in _recent.ToList())
        {
            var cut = list.FindIndex(x => utc - x.Utc <= _keep);
            if (cut < 0) _recent.Remove(id);
            else if (cut > 0) list.RemoveRange(0, cut);
        }

        foreach (var key in _lastFired.Where(k => utc - k.Value >= _cooldown).Select(k => k.Key).ToList())
        {
            _lastFired.Remove(key);
        }
    }
}
