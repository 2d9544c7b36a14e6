using System.Runtime;
using System.Runtime.InteropServices;

namespace CydeLix.App.Native;

/// <summary>
/// Background efficiency for this process and the WebView2 processes: EcoQoS (Windows 11
/// "efficiency mode"), low memory priority, and a trimmed working set. Each call reports whether
/// Windows accepted it; older Windows versions simply refuse.
/// </summary>
internal static class ProcessEfficiency
{
    private const int ProcessMemoryPriority = 0;
    private const int ProcessPowerThrottling = 4;
    private const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
    private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
    private const uint MEMORY_PRIORITY_LOW = 2;
    private const uint MEMORY_PRIORITY_NORMAL = 5;

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORY_PRIORITY_INFORMATION
    {
        public uint MemoryPriority;
    }

    /// <summary>Compacts the managed heap, then hands the unused pages back to Windows.</summary>
    public static void CompactAndTrimSelf()
    {
        try
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            // -1/-1 asks Windows to trim the working set as far as it can.
            NativeMethods.SetProcessWorkingSetSizeEx(self.Handle, -1, -1, 0);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// On: throttle execution speed (EcoQoS). Off: the control bit is cleared, which hands the
    /// decision back to Windows rather than forcing full speed.
    /// </summary>
    public static bool SetEcoQos(IntPtr process, bool on) => Set(process, ProcessPowerThrottling,
        new PROCESS_POWER_THROTTLING_STATE
        {
            Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
            ControlMask = on ? PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0,
            StateMask = on ? PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0,
        });

    /// <summary>Low memory priority makes the process's pages the first to leave memory under pressure.</summary>
    public static bool SetMemoryPriority(IntPtr process, bool low) => Set(process, ProcessMemoryPriority,
        new MEMORY_PRIORITY_INFORMATION { MemoryPriority = low ? MEMORY_PRIORITY_LOW : MEMORY_PRIORITY_NORMAL });

    /// <summary>Both settings on another process (a WebView2 child); true when either was accepted.</summary>
    public static bool Apply(int pid, bool on)
    {
        var handle = NativeMethods.OpenProcess(
            NativeMethods.PROCESS_SET_INFORMATION | NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return false;
        try
        {
            var eco = SetEcoQos(handle, on);
            var memory = SetMemoryPriority(handle, on);
            return eco || memory;
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    private static bool Set<T>(IntPtr process, int infoClass, T value) where T : struct
    {
        var size = Marshal.SizeOf<T>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(value, buffer, false);
            return NativeMethods.SetProcessInformation(process, infoClass, buffer, size);
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
