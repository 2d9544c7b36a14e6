/*
 * Implements ISystemTweaks on Windows. Power plans go through powercfg.exe runs via an
 * IProcessRunner, each with a 10-second timeout; processes are handled through
 * System.Diagnostics.Process and native calls in NativeMethods; toast notifications and
 * per-executable GPU preferences are current-user registry values. Process lookups and registry
 * reads hide failures and return empty or null. Suspend and resume turn access denial into
 * UnauthorizedAccessException, and registry writes let exceptions through. A counter pairs each
 * successful BeginTimerPeriod with a release in EndTimerPeriod.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using CydeLix.Core;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Tuning.Common;

namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>
/// Windows: <c>powercfg.exe</c> for the plan, <c>NtSuspendProcess</c>/<c>NtResumeProcess</c> and
/// <c>SetPriorityClass</c>.
/// </summary>
public sealed class WindowsSystemTweaks : ISystemTweaks
{
    private const string ToastsKey = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings";
    private const string ToastsValue = "NOC_GLOBAL_SETTING_TOASTS_ENABLED";
    private const string GpuKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
    /// <summary>
    /// Win32 ERROR_ACCESS_DENIED, as returned by Marshal.GetLastWin32Error after OpenProcess fails.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    /// <summary>
    /// STATUS_ACCESS_DENIED, 0xC0000022, written as a signed int because the NT calls return int.
    /// </summary>
    private const int StatusAccessDenied = -1073741790;

    private readonly IProcessRunner _runner;
    /// <summary>
    /// Counts successful timeBeginPeriod(1) calls that have not been released yet. It is changed
    /// only through Interlocked.
    /// </summary>
    private int _timerPeriodRefs;

    public WindowsSystemTweaks(IProcessRunner? runner = null)
    {
        // A test runner can be passed in; null uses the shared ProcessRunner.Instance.
        _runner = runner ?? ProcessRunner.Instance;
    }

    public bool IsElevated => Platform.IsElevated;

    public int CurrentPid => Environment.ProcessId;

    public async Task<PowerScheme?> GetActivePowerSchemeAsync(CancellationToken ct)
    {
        var r = await _runner.RunAsync("powercfg.exe", "/getactivescheme", TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
        return PowerCfg.ParseActiveScheme(r.StdOut);
    }

    public async Task<IReadOnlyList<PowerScheme>> ListPowerSchemesAsync(CancellationToken ct)
    {
        var r = await _runner.RunAsync("powercfg.exe", "/list", TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
        return PowerCfg.ParseList(r.StdOut);
    }

    public async Task<bool> SetActivePowerSchemeAsync(Guid scheme, CancellationToken ct)
    {
        // A Guid formats in its hyphenated form here. A nonzero exit is logged with the combined
        // output and reported as false, not thrown.
        var r = await _runner.RunAsync("powercfg.exe", $"/setactive {scheme}", TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
        if (r.ExitCode != 0)
        {
            Log.Warn($"powercfg /setactive {scheme} failed: {r.Combined.Trim()}");
        }
        return r.ExitCode == 0;
    }

    public async Task<bool> DuplicatePowerSchemeAsync(Guid source, CancellationToken ct)
    {
        // Passes the source GUID both as the plan to copy and as the GUID for the copy. Success is
        // judged only by the exit code, and nothing is logged.
        var r = await _runner.RunAsync("powercfg.exe", $"-duplicatescheme {source} {source}", TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
        return r.ExitCode == 0;
    }

    public IReadOnlyList<ProcessRef> FindProcesses(string processName)
    {
        var list = new List<ProcessRef>();
        Process[] found;
        try
        {
            // The name goes through ProcessGuard.Normalize before lookup. If enumeration throws,
            // an empty list comes back.
            found = Process.GetProcessesByName(ProcessGuard.Normalize(processName));
        }
        catch
        {
            return list;
        }
        foreach (var p in found)
        {
            // Every Process object is disposed, including those whose read throws.
            using (p)
            {
                try
                {
                    list.Add(ToRef(p));
                }
                catch
                {
                    // It exited between the list and the read; the next sweep has the picture.
                }
            }
        }
        return list;
    }

    public ProcessRef? GetProcess(int pid)
    {
        try
        {
            // GetProcessById throws for a pid that no longer exists, which comes back as null.
            using var p = Process.GetProcessById(pid);
            return ToRef(p);
        }
        catch
        {
            return null;
        }
    }

    private static ProcessRef ToRef(Process p)
    {
        DateTime? started = null;
        // The start time is stored in UTC so that, together with the pid, it can tell a reused pid
        // from the first process.
        try { started = p.StartTime.ToUniversalTime(); } catch { /* no access; the pid stands alone */ }
        var priority = ProcessPriority.Normal;
        try { priority = FromClass(p.PriorityClass); } catch { /* no access, used only for display */ }
        return new ProcessRef(p.Id, p.ProcessName, started, priority);
    }

    public bool Suspend(int pid) => NtCall(pid, NativeMethods.NtSuspendProcess);

    public bool Resume(int pid) => NtCall(pid, NativeMethods.NtResumeProcess);

    private static bool NtCall(int pid, Func<nint, int> call)
    {
        // PROCESS_SUSPEND_RESUME | PROCESS_QUERY_LIMITED_INFORMATION
        var handle = NativeMethods.OpenProcess(0x1800, false, pid);
        // Access denied throws so it is not confused with a process that is gone; every other open
        // failure gives false.
        if (handle == IntPtr.Zero)
        {
            // ERROR_INVALID_PARAMETER means the pid is gone; anything else that says access denied is a
            // process we are not allowed to touch, which the engine reports as a structured error.
            if (Marshal.GetLastWin32Error() == ErrorAccessDenied)
            {
                throw new UnauthorizedAccessException($"Access to process {pid} was denied.");
            }
            return false;
        }
        try
        {
            // Any status other than access denied or success gives false. The finally block closes
            // the handle even when this throws.
            var status = call(handle);
            if (status == StatusAccessDenied)
            {
                throw new UnauthorizedAccessException($"Access to process {pid} was denied.");
            }
            return status == NativeMethods.STATUS_SUCCESS;
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    public bool SetPriority(int pid, ProcessPriority priority)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            var wanted = ToClass(priority);
            // Realtime asked for without elevation is lowered to High. Any failure, including a
            // pid that has exited, is logged and returns false.
            if (wanted == ProcessPriorityClass.RealTime && !IsElevated)
            {
                wanted = ProcessPriorityClass.High;
            }
            process.PriorityClass = wanted;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Priority for pid {pid} could not be set: {ex.Message}");
            return false;
        }
    }

    public int? ReadToastsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ToastsKey);
            // Only a DWORD, which reads as int, counts. A missing key, a missing value or another
            // type gives null.
            return key?.GetValue(ToastsValue) is int v ? v : null;
        }
        catch
        {
            return null;
        }
    }

    public void WriteToastsEnabled(int? value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(ToastsKey, true);
        if (key is null)
        {
            return;
        }
        if (value is null)
        {
            // Null deletes the value, so writing back what ReadToastsEnabled returned for a
            // missing value removes it again.
            key.DeleteValue(ToastsValue, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(ToastsValue, value.Value, RegistryValueKind.DWord);
        }
    }

    public bool BeginTimerPeriod()
    {
        // A nonzero result means the request failed. The counter is raised only on success, so
        // failed requests are never released.
        if (NativeMethods.timeBeginPeriod(1) != 0)
        {
            return false;
        }
        Interlocked.Increment(ref _timerPeriodRefs);
        return true;
    }

    public void EndTimerPeriod()
    {
        // timeBeginPeriod is reference counted, so each request has to be paired with one release;
        // asking for more would free a resolution somebody else asked for.
        var count = Interlocked.Exchange(ref _timerPeriodRefs, 0);
        for (var i = 0; i < count; i++)
        {
            NativeMethods.timeEndPeriod(1);
        }
    }

    public (bool Purged, string? Reason) PurgeStandbyList()
    {
        // Checks run in order: elevation, then the profiling privilege, then the purge call. Each
        // failure is returned as a reason rather than thrown.
        if (!IsElevated)
        {
            return (false, "Standby memory was not cleared: this needs administrator rights.");
        }
        if (!NativeMethods.EnablePrivilege(NativeMethods.SE_PROFILE_SINGLE_PROCESS_PRIVILEGE))
        {
            return (false, "Standby memory was not cleared: the profiling privilege could not be enabled.");
        }
        var command = NativeMethods.MEMORY_PURGE_STANDBY_LIST;
        var status = NativeMethods.NtSetSystemInformation(NativeMethods.SYSTEM_MEMORY_LIST_INFORMATION, ref command, sizeof(int));
        if (status != 0)
        {
            // A nonzero NTSTATUS is shown as eight hex digits.
            return (false, $"Standby memory was not cleared (NTSTATUS 0x{status:X8}).");
        }
        return (true, null);
    }

    public string? ReadGpuPreference(string? exePath)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GpuKey);
            // The executable path is the value name, and only a string value is returned; any
            // failure gives null.
            return key?.GetValue(exePath) as string;
        }
        catch
        {
            return null;
        }
    }

    public void WriteGpuPreference(string? exePath, string? value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(GpuKey, true);
        if (key is null)
        {
            return;
        }
        if (value is null)
        {
            // A null value removes the executable's entry, so writing back a missing preference
            // clears it; any other value is stored as REG_SZ.
            key.DeleteValue(exePath, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(exePath, value, RegistryValueKind.String);
        }
    }

    public long AvailableMemoryBytes() => NativeMethods.AvailablePhysicalMemory();

    /// <summary>
    /// Normal and any class not listed map to Normal; the six listed values convert back and forth
    /// with ToClass.
    /// </summary>
    public static ProcessPriority FromClass(ProcessPriorityClass c) => c switch
    {
        ProcessPriorityClass.Idle => ProcessPriority.Idle,
        ProcessPriorityClass.BelowNormal => ProcessPriority.BelowNormal,
        ProcessPriorityClass.AboveNormal => ProcessPriority.AboveNormal,
        ProcessPriorityClass.High => ProcessPriority.High,
        ProcessPriorityClass.RealTime => ProcessPriority.Realtime,
        _ => ProcessPriority.Normal,
    };

    public static ProcessPriorityClass ToClass(ProcessPriority p) => p switch
    {
        ProcessPriority.Idle => ProcessPriorityClass.Idle,
        ProcessPriority.BelowNormal => ProcessPriorityClass.BelowNormal,
        ProcessPriority.AboveNormal => ProcessPriorityClass.AboveNormal,
        ProcessPriority.High => ProcessPriorityClass.High,
        ProcessPriority.Realtime => ProcessPriorityClass.RealTime,
        _ => ProcessPriorityClass.Normal,
    };
}
