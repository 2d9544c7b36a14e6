/*
 * Keeps thermal history in two tiers behind one lock. Record appends to a per-sensor ring and,
 * optionally, to a daily accumulator keyed by local date and sensor group. Query buckets the rings
 * into chart points and lists the retained daily rows. Save writes the daily accumulators to
 * daily.json atomically, at most once every five minutes unless forced, and the constructor
 * reloads them. ThermalAlertLog keeps the newest 200 alert events and rewrites alerts.json on
 * every Add.
 */
using System.Diagnostics;
using System.Globalization;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Thermal;

/// <summary>
/// History for the Thermal Monitor page. Two tiers. The live line is a fixed-size ring per sensor that holds one
/// sample per 10-second bucket for 24 hours (8,640 slots). It is kept in RAM only. The daily summary is one
/// min/avg/max row per sensor group per day for 90 days, and it is saved to disk.
/// </summary>
internal sealed class ThermalHistoryStore
{
    public const int StepSec = 10;
    public const int Capacity = 8640;
    public const int MaxSensors = 128;
    public const int MaxPoints = 600;
    public const int DailyDays = 90;

    /// <summary>
    /// Seconds since the Unix epoch and the temperature in tenths of a degree; for example, 45.26
    /// °C is stored as 453.
    /// </summary>
    private struct Point { public int Unix; public short Deci; }

    private sealed class Ring
    {
        /// <summary>
        /// Head is the next slot to write. Count grows to Capacity and then stays there, so the
        /// oldest point sits at (Head - Count) mod Capacity.
        /// </summary>
        public readonly Point[] Buf = new Point[Capacity];
        public int Head;
        public int Count;
        /// <summary>
        /// -1 means no sample yet, because real buckets are seconds divided by StepSec and are
        /// never negative here.
        /// </summary>
        public long LastBucket = -1;
    }

    /// <summary>
    /// Min and Max start at the opposite extremes so the first reading sets both.
    /// </summary>
    private sealed class Acc { public double Min = double.MaxValue, Max = double.MinValue, Sum; public long Count; }

    private readonly object _gate = new();
    private readonly Dictionary<string, Ring> _rings = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Date, ThermalGroup Group), Acc> _daily = new();
    private readonly string _dailyPath;
    /// <summary>
    /// Set by Record and by a failed save, and cleared by Save. _savedTicks stays 0 until the first
    /// save.
    /// </summary>
    private bool _dirty;
    private long _savedTicks;

    public ThermalHistoryStore(string folder)
    {
        _dailyPath = Path.Combine(folder, "daily.json");
        LoadDaily();
    }

    /// <summary>
    /// Feeds one sample. Every sensor keeps a live line for the chart. The daily summary takes the reading only
    /// when <paramref name="inDaily"/> is set.
    /// </summary>
    public void Record(DateTime utc, string sensorId, ThermalGroup group, double celsius, bool inDaily = true)
    {
        if (!double.IsFinite(celsius)) return;
        // Samples at seconds 1005 and 1009 both fall in bucket 100, so the second one is dropped
        // below.
        int second = (int)new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds();
        int bucket = second / StepSec;
        lock (_gate)
        {
            if (!_rings.TryGetValue(sensorId, out Ring? ring))
            {
                // The cap applies to rings only; daily rows are keyed by group, not by sensor id.
                if (_rings.Count >= MaxSensors) return; // a burst of invented ids must not grow the heap
                _rings[sensorId] = ring = new Ring();
            }
            // One sample per bucket: two subscribers on a one-second cadence must not halve the window.
            if (ring.LastBucket == bucket) return;
            ring.LastBucket = bucket;
            // Tenths are clamped to the short range, so a reading beyond ±3276.7 °C is stored at
            // that bound.
            ring.Buf[ring.Head] = new Point
            {
                Unix = second,
                Deci = (short)Math.Clamp(Math.Round(celsius * 10), short.MinValue, short.MaxValue),
            };
            ring.Head = (ring.Head + 1) % Capacity;
            if (ring.Count < Capacity) ring.Count++;

            // A sample rejected as a same-bucket duplicate has already returned, so it never
            // reaches the daily summary either.
            if (!inDaily) return;
            (string Date, ThermalGroup Group) key = (DateOnly.FromDateTime(utc.ToLocalTime()).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), group);
            // The day key is the local calendar date, so daily rows roll over at local midnight
            // while the ring uses UTC seconds.
            if (!_daily.TryGetValue(key, out Acc? acc)) _daily[key] = acc = new Acc();
            acc.Min = Math.Min(acc.Min, celsius);
            acc.Max = Math.Max(acc.Max, celsius);
            acc.Sum += celsius;
            acc.Count++;
            _dirty = true;
        }
    }

    /// <summary>The live line: the last <paramref name="minutes"/> per sensor, bucketed down to at most 600 points.</summary>
    public ThermalHistory Query(DateTime nowUtc, int minutes, IReadOnlyCollection<string>? sensorIds, Func<string, bool>? isHidden = null)
    {
        // Clamped to the 24 hours the ring can hold.
        minutes = Math.Clamp(minutes, 1, 1440);
        DateTime from = nowUtc.AddMinutes(-minutes);
        int fromSec = (int)new DateTimeOffset(from, TimeSpan.Zero).ToUnixTimeSeconds();
        int toSec = (int)new DateTimeOffset(nowUtc, TimeSpan.Zero).ToUnixTimeSeconds();
        int span = Math.Max(1, toSec - fromSec);
        // A 60-minute query gives a span of 3600, 360 buckets and a width of 10 seconds. A
        // 1440-minute query gives 8640 buckets, capped at 600, with a width of 144 seconds.
        int bucketCount = Math.Min(MaxPoints, Math.Max(1, span / StepSec));
        double width = (double)span / bucketCount;
        // A null or empty id list means every sensor.
        var filter = sensorIds is { Count: > 0 } ? new HashSet<string>(sensorIds, StringComparer.Ordinal) : null;
        var series = new List<ThermalSeries>();

        lock (_gate)
        {
            foreach ((string id, Ring ring) in _rings.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                if (filter is not null && !filter.Contains(id)) continue;
                if (isHidden is not null && isHidden(id)) continue;
                var sum = new double[bucketCount];
                var cnt = new int[bucketCount];
                for (int i = 0; i < ring.Count; i++)
                {
                    // Walks from the oldest to the newest point in the ring.
                    Point p = ring.Buf[(ring.Head - ring.Count + i + Capacity) % Capacity];
                    if (p.Unix < fromSec || p.Unix > toSec) continue;
                    // The Math.Min keeps a point at exactly toSec from landing one index past the
                    // last bucket.
                    int b = Math.Min(bucketCount - 1, (int)((p.Unix - fromSec) / width));
                    sum[b] += p.Deci / 10.0;
                    cnt[b]++;
                }
                var points = new List<ThermalPoint>(bucketCount);
                for (int b = 0; b < bucketCount; b++)
                {
                    // An empty bucket is a gap, not a zero.
                    if (cnt[b] == 0) continue;
                    // Each point is stamped at the centre of its bucket and holds the bucket
                    // average rounded to 0.1.
                    points.Add(new ThermalPoint(DateTimeOffset.FromUnixTimeSeconds(fromSec + (long)((b + 0.5) * width)).UtcDateTime, Math.Round(sum[b] / cnt[b], 1)));
                }
                if (points.Count > 0) series.Add(new ThermalSeries(id, points));
            }

            // The cutoff is inclusive, so 90 local days including today are listed. Older rows are
            // hidden here until Save removes them.
            DateOnly cutoff = DateOnly.FromDateTime(nowUtc.ToLocalTime()).AddDays(-(DailyDays - 1));
            List<ThermalDaily> daily = _daily
                .Where(k => DateOnly.ParseExact(k.Key.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) >= cutoff)
                .OrderBy(k => k.Key.Date, StringComparer.Ordinal).ThenBy(k => k.Key.Group)
                .Select(k => new ThermalDaily(k.Key.Date, k.Key.Group, Math.Round(k.Value.Min, 1), Math.Round(k.Value.Sum / k.Value.Count, 1), Math.Round(k.Value.Max, 1)))
                .ToList();

            // StepSec reports the real bucket width, but never less than 10 seconds.
            return new ThermalHistory
            {
                FromUtc = from,
                ToUtc = nowUtc,
                StepSec = (int)Math.Max(StepSec, Math.Round(width)),
                Series = series,
                Daily = daily,
            };
        }
    }

    public void Save(bool force = false)
    {
        DailyRow[] rows;
        lock (_gate)
        {
            if (!_dirty) return;
            // Saves unless forced are limited to one every five minutes. The first save after
            // start is not limited because _savedTicks is still 0.
            if (!force && _savedTicks != 0 && Stopwatch.GetElapsedTime(_savedTicks) < TimeSpan.FromMinutes(5)) return;
            DateOnly cutoff = DateOnly.FromDateTime(DateTime.Now).AddDays(-(DailyDays - 1));
            foreach ((string, ThermalGroup) stale in _daily.Keys.Where(k => DateOnly.ParseExact(k.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) < cutoff).ToArray())
                _daily.Remove(stale);
            // Sum and Count are written instead of the average, so a reloaded day keeps
            // accumulating correctly.
            rows = _daily.Select(k => new DailyRow(k.Key.Date, k.Key.Group, k.Value.Min, k.Value.Max, k.Value.Sum, k.Value.Count)).ToArray();
            _dirty = false;
            _savedTicks = Stopwatch.GetTimestamp();
        }
        // The write runs outside the lock. On failure _dirty is restored so a later call retries,
        // but _savedTicks was already updated, so an unforced retry still waits five minutes.
        try { AtomicFile.Write(_dailyPath, RpcJson.Serialize(rows)); }
        catch (Exception e)
        {
            Log.Warn("Thermal: daily summary could not be saved: " + e.Message);
            lock (_gate) _dirty = true;
        }
    }

    private sealed record DailyRow(string Date, ThermalGroup Group, double Min, double Max, double Sum, long Count);

    private void LoadDaily()
    {
        DailyRow[]? rows = AtomicFile.Read<DailyRow[]>(_dailyPath);
        if (rows is null) return;
        foreach (DailyRow r in rows)
        {
            // Rows with a non-positive Count are skipped so the average never divides by zero. If
            // two rows share a date and group, the later one wins.
            if (r.Count <= 0 || !DateOnly.TryParseExact(r.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) continue;
            _daily[(r.Date, r.Group)] = new Acc { Min = r.Min, Max = r.Max, Sum = r.Sum, Count = r.Count };
        }
    }
}

/// <summary>The thermal-alert audit line. Bounded so it cannot grow unattended.</summary>
internal sealed class ThermalAlertLog
{
    public const int Keep = 200;

    private readonly object _gate = new();
    private readonly string _path;
    private List<ThermalAlertEvent> _items;

    public ThermalAlertLog(string folder)
    {
        _path = Path.Combine(folder, "alerts.json");
        _items = AtomicFile.Read<List<ThermalAlertEvent>>(_path) ?? [];
        // A file with more than 200 events keeps only the newest 200.
        if (_items.Count > Keep) _items = _items.TakeLast(Keep).ToList();
    }

    public void Add(ThermalAlertEvent e)
    {
        string json;
        lock (_gate)
        {
            _items.Add(e);
            if (_items.Count > Keep) _items.RemoveRange(0, _items.Count - Keep);
            // The list is serialized inside the lock so the file gets a consistent snapshot. A
            // failed write is only logged, and the next Add writes the whole list again.
            json = RpcJson.Serialize(_items);
        }
        try { AtomicFile.Write(_path, json); } catch (Exception ex) { Log.Warn("Thermal: alert log could not be saved: " + ex.Message); }
    }

    public IReadOnlyList<ThermalAlertEvent> Recent(int limit)
    {
        // Returns the newest events first, with the limit clamped to 1..200; a limit of 0 returns
        // one event.
        lock (_gate) return _items.AsEnumerable().Reverse().Take(Math.Clamp(limit, 1, Keep)).ToList();
    }
}
