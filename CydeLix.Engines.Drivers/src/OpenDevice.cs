/*
 * Wraps one device, opened by instance ID in its own SetupAPI set, and applies state changes,
 * uninstall and driver rollback to it. Each action returns ok, a Win32 error code on failure, and
 * whether Windows asks for a restart. Dispose destroys the set and can safely run more than once
 * because it clears Set.
 */
using System.Runtime.InteropServices;
using CydeLix.Core;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Drivers;

/// <summary>An open device-information set bound to one device instance.</summary>
internal sealed class OpenDevice : IDisposable
{
    public nint Set { get; private set; }
    /// <summary>
    /// This is a public field rather than a property so it can be passed by ref to the native
    /// calls.
    /// </summary>
    public Native.SP_DEVINFO_DATA Data;

    private OpenDevice(nint set, Native.SP_DEVINFO_DATA data) { Set = set; Data = data; }

    /// <summary>Opens the device's set. Caller disposes.</summary>
    public static OpenDevice? Open(string instanceId)
    {
        nint set = Native.SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (set == Native.InvalidHandle) return null;
        var data = Native.SP_DEVINFO_DATA.Create();
        // On failure the new set is destroyed here, because no OpenDevice exists yet to dispose
        // it.
        if (!Native.SetupDiOpenDeviceInfoW(set, instanceId, IntPtr.Zero, 0, ref data))
        {
            Native.SetupDiDestroyDeviceInfoList(set);
            return null;
        }
        return new OpenDevice(set, data);
    }

    public DeviceInfo? Info()
    {
        uint cm = Native.CM_Get_DevNode_Status(out _, out _, Data.DevInst, 0);
        // Only a missing node counts as absent; any other status result is treated as present, and
        // Read checks the status again.
        bool present = cm != Native.CR_NO_SUCH_DEVINST;
        return DeviceReader.Read(Set, ref Data, present);
    }

    /// <summary>
    /// Installs DIF_PROPERTYCHANGE parameters for stateChange with global scope, then runs the
    /// class installer; if either step fails, its last Win32 error is returned. A restart is
    /// reported when the install params carry DI_NEEDRESTART or DI_NEEDREBOOT, or when the node
    /// shows DN_NEED_RESTART.
    /// </summary>
    public (bool ok, int code, bool reboot) ChangeState(uint stateChange)
    {
        var p = new Native.SP_PROPCHANGE_PARAMS
        {
            cbSize = Native.SP_CLASSINSTALL_HEADERSIZE,
            InstallFunction = Native.DIF_PROPERTYCHANGE,
            StateChange = stateChange,
            Scope = Native.DICS_FLAG_GLOBAL,
            HwProfile = 0
        };
        if (!Native.SetupDiSetClassInstallParamsW(Set, ref Data, ref p,
                (uint)Marshal.SizeOf<Native.SP_PROPCHANGE_PARAMS>()))
            return (false, Marshal.GetLastWin32Error(), false);

        if (!Native.SetupDiCallClassInstaller(Native.DIF_PROPERTYCHANGE, Set, ref Data))
            return (false, Marshal.GetLastWin32Error(), false);

        bool reboot = false;
        var dp = new Native.SP_DEVINSTALL_PARAMS
        { cbSize = (uint)Marshal.SizeOf<Native.SP_DEVINSTALL_PARAMS>(), DriverPath = "" };
        if (Native.SetupDiGetDeviceInstallParamsW(Set, ref Data, ref dp))
            reboot = (dp.Flags & (Native.DI_NEEDRESTART | Native.DI_NEEDREBOOT)) != 0;
        if (Native.CM_Get_DevNode_Status(out uint flags2, out _, Data.DevInst, 0) == Native.CR_SUCCESS
            && (flags2 & Native.DN_NEED_RESTART) != 0) reboot = true;

        return (true, 0, reboot);
    }

    public (bool ok, int code, bool reboot) Uninstall()
    {
        bool ok = Native.DiUninstallDevice(IntPtr.Zero, Set, ref Data, 0, out bool reboot);
        return (ok, ok ? 0 : Marshal.GetLastWin32Error(), reboot);
    }

    public (bool ok, int code, bool reboot) Rollback()
    {
        bool ok = Native.DiRollbackDriver(Set, ref Data, IntPtr.Zero, Native.ROLLBACK_FLAG_NO_UI, out bool reboot);
        return (ok, ok ? 0 : Marshal.GetLastWin32Error(), reboot);
    }

    public void Dispose()
    {
        if (Set == IntPtr.Zero) return;
        try { Native.SetupDiDestroyDeviceInfoList(Set); }
        catch (Exception ex) { Log.Debug("Device set cleanup failed: " + ex.Message); }
        Set = IntPtr.Zero;
    }
}
