using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Memory;

// The numbers that were read, one record so the evaluator stays a pure function.
internal sealed record HealthInput
{
    public long TotalBytes { get; init; }
    public long AvailableBytes { get; init; }
    public long CommitBytes { get; init; }
    public long CommitLimitBytes { get; init; }
    public long NonPagedPoolBytes { get; init; }

    // True once hard faults have stayed high long enough to count as an ongoing condition rather
    // than a game loading a level.
    public bool HardFaultsSustained { get; init; }
    /// <summary>
    /// Used only for the message text. A null rate shows as 0 even when HardFaultsSustained is
    /// true.
    /// </summary>
    public double? HardFaultsPerSec { get; init; }

    /// <summary>
    /// The nullable page file flags are tested against false explicitly, so an unknown value raises
    /// no check.
    /// </summary>
    public bool? HasPageFile { get; init; }
    public CrashDumpType DumpType { get; init; }
    public bool? SystemDriveHasPageFile { get; init; }
    public string SystemDrive { get; init; } = "C:";

    // Pool tags whose usage has been measured to grow steadily.
    public IReadOnlyList<string> PoolLeakSuspects { get; init; } = Array.Empty<string>();

    // Processes whose private memory keeps growing.
    public IReadOnlyList<string> ProcessLeakSuspects { get; init; } = Array.Empty<string>();

    // Installed memory minus what Windows sees. Null if it is not known.
    public long? HardwareReservedBytes { get; init; }

    // The standby guard is enabled but the process is not elevated, so it cannot do any work.
    public bool GuardEnabledNotElevated { get; init; }

    // Estimated minutes until commit reaches the limit, or null when there is no estimate.
    public double? CommitMinutesToLimit { get; init; }

    // Processes whose handle count keeps growing.
    public IReadOnlyList<string> HandleLeakSuspects { get; init; } = Array.Empty<string>();
}

internal static class HealthEvaluator
{
    private const long GB = 1024L * 1024 * 1024;

    // Returns the score and the checks. The score starts at 100 and subtracts points per active
    // condition, weighted by how much it actually threatens the system.
    public static (int Score, List<SystemCheck> Checks) Evaluate(HealthInput i)
    {
        var checks = new List<SystemCheck>();

        // The single most important signal: commit near the limit means the next large allocation
        // anywhere on the machine can fail, no matter how much RAM is free.
        if (i.CommitLimitBytes > 0)
        {
            // Rounded before comparing, so 90.4% counts as 90 and only warns, while 90.5% rounds
            // to 91 and is Bad. Commit above the limit just gives a percentage over 100.
            var commitPct = (int)Math.Round(100.0 * i.CommitBytes / i.CommitLimitBytes);
            if (commitPct > 90)
            {
                checks.Add(new SystemCheck(
                    "commit-high",
                    CheckSeverity.Bad,
                    $"Commit charge is at {commitPct}% of the limit",
                    "Apps may fail to allocate memory soon. Close heavy apps or enlarge the page file.",
                    "pagefile"));
            }
            else if (commitPct > 80)
            {
                checks.Add(new SystemCheck(
                    "commit-high",
                    CheckSeverity.Warn,
                    $"Commit charge is at {commitPct}% of the limit",
                    "Commit is getting close to the limit. A larger page file adds headroom.",
                    "pagefile"));
            }
        }

        // The threshold uses the unrounded ratio, but the message rounds it, so 9.6% is reported
        // as 10%.
        if (i.TotalBytes > 0 && 100.0 * i.AvailableBytes / i.TotalBytes < 10)
        {
            var availPct = (int)Math.Round(100.0 * i.AvailableBytes / i.TotalBytes);
            checks.Add(new SystemCheck(
                "available-low",
                CheckSeverity.Warn,
                $"Only {availPct}% of memory is available",
                "Windows will trim apps and use the page file more. Close apps you are not using.",
                "processes"));
        }

        // Zero TotalBytes makes the percentage 0, so the warning then rests only on the 1 GB
        // absolute threshold. Example: 0.9 GB out of 8 GB is 11%, which warns.
        var poolPct = i.TotalBytes > 0 ? 100.0 * i.NonPagedPoolBytes / i.TotalBytes : 0;
        if (i.NonPagedPoolBytes > 2L * GB)
        {
            checks.Add(new SystemCheck(
                "nonpaged-pool-high",
                CheckSeverity.Bad,
                "Non-paged pool is " + Fmt(i.NonPagedPoolBytes),
                "A driver is probably leaking kernel memory. Check the pool tags view for the tag that keeps growing.",
                "pools"));
        }
        else if (i.NonPagedPoolBytes > 1L * GB || poolPct > 8)
        {
            checks.Add(new SystemCheck(
                "nonpaged-pool-high",
                CheckSeverity.Warn,
                "Non-paged pool is " + Fmt(i.NonPagedPoolBytes),
                "This is more kernel memory than usual. Check the pool tags view if it keeps growing.",
                "pools"));
        }

        if (i.HardFaultsSustained)
        {
            checks.Add(new SystemCheck(
                "hard-faults-high",
                CheckSeverity.Warn,
                $"Windows is reading from disk about {Math.Round(i.HardFaultsPerSec ?? 0)} times a second for memory",
                "Sustained hard faults mean memory is short for the current workload. Close apps or add memory.",
                "processes"));
        }

        // Machines with 32 GB or more are not flagged for running without a page file.
        if (i.HasPageFile == false && i.TotalBytes < 32L * GB)
        {
            checks.Add(new SystemCheck(
                "no-pagefile",
                CheckSeverity.Warn,
                "There is no page file",
                "Without a page file, apps can crash when memory runs out and Windows cannot write crash dumps. Turn on a system managed page file.",
                "pagefile"));
        }

        // This overlaps with no-pagefile when the only page file is missing, so both can appear
        // and both cost points.
        if (CrashDump.NeedsSystemDrivePageFile(i.DumpType) && i.SystemDriveHasPageFile == false)
        {
            checks.Add(new SystemCheck(
                "crashdump-no-pagefile",
                CheckSeverity.Warn,
                $"Crash dumps need a page file on {i.SystemDrive}",
                CrashDump.Warning(i.DumpType, false, i.SystemDrive) ?? "",
                "pagefile"));
        }

        if (i.PoolLeakSuspects.Count > 0)
        {
            checks.Add(new SystemCheck(
                "pool-leak-suspect",
                CheckSeverity.Warn,
                $"Kernel pool tag {string.Join(", ", System.Linq.Enumerable.Take(i.PoolLeakSuspects, 3))} keeps growing",
                "Steady growth can be a driver leak. The pool tags view can search drivers that use the tag.",
                "pools"));
        }

        if (i.ProcessLeakSuspects.Count > 0)
        {
            checks.Add(new SystemCheck(
                "process-leak-suspect",
                CheckSeverity.Info,
                $"{string.Join(", ", System.Linq.Enumerable.Take(i.ProcessLeakSuspects, 3))} keeps growing",
                "Steady growth in private memory can be a leak. Restart the app if it keeps climbing.",
                "processes"));
        }

        if (i.HandleLeakSuspects.Count > 0)
        {
            checks.Add(new SystemCheck(
                "handle-leak-suspect",
                CheckSeverity.Info,
                $"{string.Join(", ", System.Linq.Enumerable.Take(i.HandleLeakSuspects, 3))} keeps opening handles",
                "A steadily rising handle count can be a handle leak. Restart the app if the count keeps climbing.",
                "processes"));
        }

        // A forecast beyond 30 minutes is ignored. Ten minutes or less is Bad.
        if (i.CommitMinutesToLimit is { } minutes && minutes <= 30)
        {
            // Rounding could show 0 minutes for very short forecasts, so the value is held at 1 or
            // more.
            var roundedMinutes = Math.Max(1, (int)Math.Round(minutes));
            checks.Add(new SystemCheck(
                "commit-forecast",
                minutes <= 10 ? CheckSeverity.Bad : CheckSeverity.Warn,
                $"Commit may reach its limit in about {roundedMinutes} minute{(roundedMinutes == 1 ? "" : "s")}",
                "This is an estimate from the last few minutes of steady growth, and it changes if an app stops growing or Windows enlarges the page file. Close the app that keeps growing, or enlarge the page file.",
                "processes"));
        }

        // Hardware reservation is reported but never counted against the score beyond a minor note:
        // the firmware and integrated graphics reserve this memory by design.
        if (i.HardwareReservedBytes is > GB)
        {
            checks.Add(new SystemCheck(
                "hardware-reserved",
                CheckSeverity.Info,
                Fmt(i.HardwareReservedBytes.Value) + " of installed memory is reserved by hardware",
                "Firmware and integrated graphics reserve this memory, so Windows cannot use it.",
                "hardware"));
        }

        if (i.GuardEnabledNotElevated)
        {
            checks.Add(new SystemCheck(
                "standby-guard-needs-admin",
                CheckSeverity.Info,
                "The standby guard is on but needs administrator rights",
                "Restart CydeLix as administrator so the guard can clear standby memory.",
                null));
        }

        var score = 100;
        foreach (var c in checks)
        {
            // Info and any other severity cost 2 points, Warn costs 10 and Bad costs 25. Example:
            // one Bad, two Warn and one Info give 100 - 25 - 20 - 2 = 53.
            score -= c.Severity switch { CheckSeverity.Warn => 10, CheckSeverity.Bad => 25, _ => 2 };
        }

        // The clamp keeps many active checks from taking the score below 0.
        return (Math.Clamp(score, 0, 100), checks);
    }

    /// <summary>
    /// Below 1 GB the value shows whole MB, from 1 GB up one decimal GB, so 1.5 GB shows as "1.5
    /// GB".
    /// </summary>
    internal static string Fmt(long bytes) => bytes < GB
        ? $"{bytes / 1048576.0:0} MB"
        : $"{bytes / (double)GB:0.#} GB";
}

// Names for bugchecks that are specific to memory or drivers. Used only to label something the
// user already sees in an Event Log entry.
internal static class BugCheckNames
{
    private static readonly System.Collections.Generic.Dictionary<uint, string> Names = new()
    {
        [0x0A] = "IRQL_NOT_LESS_OR_EQUAL",
        [0x19] = "BAD_POOL_HEADER",
        [0x1A] = "MEMORY_MANAGEMENT",
        [0x1E] = "KMODE_EXCEPTION_NOT_HANDLED",
        [0x24] = "NTFS_FILE_SYSTEM",
        [0x2E] = "DATA_BUS_ERROR",
        [0x3B] = "SYSTEM_SERVICE_EXCEPTION",
        [0x3F] = "NO_MORE_SYSTEM_PTES",
        [0x41] = "MUST_SUCCEED_POOL_EMPTY",
        [0x4E] = "PFN_LIST_CORRUPT",
        [0x50] = "PAGE_FAULT_IN_NONPAGED_AREA",
        [0x77] = "KERNEL_STACK_INPAGE_ERROR",
        [0x7A] = "KERNEL_DATA_INPAGE_ERROR",
        [0x7E] = "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED",
        [0x9F] = "DRIVER_POWER_STATE_FAILURE",
        [0xC2] = "BAD_POOL_CALLER",
        [0xC4] = "DRIVER_VERIFIER_DETECTED_VIOLATION",
        [0xC5] = "DRIVER_CORRUPTED_EXPOOL",
        [0xC9] = "DRIVER_VERIFIER_IOMANAGER_VIOLATION",
        [0xD1] = "DRIVER_IRQL_NOT_LESS_OR_EQUAL",
        [0xD5] = "DRIVER_PAGE_FAULT_IN_FREED_SPECIAL_POOL",
        [0xF4] = "CRITICAL_OBJECT_TERMINATION",
        [0xFC] = "ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY",
        [0x101] = "CLOCK_WATCHDOG_TIMEOUT",
        [0x10D] = "WDF_VIOLATION",
        [0x116] = "VIDEO_TDR_FAILURE",
        [0x119] = "VIDEO_SCHEDULER_INTERNAL_ERROR",
        [0x124] = "WHEA_UNCORRECTABLE_ERROR",
        [0x12B] = "FAULTY_HARDWARE_CORRUPTED_PAGE",
        [0x133] = "DPC_WATCHDOG_VIOLATION",
        [0x139] = "KERNEL_SECURITY_CHECK_FAILURE",
        [0x153] = "UNEXPECTED_STORE_EXCEPTION",
    };

    // The codes that point at physical memory or pool corruption.
    private static readonly System.Collections.Generic.HashSet<uint> Memory = new()
    {
        0x1A, 0x50, 0x4E, 0x19, 0xC2, 0xC5, 0xD1, 0x12B, 0x139, 0x41, 0x3F, 0x2E, 0x77, 0x7A,
        0xD5,
    };

    /// <summary>
    /// Some codes appear in both the Memory and Driver sets, so a code can be memory-related and
    /// driver-related at once.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<uint> Driver = new()
    {
        0xD1, 0xD5, 0xC4, 0xC9, 0x9F, 0x7E, 0x3B, 0x116, 0x119, 0xFC, 0x10D,
        0x0A, 0xC5, 0xC2,
    };

    private static readonly System.Text.RegularExpressions.Regex Hex = new(
        "0x[0-9a-fA-F]+", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static string? NameOf(uint code) => Names.TryGetValue(code, out var n) ? n : null;

    public static bool IsMemoryRelated(uint code) => Memory.Contains(code);

    public static bool IsDriverRelated(uint code) => Driver.Contains(code);

    // Parses "The bugcheck was: 0x0000000a (0x..., 0x..., 0x..., 0x...)" pulled out of an
    // Event Log message. Null when nothing recognisable is present.
    public static (uint Code, string[] Parameters)? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The first hex token is taken as the code and every later one as a parameter, in message
        // order.
        var matches = Hex.Matches(text);
        if (matches.Count == 0)
        {
            return null;
        }

        // AsSpan(2) skips the "0x" prefix. A code too large for uint makes the whole parse return
        // null.
        if (!uint.TryParse(matches[0].Value.AsSpan(2), System.Globalization.NumberStyles.HexNumber,
            null, out var code))
        {
            return null;
        }

        // A message with only a code yields an empty parameter array, not null. Parameters stay as
        // strings with their "0x" prefix.
        var parameters = new string[matches.Count - 1];
        for (var i = 1; i < matches.Count; i++)
        {
            parameters[i - 1] = matches[i].Value;
        }

        return (code, parameters);
    }
}
