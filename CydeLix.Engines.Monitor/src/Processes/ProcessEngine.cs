/*
 * Builds per-process rows of CPU, I/O, GPU, memory, category and explanation by diffing two
 * process snapshots. BuildAsync runs one build at a time behind a semaphore. When there is no
 * previous snapshot, or it is older than 30 s, BuildAsync first captures a fresh baseline and
 * waits 250 ms; it then hands both snapshots to Build and keeps the current one as the next
 * baseline. Build keeps a per-pid CPU history for the sustained average, and drops history and
 * suspension marks for pids that have gone. ListAsync filters and sorts a fresh build, while
 * LastList returns the latest one without rebuilding.
 */
using System.Diagnostics;
using CydeLix.Core;
using CydeLix.Core.Ignore;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Monitor.Explanations;
using CydeLix.Engines.Monitor.Sampling;

namespace CydeLix.Engines.Monitor.Processes;

/// <summary>Sustained CPU: average of the samples in the last 60s, once >= 20s and >= 5 samples cover it.</summary>
internal sealed class ProcessEngine
{
    private readonly AppServices _services;
    private readonly Func<IReadOnlyDictionary<int, double>> _gpuPerPid;
    /// <summary>
    /// Baseline for the next delta. It is replaced on every build and read by Resolve without
    /// taking the gate.
    /// </summary>
    private ProcessSnapshot? _previous;
    private readonly ProcessMetadata _metadata = new ProcessMetadata();
    private readonly ServiceHostCache _services10s = new ServiceHostCache();
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Per-pid (stopwatch timestamp, CPU percent) samples. Only Build touches this, and Build runs
    /// only inside BuildAsync's gate.
    /// </summary>
    private readonly Dictionary<int, Queue<(long Ts, double Cpu)>> _cpuHistory = new Dictionary<int, Queue<(long Ts, double Cpu)>>();
    /// <summary>
    /// Pids marked through MarkSuspended. It is guarded by locking the set itself, because
    /// MarkSuspended does not take the gate.
    /// </summary>
    private readonly HashSet<int> _suspendedHere = new HashSet<int>();
    /// <summary>
    /// Core count passed to CpuMath.ProcessPercent, clamped to at least 1.
    /// </summary>
    private readonly int _cores = Math.Max(1, Environment.ProcessorCount);
    private static readonly TimeSpan BaselineMaxAge = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan BaselineDelay = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan CpuHistoryWindow = TimeSpan.FromSeconds(60);

    public ProcessEngine(AppServices services, Func<IReadOnlyDictionary<int, double>> gpuPerPid)
    { _services = services; _gpuPerPid = gpuPerPid; }

    public ServiceHostCache ServiceHosts => _services10s;
    public ProcessMetadata Metadata => _metadata;

    public void MarkSuspended(int pid, bool suspended)
    { lock (_suspendedHere) { if (suspended) _suspendedHere.Add(pid); else _suspendedHere.Remove(pid); } }

    public async Task<IReadOnlyList<ProcessInfo>> ListAsync(ProcessListRequest req, CancellationToken ct)
    {
        var (rows, _) = await BuildAsync(ct).ConfigureAwait(false);
        IEnumerable<ProcessInfo> q = rows;
        // Filters only when IncludeSystem is explicitly false; null keeps system processes.
        if (req.IncludeSystem == false) q = q.Where(p => !p.IsSystem);
        // A null Sort becomes the enum's default value, and any value not listed here sorts by CPU
        // descending, then memory.
        q = req.Sort.GetValueOrDefault() switch
        {
            ProcessSort.Memory => q.OrderByDescending(p => p.MemoryBytes).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase),
            ProcessSort.Io => q.OrderByDescending(p => p.IoBytesPerSec).ThenByDescending(p => p.CpuPercent),
            ProcessSort.Name => q.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Pid),
            ProcessSort.Gpu => q.OrderByDescending(p => p.GpuPercent ?? 0).ThenByDescending(p => p.CpuPercent),
            _ => q.OrderByDescending(p => p.CpuPercent).ThenByDescending(p => p.MemoryBytes),
        };
        // A null, zero or negative Limit returns every row.
        if (req.Limit is > 0) q = q.Take(req.Limit.Value);
        return q.ToList();
    }

    private IReadOnlyList<ProcessInfo> _lastList = Array.Empty<ProcessInfo>();
    /// <summary>The last built list (each rebuild consumes the per-pid CPU delta).</summary>
    public IReadOnlyList<ProcessInfo> LastList => Volatile.Read(ref _lastList);

    public async Task<(IReadOnlyList<ProcessInfo> Rows, ProcessSnapshot Snap)> BuildAsync(CancellationToken ct)
    {
        // Serializes builds so _previous, _cpuHistory and the metadata pruning are never updated
        // by two calls at once.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var prev = _previous;
            // A stale baseline would spread CPU over the whole gap; for example, a 45 s old
            // snapshot is replaced by a new one taken 250 ms before the current capture.
            if (prev is null || Stopwatch.GetElapsedTime(prev.Timestamp) > BaselineMaxAge)
            {
                prev = ProcessSnapshot.Capture();
                await Task.Delay(BaselineDelay, ct).ConfigureAwait(false);
            }
            var cur = ProcessSnapshot.Capture();
            var rows = Build(prev, cur);
            // The current snapshot becomes the baseline, so the next call measures only the
            // interval since this one.
            _previous = cur;
            Volatile.Write(ref _lastList, rows);
        _metadata.Prune(cur.Processes);
            return (rows, cur);
        }
        finally { _gate.Release(); }
    }

    private IReadOnlyList<ProcessInfo> Build(ProcessSnapshot previous, ProcessSnapshot current)
    {
        // Clamped to at least one 100 ns tick so the percent and rate math never divides by zero.
        var deltaWall = Math.Max(1L, current.Wall100ns - previous.Wall100ns);
        var wall = TimeSpan.FromTicks(deltaWall);
        var gpu = SafeGpu();
        var windows = WindowOwners.Snapshot();
        var now = current.Timestamp;
        var rows = new List<ProcessInfo>(current.Processes.Count);
        var seen = new HashSet<int>();
        HashSet<int> heldByUs;
        // Copied under the lock so the loop reads a stable set while MarkSuspended may still run.
        lock (_suspendedHere) heldByUs = new HashSet<int>(_suspendedHere);

        foreach (var rp in current.Processes)
        {
            if (rp.Pid == 0) continue;
            seen.Add(rp.Pid);
            double cpu = 0; double io = 0;
            // A pid that was reused gets a different CreateTime, so it reports 0 CPU and I/O
            // instead of a delta against another process.
            if (previous.ByPid.TryGetValue(rp.Pid, out var old) && old.CreateTime == rp.CreateTime)
            {
                cpu = CpuMathProxy(rp.CpuTime100ns - old.CpuTime100ns, deltaWall);
                io = CpuMath.Rate(rp.IoBytes - old.IoBytes, wall);
            }
            // Runs even when there is no delta, so a new process's first sample is 0.
            var sustained = TrackCpu(rp.Pid, now, cpu);
            var meta = _metadata.Get(rp);
            var services = _services10s.ForPid(rp.Pid);
            var facts = new ProcessFacts
            {
                Name = rp.Name, Path = meta.Path, SessionId = rp.SessionId, User = meta.User,
                Pid = rp.Pid, HostsServices = services.Count > 0, HasVisibleWindow = windows.Contains(rp.Pid),
            };
            var category = ProcessCategorizer.Categorize(facts);
            var isSystem = ProcessCategorizer.IsSystem(facts);
            // A pid that is missing from the GPU map or shows 0 gets null rather than 0.
            double? gpuVal = gpu.TryGetValue(rp.Pid, out var g) && g > 0 ? g : null;
            string? suspendedBy = null;
            // "monitor" wins when this engine marked the pid; otherwise the gaming audit check
            // decides, and null means the cause is unknown.
            if (rp.IsSuspended) suspendedBy = heldByUs.Contains(rp.Pid) ? "monitor"
                : (SuspendedByGamingBoost(rp) ? "gaming" : null);
            var explanation = ProcessExplainer.Explain(new ExplanationContext
            {
                Name = rp.Name, Description = meta.Description, Company = meta.Company, Category = category,
                HostedServices = services.Select(s => s.DisplayName).ToList(), SustainedCpuPercent = sustained,
                CpuPercentNow = cpu, MemoryBytes = rp.PrivateWorkingSet, IoBytesPerSec = io, GpuPercent = gpuVal,
                IsSuspended = rp.IsSuspended, SuspendedBy = suspendedBy,
                IsGamePath = ProcessCategorizer.IsGamePath(meta.Path), IsIgnoreProtected = IsIgnoreProtected(rp.Name, meta.Path),
            });
            rows.Add(new ProcessInfo
            {
                Pid = rp.Pid, ParentPid = rp.ParentPid, Name = rp.Name, Path = meta.Path,
                Description = meta.Description, Company = meta.Company, User = meta.User,
                CpuPercent = cpu, MemoryBytes = rp.PrivateWorkingSet, IoBytesPerSec = io,
                GpuPercent = gpuVal,
                StartedUtc = rp.CreateTime > 0 ? SafeFileTime(rp.CreateTime) : null,
                Threads = rp.Threads, Handles = rp.Handles, Priority = ProcessMetadata.Priority(rp),
                IsSystem = isSystem, IsSuspended = rp.IsSuspended, IsElevated = meta.IsElevated,
                Category = category, Explanation = explanation,
            });
        }
        // ToList materializes the keys first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var gone in _cpuHistory.Keys.Where(k => !seen.Contains(k)).ToList()) _cpuHistory.Remove(gone);
        lock (_suspendedHere) _suspendedHere.RemoveWhere(pid => !seen.Contains(pid));
        return rows;
    }

    internal bool IsIgnoreProtected(string name, string? path)
    {
        var ignore = _services.Ignore;
        // Matches on the process name first, then on the full path when one is known.
        return ignore.IsProtectedProgram(name) || (!string.IsNullOrEmpty(path) && ignore.IsProtectedProgram(path));
    }

    private double CpuMathProxy(long deltaCpu, long deltaWall) => CpuMath.ProcessPercent(deltaCpu, deltaWall, _cores);

    /// <summary>Sustained average over the last <= 60s; null until >= 20s and >= 5 samples cover it.</summary>
    private double? TrackCpu(int pid, long nowTicks, double cpu)
    {
        if (!_cpuHistory.TryGetValue(pid, out var q)) _cpuHistory[pid] = q = new Queue<(long, double)>();
        q.Enqueue((nowTicks, cpu));
        while (q.Count > 0 && Stopwatch.GetElapsedTime(q.Peek().Ts, nowTicks) > CpuHistoryWindow) q.Dequeue();
        if (q.Count < 5) return null;
        // The oldest kept sample must be at least 20 s old. For example, with builds every 2 s,
        // five samples span only 8 s, so the result stays null until 11 samples cover 20 s. The
        // average is then rounded to a whole percent.
        if (Stopwatch.GetElapsedTime(q.Peek().Ts, nowTicks) < TimeSpan.FromSeconds(20)) return null;
        return Math.Round(q.Average(x => x.Cpu), 0);
    }

    private IReadOnlyDictionary<int, double> SafeGpu()
    {
        // Any failure is logged at debug level and replaced by an empty map, so every GPU value
        // becomes null for this build.
        try { return _gpuPerPid(); }
        catch (Exception ex) { Log.Debug("GPU per-process map unavailable: " + ex.Message); return new Dictionary<int, double>(); }
    }

    private bool SuspendedByGamingBoost(RawProcess p)
    {
        // A suspended process named (or pid-tagged) in a gaming "suspend" audit row from the last 24 hours.
        try
        {
            // Runs an audit query for every suspended process that this engine did not mark, once
            // per build.
            var entries = _services.Audit.Query(0, 200, "gaming", DateTime.UtcNow.AddHours(-24)).Entries;
            var norm = ProcessKnowledge.Normalize(p.Name);
            foreach (var e in entries)
            {
                // A match needs "suspend" plus either the normalized name, "(pid)" or "pid N"
                // anywhere in the action, target or details text.
                var blob = $"{e.Action} {e.Target} {e.Details}";
                if (blob.Contains("suspend", StringComparison.OrdinalIgnoreCase)
                    && (blob.Contains(norm, StringComparison.OrdinalIgnoreCase)
                        || blob.Contains($"({p.Pid})", StringComparison.Ordinal)
                        || blob.Contains($"pid {p.Pid}", StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
        }
        catch { /* audit query is best-effort */ }
        return false;
    }

    private static DateTime? SafeFileTime(long fileTime)
    { try { return DateTime.FromFileTimeUtc(fileTime); } catch { return null; } }

    /// <summary>Resolve the raw process (fresh) and the last known one for the kill path; null where absent.</summary>
    public (RawProcess? Fresh, RawProcess? Known) Resolve(int pid)
    {
        // Known comes from the last baseline, read without the gate; Fresh comes from a new
        // capture and is null if the process has exited.
        var prev = _previous;
        var known = prev is not null && prev.ByPid.TryGetValue(pid, out var k) ? k : null;
        var snap = ProcessSnapshot.Capture();
        return (snap.ByPid.TryGetValue(pid, out var fresh) ? fresh : null, known);
    }

    // Test seam exposure.
    internal void SeedPreviousForTests(params RawProcess[] processes)
    {
        // Stamped with the current time so the next BuildAsync finds it under 30 s old and uses it
        // as the baseline.
        var snap = new ProcessSnapshot { Timestamp = Stopwatch.GetTimestamp(), Wall100ns = DateTime.UtcNow.Ticks, Processes = processes };
        foreach (var p in processes) snap.ByPid[p.Pid] = p;
        _previous = snap;
    }

    public static RpcException NotFound(int pid) => RpcException.NotFound($"Process {pid}");
}
