// Stand-in for the Windows surfaces the gaming boost changes (powercfg plans, process suspend and
// priority, the notification toggle, the timer resolution, the standby list, the per-app GPU
// preference), which this machine does not have. It keeps that state in memory and changes it the
// way Windows would, so a boost and its reversal can be followed through the module.
using CydeLix.Engines.Tuning;
using CydeLix.Engines.Tuning.Gaming;

namespace CydeLix.Stubs.Tuning;

internal sealed class FakeSystemTweaks : ISystemTweaks
{
    private readonly object _gate = new();
    private readonly Dictionary<int, ProcessRef> _processes = new();
    private readonly HashSet<int> _suspended = new();
    private readonly Dictionary<string, string> _gpu = new(StringComparer.OrdinalIgnoreCase);

    public List<PowerScheme> Schemes { get; } =
    [
        new(PowerCfg.Balanced, "Balanced"),
        new(PowerCfg.HighPerformance, "High performance"),
    ];
    public Guid ActiveScheme { get; set; } = PowerCfg.Balanced;
    public int? ToastsEnabled { get; set; } = 1;
    public int TimerPeriods { get; private set; }
    public long AvailableBytes { get; set; } = 4L << 30;
    public bool IsElevated { get; set; } = true;
    public int CurrentPid => 1;

    public void AddProcess(int pid, string name, ProcessPriority priority = ProcessPriority.Normal)
    {
        lock (_gate) _processes[pid] = new ProcessRef(pid, name, DateTime.UtcNow.AddMinutes(-pid), priority);
    }

    public void Exit(int pid) { lock (_gate) { _processes.Remove(pid); _suspended.Remove(pid); } }

    public bool IsSuspended(int pid) { lock (_gate) return _suspended.Contains(pid); }

    public Task<PowerScheme?> GetActivePowerSchemeAsync(CancellationToken ct) =>
        Task.FromResult(Schemes.FirstOrDefault(s => s.Guid == ActiveScheme));

    public Task<IReadOnlyList<PowerScheme>> ListPowerSchemesAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<PowerScheme>>(Schemes.ToList());

    public Task<bool> SetActivePowerSchemeAsync(Guid scheme, CancellationToken ct)
    {
        if (Schemes.All(s => s.Guid != scheme)) return Task.FromResult(false);
        ActiveScheme = scheme;
        return Task.FromResult(true);
    }

    public Task<bool> DuplicatePowerSchemeAsync(Guid source, CancellationToken ct)
    {
        if (Schemes.All(s => s.Guid != source)) Schemes.Add(new PowerScheme(source, PowerCfg.FriendlyName(source)));
        return Task.FromResult(true);
    }

    public IReadOnlyList<ProcessRef> FindProcesses(string processName)
    {
        var name = ProcessGuard.Normalize(processName);
        lock (_gate) return _processes.Values.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public ProcessRef? GetProcess(int pid) { lock (_gate) return _processes.GetValueOrDefault(pid); }

    public bool Suspend(int pid) { lock (_gate) return _processes.ContainsKey(pid) && _suspended.Add(pid); }

    public bool Resume(int pid) { lock (_gate) return _processes.ContainsKey(pid) && _suspended.Remove(pid); }

    public bool SetPriority(int pid, ProcessPriority priority)
    {
        lock (_gate)
        {
            if (!_processes.TryGetValue(pid, out var p)) return false;
            _processes[pid] = p with { Priority = priority };
            return true;
        }
    }

    public int? ReadToastsEnabled() => ToastsEnabled;

    public void WriteToastsEnabled(int? value) => ToastsEnabled = value;

    public bool BeginTimerPeriod() { TimerPeriods++; return true; }

    /// <summary>
    /// One call clears the whole count, unlike timeEndPeriod, which undoes only one matching
    /// timeBeginPeriod call.
    /// </summary>
    public void EndTimerPeriod() => TimerPeriods = 0;

    public (bool Purged, string? Reason) PurgeStandbyList()
    {
        if (!IsElevated) return (false, "Standby memory was not cleared: this needs administrator rights.");
        // A purge always frees exactly 1 GiB here, where the amount Windows frees depends on what
        // the standby list holds.
        AvailableBytes += 1L << 30;
        return (true, null);
    }

    public string? ReadGpuPreference(string exePath) { lock (_gate) return _gpu.GetValueOrDefault(exePath); }

    public void WriteGpuPreference(string exePath, string? value)
    {
        lock (_gate)
        {
            if (value is null) _gpu.Remove(exePath);
            else _gpu[exePath] = value;
        }
    }

    public long AvailableMemoryBytes() => AvailableBytes;
}
