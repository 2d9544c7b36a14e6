using System.Text.Json;
using CydeLix.Core.Ignore;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Insights.Dna;
using CydeLix.Engines.Insights.Reports;

namespace CydeLix.Engines.Insights.Recommendations;

/// <summary>
/// Reads the current system state through the SAME RPC methods the UI charts use, so every number
/// is the same number (scanned, not estimated). Cached to ~60s — every UI call gets sub-millisecond
/// responses instead of re-probing the machine. Individual method failures degrade to null facts.
/// </summary>
public sealed class FactsCollector
{
    public static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);

    // Heavy probes get their own, longer-lived cache.
    public static readonly TimeSpan HeavyCacheTtl = TimeSpan.FromMinutes(10);

    private readonly RpcRouter _router;
    private readonly ISystemProbe _probe;
    private readonly ObservedState _observed;
    private readonly TrendStore _trends;
    private readonly ReportStore _reports;
    private readonly Func<IIgnoreList>? _ignore;
    private InsightsFacts? _cached;
    private DateTime _cachedUtc;
    private readonly Dictionary<string, (object Value, DateTime At)> _heavy = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FactsCollector(
        RpcRouter router,
        ISystemProbe probe,
        ObservedState observed,
        TrendStore trends,
        ReportStore reports,
        Func<IIgnoreList>? ignore = null)
    {
        _router = router;
        _probe = probe;
        _observed = observed;
        _trends = trends;
        _reports = reports;
        _ignore = ignore;
    }

    public async Task<InsightsFacts> GatherAsync(CancellationToken ct, bool force = false)
    {
        // Fast path without the gate. The check is repeated inside the gate so callers that queued
        // behind a rebuild get its result instead of starting another one.
        if (!force && _cached is not null && DateTime.UtcNow - _cachedUtc < CacheTtl) return _cached;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!force && _cached is not null && DateTime.UtcNow - _cachedUtc < CacheTtl) return _cached;
            // The gate serialises rebuilds, so at most one full collection runs at a time. If it
            // throws, the previous cache entry and its timestamp stay untouched.
            var facts = await CollectAsync(ct).ConfigureAwait(false);
            _cached = facts;
            _cachedUtc = DateTime.UtcNow;
            return facts;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Only the fact cache is dropped; heavy-probe entries survive until their own TTL or
    /// InvalidateHeavy.
    /// </summary>
    public void Invalidate() => _cached = null;

    // Heavy probes get their own cache so the full fact cache can rebuild just to pick up
    // a fresher monitor sample without re-running the heavy sweeps.
    public void InvalidateHeavy()
    {
        lock (_heavy) _heavy.Clear();
    }

    /// <summary>
    /// A once-in-a-while insights probe: fresh enough that a lie from it can't survive more than a
    /// few minutes. On failure it keeps the last good answer with its real retrieval time; only a
    /// first-ever failure lets the null degrade the gauge.
    /// </summary>
    private async Task<T?> HeavyAsync<T>(string method, TimeSpan timeout, CancellationToken ct) where T : class
    {
        lock (_heavy)
        {
            // A hit counts only when it is younger than HeavyCacheTtl and of the requested type;
            // an entry stored under the same method name with another type is treated as a miss.
            if (_heavy.TryGetValue(method, out var hit)
                && hit.Value is T fresh
                && DateTime.UtcNow - hit.At < HeavyCacheTtl) return fresh;
        }

        // The lock is not held across the await, so two concurrent callers can both run the same
        // probe; the later result simply overwrites the earlier entry.
        var result = await _router.TryInvokeAsync<T>(method, null, timeout, ct).ConfigureAwait(false);

        lock (_heavy)
        {
            if (result is not null)
            {
                _heavy[method] = (result, DateTime.UtcNow);
            }
            else if (_heavy.TryGetValue(method, out var stale) && stale.Value is T old)
            {
                // A failed refresh hands back the last good value without touching its stored
                // time, so it is retried on the next call and the gauge never shows a stale value
                // as newly fetched.
                return old; // keep it visible; `at` stays the true retrieval time
            }
        }
        return result;
    }

    private async Task<InsightsFacts> CollectAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;

        var drivesTask = _router.TryInvokeListAsync<DriveInfoDto>("storage.drives", null, TimeSpan.FromSeconds(4), ct);
        var startupTask = _router.TryInvokeListAsync<StartupItem>("startup.list", null, TimeSpan.FromSeconds(10), ct);
        var restoreTask = _router.TryInvokeAsync<RestorePointStatusDto>(
            "safety.restorePointStatus", null, TimeSpan.FromSeconds(5), ct);
        var shaderTask = _router.TryInvokeListAsync<ShaderCache>("gaming.shaderCaches", null, TimeSpan.FromSeconds(10), ct);
        var volumesTask = _router.TryInvokeListAsync<VolumeInfo>("optimize.volumes", null, TimeSpan.FromSeconds(10), ct);
        var vaultTask = _router.TryInvokeAsync<QuarantineSummaryDto>(
            "safety.quarantine.list", null, TimeSpan.FromSeconds(5), ct);
        // Past disk scans: the newest one backs up the last-scan stamp below.
        var historyTask = _router.TryInvokeListAsync<ScanHistoryEntry>("storage.history", null, TimeSpan.FromSeconds(5), ct);
        // The laboratory's own summary. Null = source absent.
        var autoBeastTask = _router.TryInvokeAsync<AutoBeastSummaryDto>("autobeast.summary", null, TimeSpan.FromSeconds(5), ct);

        // If the app's own monitor isn't running, take one sample ourselves — and remember it.
        var monitorTask = _observed.Snapshot.MonitorSamples.Count == 0
            ? _router.TryInvokeAsync<MonitorSnapshotDto>("monitor.snapshot", null, TimeSpan.FromSeconds(3), ct)
            : Task.FromResult<MonitorSnapshotDto?>(null);

        // Sentry's numbers: the same calls its gauges use, so an anomaly about memory/pressure/
        // drivers/temp is a scanned fact, never an invented one.
        var memoryTask = _router.TryInvokeAsync<MemoryStatusDto>("memory.status", null, TimeSpan.FromSeconds(4), ct);
        var memProcTask = _router.TryInvokeListAsync<MemoryProcessDto>(
            "memory.processes", new { limit = 15 }, TimeSpan.FromSeconds(5), ct);
        var poolsTask = _router.TryInvokeAsync<PoolSnapshotDto>(
            "memory.pools", new { limit = 10, sort = "nonPaged" }, TimeSpan.FromSeconds(5), ct);
        var pageFileTask = _router.TryInvokeAsync<PageFileConfigDto>("memory.pageFile", null, TimeSpan.FromSeconds(5), ct);
        // Too heavy for every cycle: these go through the heavy cache.
        var memDiagTask = HeavyAsync<MemoryDiagnosticsDto>("memory.diagnostics", TimeSpan.FromSeconds(10), ct);
        var driversTask = HeavyAsync<DriverHealthDto>("drivers.health", TimeSpan.FromSeconds(10), ct);
        var thermalTask = _router.TryInvokeAsync<ThermalSnapshotDto>("thermal.sensors", new { background = true }, TimeSpan.FromSeconds(5), ct);
        // Persisted warning/critical readings, so a past roast is a remembered fact even when the
        // live gauges were clean.
        var thermalAlertsTask = _router.TryInvokeListAsync<ThermalAlertDto>(
            "thermal.alerts", new { limit = 100 }, TimeSpan.FromSeconds(3), ct);

        // Every task is started before this await, so the probes run in parallel and the slowest
        // timeout, not their sum, bounds the wait. Each call can degrade to null, which is why
        // every Result below may be null.
        await Task.WhenAll(
            drivesTask, startupTask, restoreTask, shaderTask, volumesTask, vaultTask, historyTask, autoBeastTask, monitorTask,
            memoryTask, memProcTask, poolsTask, pageFileTask, memDiagTask, driversTask, thermalTask, thermalAlertsTask).ConfigureAwait(false);

        var monitorSnapshot = monitorTask.Result;
        if (monitorSnapshot is not null) _observed.RecordMonitor(ToSample(monitorSnapshot, now), force: true);

        var observedSnap = _observed.Snapshot;
        var probeDrives = drivesTask.Result;

        // Only when the RPC call gave nothing does the probe's own drive list stand in.
        var drives = probeDrives is { Count: > 0 }
            ? probeDrives.Where(d => d.IsReady && d.TotalBytes > 0 && d.Kind is not "removable" and not "network" and not "optical").ToList()
            : _probe.Drives().ToList();
        // Recency context must be real wall time: fold in the store's newest startedUtc; this only
        // ever moves the stamp forward.
        DateTime? lastScanUtc = observedSnap.LastScanUtc;
        var fromStore = historyTask.Result?.OrderByDescending(h => h.StartedUtc).FirstOrDefault()?.StartedUtc;
        // Takes whichever is later, the observed stamp or the newest stored history entry, so the
        // value only ever moves forward.
        if (fromStore is { } storeLast && (lastScanUtc is null || storeLast > lastScanUtc)) lastScanUtc = storeLast;

        var dupRoots = observedSnap.LastDuplicateRoots;
        // Older duplicate results can lack their roots. The user profile folder then stands in,
        // and only when the probe reports a non-empty path.
        if (dupRoots is null && observedSnap.LastDuplicates is not null)
        {
            var profile = _probe.KnownFolder("userProfile");
            if (!string.IsNullOrEmpty(profile)) dupRoots = new[] { profile };
        }

        var reports = _reports.Maintenance();
        // Takes the first clean or profile report in the order Maintenance() returns them, so that
        // order must put the newest first for this to be the last clean.
        var lastCleanUtc = reports
            .Where(r => r.Kind is "clean" or "profile")
            .Select(r => (DateTime?)r.CreatedUtc)
            .FirstOrDefault();

        var trendPoints = _trends.Points();

        (long Bytes, DateTime Utc)? previousJunk = null;
        if (observedSnap.LastAnalysis is not null && observedSnap.LastAnalysisUtc is { } analysisUtc)
        {
            // The one-minute margin keeps the trend point written by the current analysis itself
            // from being taken as the "previous" value. Points are assumed to be in time order, so
            // LastOrDefault picks the newest qualifying one.
            var older = trendPoints.LastOrDefault(p => p.JunkBytes.HasValue && p.Utc < analysisUtc.AddMinutes(-1));
            if (older is not null) previousJunk = (older.JunkBytes!.Value, older.Utc);
        }

        return new InsightsFacts
        {
            NowUtc = now,
            IsElevated = _probe.IsElevated,
            Drives = drives,
            Trend = trendPoints,
            LastAnalysis = observedSnap.LastAnalysis,
            LastAnalysisUtc = observedSnap.LastAnalysisUtc,
            LastDuplicates = observedSnap.LastDuplicates,
            LastDuplicatesUtc = observedSnap.LastDuplicatesUtc,
            LastDuplicateRoots = dupRoots,
            StartupItems = startupTask.Result,
            RestorePoints = restoreTask.Result,
            MonitorSamples = observedSnap.MonitorSamples,
            ShaderCaches = shaderTask.Result,
            Volumes = volumesTask.Result,
            Quarantine = vaultTask.Result,
            AutoBeast = autoBeastTask.Result,
            Memory = memoryTask.Result,
            MemoryProcesses = memProcTask.Result,
            Pools = poolsTask.Result,
            PageFile = pageFileTask.Result,
            MemoryDiagnostics = memDiagTask.Result,
            Drivers = driversTask.Result,
            Thermal = thermalTask.Result,
            ThermalAlerts = thermalAlertsTask.Result,
            Ignore = _ignore?.Invoke(),
            LastScanUtc = lastScanUtc,
            LastCleanUtc = lastCleanUtc,
            MaintenanceRunsUtc = reports.Select(r => r.CreatedUtc).ToArray(),
            PreviousJunk = previousJunk,
        };
    }

    public static MonitorSample ToSample(MonitorSnapshotDto s, DateTime utc)
    {
        double? maxTemp = null;
        // Takes the hottest of all CPU-side sensors and GPU temperatures; it stays null only when
        // neither source reports anything.
        foreach (var t in s.Temps) maxTemp = maxTemp is null ? t.Celsius : Math.Max(maxTemp.Value, t.Celsius);
        foreach (var g in s.Gpus)
            if (g.TemperatureC is { } gt) maxTemp = maxTemp is null ? gt : Math.Max(maxTemp.Value, gt);

        // A zero total gives null rather than dividing by zero.
        double? memFraction = s.Memory is { } m && m.TotalBytes > 0
            ? Math.Clamp(m.UsedBytes / (double)m.TotalBytes, 0, 1)
            : null;

        // The busiest disk stands for the whole machine. ActivePercent is scaled from 0 to 100
        // down to a fraction and clamped, so 150 becomes 1.
        double? diskFraction = s.Disks.Count > 0
            ? Math.Clamp(s.Disks.Max(d => d.ActivePercent) / 100, 0, 1)
            : null;

        return new MonitorSample(
            utc,
            Math.Clamp(s.HealthScore, 0, 100),
            maxTemp,
            memFraction,
            diskFraction,
            s.Cpu?.Processes);
    }

    /// <summary>Projects live facts to the calculator's inputs (+ computed junk growth) — the one place this mapping lives.</summary>
    public static DnaInputs ToDnaInputs(InsightsFacts f)
    {
        // Per-drive used space is floored at zero so a drive reporting more free than total cannot
        // pull the sum down.
        var usedBytes = f.Drives.Sum(d => Math.Max(0L, d.TotalBytes - d.FreeBytes));
        var totalBytes = f.Drives.Sum(d => d.TotalBytes);
        // The fullest single drive, e.g. 90 of 100 GB used gives 0.9, even when the combined
        // fraction is lower. Null when there are no drives.
        var maxUsedFraction = f.Drives.Count == 0 ? (double?)null
            : f.Drives.Max(d => d.TotalBytes > 0 ? (double)(d.TotalBytes - d.FreeBytes) / d.TotalBytes : 0.0);

        var monitor = f.LatestMonitor;
        double? junkGrowth = null;
        // Growth is measured between the current analysis and the newest trend point older than it
        // by over a minute. Intervals under half a day are skipped so a short gap cannot blow up
        // the rate; e.g. 2 GB more junk over 4 days gives 0.5 GB per day. The result can be
        // negative when junk shrank.
        if (f.PreviousJunk is var (oldJunk, oldUtc) && f.LastAnalysis is { } cur && f.LastAnalysisUtc is { } curUtc)
        {
            var days = (curUtc - oldUtc).TotalDays;
            if (days >= 0.5) junkGrowth = (cur.TotalBytes - oldJunk) / days;
        }

        // Only enabled startup items count, both for the total and the high-impact tally.
        var startup = f.StartupItems?.Where(i => i.Enabled).ToList();

        return new DnaInputs
        {
            MonitorHealth = monitor?.HealthScore,
            UsedBytes = usedBytes,
            TotalBytes = totalBytes,
            MaxUsedFraction = maxUsedFraction,
            JunkBytes = f.LastAnalysis?.TotalBytes,
            DuplicateWastedBytes = f.LastDuplicates?.WastedBytes,
            DaysSinceLastClean = f.LastCleanUtc is { } c ? Math.Max(0, (f.NowUtc - c).TotalDays) : null,
            QuarantineBytes = f.Quarantine?.TotalBytes,
            StartupHighImpactCount = startup?.Count(i => string.Equals(i.Impact, "high", StringComparison.OrdinalIgnoreCase)),
            StartupTotalCount = startup?.Count,
            MemoryUsedFraction = monitor?.MemoryUsedFraction,
            DiskActiveFraction = monitor?.DiskActiveFraction,
            MaxTempC = monitor?.MaxTempC,
            JunkGrowthBytesPerDay = junkGrowth,
            MaintenanceRunsUtc = f.MaintenanceRunsUtc,
            NowUtc = f.NowUtc,
        };
    }
}
