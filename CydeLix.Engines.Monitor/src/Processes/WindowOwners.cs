using CydeLix.Core.Logging;
using CydeLix.Engines.Monitor.Native;

namespace CydeLix.Engines.Monitor.Processes;

/// <summary>Which processes show a window on the desktop, the signal that tells an app from a background process.</summary>
internal static class WindowOwners
{
    /// <summary>Pids owning a visible top-level window; empty when the desktop cannot be enumerated.</summary>
    public static HashSet<int> Snapshot()
    {
        var pids = new HashSet<int>();
        try
        {
            NativeMethods.EnumWindowsProc callback = (hwnd, _) =>
            {
                if (NativeMethods.IsWindowVisible(hwnd) && NativeMethods.GetWindowThreadProcessId(hwnd, out var pid) != 0)
                    pids.Add((int)pid);
                return true;
            };
            NativeMethods.EnumWindows(callback, IntPtr.Zero);
            // The delegate must outlive the native enumeration that calls it.
            GC.KeepAlive(callback);
        }
        catch (Exception ex)
        {
            Log.Debug("Window list unavailable: " + ex.Message);
        }
        return pids;
    }
}
