using System.Runtime.InteropServices;

namespace CydeLix.Engines.Memory;

/// <summary>
/// Thin wrapper over the process memory priority information API. Where the entry point is
/// missing, reading the priority simply reports that it cannot be read.
/// </summary>
internal static class MemoryPriorityApi {
    /// <summary>
    /// Priorities run from 1 to 5; Label shows any other value as its number.
    /// </summary>
    public const int Min = 1;
    public const int Max = 5;

    public enum Result { Ok, AccessDenied, Gone, Failed }

    public static string Label(int priority) => priority switch {
        1 => "very low",
        2 => "low",
        3 => "medium",
        4 => "below normal",
        5 => "normal",
        _ => priority.ToString()
    };

    /// <summary>The priority a process was given, or null where the information cannot be read.</summary>
    public static int? Get(int pid) {
        IntPtr handle = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return null;
        try {
            if (!Native.GetProcessInformation(handle, Native.ProcessMemoryPriority, out Native.MEMORY_PRIORITY_INFORMATION info,
                    (uint)Marshal.SizeOf<Native.MEMORY_PRIORITY_INFORMATION>())) return null;
            return (int)info.MemoryPriority;
        } catch (EntryPointNotFoundException) {
            return null;
        } finally {
            Native.CloseHandle(handle);
        }
    }

    /// <summary>Set the priority of one process.</summary>
    public static Result Set(int pid, uint priority) {
        IntPtr handle = Native.OpenProcess(Native.PROCESS_SET_INFORMATION | Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) {
            // Native.OpenProcess has set LastWin32Error, so the value has to be read before anything
            // else has a chance to overwrite it.
            return Marshal.GetLastWin32Error() switch { 87 => Result.Gone, 5 => Result.AccessDenied, _ => Result.Failed };
        }
        try {
            var info = new Native.MEMORY_PRIORITY_INFORMATION { MemoryPriority = priority };
            if (Native.SetProcessInformation(handle, Native.ProcessMemoryPriority, ref info, (uint)Marshal.SizeOf<Native.MEMORY_PRIORITY_INFORMATION>()))
                return Result.Ok;
            // Only access denied is told apart here; any other failure, including a priority
            // outside what the system accepts, becomes Failed.
            return Marshal.GetLastWin32Error() == 5 ? Result.AccessDenied : Result.Failed;
        } finally {
            Native.CloseHandle(handle);
        }
    }
}
