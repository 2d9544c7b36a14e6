/*
 * Builds one MemoryStatus snapshot per Sample call from the Win32 memory and performance queries,
 * eight performance counters, the page file and crash dump settings in the registry, the cached
 * process table and caller-supplied suspect and guard callbacks. The counter query, the hard-fault
 * history, the commit trend and the compression cache are shared state guarded by one lock. Warm
 * should run before the first Sample so rate counters have a previous collect. The gathered
 * figures feed HealthEvaluator, whose score and checks are returned alongside the raw values.
 */
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Memory;

// Sampling against native counters, not a shelled command.
internal sealed class StatusProvider : IDisposable {
    // Modified, standby core/normal/reserve, free, faults, hard reads, pages output.
    public const string ModifiedPath = @"\Memory\Modified Page List Bytes";
    public const string CorePath = @"\Memory\Standby Cache Core Bytes";
    public const string NormalPath = @"\Memory\Standby Cache Normal Priority Bytes";
    public const string ReservePath = @"\Memory\Standby Cache Reserve Bytes";
    public const string FreePath = @"\Memory\Free & Zero Page List Bytes";
    public const string FaultsPath = @"\Memory\Page Faults/sec";
    public const string ReadsPath = @"\Memory\Page Reads/sec";
    public const string OutputPath = @"\Memory\Pages Output/sec";
    public static readonly string[] StandbyPaths = { CorePath, NormalPath, ReservePath };

    /// <summary>
    /// This lock guards the counter query, the hard-fault history, the commit trend and the
    /// compression cache. Sample takes it in short sections rather than for the whole call.
    /// </summary>
    private readonly object _gate = new();
    private readonly PdhQuery _pdh = new();
    /// <summary>
    /// Holds at most the three latest hard-read rates, each taken at least 2 seconds after the
    /// previous one.
    /// </summary>
    private readonly Queue<double> _hardFaults = new();
    private DateTime _lastFaultAt = DateTime.MinValue;
    private readonly CommitTrend _trend = new();

    /// <summary>
    /// The four callbacks are stored and invoked on every Sample, on the sampling thread. All eight
    /// counters are registered here but not yet collected.
    /// </summary>
    public StatusProvider(Func<IReadOnlyList<string>> poolSuspects, Func<IReadOnlyList<string>> processSuspects,
        Func<IReadOnlyList<string>> handleSuspects, Func<StandbyGuardStatus> guard) {
        _poolSuspects = poolSuspects;
        _processSuspects = processSuspects;
        _handleSuspects = handleSuspects;
        _guard = guard;
        foreach (var p in new[] { ModifiedPath, CorePath, NormalPath, ReservePath, FreePath, FaultsPath, ReadsPath, OutputPath }) _pdh.Add(p);
    }

    // Opens the counters without sampling them. Rate counters read 0 until their second collect, so the
    // first user-visible reading must never be that first one.
    public void Warm() { lock (_gate) _pdh.Collect(); }

    public MemoryStatus Sample() {
        // Without the basic memory status no snapshot is built, and the call fails with an
        // RpcException instead.
        var memory = Native.MemoryStatus() ?? throw new RpcException(-32603, "Windows did not report memory status.", null);
        // perf may be null, and every figure taken from it below has a fallback.
        var perf = Native.PerformanceInfo();
        // Returns the value from the most recent Collect, so it is only meaningful after the
        // Collect below.
        double? Gauge(string xh) => _pdh.Value(xh);
        double? modified, core, normal, reserve, free, faults, hardReads, output;
        bool sustained;
        var now = DateTime.UtcNow;
        lock (_gate) {
            _pdh.Collect();
            modified = Gauge(ModifiedPath);
            (core, normal, reserve, free) = (Gauge(CorePath), Gauge(NormalPath), Gauge(ReservePath), Gauge(FreePath));
            (faults, hardReads, output) = (Gauge(FaultsPath), Gauge(ReadsPath), Gauge(OutputPath));
            // Samples closer than 2 seconds to the last accepted one stay out of the history, so
            // quick repeated calls cannot fill it. For example, calls at 0 s, 1 s and 2.5 s add
            // only the 0 s and 2.5 s rates.
            if (hardReads is not null && (now - _lastFaultAt).TotalSeconds >= 2) {
                _lastFaultAt = now;
                _hardFaults.Enqueue(hardReads.Value);
                while (_hardFaults.Count > 3) _hardFaults.Dequeue();
            }
            // This is computed inside the lock so the history cannot change while it is checked.
            sustained = IsSustained(_hardFaults);
        }

        var total = (long)memory.ullTotalPhys;
        var avail = (long)memory.ullAvailPhys;
        // Performance info counts in pages. Without it a 4096-byte page is assumed and commit
        // figures fall back to the page-file totals of the memory status. For example, 2,000,000
        // committed pages of 4096 bytes give 8,192,000,000 bytes.
        var pageSize = perf is { } pi ? (long)pi.PageSize : 4096L;
        var commit = perf is { } pf ? (long)pf.CommitTotal * pageSize : (long)(memory.ullTotalPageFile - memory.ullAvailPageFile);
        var commitLimit = perf is { } pl ? (long)pl.CommitLimit * pageSize : (long)memory.ullTotalPageFile;
        var commitPeak = perf is { } pk ? (long)pk.CommitPeak * pageSize : commit;
        // Pool sizes become 0 rather than null when performance info is missing.
        var kernelPaged = perf is { KernelPaged: var kp } ? (long)kp * pageSize : 0L;
        var kernelNonPaged = perf is { KernelNonpaged: var kn } ? (long)kn * pageSize : 0L;
        // Standby is only the sum of its three parts, so one missing counter makes the total null
        // while the parts are still reported one by one.
        long? standby = core is { } && normal is { } && reserve is { } ? (long)(core.Value + normal.Value + reserve.Value) : null;

        // Hardware-reserved memory: what is installed minus what Windows can use.
        var installed = _installed.Value;
        // The result is clamped at zero and is null when installed RAM is unknown. For example,
        // 17,179,869,184 bytes installed and 17,000,000,000 usable give 179,869,184.
        var hwReserved = installed is { } ins ? Math.Max(0L, ins - total) : (long?)null;

        // Page files and the crash dump are settings, not counters, so they come from the registry. A failed
        // read must not turn into a findable problem: unknown is still None.
        bool? hasPageFile = null, systemDriveHasPageFile = null;
        var dumpType = CrashDumpType.None;
        // The drive the page file engine treats as the system drive.
        var systemDrive = PageFileEngine.SystemDrive;
        try {
            // Automatic management or at least one listed entry counts as having a page file. If
            // any read throws, the values not yet set keep their null or None defaults.
            var parsed = PagingFiles.Parse(MemoryRegistry.ReadMulti("MemoryManagement", "PagingFiles"));
            hasPageFile = parsed.Automatic || parsed.Entries.Count > 0;
            systemDriveHasPageFile = PagingFiles.HasSystemDrivePageFile(parsed, systemDrive);
            dumpType = CrashDump.FromRegistry(MemoryRegistry.ReadDword("CrashControl", "CrashDumpEnabled"), MemoryRegistry.ReadDword("CrashControl", "FilterPages"));
        } catch (Exception ex) { Log.Debug("Page file configuration could not be read for the health check: " + ex.Message); }
        // The guard is read once so the health input and the returned status report the same guard
        // state.
        var guard = _guard();

        CommitForecast? forecast;
        // The trend carries state across samples, so its update runs under the lock. A null
        // forecast passes no minutes-to-limit figure.
        lock (_gate) forecast = _trend.Update(now, commit, commitLimit);
        var (score, checks) = HealthEvaluator.Evaluate(new HealthInput {
            TotalBytes = total, AvailableBytes = avail, CommitBytes = commit, CommitLimitBytes = commitLimit,
            NonPagedPoolBytes = kernelNonPaged, HardFaultsSustained = sustained, HardFaultsPerSec = hardReads,
            HasPageFile = hasPageFile, DumpType = dumpType, SystemDriveHasPageFile = systemDriveHasPageFile,
            SystemDrive = systemDrive, PoolLeakSuspects = _poolSuspects(), ProcessLeakSuspects = _processSuspects(),
            HardwareReservedBytes = hwReserved,
            // Only when protection was asked for and the process is not elevated.
            GuardEnabledNotElevated = guard.Enabled && !CydeLix.Core.Platform.IsElevated,
            CommitMinutesToLimit = forecast?.MinutesToLimit, HandleLeakSuspects = _handleSuspects()
        });

        // LoadPercent rounds to one decimal, and a zero total gives 0 instead of dividing. For
        // example, 16,000 total with 4,000 available gives 75.0. CacheBytes stays null without
        // performance info, while handle, process and thread counts become 0.
        return new MemoryStatus {
            SampledUtc = now, IsElevated = CydeLix.Core.Platform.IsElevated,
            TotalBytes = total, InstalledBytes = installed, HardwareReservedBytes = hwReserved, AvailableBytes = avail,
            InUseBytes = Math.Max(0, total - avail),
            LoadPercent = total > 0 ? Math.Round(100.0 * (total - avail) / total, 1) : 0,
            ModifiedBytes = modified is { } mo ? (long?)mo : null,
            StandbyBytes = standby,
            StandbyCoreBytes = core is { } co ? (long?)co : null, StandbyNormalBytes = normal is { } n ? (long?)n : null,
            StandbyReserveBytes = reserve is { } r2 ? (long?)r2 : null,
            FreeBytes = free is { } fr ? (long?)fr : null, CompressedBytes = CompressedWorkingSet(now),
            CacheBytes = perf is { SystemCache: var sc } ? (long?)((long)sc * pageSize) : null,
            CommitBytes = commit, CommitLimitBytes = commitLimit, CommitPeakBytes = commitPeak,
            PagedPoolBytes = kernelPaged, NonPagedPoolBytes = kernelNonPaged,
            PageFaultsPerSec = faults, HardFaultsPerSec = hardReads, PagesOutputPerSec = output,
            HandleCount = perf is { HandleCount: var hc } ? (int)hc : 0,
            ProcessCount = perf is { ProcessCount: var pc2 } ? (int)pc2 : 0,
            ThreadCount = perf is { ThreadCount: var th } ? (int)th : 0,
            HealthScore = score, Checks = checks, StandbyGuard = guard, CommitForecast = forecast
        };
    }

    // A single faulted sample must not escalate to Critical, and must not be reported without the reason.
    internal static bool IsSustained(IReadOnlyCollection<double> samples) => samples.Count >= 3 && samples.All(v => v > 400);

    // Compression store, cached so it refreshes at most every 5 s. Read from SYSTEM_PROCESS_INFORMATION natively.
    private long? _compressed;
    /// <summary>
    /// This is the time of the last refresh attempt. A failed or empty read still sets it, so a
    /// null result is also kept for 5 seconds.
    /// </summary>
    private DateTime _compressedAt = DateTime.MinValue;
    private readonly Func<IReadOnlyList<string>> _poolSuspects, _processSuspects;
    private readonly Func<StandbyGuardStatus> _guard;
    private readonly Func<IReadOnlyList<string>> _handleSuspects;
    /// <summary>
    /// Evaluated once on first use and then reused. A failed call or a zero result gives null;
    /// otherwise the result is kilobytes times 1024, so 16,777,216 KB is 17,179,869,184 bytes.
    /// </summary>
    private readonly Lazy<long?> _installed = new(() => {
        // Installed RAM as reported by the firmware, in kilobytes.
        if (!Native.GetPhysicallyInstalledSystemMemory(out var kb) || kb == 0) return null;
        return (long)kb * 1024L;
    });

    private long? CompressedWorkingSet(DateTime now) {
        lock (_gate) {
            // Because _compressedAt starts at MinValue, the first call always refreshes.
            if ((now - _compressedAt).TotalSeconds < 5) return _compressed;
            _compressedAt = now;
            // Accepts a process table up to 2 seconds old, so an earlier Read's snapshot may be
            // reused.
            var t = ProcessTable.Read(TimeSpan.FromSeconds(2));
            // Takes the working set of the first row with a nonzero PID whose image name matches,
            // ignoring case. No match or no table gives null.
            _compressed = t?.Where(r => r.Pid != 0 && r.ImageName.Equals("Memory Compression", StringComparison.OrdinalIgnoreCase))
                .Select(r => (long?)r.WorkingSetBytes).FirstOrDefault();
            return _compressed;
        }
    }

    /// <summary>
    /// Releases the counter query under the lock so no Sample is collecting from it at the same
    /// moment.
    /// </summary>
    public void Dispose() { lock (_gate) _pdh.Dispose(); }
}
