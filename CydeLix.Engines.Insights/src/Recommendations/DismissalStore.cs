using System;
using System.Collections.Generic;
using System.Linq;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Insights.Recommendations;

/// <summary>Persists per-recommendation-id dismissals (id → UTC dismissed-at moment), each suppressed for the
/// next <see cref="Expiry"/> (30 days) and auto-expiring on the next read after that. The clock can be injected.
/// All public methods except the early return in <see cref="Dismiss"/> lock on a per-instance gate.</summary>
public sealed class DismissalStore
{
    public static readonly TimeSpan Expiry = TimeSpan.FromDays(30);

    private readonly string _file;
    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();
    private Dictionary<string, DateTime>? _map;   // id → utc dismissed-at

    public DismissalStore(string file, Func<DateTime>? clock = null)
    {
        _file = file;
        _clock = clock ?? (static () => DateTime.UtcNow);
    }

    public void Dismiss(string id)
    {
        // Blank ids are ignored without taking the lock.
        if (string.IsNullOrWhiteSpace(id)) return;
        lock (_gate) { EnsureLoaded(); _map![id] = _clock(); Save(); }
    }

    public bool IsDismissed(string id)
    {
        lock (_gate)
        {
            EnsureLoaded();
            if (!_map!.TryGetValue(id, out DateTime since)) return false;
            // A dismissal is active while less than 30 days have passed; at exactly 30 days it
            // counts as expired, which matches ActiveIds.
            if (_clock() - since < Expiry) return true;
            // An expired entry is removed and saved lazily, during this read.
            _map.Remove(id);
            Save();
            return false;
        }
    }

    public IReadOnlyCollection<string> ActiveIds()
    {
        lock (_gate)
        {
            EnsureLoaded();
            DateTime now = _clock();
            // The clock is read once here, so every entry is judged against the same moment.
            List<string> expired = _map!.Where(kv => now - kv.Value >= Expiry).Select(kv => kv.Key).ToList();
            foreach (string id in expired) _map.Remove(id);
            if (expired.Count > 0) Save();
            return [.. _map.Keys];
        }
    }

    private void EnsureLoaded()
    {
        if (_map is not null) return;
        Dictionary<string, DateTime>? read = JsonFile.Read<Dictionary<string, DateTime>>(_file);
        _map = read is null
            ? new Dictionary<string, DateTime>(StringComparer.Ordinal)
            : new Dictionary<string, DateTime>(read, StringComparer.Ordinal);
    }

    private void Save()
    {
        try { JsonFile.Write(_file, _map!); }
        catch (Exception ex) { Log.Warn("Dismissed recommendations could not be saved: " + ex.Message); }
    }
}
