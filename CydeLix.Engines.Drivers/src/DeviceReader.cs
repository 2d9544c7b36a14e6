/*
 * Reads device data through SetupAPI and the configuration manager and turns each device into a
 * DeviceInfo. Enumerate walks a present-only device set, then optionally a full set, and hands
 * each entry to Read. Read pulls registry properties through RegString, driver and date properties
 * through PropString and PropFileTime, and node status through CM_Get_DevNode_Status. Both byte
 * readers try a 512-byte buffer and retry once at the size Windows reports. Display-class devices
 * also get a vendor version through DriverRules.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CydeLix.Core;
using CydeLix.Core.Logging;
using Microsoft.Win32;

namespace CydeLix.Engines.Drivers;

internal static class DeviceReader
{
    // --- well-known device-property keys (DEVPROPKEY fmtid + pid)
    private static readonly Native.DEVPROPKEY DriverDate = new(new Guid("a8b865dd-2e3d-4094-ad97-e593a70c75d6"), 2);
    private static readonly Native.DEVPROPKEY DriverVersion = new(new Guid("a8b865dd-2e3d-4094-ad97-e593a70c75d6"), 3);
    private static readonly Native.DEVPROPKEY DriverInfPath = new(new Guid("a8b865dd-2e3d-4094-ad97-e593a70c75d6"), 5);
    private static readonly Native.DEVPROPKEY DriverProvider = new(new Guid("a8b865dd-2e3d-4094-ad97-e593a70c75d6"), 9);
    private static readonly Native.DEVPROPKEY InstallDate = new(new Guid("83da6326-97a6-4088-9453-a1923f573b29"), 100);
    private static readonly Native.DEVPROPKEY FirstInstallDate = new(new Guid("83da6326-97a6-4088-9453-a1923f573b29"), 101);
    private static readonly Native.DEVPROPKEY LastArrivalDate = new(new Guid("83da6326-97a6-4088-9453-a1923f573b29"), 102);
    private static readonly Native.DEVPROPKEY LastRemovalDate = new(new Guid("83da6326-97a6-4088-9453-a1923f573b29"), 103);

    /// <summary>Connected devices; hidden (not-present) ones too when asked.</summary>
    public static List<DeviceInfo> Enumerate(bool includeHidden)
    {
        var list = new List<DeviceInfo>();
        // Instance IDs from the present pass, compared ignoring case, so the hidden pass can skip
        // devices already listed.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // DIGCF_PRESENT limits this set to devices with a live node; failing to open it is the
        // only case that throws.
        nint set = Native.SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero,
            Native.DIGCF_ALLCLASSES | Native.DIGCF_PRESENT);
        if (set == Native.InvalidHandle)
            throw new InvalidOperationException(
                $"Windows could not list devices (error {Marshal.GetLastWin32Error()}).");
        try
        {
            Native.SP_DEVINFO_DATA d = Native.SP_DEVINFO_DATA.Create();
            // The loop ends whenever SetupDiEnumDeviceInfo returns false, at the end of the set or
            // on any other error; d is reused for each entry.
            for (uint i = 0; Native.SetupDiEnumDeviceInfo(set, i, ref d); i++)
            {
                var info = Read(set, ref d, present: true);
                if (info == null) continue;
                seen.Add(info.InstanceId);
                list.Add(info);
            }
        }
        finally { Native.SetupDiDestroyDeviceInfoList(set); }

        if (!includeHidden) return list;

        // Devices with no live node: filter the cached tree to non-present ones.
        nint all = Native.SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero, Native.DIGCF_ALLCLASSES);
        // Without DIGCF_PRESENT the set holds every known device; if it cannot be opened, the
        // caller still gets the present list.
        if (all == Native.InvalidHandle) return list;
        try
        {
            Native.SP_DEVINFO_DATA d = Native.SP_DEVINFO_DATA.Create();
            for (uint i = 0; Native.SetupDiEnumDeviceInfo(all, i, ref d); i++)
            {
                // The ID is checked first so that devices already listed are skipped before Read
                // is called.
                string? id = InstanceId(all, ref d);
                if (id == null || seen.Contains(id)) continue;
                DeviceInfo? info = Read(all, ref d, present: false);
                if (info != null) list.Add(info);
            }
        }
        finally { Native.SetupDiDestroyDeviceInfoList(all); }

        return list;
    }

    /// <summary>
    /// Any failure, including an ID longer than the 512-character buffer, gives null.
    /// </summary>
    public static string? InstanceId(nint set, ref Native.SP_DEVINFO_DATA d)
    {
        var sb = new StringBuilder(512);
        return Native.SetupDiGetDeviceInstanceIdW(set, ref d, sb, (uint)sb.Capacity, out _)
            ? sb.ToString() : null;
    }

    /// <summary>
    /// Returns null only when the instance ID is unreadable; other properties are left null when
    /// absent or blank. When present is true, node status sets Status: no such node flips the
    /// device to NotPresent, a problem flag records the code and maps the disabled code to Disabled
    /// and any other code to Problem, and any other result keeps Ok.
    /// </summary>
    public static DeviceInfo? Read(nint set, ref Native.SP_DEVINFO_DATA d, bool present)
    {
        string? id = InstanceId(set, ref d);
        if (id == null) return null;

        string? friendlyName = RegString(set, ref d, Native.SPDRP_FRIENDLYNAME);
        string? description = RegString(set, ref d, Native.SPDRP_DEVICEDESC);
        string? cls = RegString(set, ref d, Native.SPDRP_CLASS);
        string? classGuid = RegString(set, ref d, Native.SPDRP_CLASSGUID);
        string? mfg = RegString(set, ref d, Native.SPDRP_MFG);

        // Driver details come from DEVPKEY properties.
        string? drvVersion = PropString(set, ref d, DriverVersion);
        string? drvProvider = PropString(set, ref d, DriverProvider);
        string? inf = PropString(set, ref d, DriverInfPath);

        string kind = string.IsNullOrEmpty(cls) ? "Unknown" : cls;

        DeviceStatus status = DeviceStatus.Ok;
        int? problem = null;
        if (!present)
        {
            status = DeviceStatus.NotPresent;
        }
        else
        {
            uint cmRes = Native.CM_Get_DevNode_Status(out uint flags, out uint code, d.DevInst, 0);
            if (cmRes == Native.CR_NO_SUCH_DEVINST)
            {
                present = false;
                status = DeviceStatus.NotPresent;
            }
            else if (cmRes == Native.CR_SUCCESS && (flags & Native.DN_HAS_PROBLEM) != 0)
            {
                problem = (int)code;
                status = code == ProblemCodes.Disabled ? DeviceStatus.Disabled : DeviceStatus.Problem;
            }
        }

        // Only the Display class counts as a GPU; other classes get a null IsGpu and skip the
        // marketing-version lookup.
        bool gpu = string.Equals(kind, "Display", StringComparison.OrdinalIgnoreCase);
        // Name falls back from the friendly name to the description to the instance ID, so a blank
        // friendly name with description "Standard VGA" gives "Standard VGA"; InfName keeps only
        // the INF file name.
        return new DeviceInfo
        {
            InstanceId = id,
            Name = !string.IsNullOrWhiteSpace(friendlyName) ? friendlyName
                  : !string.IsNullOrWhiteSpace(description) ? description : id,
            ClassName = kind,
            ClassGuid = NullIfEmpty(classGuid),
            Manufacturer = NullIfEmpty(mfg),
            DriverProvider = NullIfEmpty(drvProvider),
            DriverVersion = NullIfEmpty(drvVersion),
            DriverDateUtc = PropFileTime(set, ref d, DriverDate),
            InfName = string.IsNullOrEmpty(inf) ? null : Path.GetFileName(inf),
            Service = NullIfEmpty(RegString(set, ref d, Native.SPDRP_SERVICE)),
            HardwareId = NullIfEmpty(RegString(set, ref d, Native.SPDRP_HARDWAREID)),
            LocationInfo = NullIfEmpty(RegString(set, ref d, Native.SPDRP_LOCATION_INFORMATION)),
            IsPresent = present,
            Status = status,
            ProblemCode = problem,
            Problem = problem is int c ? ProblemCodes.Get(c) : null,
            IsInbox = DriverRules.IsInbox(inf),
            IsCritical = DriverRules.IsCriticalClass(kind),
            IsGpu = gpu ? true : null,
            MarketingVersion = gpu
                ? GpuMarketingVersion(set, ref d, drvProvider, mfg, drvVersion)
                : null,
            InstalledUtc = PropFileTime(set, ref d, InstallDate),
            FirstInstalledUtc = PropFileTime(set, ref d, FirstInstallDate),
            LastArrivalUtc = PropFileTime(set, ref d, LastArrivalDate),
            LastRemovalUtc = PropFileTime(set, ref d, LastRemovalDate),
        };
    }

    /// <summary>GPU version where the family exposes one automatically; never a guess.</summary>
    private static string? GpuMarketingVersion(nint set, ref Native.SP_DEVINFO_DATA d,
        string? provider, string? mfg, string? version)
    {
        // Vendors are tested in this order, and the first match wins; an unrecognized vendor gives
        // null.
        if (DriverRules.IsNvidia(provider, mfg))
            return DriverRules.NvidiaMarketingVersion(version);
        if (DriverRules.IsIntel(provider, mfg))
            return DriverRules.IntelMarketingVersion(version);
        // For AMD the driver version is not used; the value comes from the registry key named by
        // SPDRP_DRIVER.
        if (DriverRules.IsAmd(provider, mfg))
            return DriverRules.CleanAmdVersion(AmdSoftwareVersion(RegString(set, ref d, Native.SPDRP_DRIVER)));
        return null;
    }

    /// <summary>AMD publishes its Radeon Software version under the device's driver registry key.</summary>
    private static string? AmdSoftwareVersion(string? driverKey)
    {
        // Blank keys and keys containing ".." give null before any registry access, so only plain
        // relative names are joined to the Class root.
        if (string.IsNullOrWhiteSpace(driverKey) || driverKey.Contains(".."))
            return null;
        try
        {
            const string root = @"SYSTEM\CurrentControlSet\Control\Class\";
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(root + driverKey.Trim('\\'));
            // A missing key, or a value that is absent or not a string, gives null; any exception
            // is logged and also gives null.
            return key?.GetValue("RadeonSoftwareVersion") as string;
        }
        catch (Exception ex) { Log.Debug("AMD software version unreadable: " + ex.Message); return null; }
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// If the first call fails with ERROR_INSUFFICIENT_BUFFER and the reported size is 1 to 65536
    /// bytes, it retries once at exactly that size (need 1200 gives a 1200-byte buffer). Any other
    /// failure gives null.
    /// </summary>
    private static byte[]? RegBytes(nint set, ref Native.SP_DEVINFO_DATA d, uint prop)
    {
        var buf = new byte[512];
        if (!Native.SetupDiGetDeviceRegistryPropertyW(set, ref d, prop, out _, buf, (uint)buf.Length, out uint need))
        {
            if (Marshal.GetLastWin32Error() != Native.ERROR_INSUFFICIENT_BUFFER
                || need == 0 || need > 65536) return null;
            buf = new byte[need];
            if (!Native.SetupDiGetDeviceRegistryPropertyW(set, ref d, prop, out _, buf, (uint)buf.Length, out need))
                return null;
        }
        // Only the first need bytes are copied, so a 40-byte value returns 40 bytes, not 512.
        return buf.AsSpan(0, (int)Math.Min(need, buf.Length)).ToArray();
    }

    /// <summary>
    /// Decodes UTF-16 and keeps the first non-empty NUL-separated entry, so a multi-string such as
    /// the hardware IDs yields only its first ID.
    /// </summary>
    private static string? RegString(nint set, ref Native.SP_DEVINFO_DATA d, uint prop)
    {
        var b = RegBytes(set, ref d, prop);
        if (b == null || b.Length < 2) return null;
        return Encoding.Unicode.GetString(b).Split('\0', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
    }

    private static byte[]? PropBytes(nint set, ref Native.SP_DEVINFO_DATA d, Native.DEVPROPKEY key)
    {
        var buf = new byte[512];
        if (!Native.SetupDiGetDevicePropertyW(set, ref d, ref key, out _, buf, (uint)buf.Length, out uint need, 0))
        {
            if (Marshal.GetLastWin32Error() != Native.ERROR_INSUFFICIENT_BUFFER
                || need == 0 || need > 65536) return null;
            buf = new byte[need];
            if (!Native.SetupDiGetDevicePropertyW(set, ref d, ref key, out _, buf, (uint)buf.Length, out need, 0))
                return null;
        }
        return buf.AsSpan(0, (int)Math.Min(need, buf.Length)).ToArray();
    }

    private static string? PropString(nint set, ref Native.SP_DEVINFO_DATA d, Native.DEVPROPKEY key)
    {
        var b = PropBytes(set, ref d, key);
        // Only trailing NULs are trimmed; unlike RegString, the value is not split at inner NULs.
        return b == null || b.Length < 2 ? null : Encoding.Unicode.GetString(b).TrimEnd('\0');
    }

    /// <summary>
    /// Reads the first 8 bytes as a FILETIME; values that are zero or negative, or outside
    /// DateTime's range (which makes FromFileTimeUtc throw), give null.
    /// </summary>
    private static DateTime? PropFileTime(nint set, ref Native.SP_DEVINFO_DATA d, Native.DEVPROPKEY key)
    {
        var b = PropBytes(set, ref d, key);
        if (b == null || b.Length < 8) return null;
        long ft = BitConverter.ToInt64(b, 0);
        if (ft <= 0) return null;
        try { return DateTime.FromFileTimeUtc(ft); }
        catch { return null; }
    }
}
