using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using CydeLix.Core.Logging;
using Microsoft.Win32;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Reads the protections that decide whether a vulnerable driver would even load — the same
/// view an attacker has. Everything here is a single registry read; nothing is driven or
/// inferred from UI.
/// </summary>
internal static class SecurityReader
{
    private const string Control = @"SYSTEM\CurrentControlSet\Control";

    public static DriverSecurity Read()
    {
        // Both flags come from one kernel query, so they are read together before the rest of the
        // fields.
        var (testSigning, debugMode) = CodeIntegrityFlags();
        return new DriverSecurity
        {
            MemoryIntegrity = MemoryIntegrity(),
            VulnerableDriverBlocklist = Blocklist(),
            SecureBoot = SecureBoot(),
            TestSigning = testSigning,
            DebugMode = debugMode,
            Verifier = Verifier()
        };
    }

    private static object? Value(string subKey, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            // A missing key gives null here, the same as an unreadable one; callers see both as
            // Unknown.
            return key?.GetValue(name);
        }
        catch (Exception ex)
        {
            Log.Debug($"Registry {subKey}\\{name} unreadable: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// True when virtualization-based security is running HVCI. The registry switch alone is
    /// not proof — Windows 11 leaves it in place while the virtualization platform is off.
    /// The WMI answer is asked off the calling thread with a hard wait, because the runtime
    /// blocks for over a minute when the BIOS is misconfigured.
    /// </summary>
    private static Tri MemoryIntegrity()
    {
        try
        {
            // The WMI query runs on a pool thread so the wait below can stop waiting, even though
            // the query itself keeps running.
            var probe = Task.Run<bool?>(() =>
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    @"root\Microsoft\Windows\DeviceGuard",
                    "SELECT SecurityServicesRunning FROM Win32_DeviceGuard");
                searcher.Options.Timeout = TimeSpan.FromSeconds(4);
                foreach (var item in searcher.Get())
                {
                    // Only the first object that carries an array decides; if no object has one,
                    // the registry fallback is used.
                    if (item["SecurityServicesRunning"] is Array services)
                        return services.Cast<object>()
                            .Any(s => Convert.ToInt32(s) == 2);   // hypervisor-enforced code integrity
                }
                return null;
            });

            // The hard wait is one second longer than the WMI timeout, so a query that honours its
            // own timeout still returns a result.
            if (probe.Wait(TimeSpan.FromSeconds(5)) && probe.Result is { } running)
                return running ? Tri.On : Tri.Off;
        }
        catch (Exception ex) { Log.Debug($"Device Guard state unavailable: {ex.Message}"); }

        // The registry switch can only prove "off": a nonzero value is reported as Unknown,
        // because it stays set while the platform is down.
        return Value(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity",
            "Enabled") is int enabled ? (enabled == 0 ? Tri.Off : Tri.Unknown) : Tri.Unknown;
    }

    /// <summary>
    /// True when the driver blocklist is on. When it is off, Windows will still load every
    /// signed driver in the list above — which is what makes this a security decision.
    /// </summary>
    private static Tri Blocklist() =>
        Value(Control + @"\CI\Config", "VulnerableDriverBlocklistEnable") is int enabled
            ? (enabled != 0 ? Tri.On : Tri.Off)
            : Tri.Unknown;

    private static Tri SecureBoot() =>
        Value(Control + @"\SecureBoot\State", "UEFISecureBootEnabled") is int enabled
            ? (enabled != 0 ? Tri.On : Tri.Off)
            : Tri.Unknown;

    /// <summary>
    /// Test signing and debug mode are accepted by the code-integrity policy itself: with
    /// either on, a self-signed certificate anywhere on the system is enough to load a
    /// kernel driver, so a "verified" signature means nothing.
    /// </summary>
    internal static (bool TestSigning, bool DebugMode) CodeIntegrityFlags()
    {
        // The buffer is the 8-byte structure: a length field followed by the options word.
        var buffer = Marshal.AllocHGlobal(8);
        try
        {
            // The kernel checks the declared length against the structure size, so it is written
            // before the call.
            Marshal.WriteInt32(buffer, 0, 8);        // Length
            Marshal.WriteInt32(buffer, 4, 0);        // CodeIntegrityOptions
            var status = Native.NtQuerySystemInformation(
                103, buffer, 8, out _);              // SystemCodeIntegrityInformation
            // Any nonzero status is reported as both flags off rather than unknown.
            if (status != 0)
                return (false, false);

            var options = (uint)Marshal.ReadInt32(buffer, 4);
            return DecodeOptions(options);
        }
        catch (Exception ex)
        {
            Log.Debug($"Code integrity flags unavailable: {ex.Message}");
            return (false, false);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Bit 0x02 is test signing and bit 0x80 is debug mode; for example, options 0x82 gives (true,
    /// true).
    /// </summary>
    internal static (bool TestSigning, bool DebugMode) DecodeOptions(uint options) =>
        ((options & 0x02) != 0, (options & 0x80) != 0);

    private static VerifierInfo Verifier()
    {
        // The driver list may be separated by spaces, commas or NULs; an empty or missing value
        // gives no drivers.
        var drivers = (Value(Control + @"\Session Manager\Memory Management", "VerifyDrivers") as string ?? "")
            .Split(new[] { ' ', ',', '\0' }, StringSplitOptions.RemoveEmptyEntries);
        var flags = Value(Control + @"\Session Manager\Memory Management", "VerifyDriverLevel") is int l
            ? "0x" + l.ToString("x")
            : null;
        // The level is reported only when at least one driver is listed, since a level with no
        // targets verifies nothing.
        return new VerifierInfo(drivers.Length > 0, drivers, drivers.Length > 0 ? flags : null);
    }
}
