namespace CydeLix.Engines.Memory;

/// <summary>
/// Sampled history of a memory number, with a least-squares trend over the recent window.
/// Appends are throttled (one point per x seconds) and bounded in time and count so a long
/// run never grows without limit.
/// </summary>
internal sealed class SampleSeries
{
    private readonly List<(DateTime At, double Value)> _s = new();
    private readonly TimeSpan _minGap, _window;
    private readonly int _cap;

    public SampleSeries(TimeSpan minGap, TimeSpan window, int cap) { _minGap = minGap; _window = window; _cap = cap; }

    public int Count => _s.Count;
    public DateTime? FirstUtc => _s.Count > 0 ? _s[0].At : null;
    public DateTime? LastUtc => _s.Count > 0 ? _s[^1].At : null;
    public double SpanMinutes => _s.Count >= 2 ? (_s[^1].At - _s[0].At).TotalMinutes : 0;
    public double Delta => _s.Count >= 2 ? _s[^1].Value - _s[0].Value : 0;

    /// <summary>Adds a point unless one arrived within the throttle window. Returns whether it was kept.</summary>
    public bool Add(DateTime utc, double value)
    {
        // Points that arrive less than _minGap after the last kept point are dropped. Because of
        // this, calling Add faster than the gap does not add weight to the recent window.
        if (_s.Count > 0 && utc - _s[^1].At < _minGap) return false;
        _s.Add((utc, value));
        var cutoff = utc - _window;
        int drop = 0;
        while (drop < _s.Count - 1 && _s[drop].At < cutoff) drop++;
        // The count cap is applied after the age trim. For example, with a cap of 360 and 361
        // points all inside the window, only the oldest point is removed.
        if (_s.Count - drop > _cap) drop = _s.Count - _cap;
        if (drop > 0) _s.RemoveRange(0, drop);
        return true;
    }

    /// <summary>Slope in value units per minute and r2 of a least-squares fit over the kept points.</summary>
    public (double Slope, double R2) Regress() => LeakRules.Regress(_s.Select(p => ((p.At - _s[0].At).TotalMinutes, p.Value)).ToList());

    /// <summary>Share of consecutive steps that grew - commit is a staircase, so r2 alone is too strict.</summary>
    public double IncreaseFraction()
    {
        if (_s.Count < 2) return 0;
        int up = 0;
        for (int i = 1; i < _s.Count; i++) if (_s[i].Value > _s[i - 1].Value) up++;
        return (double)up / (_s.Count - 1);
    }
}

/// <summary>The leak thresholds in one place, pure functions without an OS or a clock.</summary>
internal static class LeakRules
{
    public const double MinSlopeBytesPerMin = 1.0 * 1024 * 1024;   // 1 MB/min of sustained growth
    public const double MinR2 = 0.8;
    public const int MinSamples = 6;
    public const double MinSpanMinutes = 5;
    public const double MinHandleSlopePerMin = 10;
    public const double MinHandleGain = 100;

    public static (double Slope, double R2) Regress(IReadOnlyList<(double X, double Y)> pts)
    {
        // Fewer than two points, or points that all share the same x, give (0, 0). This means the
        // leak and forecast rules reject them.
        if (pts.Count < 2) return (0, 0);
        double mx = pts.Average(p => p.X), my = pts.Average(p => p.Y);
        double sxx = 0, sxy = 0, syy = 0;
        foreach (var (x, y) in pts) { sxx += (x - mx) * (x - mx); sxy += (x - mx) * (y - my); syy += (y - my) * (y - my); }
        if (sxx <= 0) return (0, 0);
        double slope = sxy / sxx;
        // A perfectly flat series (syy 0) reports r2 as 0, not 1, so zero growth never passes
        // MinR2.
        double r2 = syy <= 0 ? 0 : (sxy * sxy) / (sxx * syy);
        return (slope, r2);
    }

    public static bool IsProcessLeak(int samples, double spanMinutes, double slopeBytesPerMin, double r2) =>
        samples >= MinSamples && spanMinutes >= MinSpanMinutes && slopeBytesPerMin >= MinSlopeBytesPerMin && r2 >= MinR2;

    public static bool IsHandleLeak(int samples, double spanMinutes, double slopeHandlesPerMin, double r2, double totalGain) =>
        samples >= MinSamples && spanMinutes >= MinSpanMinutes && slopeHandlesPerMin >= MinHandleSlopePerMin && r2 >= MinR2 && totalGain >= MinHandleGain;

    public static bool IsPoolLeak(int samples, double spanMinutes, double increaseFraction, double totalGrowthBytes) =>
        samples >= MinSamples && spanMinutes >= MinSpanMinutes && increaseFraction >= 0.8 && totalGrowthBytes >= MinSlopeBytesPerMin;
}

/// <summary>
/// Commit history for the low virtual memory prediction. A regression over the recent window,
/// not a difference between two samples, so short swings do not count as a trend.
/// </summary>
internal sealed class CommitTrend
{
    public const int MinSamples = 12;
    public const double MinSpanMinutes = 5;
    public const double MinR2 = 0.8;
    public const double MinSlopeBytesPerMin = 1.0 * 1024 * 1024;
    public const double MaxMinutesShown = 1440;

    /// <summary>
    /// Samples are at least 10 s apart over a 30 minute window. The cap of 360 equals 30 × 60 / 10,
    /// so the cap and the window bound the series together.
    /// </summary>
    private readonly SampleSeries _series = new(TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(30), 360);
    private CommitForecast? _cached;
    private bool _dirty = true;

    public int Count => _series.Count;

    /// <summary>Records a sample and returns the current forecast, or null when there is no credible trend yet.</summary>
    public CommitForecast? Update(DateTime utc, long commitBytes, long limitBytes)
    {
        // A regression is computed only when a point was kept. The time to the limit is still
        // recomputed on every call from the current commit.
        if (_series.Add(utc, commitBytes)) _dirty = true;
        if (_dirty)
        {
            _dirty = false;
            var (slope, r2) = _series.Regress();
            _cached = Forecast(_series.Count, _series.SpanMinutes, slope, r2);
        }
        return _cached == null ? null : _cached with { MinutesToLimit = MinutesToLimit(_cached.SlopeBytesPerMin, commitBytes, limitBytes) };
    }

    public static CommitForecast? Forecast(int samples, double spanMinutes, double slopeBytesPerMin, double r2)
    {
        // A steep fall passes this check because the absolute slope is tested. MinutesToLimit then
        // returns null for it.
        if (samples < MinSamples || spanMinutes < MinSpanMinutes || r2 < MinR2 || Math.Abs(slopeBytesPerMin) < MinSlopeBytesPerMin) return null;
        return new CommitForecast(Math.Round(slopeBytesPerMin), null);
    }

    public static double? MinutesToLimit(double slopeBytesPerMin, long commitBytes, long limitBytes)
    {
        if (slopeBytesPerMin <= 0 || limitBytes <= 0) return null;
        // When commit is already at or over the limit, the result is 0. For example, 2 GB of
        // headroom at 4 MB/min gives 512 minutes. Anything past 1440 (one day) is hidden.
        double min = Math.Max(0, limitBytes - commitBytes) / slopeBytesPerMin;
        return min > MaxMinutesShown ? null : Math.Round(min, 1);
    }
}

/// <summary>Classifies Microsoft-Windows-WHEA-Logger records as memory errors or not.</summary>
internal static class WheaClassifier
{
    /// <summary>Ids that always mean a memory error.</summary>
    private static readonly HashSet<int> MemoryIds = new() { 22, 23, 46, 47, 48, 49 };
    /// <summary>Generic record ids that are memory only when their data carries the memory GUID.</summary>
    private static readonly HashSet<int> RecordIds = new() { 1, 2, 3 };
    /// <summary>
    /// ToByteArray gives the GUID's binary layout, which is what the record data is searched for.
    /// </summary>
    private static readonly byte[] PlatformMemorySection = Guid.Parse("A5BC1114-6F64-4EDE-B863-3E83ED7C83B1").ToByteArray();

    /// <summary>Memory if the id names the memory subsystem, or a generic record that carries the memory section GUID.</summary>
    public static bool IsMemoryError(int eventId, System.Collections.Generic.IEnumerable<object?>? properties)
    {
        if (MemoryIds.Contains(eventId)) return true;
        if (!RecordIds.Contains(eventId) || properties == null) return false;
        foreach (var v in properties)
            if (v is byte[] bytes && System.MemoryExtensions.IndexOf(System.MemoryExtensions.AsSpan(bytes), (System.ReadOnlySpan<byte>)PlatformMemorySection) >= 0) return true;
        return false;
    }
}

/// <summary>Parse/format for the PagingFiles setting. Automatic mode is the one system managed line on the
/// system drive - stored as "?:\pagefile.sys" - and nothing else.</summary>
internal static class PagingFiles
{
    public const string AutomaticLine = @"?:\pagefile.sys";

    /// <summary>Parses the registry value. The on disk format is "&lt;drive&gt;:\pagefile.sys &lt;initial&gt; &lt;maximum&gt;"
    /// per line; a line without trailing numbers is system managed.</summary>
    public static Parsed Parse(IEnumerable<string>? lines)
    {
        var entries = new List<PageFileEntry>();
        bool automatic = false;
        foreach (var raw in lines ?? Array.Empty<string>())
        {
            var line = raw?.Trim();
            if (string.IsNullOrEmpty(line)) continue;
            // A "?:" line only switches on automatic mode and adds no entry, so both can come out
            // of one value.
            if (line.StartsWith("?:", StringComparison.Ordinal)) { automatic = true; continue; }
            if (line.Length < 2 || line[1] != ':' || !char.IsLetter(line[0])) continue;
            var drive = char.ToUpperInvariant(line[0]) + ":";
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The sizes are read from the last two tokens. This keeps paths that contain spaces
            // working. Missing sizes, or sizes of 0 0, both mean system managed.
            if (parts.Length >= 3 && int.TryParse(parts[^2], out var initial) && int.TryParse(parts[^1], out var max))
                entries.Add(initial == 0 && max == 0 ? new PageFileEntry { Drive = drive, Mode = PageFileMode.SystemManaged } : new PageFileEntry { Drive = drive, Mode = PageFileMode.Custom, InitialMb = initial, MaximumMb = max });
            else
                entries.Add(new PageFileEntry { Drive = drive, Mode = PageFileMode.SystemManaged });
        }
        return new Parsed(automatic, entries);
    }

    /// <summary>Builds the lines to write back. Automatic mode writes only the "?:\pagefile.sys" line and
    /// drops the fixed entries, which is what turns "Automatically manage" back on.</summary>
    public static string[] Format(bool automatic, IEnumerable<PageFileEntry> entries)
    {
        if (automatic) return new[] { AutomaticLine };
        var lines = new List<string>();
        foreach (var e in entries ?? Array.Empty<PageFileEntry>())
        {
            var drive = NormalizeDrive(e.Drive);
            switch (e.Mode)
            {
                case PageFileMode.SystemManaged: lines.Add(drive + @"\pagefile.sys 0 0"); break;
                // Sizes left unset are written as 0, so a Custom entry with neither size reads
                // back as SystemManaged.
                case PageFileMode.Custom: lines.Add(drive + @"\pagefile.sys " + (e.InitialMb ?? 0) + " " + (e.MaximumMb ?? 0)); break;
            }
        }
        return lines.ToArray();
    }

    public static string NormalizeDrive(string? drive)
    {
        var d = (drive ?? "").Trim().TrimEnd('\\', '/');
        // A value that does not begin with a letter is returned trimmed but otherwise unchanged.
        return d.Length >= 1 && char.IsLetter(d[0]) ? char.ToUpperInvariant(d[0]) + ":" : d;
    }

    /// <summary>True when the configured paging files differ from what the running system is paging on, which
    /// is the signal the page file came from a change that has not been applied yet.</summary>
    public static bool IsPending(Parsed configured, IReadOnlyList<PageFileInfo> inUse)
    {
        if (configured.Automatic)
            // Automatic mode is Windows' own choice and there can be more than one paging file. That it
            // is paging on anything at all proves nothing is waiting for a reboot.
            return inUse.Count == 0;
        var cfg = configured.Entries.Select(e => e.Drive).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var use = inUse.Select(p => NormalizeDrive(p.Drive)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!cfg.SetEquals(use)) return true;
        foreach (var e in configured.Entries.Where(e => e.Mode == PageFileMode.Custom))
        {
            // First cannot fail here, because the equal sets checked above guarantee that every
            // configured drive is in use. Configured drives are compared as stored, so they must
            // already be in the "C:" form.
            var cur = inUse.First(p => string.Equals(NormalizeDrive(p.Drive), e.Drive, StringComparison.OrdinalIgnoreCase));
            // The on disk file can be a megabyte off either side of the requested size.
            long mb = cur.AllocatedBytes / (1024 * 1024);
            // The tolerance is 1 MB on each side. For example, an initial size of 1024 accepts
            // 1023 MB, and a missing maximum accepts any larger size.
            if (mb < (e.InitialMb ?? 0) - 1 || mb > (e.MaximumMb ?? int.MaxValue) + 1) return true;
        }
        return false;
    }

    /// <summary>True when Windows will still write a crash dump: crash control writes nothing without a page
    /// file on the system drive, and an automatically managed file always carries one.</summary>
    public static bool HasSystemDrivePageFile(Parsed configured, string systemDrive)
        => configured.Automatic || configured.Entries.Any(e => string.Equals(e.Drive, systemDrive, StringComparison.OrdinalIgnoreCase));

    /// <summary>Result of reading the PagingFiles registry value.</summary>
    public sealed record Parsed(bool Automatic, IReadOnlyList<PageFileEntry> Entries);
}
