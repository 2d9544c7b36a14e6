/*
 * Defines the request, result and settings shapes used by the memory engine, along with a provider
 * that builds a snapshot of the installed memory hardware. HardwareProvider.Get holds a lock and
 * returns a cached snapshot until the snapshot is a minute old or the process elevation changes.
 * In those cases Build gathers fresh data: WMI for modules and the memory array, native calls for
 * totals and NUMA nodes, and bcdedit for a boot memory limit, but only when elevated. Notes are
 * gathered along the way to explain gaps, such as modules that were not reported or a configured
 * limit.
 */
using CydeLix.Core.Settings;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;

namespace CydeLix.Engines.Memory;

/// <summary>
/// The standby figures are nullable, and PagesCombined defaults to null when a caller does not pass
/// it.
/// </summary>
public sealed record MemoryOptimizeResult(
    MemoryListCommand Command,
    bool Ok,
    string Message,
    long AvailableBeforeBytes,
    long AvailableAfterBytes,
    long? StandbyBeforeBytes,
    long? StandbyAfterBytes,
    long ElapsedMs,
    long? PagesCombined = null);

public sealed record StandbyGuardSettings
{
    public bool Enabled { get; init; }
    /// <summary>
    /// A settings object created without these values starts with 1024, 512 and 5, and Enabled
    /// starts false.
    /// </summary>
    public int StandbyAboveMb { get; init; } = 1024;
    public int FreeBelowMb { get; init; } = 512;
    public int IntervalSec { get; init; } = 5;
}

public sealed record MemorySettings
{
    /// <summary>
    /// Starts as a guard with its defaults rather than null.
    /// </summary>
    public StandbyGuardSettings StandbyGuard { get; init; } = new();
}

public sealed class ProcessesRequest { public int? Limit { get; set; } }
public sealed class TrimProcessRequest { public int Pid { get; set; } public string? ExpectedName { get; set; } }
public sealed class SetAgentRequest { public MemoryAgentFeature Feature { get; set; } public bool Enabled { get; set; } }
public sealed class SetProcessPriorityRequest { public int Pid { get; set; } public string? ExpectedName { get; set; } public int Priority { get; set; } }

public sealed class TrimProcessResult
{
    public bool Ok { get; set; }
    public long? FreedBytes { get; set; }
    public string Message { get; set; } = "";
}

public sealed class PoolsRequest { public int? Limit { get; set; } public PoolSort? Sort { get; set; } }
public sealed class PoolTagRequest { public string Tag { get; set; } = ""; }
public sealed class CrashDumpRequest { public CrashDumpType Type { get; set; } }
public sealed class ClearAtShutdownRequest { public bool Enabled { get; set; } }

public sealed class OptimizeRequest { public MemoryListCommand Command { get; set; } }

public sealed class ScheduleTestResult
{
    public bool Started { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// Every field is nullable, unlike StandbyGuardSettings, so a patch can carry just some of the
/// values.
/// </summary>
public sealed class StandbyGuardPatch
{
    public bool? Enabled { get; set; }
    public int? StandbyAboveMb { get; set; }
    public int? FreeBelowMb { get; set; }
    public int? IntervalSec { get; set; }
}

public sealed class MemorySettingsPatch { public StandbyGuardPatch? StandbyGuard { get; set; } }

internal sealed class HardwareProvider
{
    /// <summary>
    /// Guards all three cache fields together, so a snapshot is never paired with another build's
    /// timestamp or elevation flag.
    /// </summary>
    private readonly object _gate = new();
    private MemoryHardware? _cached;
    private DateTime _cachedAt = DateTime.MinValue;
    private bool _cachedElevated;

    /// <summary>Hardware is cached for a minute, and refetched sooner when the process
    /// elevation changes.</summary>
    public MemoryHardware Get()
    {
        lock (_gate)
        {
            // Example: a snapshot is built elevated at 10:00:00. A call at 10:00:59 that is still
            // elevated gets the cache. At 10:01:00 it rebuilds, because 60 is not less than 60. A
            // change in elevation forces a rebuild at once.
            if (_cached is not null && _cachedElevated == Core.Platform.IsElevated
                && (DateTime.UtcNow - _cachedAt).TotalSeconds < 60)
            {
                return _cached;
            }
            // Build runs inside the lock, so concurrent callers wait for one build instead of
            // starting their own. That wait can include bcdedit's timeout of up to 8 seconds.
            _cached = Build();
            _cachedAt = DateTime.UtcNow;
            _cachedElevated = Core.Platform.IsElevated;
            return _cached;
        }
    }

    /// <summary>
    /// Codes not listed here give null instead of a guessed name.
    /// </summary>
    internal static string? TypeName(long? code) => code switch
    {
        20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 27 => "LPDDR",
        28 => "LPDDR2", 29 => "LPDDR3", 30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5",
        _ => null,
    };

    internal static string? FormFactorName(long? code) => code switch { 8 => "DIMM", 12 => "SODIMM", _ => null };
    /// <summary>
    /// Null, zero and negative values all become null, so speeds or voltages that were not reported
    /// show as missing rather than as 0.
    /// </summary>
    private static int? Int(long? v) => v is > 0 ? (int)v.Value : null;

    private MemoryHardware Build()
    {
        var modules = new List<MemoryModuleInfo>();
        foreach (var row in Wmi.Query(
                     "SELECT * FROM Win32_PhysicalMemory", "root\\cimv2", 10))
        {
            // The two widths feed the Ecc flag. For example, 72 and 64 give true, 64 and 64 give
            // false, and a missing or zero width gives null.
            var tw = Wmi.Long(row, "TotalWidth");
            var dw = Wmi.Long(row, "DataWidth");
            // When Capacity or DeviceLocator is missing, the module is still listed, with 0 bytes
            // or a placeholder slot name. For Rank, an Attributes value of 0x12 gives 2, while
            // 0x10 gives null.
            modules.Add(new MemoryModuleInfo
            {
                Slot = Wmi.Str(row, "DeviceLocator") ?? "Unknown slot",
                Bank = Wmi.Str(row, "BankLabel"),
                CapacityBytes = Wmi.Long(row, "Capacity") ?? 0,
                Type = TypeName(Wmi.Long(row, "SMBIOSMemoryType")),
                FormFactor = FormFactorName(Wmi.Long(row, "FormFactor")),
                RatedSpeedMTs = Int(Wmi.Long(row, "Speed")),
                ConfiguredSpeedMTs = Int(Wmi.Long(row, "ConfiguredClockSpeed")),
                Manufacturer = Wmi.Str(row, "Manufacturer"),
                PartNumber = Wmi.Str(row, "PartNumber"),
                SerialNumber = Wmi.Str(row, "SerialNumber"),
                VoltageMv = Int(Wmi.Long(row, "ConfiguredVoltage")),
                Ecc = tw is > 0 && dw is > 0 ? tw > dw : null,
                // Common WMI convention: Attributes is the rank in its low nibble
                Rank = Wmi.Long(row, "Attributes") is { } at && (at & 0x0F) > 0 ? (int)(at & 0x0F) : null,
            });
        }

        // MemoryDevices is the slot count. MaxCapacityEx and MaxCapacity are in kilobytes;
        // the system-memory array (Use = 3) is preferred when there are several.
        var arrays = Wmi.Query(
            "SELECT MemoryDevices, MaxCapacity, MaxCapacityEx, Use FROM Win32_PhysicalMemoryArray", "root\\cimv2", 10);
        // When no array reports Use = 3, the first array is used. When there are no arrays, both
        // the slot count and the maximum capacity stay null.
        var array = arrays.FirstOrDefault(a => Wmi.Long(a, "Use") == 3)
            ?? arrays.FirstOrDefault();
        var slotsTotal = array is not null ? Int(Wmi.Long(array, "MemoryDevices")) : null;
        // MaxCapacityEx wins when it is positive. For example, 67108864 KB becomes 68719476736
        // bytes. Zero or missing values fall through to MaxCapacity and then to null.
        var maxCapacity = array is not null
            ? Wmi.Long(array, "MaxCapacityEx") is { } mcx && mcx > 0 ? mcx * 1024
              : Wmi.Long(array, "MaxCapacity") is { } mc && mc > 0 ? mc * 1024
              : (long?)null
            : null;

        var mem = Native.MemoryStatus();
        // Falls back to 0 when the status call fails, and a 0 here later makes
        // HardwareReservedBytes null.
        var usable = (long)(mem?.ullTotalPhys ?? 0);
        long? installed;
        // The firmware-reported kilobytes are used first. Otherwise the module capacities are
        // summed, and the result is null when no modules were listed.
        if (Native.GetPhysicallyInstalledSystemMemory(out var kb) && kb > 0)
        {
            installed = (long)kb * 1024;
        }
        else
        {
            installed = modules.Count > 0 ? modules.Sum(m => m.CapacityBytes) : null;
        }

        var notes = MemoryHints.Notes(modules);
        if (modules.Count == 0)
        {
            notes.Add("Windows did not report individual memory modules on this PC (common on virtual machines and some laptops).");
        }

        // One entry per NUMA node, with its available memory where Windows reports it.
        var nodes = new List<NumaNodeInfo>();
        // If a native call throws, the error is logged at debug level and any nodes already added
        // are kept.
        try
        {
            if (Native.GetNumaHighestNodeNumber(out var high))
            {
                // The loop stops after 64 nodes. A highest node number of 0 still yields one
                // entry.
                for (ushort node = 0; node <= high && node < 64; node++)
                {
                    // Available bytes are null for a node whose query fails.
                    nodes.Add(new NumaNodeInfo((int)node, Native.GetNumaAvailableMemoryNodeEx(node, out var bytes) ? (long)bytes : null));
                }
            }
        }
        catch (Exception ex)
        {
            Core.Logging.Log.Debug("NUMA query failed: " + ex.Message);
        }

        // The boot configuration's memory limit is only read when elevated.
        long? bootLimit = null;
        // When not elevated, bcdedit is never run, so there is no limit and no note about it.
        if (Core.Platform.IsElevated)
        {
            bootLimit = BootMemoryLimit();
        }
        if (bootLimit is { } bl)
        {
            notes.Add($"Windows is set to use at most {HealthEvaluator.Fmt(bl)} of memory at startup (Maximum memory in msconfig). Clear it if that was not intended.");
        }

        // HardwareReservedBytes is installed minus usable. For example, 17179869184 installed and
        // 16968000000 usable give 211869184. The result is clamped at 0 if usable exceeds
        // installed, and it is null when either side is unknown.
        return new MemoryHardware
        {
            Modules = modules,
            SlotsTotal = slotsTotal,
            SlotsUsed = modules.Count,
            MaxCapacityBytes = maxCapacity,
            InstalledBytes = installed,
            UsableBytes = usable,
            HardwareReservedBytes = installed is not null && usable > 0 ? Math.Max(0, installed.Value - usable) : null,
            ChannelHint = MemoryHints.Channel(modules),
            BootMemoryLimitBytes = bootLimit,
            NumaNodes = nodes,
            Notes = notes,
        };
    }

    /// <summary>The truncatememory value of the current boot entry, read through bcdedit.
    /// Null when it is not set or could not be read.</summary>
    internal static long? BootMemoryLimit()
    {
        try
        {
            // The path comes from SystemRoot and falls back to C:\Windows. Only the current boot
            // entry is listed.
            var psi = new System.Diagnostics.ProcessStartInfo(
                Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? "C:\\Windows", "System32", "bcdedit.exe"),
                "/enum {current}")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc is null)
            {
                return null;
            }
            // Standard output is read asynchronously before the wait starts, so a full output pipe
            // cannot stall bcdedit before it exits.
            var outTask = proc.StandardOutput.ReadToEndAsync();
            // After 8 seconds the process tree is killed and null is returned. Any failure of the
            // kill itself is ignored.
            if (!proc.WaitForExit(8000))
            {
                try { proc.Kill(true); } catch { }
                return null;
            }
            // A non-zero exit code gives null.
            if (proc.ExitCode != 0)
            {
                return null;
            }
            return ParseTruncateMemory(outTask.GetAwaiter().GetResult());
        }
        catch (Exception ex)
        {
            Core.Logging.Log.Debug("bcdedit failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Pull the truncatememory value out of bcdedit's output: hex when the 0x prefix
    /// is there, plain decimal otherwise. Null when no truncatememory line parses.</summary>
    internal static long? ParseTruncateMemory(string output)
    {
        // Lines are split on \n, and Trim then removes any \r left from Windows line endings.
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("truncatememory", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var value = line["truncatememory".Length..].Trim();
            // Example: "truncatememory 0x100000000" gives 4294967296, and "truncatememory
            // 1073741824" gives 1073741824. A value that parses neither way is skipped, and the
            // first line that parses is returned.
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && long.TryParse(value.AsSpan(2), System.Globalization.NumberStyles.HexNumber, null, out var hex))
            {
                return hex;
            }
            if (long.TryParse(value, out var dec))
            {
                return dec;
            }
        }
        return null;
    }
}
