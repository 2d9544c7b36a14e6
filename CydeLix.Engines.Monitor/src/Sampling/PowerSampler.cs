using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using CydeLix.Engines.Monitor.Native;

namespace CydeLix.Engines.Monitor.Sampling;

/// <summary>AC or battery, the battery charge, and the active power plan.</summary>
internal sealed class PowerSampler
{
    public PowerStats Sample()
    {
        if (!NativeMethods.GetSystemPowerStatus(out var status))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var (plan, planGuid) = ActivePlan();
        return new PowerStats
        {
            OnBattery = status.ACLineStatus == 0,
            // 255 is "unknown" and flag 128 "no system battery" (a desktop).
            BatteryPercent = status.BatteryLifePercent <= 100 && (status.BatteryFlag & 128) == 0 ? status.BatteryLifePercent : null,
            Plan = plan ?? "Unknown",
            PlanGuid = planGuid,
        };
    }

    private static (string? Name, string? Guid) ActivePlan()
    {
        if (NativeMethods.PowerGetActiveScheme(IntPtr.Zero, out var guidPtr) != NativeMethods.ERROR_SUCCESS || guidPtr == IntPtr.Zero)
            return (null, null);
        Guid scheme;
        try { scheme = Marshal.PtrToStructure<Guid>(guidPtr); }
        finally { NativeMethods.LocalFree(guidPtr); }

        // The first call with no buffer returns the size in bytes; the name is UTF-16 with its terminator.
        uint size = 0;
        string? name = null;
        if (NativeMethods.PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, null, ref size) == NativeMethods.ERROR_SUCCESS
            && size > 0)
        {
            var buffer = new byte[size];
            if (NativeMethods.PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, buffer, ref size) == NativeMethods.ERROR_SUCCESS)
                name = Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
        }
        return (name, scheme.ToString());
    }
}
