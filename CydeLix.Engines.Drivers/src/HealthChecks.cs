/*
 * Scores driver health from one Facts snapshot and builds the findings shown to the user. Evaluate
 * starts the score at 100, and every finding goes through its local Add, which records a
 * SystemCheck and subtracts that finding's penalty. AddVulnerableChecks and AddLaterChecks are
 * handed the same Add through the AddCheck delegate, so their findings land in the same list and
 * lower the same score. Findings appear in the order they are added, and the final score is
 * clamped to 0–100. Date-based checks use NowUtc when it is given and the current UTC clock
 * otherwise, so tests can fix the date.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Turns what the store can already see into a short list of findings with a
/// score. Pure logic so it can be tested without Windows.
/// </summary>
internal static class HealthChecks
{
    /// <summary>
    /// Kernel, LiveKernel and NowUtc are optional. A null Kernel counts as an empty driver list for
    /// the vulnerable-driver checks and skips the memory integrity check, and a null LiveKernel
    /// skips the live kernel report check.
    /// </summary>
    public sealed record Facts(
        IReadOnlyList<DeviceInfo> Devices,
        int ThirdParty,
        int SupersededPackages,
        long SupersededBytes,
        int OrphanedServices,
        IReadOnlyList<ClassFilterIssue> FilterIssues,
        int DisplayResets30d,
        IReadOnlyList<BugCheckInfo> BugChecks,
        DriverSecurity Security,
        IReadOnlyList<KernelDriverInfo>? Kernel = null,
        LiveKernelReports? LiveKernel = null,
        DateTime? NowUtc = null);

    /// <summary>
    /// Penalties from separate findings can add up to more than 100, so the total is only clamped
    /// at the end. For example, penalties of 30, 25, 25, 15 and 15 sum to 110 and give a score of
    /// 0, not -10.
    /// </summary>
    public static (int Score, List<SystemCheck> Checks) Evaluate(Facts f)
    {
        var checks = new List<SystemCheck>();
        int score = 100;
        // The local function captures both checks and score, which is why the helpers receive it
        // as a delegate instead of returning their own lists. A penalty of 0 adds a finding
        // without changing the score.
        void Add(string id, CheckSeverity sev, string title, string detail, string view, int penalty)
        {
            checks.Add(new SystemCheck { Id = id, Severity = sev, Title = title, Detail = detail, View = view });
            score -= penalty;
        }

        // 1. Devices with problems. The single most useful signal there is.
        var problems = f.Devices.Where(d => d.Status == DeviceStatus.Problem).ToList();
        // The penalty grows by 6 per device, plus 8 if any device is critical, and is capped at
        // 30. Two devices with one critical give 8+12+8=28, and three critical devices give 34,
        // which is capped to 30. With a single device and no Problem data, the default title is
        // used and the null Fix adds nothing to the text.
        if (problems.Count > 0)
        {
            bool critical = problems.Any(d => d.IsCritical);
            Add("device-problem",
                critical ? CheckSeverity.Bad : CheckSeverity.Warn,
                problems.Count == 1 ? $"{problems[0].Name} reports a problem" : $"{problems.Count} devices report a problem",
                problems.Count == 1
                    ? (problems[0].Problem?.Title ?? "Windows reports a problem with this device") + ". " +
                      problems[0].Problem?.Fix
                    : "Open the device list and filter by problems to see the cause and the fix for each.",
                "devices",
                Math.Min(30, 8 + problems.Count * 6 + (critical ? 8 : 0)));
        }

        // 2. Broken filter registrations.
        if (f.FilterIssues.Count > 0)
        {
            // The penalty is 6 plus 3 per issue, capped at 15, so three or more issues reach the
            // cap.
            Add("filter-issue", CheckSeverity.Warn,
                f.FilterIssues.Count == 1 ? "A class filter points to a missing service" : $"{f.FilterIssues.Count} class filters point to missing services",
                "Stale filter entries are a common cause of device codes 19, 31, 32, 39 and 41. You can remove them in the Drivers tab.",
                "health",
                Math.Min(15, 6 + f.FilterIssues.Count * 3));
        }

        // 3. Crashes, and whether they point at a driver.
        if (f.BugChecks.Count > 0)
        {
            // Any driver-related crash makes the finding Bad. Each crash costs 3 and each
            // driver-related crash costs 3 more, capped at 25. Four crashes with two
            // driver-related give 6+12+6=24.
            int drv = f.BugChecks.Count(b => b.DriverRelated);
            Add("bugchecks", drv > 0 ? CheckSeverity.Bad : CheckSeverity.Warn,
                f.BugChecks.Count == 1 ? "Windows stopped with a blue screen in the last 180 days" : $"Windows stopped {f.BugChecks.Count} times in the last 180 days",
                drv > 0
                    ? $"{drv} of them point to a driver. The timeline shows when each one happened and which driver changed around then."
                    : "None of the stop codes is normally caused by a driver.",
                "timeline",
                Math.Min(25, 6 + f.BugChecks.Count * 3 + drv * 3));
        }

        // 4. Display driver resets.
        if (f.DisplayResets30d > 0)
        {
            // Five or more resets raise the severity from Info to Warn. Each reset costs 2, capped
            // at 15, so 7 resets cost 14 and 8 resets reach the cap.
            Add("display-resets", f.DisplayResets30d >= 5 ? CheckSeverity.Warn : CheckSeverity.Info,
                f.DisplayResets30d == 1 ? "The display driver reset once in the last 30 days" : $"The display driver reset {f.DisplayResets30d} times in the last 30 days",
                "A reset happens when the graphics driver stops responding and Windows restarts it. Repeats point to a driver, heat or power problem.",
                "timeline",
                Math.Min(15, f.DisplayResets30d * 2));
        }

        // 4b. Known vulnerable drivers.
        AddVulnerableChecks(f, Add);

        // 5. Protection posture.
        if (f.Security.TestSigning)
        {
            Add("test-signing", CheckSeverity.Bad, "Test signing is on",
                "Windows accepts unsigned drivers while test signing is on. Turn it off unless you are developing a driver.",
                "security", 15);
        }
        if (f.Security.DebugMode)
        {
            Add("debug-mode", CheckSeverity.Warn, "Kernel debugging is on",
                "Boot debugging is enabled. It weakens protections and is only needed for driver development.",
                "security", 8);
        }
        if (f.Security.Verifier.Enabled)
        {
            Add("verifier-on", CheckSeverity.Warn, "Driver Verifier is on",
                "Verifier stresses drivers and can slow Windows down or cause blue screens. Reset it unless you are testing a driver.",
                "security", 8);
        }
        // Only an explicit Off counts here, as it does for memory integrity and Secure Boot below.
        // Any other state, including one that could not be read, adds no finding.
        if (f.Security.VulnerableDriverBlocklist == Tri.Off)
        {
            Add("blocklist-off", CheckSeverity.Warn, "The vulnerable driver blocklist is off",
                "Windows will load drivers that are known to be abused. Turn it on in Windows Security under Core isolation.",
                "security", 8);
        }
        if (f.Security.MemoryIntegrity == Tri.Off)
        {
            Add("memory-integrity-off", CheckSeverity.Info, "Memory integrity is off",
                "Memory integrity blocks unsafe drivers from loading. It can be turned on in Windows Security if your drivers are compatible.",
                "security", 4);
        }
        if (f.Security.SecureBoot == Tri.Off)
        {
            Add("secure-boot-off", CheckSeverity.Info, "Secure Boot is off",
                "Secure Boot keeps untrusted code from loading before Windows. It is set in the BIOS or UEFI.",
                "security", 3);
        }

        // 6. Store hygiene.
        if (f.SupersededPackages > 0)
        {
            // The penalty is one point per package, capped at 4. The byte total is formatted by
            // FormatBytes.
            Add("superseded-packages", CheckSeverity.Info,
                f.SupersededPackages == 1 ? "1 older driver package can be removed" : $"{f.SupersededPackages} older driver packages can be removed",
                "They are replaced by newer versions and no device uses them. Removing them frees " + FormatBytes(f.SupersededBytes) + ".",
                "store", Math.Min(4, f.SupersededPackages));
        }
        if (f.OrphanedServices > 0)
        {
            Add("orphaned-services", CheckSeverity.Info,
                f.OrphanedServices == 1 ? "1 driver is set to start but its file is missing" : $"{f.OrphanedServices} drivers are set to start but their files are missing",
                "Left over from software that was removed. Windows ignores them, but they can cause event log errors.",
                "kernel", Math.Min(5, f.OrphanedServices));
        }

        // Devices that are not present are counted but reported only above 25. Even then the
        // finding carries no penalty.
        int hidden = f.Devices.Count(d => !d.IsPresent);
        if (hidden > 25)
        {
            Add("hidden-devices", CheckSeverity.Info, $"{hidden} devices are installed but not connected",
                "Old devices stay in the list after you unplug them. They are harmless, but they take space in the registry.",
                "devices", 0);
        }

        AddLaterChecks(f, Add);
        // Clamping handles both a large penalty total and any negative penalty.
        return (Math.Clamp(score, 0, 100), checks);
    }

    // Names for a message: the first few, then a count of the rest.
    private static string Names(IEnumerable<string> names, int take = 3)
    {
        // Duplicates are dropped ignoring case, and the first spelling is kept in its original
        // order. With five names and take 3 the result is "a, b, c and 2 more". An empty input
        // gives an empty string.
        var list = names.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count > take)
            return $"{string.Join(", ", list.Take(take))} and {list.Count - take} more";
        return string.Join(", ", list);
    }

    /// <summary>
    /// The signature matches Evaluate's local Add, so that function converts directly to this
    /// delegate.
    /// </summary>
    private delegate void AddCheck(string id, CheckSeverity sev, string title, string detail, string view, int penalty);

    private static void AddVulnerableChecks(Facts f, AddCheck add)
    {
        var loaded = f.Security.KnownVulnerableLoaded;
        // Loaded drivers are split by how they matched the list: an exact hash match or only a
        // name match.
        var exact = loaded.Where(k => k.Match == VulnerableMatch.Hash).ToList();
        var possible = loaded.Where(k => k.Match == VulnerableMatch.Name).ToList();
        // These are registered kernel drivers with a hash match that are not running. They matter
        // only when no loaded driver matched exactly.
        var matchedHashes = (f.Kernel ?? System.Array.Empty<KernelDriverInfo>())
            .Where(k => k.KnownVulnerable?.Match == VulnerableMatch.Hash && k.State != DriverState.Running)
            .Select(k => k.Name).ToList();
        string blocklist = f.Security.VulnerableDriverBlocklist switch
        {
            Tri.On => "on",
            Tri.Off => "off",
            _ => "not readable",
        };

        // Both branches use the same id, and a loaded exact match takes precedence. The loaded
        // case costs 15 plus 5 per driver, capped at 25, so two drivers already reach the cap. The
        // installed-only case costs 5 plus 2 per driver, capped at 10, so three drivers give 11,
        // capped to 10.
        if (exact.Count > 0)
        {
            add("known-vulnerable-driver", CheckSeverity.Bad,
                exact.Count == 1 ? $"{exact[0].Name} is on Microsoft's list of known vulnerable drivers"
                                 : $"{exact.Count} loaded drivers are on Microsoft's list of known vulnerable drivers",
                Names(exact.Select(k => k.Name)) +
                $". Update or uninstall the software that installed {(exact.Count == 1 ? "it" : "them")}. Windows can block such drivers when the Vulnerable Driver Blocklist is on; it is {blocklist} now.",
                "security", Math.Min(25, 15 + exact.Count * 5));
        }
        else if (matchedHashes.Count > 0)
        {
            add("known-vulnerable-driver", CheckSeverity.Warn,
                matchedHashes.Count == 1
                    ? $"{matchedHashes[0]} is installed and is on Microsoft's list of known vulnerable drivers"
                    : $"{matchedHashes.Count} installed drivers are on Microsoft's list of known vulnerable drivers",
                Names(matchedHashes) + $" {(matchedHashes.Count == 1 ? "is" : "are")} not loaded right now, but {(matchedHashes.Count == 1 ? "it is" : "they are")} registered and can be loaded again. Update or uninstall the software that installed {(matchedHashes.Count == 1 ? "it" : "them")}.",
                "security", Math.Min(10, 5 + matchedHashes.Count * 2));
        }

        // Unlike matchedHashes, this does not filter on driver state, so name matches count
        // whether or not the driver runs.
        var possibleKernel = (f.Kernel ?? System.Array.Empty<KernelDriverInfo>())
            .Where(k => k.KnownVulnerable?.Match == VulnerableMatch.Name)
            .Select(k => k.Name).ToList();
        if (possible.Count > 0 || possibleKernel.Count > 0)
        {
            // Loaded name matches take priority and give a Warn with a penalty of 3. When only
            // registered drivers match by name, the finding is Info with no penalty.
            var list = possible.Count > 0 ? possible.Select(k => k.Name).ToList() : possibleKernel;
            add("possible-vulnerable-driver", possible.Count > 0 ? CheckSeverity.Warn : CheckSeverity.Info,
                list.Count == 1 ? $"{list[0]} might be on Microsoft's list of known vulnerable drivers"
                                : $"{list.Count} drivers might be on Microsoft's list of known vulnerable drivers",
                Names(list) + ": the file name and version fit an entry on the list. Microsoft's list also checks the publisher, so this is a possible match. Check the version with the vendor and update or uninstall the software if it is old.",
                "security", possible.Count > 0 ? 3 : 0);
        }
    }

    private static void AddLaterChecks(Facts f, AddCheck add)
    {
        // One reference time is read here and used for both 30-day windows below.
        var now = f.NowUtc ?? System.DateTime.UtcNow;

        // Blocks from the last 90 days; only those from the last 30 count as recent.
        var blocked = f.Security.BlockedByWindows;
        if (blocked.Count > 0)
        {
            // The title counts every block reported. However, the severity and penalty depend on
            // whether any block is under 30 days old. The penalty is 2 per block, counting all of
            // them, capped at 8, and is 0 when none are recent. Three blocks with one recent cost
            // 6.
            bool recent = blocked.Any(b => now - b.Utc < System.TimeSpan.FromDays(30));
            add("blocked-by-windows", recent ? CheckSeverity.Warn : CheckSeverity.Info,
                blocked.Count == 1 ? "Windows blocked a driver from loading in the last 90 days"
                                   : $"Windows blocked {blocked.Count} drivers from loading in the last 90 days",
                "These drivers are on a Microsoft blocklist, were revoked or did not meet code integrity rules. Update or uninstall the software that installed them. The Security tab lists each one.",
                "security", recent ? Math.Min(8, blocked.Count * 2) : 0);
        }

        // Only when memory integrity is off: an incompatible driver may be why it
        // cannot be switched on.
        if (f.Security.MemoryIntegrity == Tri.Off && f.Kernel is not null)
        {
            // Comparing with false, rather than negating, leaves out any driver whose value is not
            // false. The display name is used when present, with the service name as the fallback.
            var incompatible = f.Kernel
                .Where(k => k.State == DriverState.Running && k.HvciCompatible == false)
                .Select(k => k.DisplayName ?? k.Name).ToList();
            if (incompatible.Count > 0)
            {
                add("hvci-incompatible", CheckSeverity.Info,
                    incompatible.Count == 1 ? "Memory integrity is off, and one loaded driver looks incompatible with it"
                                            : $"Memory integrity is off, and {incompatible.Count} loaded drivers look incompatible with it",
                    Names(incompatible) + ". This is a heuristic from the driver files' headers (a section that is both executable and writable, or sections not aligned to the page size), not a test by Windows. Update these drivers, then try turning memory integrity on in Windows Security.",
                    "kernel", 0);
            }
        }

        // Live kernel reports from the last 30 days, grouped by reason.
        var live = f.LiveKernel;
        if (live is not null)
        {
            // Reports 30 days old or older are ignored entirely, for both the count and the listed
            // reasons.
            var recent = live.Reports.Where(r => now - r.Utc < System.TimeSpan.FromDays(30)).ToList();
            if (recent.Count > 0)
            {
                // Reasons are grouped ignoring case and ordered by frequency, and the top three
                // are shown as "reason (count)". The penalty is one per recent report, capped at
                // 5.
                var reasons = recent.GroupBy(r => r.Reason, System.StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).Take(3)
                    .Select(g => $"{g.Key} ({g.Count()})");
                add("live-kernel-reports", CheckSeverity.Info,
                    recent.Count == 1 ? "Windows saved a live kernel report in the last 30 days"
                                      : $"Windows saved {recent.Count} live kernel reports in the last 30 days",
                    "A driver or device misbehaved but Windows kept running: " + string.Join(", ", reasons) +
                    ". The folder name is the reason Windows gives. Repeats point to a driver, a device or a cable.",
                    "timeline", Math.Min(5, recent.Count));
            }
        }
    }

    /// <summary>
    /// Uses binary units with at most one decimal place, formatted in the current culture. For
    /// example, 1536 gives "1.5 KB" and exactly 3 GiB gives "3 GB". Negative input is shown as "0
    /// KB", and anything under 1 MB stays in KB.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.#} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
        return $"{Math.Max(0, bytes) / 1024.0:0.#} KB";
    }
}
