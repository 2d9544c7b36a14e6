using System.Diagnostics;
using System.Runtime.InteropServices;

using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Memory;

/// <summary>The per-process leak watcher and the per-process trim.</summary>
/// <remarks>
/// It keeps a 60-minute series for every process and fits <see cref="LeakRules"/> to it on
/// each poll.
///
/// The ignore list is ruled on here, in one place, for the row itself and for any process
/// whose parent is ignored.
/// </remarks>
internal sealed class ProcessWatcher
{
    /// <summary>Processes whose memory is owned by the kernel. Never trimmed, never flagged.</summary>
    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "System Idle Process", "csrss", "smss", "wininit",
        "services", "lsass", "Registry", "Memory Compression", "Secure System"
    };

    /// <summary>
    /// The kernel's pseudo-processes. They have no owning executable, so they are shown by
    /// their bare name, without ".exe".
    /// </summary>
    private static readonly HashSet<string> Pseudo = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "Memory Compression", "Secure System"
    };

    private readonly AppServices _services;
    private readonly MemoryUndo _undo;

    /// <summary>
    /// How long a process' memory priority is remembered before it is read again. It is one
    /// native call per process, so it is asked only for the processes that will be shown.
    /// </summary>
    private static readonly TimeSpan PriorityCacheFor = TimeSpan.FromSeconds(15);

    private readonly object _gate = new();
    private readonly Dictionary<(int Pid, long Created), SampleSeries> _series = new();
    private readonly Dictionary<(int Pid, long Created), SampleSeries> _handleSeries = new();
    private readonly Dictionary<(int Pid, long Created), (DateTime At, int? Priority)> _priorities = new();
    private IReadOnlyList<string> _suspects = Array.Empty<string>();
    private IReadOnlyList<string> _handleSuspects = Array.Empty<string>();

    /// <summary>The refusal a process on your ignore list gets back.</summary>
    public const string IgnoreRefusal = "Skipped: it is on your ignore list.";

    public ProcessWatcher(AppServices services, MemoryUndo undo)
    {
        _services = services;
        _undo = undo;
    }

    /// <summary>The processes the watcher believes have leaked, worst first. Empty when it has seen none.</summary>
    public IReadOnlyList<string> LeakSuspects { get { lock (_gate) return _suspects; } }

    /// <summary>
    /// The processes whose <em>handle count</em> has climbed through the whole window, worst
    /// first. Trimming will not help here, because closing a handle is the process's own business.
    /// </summary>
    public IReadOnlyList<string> HandleLeakSuspects { get { lock (_gate) return _handleSuspects; } }

    /// <summary>Whether this process is protected from trimming: a kernel process name, or pid 0 or 4.</summary>
    public static bool IsProtected(string name, int pid)
    {
        return pid == 0 || pid == 4 || ProtectedNames.Contains(StripExe(name));
    }

    /// <summary>Whether a leak verdict may be shown and throttled. Pure, so the tests can pin it.</summary>
    internal static bool Verdict(bool ruleSaysLeak, bool ignoreProtected)
    {
        return ruleSaysLeak && !ignoreProtected;
    }

    /// <summary>Whether this process is on your ignore list: its own image, or its parent's.</summary>
    public bool IsIgnoreProtected(ProcRow row)
    {
        return ProcessImagePaths.IsIgnoreProtected(_services.Ignore, row);
    }

    private static string StripExe(string n) =>
        n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n;

    /// <summary>The display name: "name.exe", the way Task Manager writes it.</summary>
    public static string Display(string imageName, int pid)
    {
        if (pid == 0) return "Idle";
        var stem = StripExe(imageName);
        // Kernel pseudo-processes keep their own name.
        return Pseudo.Contains(stem) ? stem : stem + ".exe";
    }

    /// <summary>
    /// Reads the process table, records a sample, fits the recent line over each process, and
    /// returns the ones worth showing, largest private bytes first.
    /// </summary>
    public List<MemoryProcess> Snapshot(int limit)
    {
        var now = DateTime.UtcNow;
        var result = new List<MemoryProcess>();
        var rows = ProcessTable.Read(TimeSpan.FromSeconds(1));

        // If the query failed we cannot say the system is empty of processes, only that we
        // could not read it: say so, and keep the series we already have.
        if (rows is null)
        {
            CydeLix.Core.Logging.Log.Warn("Process list failed: Windows refused the process query.");
            return result;
        }

        var seen = new HashSet<(int Pid, long Created)>();
        var flagged = new List<(string Name, double GrowthMb)>();
        var flaggedHandles = new List<(string Name, double PerHour)>();
        lock (_gate)
        {
            foreach (var p in rows)
            {
                // Series are keyed by pid and creation time together. A pid that Windows hands to
                // a new process therefore starts a fresh series and never continues the old one's
                // slope.
                var key = (p.Pid, p.CreateFileTime);
                seen.Add(key);

                var shown = Display(p.ImageName, p.Pid);
                var ignoreProtected = IsIgnoreProtected(p);
                if (!_series.TryGetValue(key, out var series))
                    _series[key] = series = new SampleSeries(TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(60), 360);
                // Handle counts get their own series and their own fit, separate from private
                // bytes, with the same 10-second step, 60-minute window and 360-sample capacity.
                if (!_handleSeries.TryGetValue(key, out var handles))
                    _handleSeries[key] = handles = new SampleSeries(TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(60), 360);

                series.Add(now, p.PrivateBytes);
                handles.Add(now, p.Handles);

                double? growth = null;
                double? fitted = null;
                var leaking = false;
                var handleLeaking = false;
                // A line needs at least two points. With fewer, growth stays null and no leak
                // verdict is reached.
                if (series.Count >= 2)
                {
                    var (slope, r2) = series.Regress();
                    growth = Math.Round(slope);
                    // The ignore list only suppresses the verdict. The process is still sampled
                    // and returned, so removing it from the list shows its history at once.
                    leaking = Verdict(LeakRules.IsProcessLeak(series.Count, series.SpanMinutes, slope, r2), ignoreProtected);
                    if (leaking) flagged.Add((shown, slope));
                }

                if (handles.Count >= 2)
                {
                    var (slope, r2) = handles.Regress();
                    fitted = Math.Round(slope, 1);
                    handleLeaking = Verdict(LeakRules.IsHandleLeak(handles.Count, handles.SpanMinutes, slope, r2, handles.Delta), ignoreProtected);
                    if (handleLeaking) flaggedHandles.Add((shown, slope));
                }

                DateTime? started = null;
                if (p.CreateFileTime > 0)
                {
                    // A creation time outside the range DateTime can hold leaves StartedUtc null,
                    // so one odd row cannot fail the whole snapshot.
                    try { started = DateTime.FromFileTimeUtc(p.CreateFileTime); }
                    catch (ArgumentOutOfRangeException) { }
                }

                result.Add(new MemoryProcess
                {
                    Pid = p.Pid,
                    Name = shown,
                    StartedUtc = started,
                    PrivateBytes = p.PrivateBytes,
                    WorkingSetBytes = p.WorkingSetBytes,
                    PrivateWorkingSetBytes = p.PrivateWorkingSetBytes,
                    PeakWorkingSetBytes = p.PeakWorkingSetBytes > 0 ? p.PeakWorkingSetBytes : null,
                    HandleCount = p.Handles,
                    GrowthBytesPerMin = growth,
                    Samples = series.Count,
                    WatchedMs = series.Count >= 2 ? (long)(series.SpanMinutes * 60_000) : 0L,
                    LeakSuspect = leaking,
                    IsProtected = IsProtected(p.ImageName, p.Pid),
                    HandleGrowthPerMin = fitted,
                    HandleLeakSuspect = handleLeaking,
                });
            }

            // Drop series for processes that are gone, so a new process that reuses a pid can't inherit one.
            foreach (var k in _series.Keys.Where(k => !seen.Contains(k)).ToList())
                _series.Remove(k);
            // Handle series and cached priorities are pruned by the same key set, so all three
            // dictionaries follow the live process table.
            foreach (var k in _handleSeries.Keys.Where(k => !seen.Contains(k)).ToList())
                _handleSeries.Remove(k);
            foreach (var k in _priorities.Keys.Where(k => !seen.Contains(k)).ToList())
                _priorities.Remove(k);

            // Distinct is needed because several processes can share one display name. Ordering
            // runs before Distinct, so each name keeps the rank of its worst instance.
            _suspects = flagged.OrderByDescending(x => x.GrowthMb).Select(x => x.Name).Distinct().ToArray();
            _handleSuspects = flaggedHandles.OrderByDescending(x => x.PerHour).Select(x => x.Name).Distinct().ToArray();

            // The cap, then the priority only for the processes that will be shown.
            var top = result.OrderByDescending(m => m.PrivateBytes).Take(Math.Clamp(limit, 1, 2000)).ToList();
            // The displayed rows carry only the pid, so the creation time is looked up again here
            // to rebuild the cache key. If a pid repeats in the table, the last row read wins.
            var createdAt = new Dictionary<int, long>(rows.Count);
            foreach (var r in rows)
                createdAt[r.Pid] = r.CreateFileTime;
            for (var i = 0; i < top.Count; i++)
            {
                var m = top[i];
                // Protected processes are never queried for priority and keep MemoryPriority
                // unset.
                if (m.IsProtected) continue;
                var key = (m.Pid, createdAt[m.Pid]);
                // Each entry is reused for up to 15 seconds. A failed read (null) is cached as
                // well, so a denied process is not asked again on every poll.
                if (!_priorities.TryGetValue(key, out var cached) || now - cached.At > PriorityCacheFor)
                    _priorities[key] = cached = (now, MemoryPriorityApi.Get(m.Pid));
                // The record is copied with the priority set rather than changed in place. That is
                // why the list slot is replaced.
                if (cached.Priority is { } p) top[i] = m with { MemoryPriority = p };
            }
            return top;
        }
    }

    /// <summary>Trims one process' working set via <c>SetProcessWorkingSetSizeEx</c>.</summary>
    public TrimProcessResult Trim(int pid, string? expectedName)
    {
        Process found;
        try { found = Process.GetProcessById(pid); }
        catch (ArgumentException) { throw RpcException.NotFound("That process"); }
        // The Process object is disposed on every path, including the refusals below.
        using var target = found;

        var imageName = target.ProcessName;
        var shown = Display(imageName, pid);

        // Pid reuse: the number was right, but it is someone else's process now.
        if (!string.IsNullOrWhiteSpace(expectedName) &&
            !string.Equals(StripExe(expectedName.Trim()), imageName, StringComparison.OrdinalIgnoreCase))
        {
            return Refuse(pid, shown, $"Process {pid} is now {shown}, not {expectedName}. Nothing was trimmed.");
        }

        if (IsProtected(imageName, pid))
        {
            return Refuse(pid, shown, shown + " is a protected system process, so CydeLix will not trim it.");
        }

        // And the ignore list, here too: a pid can be passed in directly.
        if (ProcessImagePaths.IsIgnoreProtected(_services.Ignore, shown, () => ProcessImagePaths.Query(pid)))
        {
            return Refuse(pid, shown, IgnoreRefusal);
        }

        var handle = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION | Native.PROCESS_SET_QUOTA, false, pid);
        if (handle == IntPtr.Zero)
        {
            var error = Marshal.GetLastWin32Error();
            // Access denied leads to an elevation request only when the app is not elevated. When
            // it already is, the request is refused and audited instead.
            if (error == Native.ERROR_ACCESS_DENIED && !Platform.IsElevated)
                throw RpcException.NeedsElevation("Trimming " + shown);

            return Refuse(pid, shown, error == Native.ERROR_ACCESS_DENIED
                ? "Windows denied access to " + shown + ", so it was not trimmed."
                : $"{shown} could not be opened (error {error}); it may have exited.");
        }

        try
        {
            var before = WorkingSet(handle);
            // Passing -1 for both the minimum and the maximum asks Windows to empty the working
            // set, not to set new limits.
            if (!Native.SetProcessWorkingSetSizeEx(handle, new IntPtr(-1), new IntPtr(-1), 0))
            {
                return Refuse(pid, shown, $"Windows could not trim {shown} (error {Marshal.GetLastWin32Error()}).");
            }
            var after = WorkingSet(handle);
            // Freed is clamped at zero, because the working set can grow between the two reads. If
            // either read failed, freed is null rather than a guess.
            long? freed = before is null || after is null ? null : Math.Max(0, before.Value - after.Value);

            var message = freed is { } f
                ? $"Trimmed {shown}: its working set shrank by {HealthEvaluator.Fmt(f)}. Windows pages the memory back in on demand."
                : "Trimmed " + shown + ". Its previous working set could not be measured.";

            _services.Audit.Append("memory.trimProcess", shown + " (" + pid + ")", AuditOutcome.Success, freed, message);
            return new TrimProcessResult { Ok = true, Message = message, FreedBytes = freed };
        }
        finally
        {
            // The handle is closed even when the trim fails and returns early through Refuse.
            Native.CloseHandle(handle);
        }
    }

    private TrimProcessResult Refuse(int pid, string shown, string message)
    {
        // Every refusal is audited with a null byte count, so audit entries can be told apart from
        // successful trims by outcome.
        _services.Audit.Append("memory.trimProcess", shown + " (" + pid + ")", AuditOutcome.Skipped, null, message);
        return new TrimProcessResult { Ok = false, Message = message };
    }

    /// <summary>
    /// <c>memory.setProcessPriority</c>: sets a process' memory priority, from 1 (very low) to
    /// 5 (normal), and records an undo step when the previous value could be read.
    /// </summary>
    public async Task<SystemChangeResult> SetPriorityAsync(SetProcessPriorityRequest req, CancellationToken ct)
    {
        if (req.Priority is < 1 or > 5)
            throw RpcException.InvalidParams("Memory priority is a number from 1 (very low) to 5 (normal).");

        // The process table is read with a zero timeout, and the pid is matched there instead of
        // through Process. The creation time from that row becomes part of the undo identity.
        var found = ProcessTable.Read(TimeSpan.Zero)?.Where(r => r.Pid == req.Pid).Cast<ProcRow?>().FirstOrDefault();
        if (found is not { } row) throw RpcException.NotFound("That process");

        var shown = Display(row.ImageName, row.Pid);
        var target = $"{shown} ({req.Pid})";

        // Pid reuse again, checked against the table this time.
        if (!string.IsNullOrWhiteSpace(req.ExpectedName) &&
            !string.Equals(StripExe(req.ExpectedName.Trim()), StripExe(shown), StringComparison.OrdinalIgnoreCase))
        {
            return RefusePriority(target, $"Process {req.Pid} is now {shown}, not {req.ExpectedName}. Nothing was changed.");
        }
        if (IsProtected(row.ImageName, row.Pid))
        {
            return RefusePriority(target, shown + " is a protected system process, so CydeLix will not change its memory priority.");
        }
        if (IsIgnoreProtected(row)) return RefusePriority(target, IgnoreRefusal);

        // A null result means the current priority could not be read. The change still goes ahead,
        // but no undo step is recorded.
        var previous = MemoryPriorityApi.Get(req.Pid);
        // Setting the value it already has is reported as success. It writes no audit entry and no
        // undo step.
        if (previous == req.Priority)
            return new SystemChangeResult(true, shown + " already has " + MemoryPriorityApi.Label(req.Priority) + " memory priority.");

        switch (MemoryPriorityApi.Set(req.Pid, (uint)req.Priority))
        {
            case MemoryPriorityApi.Result.AccessDenied when !Platform.IsElevated:
                // Without administrator rights, ask for them rather than refuse.
                throw RpcException.NeedsElevation("Changing the memory priority of " + shown);
            case MemoryPriorityApi.Result.AccessDenied:
                return RefusePriority(target, "Windows denied access to " + shown + ", so its memory priority was not changed.");
            case MemoryPriorityApi.Result.Gone:
                throw RpcException.NotFound("That process");
            // Any result other than Ok that was not handled above is refused. The Ok case falls
            // out of the switch and continues.
            case var result when result != MemoryPriorityApi.Result.Ok:
                return RefusePriority(target, "Windows did not allow changing the memory priority of " + shown + ".");
        }

        string? undoId = null;
        if (previous is { } before)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            undoId = await _undo.RecordAsync($"Memory priority of {shown}: {MemoryPriorityApi.Label(before)} to {MemoryPriorityApi.Label(req.Priority)}",
                [new UndoStep("memory", "process.memoryPriority",
                    req.Pid.ToString(inv), before.ToString(inv), MemoryUndo.Identity(shown, row.CreateFileTime))], ct).ConfigureAwait(false);
        }

        // The cached value is dropped, so the next snapshot reads the new priority instead of
        // serving a stale one for up to 15 seconds.
        lock (_gate) _priorities.Remove((req.Pid, row.CreateFileTime));

        var message = $"{shown} now has {MemoryPriorityApi.Label(req.Priority)} memory priority."
            + (previous is null
                ? " Its previous value could not be read, so this cannot be undone."
                : " Undo restores it while the app keeps running.")
            + " Windows reuses low priority pages first when memory is short.";
        _services.Audit.Append("memory.setProcessPriority", target, AuditOutcome.Success, null,
            (previous is { } b ? MemoryPriorityApi.Label(b) : "unknown") + " to " + MemoryPriorityApi.Label(req.Priority) + ".");
        return new SystemChangeResult(true, message, undoId);
    }

    private SystemChangeResult RefusePriority(string target, string message)
    {
        _services.Audit.Append("memory.setProcessPriority", target, AuditOutcome.Skipped, null, message);
        return new SystemChangeResult(false, message);
    }

    private static long? WorkingSet(IntPtr h)
    {
        if (!Native.GetProcessMemoryInfo(h, out var counters, (uint)Marshal.SizeOf<Native.PROCESS_MEMORY_COUNTERS_EX>()))
            return null;
        return (long)counters.WorkingSetSize;
    }
}
