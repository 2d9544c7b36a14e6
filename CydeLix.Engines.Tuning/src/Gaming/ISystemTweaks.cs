
/*
 * Declares the host operations the game optimizer calls: reading and switching power schemes,
 * finding, suspending, resuming and reprioritising processes, the toast setting, a timer period,
 * the standby purge, per-executable GPU preference and free memory.
 */
namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>Seam over Win32/powercfg so the optimizer is unit-testable without mutating the host.</summary>
public interface ISystemTweaks
{
    bool IsElevated { get; }
    int CurrentPid { get; }
    Task<PowerScheme?> GetActivePowerSchemeAsync(CancellationToken ct);
    Task<IReadOnlyList<PowerScheme>> ListPowerSchemesAsync(CancellationToken ct);
    Task<bool> SetActivePowerSchemeAsync(Guid scheme, CancellationToken ct);
    Task<bool> DuplicatePowerSchemeAsync(Guid source, CancellationToken ct);
    IReadOnlyList<ProcessRef> FindProcesses(string processName);
    ProcessRef? GetProcess(int pid);
    bool Suspend(int pid);
    bool Resume(int pid);
    bool SetPriority(int pid, ProcessPriority priority);
    int? ReadToastsEnabled();
    /// <summary>
    /// The nullable int has the same shape as ReadToastsEnabled's result, so a value read earlier
    /// can be written back as it was.
    /// </summary>
    void WriteToastsEnabled(int? value);
    /// <summary>
    /// BeginTimerPeriod reports success while EndTimerPeriod takes no argument, so the two are used
    /// as a pair.
    /// </summary>
    bool BeginTimerPeriod();
    void EndTimerPeriod();
    (bool Purged, string? Reason) PurgeStandbyList();
    string? ReadGpuPreference(string exePath);
    void WriteGpuPreference(string exePath, string? value);
    long AvailableMemoryBytes();
}
