/*
 * Turns a driver-related intent into a Draft reply. Handles claims every intent id that starts
 * with "drv.", and AnswerAsync sends that id to one of nine private builders, with the overall
 * check as the fallback. Each builder reads the request's fact snapshot (DriverHealth, Devices,
 * DriverStore, MemDiagnostics) and fills the same draft with a lead, paragraphs, lists or tables,
 * actions and follow-up questions. Most builders first test whether the facts they need are null;
 * if so they write general guidance and return. The two static tables turn device problem codes
 * and stop codes into plain words, and Knowledge.Topics supplies background text for the security,
 * verifier and display answers.
 */
using CydeLix.Engines.Tuning.Copilot.Knowledge;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>
/// Answers questions about drivers and device health: drv.check, drv.devices, drv.hidden,
/// drv.store, drv.backup, drv.crash, drv.security, drv.verifier and drv.display. They read the
/// driver health facts (per-device status with plain-words explanations, the superseded driver
/// store, stop errors with the stop code named, and the security settings: memory integrity,
/// Driver Verifier, vulnerable drivers) and point at the Drivers page and its views. Changes are
/// only offered as actions; a critical device gets no restart action. Background on the security
/// settings comes from the knowledge library's topics. Pure C#, no network.
/// </summary>
public sealed class DriversSkill : SkillBase
{
    /// <summary>Plain words for the device problem codes Device Manager prints, with the usual fix
    /// for each.</summary>
    private static readonly Dictionary<int, (string Cause, string Fix)> Codes = new()
    {
        [10] = ("This device cannot start", "update or reinstall the driver, then restart; for a USB device try another port"),
        [22] = ("The device is disabled", "enable it again in Device Manager or from the devices view"),
        [28] = ("The driver is not installed", "install the maker's driver, or let Windows Update search for one"),
        [31] = ("Windows cannot load the driver", "reinstall the driver; if it keeps failing, a class filter or a missing file is the cause"),
        [43] = ("Windows stopped the device because it reported problems", "reinstall or roll back the driver, check cables and power; on a graphics card also check temperatures"),
        [45] = ("The device is not connected", "plug it in again; the entry goes away on its own or can be removed"),
        [52] = ("Windows cannot verify the driver's digital signature", "install a signed driver from the maker"),
    };

    /// <summary>The stop codes people actually meet and what each one usually means.</summary>
    private static readonly (string Name, string Hex, string Likely)[] StopCodes =
    {
        ("DRIVER_IRQL_NOT_LESS_OR_EQUAL", "0xD1", "a driver touched memory it should not; update or remove the driver it names"),
        ("IRQL_NOT_LESS_OR_EQUAL", "0xA", "a driver or bad RAM used memory wrongly; test the RAM and update drivers"),
        ("MEMORY_MANAGEMENT", "0x1A", "usually bad RAM or an unstable memory overclock"),
        ("PAGE_FAULT_IN_NONPAGED_AREA", "0x50", "bad RAM, a failing driver or a damaged file system"),
        ("SYSTEM_SERVICE_EXCEPTION", "0x3B", "a driver or software hit a fault; often graphics or antivirus drivers"),
        ("KERNEL_SECURITY_CHECK_FAILURE", "0x139", "memory corruption, often from a driver or failing RAM"),
        ("VIDEO_TDR_FAILURE", "0x116", "the graphics driver stopped responding; update, roll back or check temperatures"),
        ("WHEA_UNCORRECTABLE_ERROR", "0x124", "a hardware fault in the CPU, RAM or motherboard; check overclocks and temperatures"),
        ("CRITICAL_PROCESS_DIED", "0xEF", "a core Windows process failed; often a bad update, driver or disk"),
        ("DPC_WATCHDOG_VIOLATION", "0x133", "a driver took too long; storage and network drivers are the usual suspects"),
        ("CLOCK_WATCHDOG_TIMEOUT", "0x101", "a CPU core stopped responding; check overclocks, temperatures and the BIOS"),
        ("UNEXPECTED_KERNEL_MODE_TRAP", "0x7F", "bad RAM, overheating or a bad driver"),
        ("DRIVER_POWER_STATE_FAILURE", "0x9F", "a driver failed to wake or sleep; update chipset, network and storage drivers"),
        ("INACCESSIBLE_BOOT_DEVICE", "0x7B", "Windows cannot reach its drive; check storage drivers, cables and BIOS storage mode"),
        ("BAD_POOL_HEADER", "0x19", "a driver corrupted kernel memory; update drivers and test the RAM"),
        ("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "0x7E", "a driver crashed; the file named on the blue screen is the culprit"),
    };

    /// <summary>
    /// Ordinal prefix match, so any id that begins with "drv." is claimed, including ids that have
    /// no case in AnswerAsync; those reach its default branch.
    /// </summary>
    public override bool Handles(string intentId) => intentId.StartsWith("drv.", StringComparison.Ordinal);

    /// <summary>
    /// Builds the reply synchronously and returns it as an already completed task; the cancellation
    /// token is never consulted. One Draft is created per call, and the chosen builder fills it in
    /// place.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var draft = new Draft();
        switch (req.Ask.IntentId)
        {
            case "drv.check":    Check(req, draft); break;
            case "drv.devices":  Devices(req, draft); break;
            case "drv.hidden":   Hidden(req, draft); break;
            case "drv.store":    Store(req, draft); break;
            case "drv.backup":   Backup(req, draft); break;
            case "drv.crash":    Crash(req, draft); break;
            case "drv.security": Security(req, draft); break;
            case "drv.verifier": Verifier(req, draft); break;
            case "drv.display":  Display(req, draft); break;
            // An unrecognised drv. id gets the overall health check rather than an empty draft.
            default:             Check(req, draft); break;
        }
        return Task.FromResult(draft);
    }

    // ----- Phrasing helpers ---------------------------------------------------------------

    private static string Link(string label, string tab) => RouteLink(label, "drivers?tab=" + tab);

    /// <summary>
    /// Keeps each check detail in the notable list to its opening sentence, with 150 passed as the
    /// length limit.
    /// </summary>
    private static string Short(string text) => Fmt.FirstSentence(text, 150);

    /// <summary>Device actions need administrator rights: null when already elevated, true to ask
    /// for elevation.</summary>
    private static bool? Admin(SkillRequest req) => req.IsElevated ? null : true;

    /// <summary>The checks worth mentioning, warnings ahead of small notes.</summary>
    private static IEnumerable<FactSystemCheck> Notable(FactDriverHealth h) =>
        (h.Checks ?? Array.Empty<FactSystemCheck>()).Where(c => c.Severity != "info").OrderBy(c => c.Severity == "bad" ? 0 : 1);

    /// <summary>
    /// Thresholds are 80 and above for healthy, 60 up to just under 80 for fair, and anything lower
    /// for attention. For example, 79.6 reads "fair" even though the lead rounds it to 80.
    /// </summary>
    private static string ScoreWord(double score) => score >= 80 ? "healthy" : score >= 60 ? "fair" : "in need of attention";

    // ----- drv.check ------------------------------------------------------------------------

    private static void Check(SkillRequest req, Draft d)
    {
        // Without the driver health fact nothing can be scored, so the reply falls back to general
        // guidance and returns.
        var h = req.Facts.DriverHealth;
        if (h is null)
        {
            d.Lead("I could not read driver health just now.");
            d.P("Device Manager shows devices with a yellow mark; the " + Link("Drivers page", "devices") + " lists every device and driver, flags the broken ones and explains each error in plain words.", 55);
            d.Follow("How do I back up my drivers?", "What caused my blue screen?", "Is memory integrity on?");
            return;
        }
        // Materialised once because the count decides the lead and the first four items feed the
        // list. Notable has already dropped info checks and placed bad ones ahead of warnings.
        // OrderBy is stable, so the original order is kept inside each group.
        var notable = Notable(h).ToList();

        // The healthy wording needs both zero problem devices and zero notable checks, so a score
        // of 95 with one warning still takes the second wording. Every wording rounds the score;
        // 72.4 is shown as 72 and described as fair.
        d.Lead(h.ProblemDevices == 0 && notable.Count == 0
            ? $"**Your drivers look healthy: a score of {Math.Round(h.Score)} out of 100 and no device problems** across {Fmt.N(h.DeviceCount)} devices."
            : $"**Your drivers score {Math.Round(h.Score)} out of 100, so they are {ScoreWord(h.Score)}:** {Fmt.Count(h.ProblemDevices, "device has", "devices have")} a problem and {Fmt.Count(notable.Count, "thing is", "things are")} worth a look.",
            $"**Driver health: {Math.Round(h.Score)} out of 100** ({ScoreWord(h.Score)}), with {Fmt.Count(h.ProblemDevices, "problem device")}.");
        if (notable.Count > 0)
            d.List(notable.Take(4).Select(c => "**" + c.Title + "** — " + Short(c.Detail)), 70, 2, "What stands out:");
        // The device count and the third-party package count are always reported. Superseded
        // packages, hidden devices and display resets are added only when non-zero. All parts are
        // joined with semicolons into one sentence; with only two resets besides the counts, the
        // sentence has two parts.
        var facts = new List<string> { Fmt.N(h.DeviceCount) + " devices, " + Fmt.Count(h.ThirdPartyDrivers, "third-party driver package") + " in the driver store" };
        if (h.SupersededPackages > 0) facts.Add(Fmt.Count(h.SupersededPackages, "older package") + " in the driver store (" + Fmt.B(h.SupersededBytes) + " reclaimable)");
        if (h.HiddenDevices > 0) facts.Add(Fmt.Count(h.HiddenDevices, "old hidden device") ?? "");
        if (h.DisplayResets30d > 0) facts.Add(Fmt.Count(h.DisplayResets30d, "graphics driver reset") + " in 30 days");
        d.P(string.Join("; ", facts) + ".", 50);
        // With problem devices the reader is sent to the devices view for the error explanations;
        // otherwise only a short pointer to the same tab is given.
        if (h.ProblemDevices > 0) d.P("Start on the " + Link("devices view", "devices") + "; it explains each error and what fixes it.", 60);
        else d.P("Details are on the " + Link("Drivers page", "devices") + ".", 25);
        // The offered action follows the same split: a low-risk hardware rescan when something is
        // broken, otherwise a safe driver backup. Admin asks for elevation only when the request
        // is not already elevated.
        if (h.ProblemDevices > 0)
            d.Action("Scan for hardware changes", "drivers.scanHardware", new {}, RiskTier.Low, Admin(req));
        else
            d.Action("Back up my drivers", "drivers.backup", new {}, RiskTier.Safe, Admin(req));
        // Only the first follow-up question changes with the problem count; the other two are
        // fixed.
        d.Follow(h.ProblemDevices > 0 ? "Which devices have a problem?" : "How do I back up my drivers?",
                 "How much space are old drivers taking?", "Is memory integrity on?");
    }

    // ----- drv.devices ----------------------------------------------------------------------

    private static void Devices(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // Only devices that are present and have status problem count here. A disconnected device
        // that failed is left to the hidden-device answer.
        var problems = (f.Devices ?? Array.Empty<FactDevice>()).Where(x => x.Status == "problem" && x.IsPresent).ToList();
        // Picks up a one- or two-digit code the user typed: "what is code 43" gives 43. "code 123"
        // gives no match, because the word boundary after the first one or two digits fails.
        // Without a match, ask is null.
        var ask = System.Text.RegularExpressions.Regex.Match(req.Normalized(), @"\bcode (\d{1,2})\b") is { Success: true } cm
            ? int.Parse(cm.Groups[1].Value) : (int?)null;

        // With neither facts source available, a typed code that is in the Codes table is still
        // explained from that table before the general pointer.
        if (f.Devices is null && f.DriverHealth is null)
        {
            d.Lead("I could not read the device list just now.");
            if (ask is int c && Codes.TryGetValue(c, out var hint)) d.P($"**Code {c} means: {hint.Cause}.** Usual fix: {hint.Fix}.", 70);
            d.P("The " + Link("devices view", "devices") + " lists every device with a problem and what each error means.", 50);
            d.Follow("Check my drivers", "What caused my blue screen?", "How do I back up my drivers?");
            return;
        }
        // Reaching this branch with Devices null means DriverHealth is non-null, because the
        // branch above returned when both were null; the null-forgiving operator below relies on
        // that.
        if (f.Devices is null)
        {
            // Only the counts survived; say what is true and point at the list.
            int n = f.DriverHealth!.ProblemDevices;
            d.Lead(n == 0 ? "**No device reports a problem right now.**" : $"**{Fmt.Count(n, "device has", "devices have")} a problem right now.**");
            d.P("The names did not load; the " + Link("devices view", "devices") + " lists them with the error and the fix.", 55);
            d.Follow("Check my drivers", "How do I back up my drivers?", "What caused my blue screen?");
            return;
        }
        // The device list loaded but no present device has a problem. The answer then reports the
        // other states the list holds: disabled devices and devices that are not present.
        if (problems.Count == 0)
        {
            d.Lead("**No device reports a problem right now:** every connected device started normally.");
            // A typed code is still explained for reference, but only when the Codes table knows
            // it; an unknown code such as 99 adds nothing.
            if (ask is int c && Codes.TryGetValue(c, out var hint))
                d.P($"For reference, code {c} means: {hint.Cause}; the usual fix is to {hint.Fix}.", 55);
            // Disabled devices are counted separately because their status is not problem, so they
            // never entered the problems list.
            int disabled = f.Devices.Count(x => x.Status == "disabled" && x.IsPresent);
            if (disabled > 0) d.P(Fmt.Count(disabled, "device is", "devices are") + " switched off on purpose; they are not errors.", 40);
            // Entries that are not present are only mentioned with a link to review them; they are
            // not counted here.
            if (f.Devices.Any(x => x.Status == "notPresent"))
                d.P("Old, unplugged devices still appear when hidden devices are shown; they are harmless (" + Link("review them", "devices") + ").", 35);
            d.Follow("Check my drivers", "How much space are old drivers taking?", "How do I remove old hidden devices?");
            return;
        }

        // The lead describes the first problem device in list order. Its code is shown when known,
        // and a stock phrase replaces the title when Problem is null.
        var first = problems[0];
        d.Lead(problems.Count == 1
            ? $"**{first.Name} has a problem{(first.ProblemCode is int c1 ? $" (code {c1})" : "")}:** {first.Problem?.Title ?? "Windows could not start it"}."
            : $"**{problems.Count} devices have a problem; the first is {first.Name}{(first.ProblemCode is int c2 ? $" (code {c2})" : "")}:** {first.Problem?.Title ?? "Windows could not start it"}.");
        // Lists up to five devices. The cause falls back to the title and then to a stock phrase,
        // and the Fix sentence is appended only when fix text exists.
        d.List(problems.Take(5).Select(x => $"**{x.Name}** ({x.ClassName}){(x.ProblemCode is int c ? $", code {c}" : "")} — {x.Problem?.Cause ?? x.Problem?.Title ?? "needs attention"}{(string.IsNullOrWhiteSpace(x.Problem?.Fix) ? "" : ". Fix: " + x.Problem!.Fix)}"), 70, 2,
            problems.Count == 1 ? "What it means:" : "The first few:");
        // The typed code is explained only when the Codes table knows it and no listed device
        // already carries it. For example, asking about code 28 while one device shows code 28
        // adds nothing, because the list already covers it.
        if (ask is int a && Codes.TryGetValue(a, out var known) && !problems.Any(x => x.ProblemCode == a))
            d.P($"None of them is code {a}, but for reference it means: {known.Cause}.", 40);
        // IsCritical on any listed device, not just the first, triggers the fix-this-first note.
        if (problems.Any(x => x.IsCritical))
            d.P("At least one of these is a boot, storage, display or input device, so fix it before anything else.", 55);

        // Offer a restart of the first problem device unless it is critical, then a rescan.
        if (!string.IsNullOrEmpty(first.InstanceId) && !first.IsCritical)
            d.Action("Restart " + first.Name, "drivers.deviceAction", new { instanceId = first.InstanceId, action = "restart", expectedName = first.Name }, RiskTier.Low, Admin(req));
        // The rescan is offered whether or not the restart was, since it needs no device id; the
        // restart depends on an instance id and a non-critical first device.
        d.Action("Scan for hardware changes", "drivers.scanHardware", new {}, RiskTier.Low, Admin(req));
        d.P("Open the " + Link("devices view", "devices") + " for every device, with roll back and reinstall.", 25);
        d.Follow("What caused my blue screen?", "How do I back up my drivers?", "Check my drivers");
    }

    // ----- drv.hidden -----------------------------------------------------------------------

    private static void Hidden(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // A device counts as hidden when its status is notPresent or when its IsPresent flag is
        // false; either signal is enough.
        var hidden = (f.Devices ?? Array.Empty<FactDevice>()).Where(x => x.Status == "notPresent" || !x.IsPresent).ToList();
        // -1 marks that neither source is available. When Devices is null but DriverHealth is
        // present, the count comes from the health summary and the hidden list stays empty, so the
        // grouping below has nothing to show.
        int count = f.Devices is null ? (f.DriverHealth?.HiddenDevices ?? -1) : hidden.Count;
        if (count < 0)
        {
            d.Lead("I could not read the device list just now, so I cannot count the hidden devices.");
            d.P("Hidden devices are ones you unplugged long ago that Windows still remembers. The " + Link("devices view", "devices") + " can show and remove them.", 50);
            d.Follow("Check my drivers", "Which devices have a problem?", "How much space are old drivers taking?");
            return;
        }
        // A zero count from either source ends the answer with a short confirmation.
        if (count == 0)
        {
            d.Lead("**There are no hidden devices:** every device Windows remembers is connected.");
            d.Follow("Check my drivers", "Which devices have a problem?", "How much space are old drivers taking?");
            return;
        }
        d.Lead($"**{Fmt.Count(count, "old device is", "old devices are")} still registered but not connected.**");
        d.P("Windows keeps a device and its driver entry after you unplug it, in case you plug it back in. They are harmless; they only clutter Device Manager, and an old entry can confuse troubleshooting.", 55);
        // Groups by class, pooling blank class names under Other, and keeps the four largest
        // groups. Each line names up to two devices and adds an ellipsis when the group holds
        // more; five USB devices show two names and "…".
        var byClass = hidden.GroupBy(x => string.IsNullOrWhiteSpace(x.ClassName) ? "Other" : x.ClassName).OrderByDescending(g => g.Count()).Take(4).ToList();
        if (byClass.Count > 0)
            d.List(byClass.Select(g => $"**{g.Key}** — {g.Count()} ({string.Join(", ", g.Select(x => x.Name).Take(2))}{(g.Count() > 2 ? ", …" : "")})"), 65, 2, "Mostly:");
        // The closing advice points to manual removal in the devices view; no removal action is
        // offered in this answer.
        d.P("Remove the ones you know you no longer use from the " + Link("devices view", "devices") + "; critical devices cannot be removed there, and Windows brings back anything it still needs.", 50);
        d.Follow("Check my drivers", "Which devices have a problem?", "How much space are old drivers taking?");
    }

    // ----- drv.store ------------------------------------------------------------------------

    private static void Store(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var store = f.DriverStore;
        // Without the store listing only summary numbers are possible, so no package list or
        // delete action can be built.
        if (store is null)
        {
            // The health summary's superseded count can still give a concrete lead when it is
            // above zero; otherwise the reply admits the store could not be read.
            if (f.DriverHealth is { SupersededPackages: > 0 } health)
                d.Lead($"**{Fmt.Count(health.SupersededPackages, "older driver package")} can be removed, freeing about {Fmt.B(health.SupersededBytes)}.**");
            else
                d.Lead("I could not read the driver store just now.");
            d.P("The driver store keeps every version of every driver Windows installed. The " + Link("store view", "store") + " lists them and marks the ones nothing uses.", 55);
            d.Follow("How do I back up my drivers?", "Check my drivers", "Can I free more space?");
            return;
        }
        // A package is removable only when it is superseded, not in use and not protected by the
        // user. The list is sorted largest first so the shown list leads with the biggest savings.
        var removable = (store.Packages ?? Array.Empty<FactDriverPackage>())
            .Where(p => p.Superseded && !p.InUse && !p.Protected).OrderByDescending(p => p.SizeBytes).ToList();
        // Total over every removable package, not just the five listed below; the lead and the
        // action label both use it.
        long bytes = removable.Sum(p => p.SizeBytes);
        // Packages that would qualify but are protected are counted on their own so the reply can
        // say they were left out.
        int protectedOld = (store.Packages ?? Array.Empty<FactDriverPackage>()).Count(p => p.Superseded && !p.InUse && p.Protected);

        // With nothing removable the reply reports the store's total size and returns before any
        // action is offered.
        if (removable.Count == 0)
        {
            d.Lead($"**Nothing to reclaim: no older driver packages are waiting.** The store holds {Fmt.B(store.TotalBytes)} and every package is the newest one or still in use.");
            d.P("Windows keeps only what it needs; the rest is the current driver of each device.", 40);
            d.Follow("Check my drivers", "How do I back up my drivers?", "Which devices have a problem?");
            return;
        }
        d.Lead($"**{Fmt.Count(removable.Count, "older driver package")} can be removed, freeing {Fmt.B(bytes)}** of the {Fmt.B(store.TotalBytes)} store.",
               $"**You can reclaim {Fmt.B(bytes)}:** {Fmt.Count(removable.Count, "older driver package")} has been replaced by a newer version and no device uses it.");
        // Shows at most five packages, largest first; the version is appended only when it is not
        // blank.
        d.List(removable.Take(5).Select(p => $"**{p.Provider} {p.ClassName}** {p.OriginalName}{(string.IsNullOrWhiteSpace(p.Version) ? "" : " " + p.Version)} — {Fmt.B(p.SizeBytes)}"), 65, 2, "The biggest:");
        if (protectedOld > 0)
            d.P(Fmt.Count(protectedOld, "older package") + " you protected on the ignore list " + (protectedOld == 1 ? "is" : "are") + " left out.", 56);
        d.P("Only packages that a newer version replaced and that no device uses are listed. Windows refuses to remove a package that is still in use, and a removed driver can be installed again from Windows Update or the maker.", 55);
        // The delete action carries the published names of every removable package, not only the
        // five shown, so it matches the count and size in its label.
        d.Action($"Remove {Fmt.Count(removable.Count, "old driver package")} ({Fmt.B(bytes)})", "drivers.deletePackages",
            new { publishedNames = removable.Select(p => p.PublishedName).ToArray() }, RiskTier.Medium, Admin(req));
        // A backup action is offered next to the delete so the user can export the drivers before
        // removing any.
        d.Action("Back up your drivers first", "drivers.backup", new {}, RiskTier.Safe, Admin(req));
        d.P("Review the list on the " + Link("store view", "store") + " first.", 25);
        d.Follow("How do I back up my drivers?", "Check my drivers", "Can I free more space?");
    }

    // ----- drv.backup -----------------------------------------------------------------------

    private static void Backup(SkillRequest req, Draft d)
    {
        var store = req.Facts.DriverStore;
        // The package count prefers the full store listing, then the health summary's third-party
        // count, then 0. A store with 40 packages wins over a health count of 35.
        int count = store?.Packages?.Length ?? req.Facts.DriverHealth?.ThirdPartyDrivers ?? 0;
        // Size is known only from the store listing; a value of 0 leaves the size out of the lead.
        long bytes = store?.Packages?.Sum(p => p.SizeBytes) ?? 0;

        // With no count at all, the lead speaks of every third-party package instead of giving a
        // number.
        d.Lead(count > 0
            ? "**Yes: I can export your " + Fmt.Count(count, "driver package") + (bytes > 0 ? " (" + Fmt.B(bytes) + ")" : "") + " to a backup folder,** so a clean Windows install can use them again."
            : "**Yes: I can export every third-party driver package to a backup folder,** so a clean Windows install can use them again.",
            "**Backing up drivers is one click here:** they are exported to a folder, and restoring points Windows at that folder.");
        // The steps stress that the default backup location lives on the Windows drive, so the
        // user must copy it elsewhere before reinstalling.
        d.Steps(new[]
        {
            "Press the backup chip below. The backup goes to a \"CydeLix driver backups\" folder inside Documents on your Windows drive, so it is erased by a clean install.",
            "Copy that folder to another drive or a USB stick before you reinstall Windows; the Drivers page repair view lets you choose the backup folder yourself.",
            "After a reinstall, restore from that folder on the Drivers page, or in Device Manager use Update driver, Browse, and point at it.",
        }, 65);
        d.P("Backup only reads the driver store and writes copies, so nothing on this PC changes. Exporting needs administrator rights.", 45);
        // The backup action is offered unconditionally, even when no package count could be found.
        d.Action("Back up my drivers", "drivers.backup", new {}, RiskTier.Safe, Admin(req));
        d.P("Backup and restore live on the " + Link("repair view", "repair") + ".", 25);
        d.Follow("Check my drivers", "How much space are old drivers taking?", "Which devices have a problem?");
    }

    // ----- drv.crash ------------------------------------------------------------------------

    private static string StopLikely(FactBugCheck b)
    {
        // Normalises the recorded code before comparing: leading zeros and x characters are
        // trimmed and 0x is put back. For example, "0x000000D1" becomes "0xD1" and matches the
        // table. A name match is also tried when the record has a name.
        var known = StopCodes.FirstOrDefault(s => s.Hex.Equals("0x" + b.Code.TrimStart('0', 'x', 'X').ToUpperInvariant(), StringComparison.OrdinalIgnoreCase)
                                               || (!string.IsNullOrEmpty(b.Name) && s.Name.Equals(b.Name, StringComparison.OrdinalIgnoreCase)));
        // FirstOrDefault on a tuple array yields a default tuple with null fields when nothing
        // matches, so a null Name means no table entry was found.
        if (known.Name is not null) return known.Likely;
        // Codes missing from the table fall back to the record's memory and driver flags, with
        // both flags together checked first; neither flag gives "not classified".
        if (b.MemoryRelated && b.DriverRelated) return "a driver or bad RAM";
        return b.MemoryRelated ? "memory (RAM, or a driver corrupting it)" : b.DriverRelated ? "a driver" : "not classified";
    }

    private static void Crash(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        string q = req.Normalized();
        // Joins the memory diagnostics and driver health stop records and keeps one record per
        // time and code pair, so a crash reported by both sources counts once. The memory
        // diagnostics copy is kept because it comes first. The result is ordered newest first.
        var history = (f.MemDiagnostics?.BugChecks ?? Array.Empty<FactBugCheck>())
                      .Concat(f.DriverHealth?.BugChecks ?? Array.Empty<FactBugCheck>())
                      .GroupBy(b => (b.Utc, b.Code)).Select(g => g.First()).OrderByDescending(b => b.Utc).ToList();
        // Looks for a stop code the user named: the name with underscores turned into spaces
        // ("memory management"), the hex code as a whole word ("0x1a"), or the raw name. The first
        // table entry that matches wins.
        var mentioned = StopCodes.FirstOrDefault(s => q.Contains(s.Name.ToLowerInvariant().Replace('_', ' '))
                                                   || System.Text.RegularExpressions.Regex.IsMatch(q, @"\b" + System.Text.RegularExpressions.Regex.Escape(s.Hex.ToLowerInvariant()) + @"\b")
                                                   || q.Contains(s.Name.ToLowerInvariant()));

        // Only when both sources are missing is the history unknown. A named code is still
        // explained from the table.
        if (f.MemDiagnostics is null && f.DriverHealth is null)
        {
            d.Lead("I could not read the stop error history just now, so I cannot say what caused the last blue screen.");
            if (mentioned.Name is not null) d.P($"**{mentioned.Name} ({mentioned.Hex})** usually means {mentioned.Likely}.", 70);
            d.P("The " + Link("driver timeline", "timeline") + " lines crashes up with driver changes once it can read the event log.", 45);
            d.Follow("Is my RAM bad?", "Check my drivers", "What are my crash dump settings?");
            return;
        }
        // Facts were read but hold no records; the named code, if any, is explained, otherwise the
        // reply hints at power or heat.
        if (history.Count == 0)
        {
            d.Lead("**I find no blue screens in the last 180 days** in the event log, so there is no stop code to explain.");
            if (mentioned.Name is not null) d.P($"For reference, **{mentioned.Name} ({mentioned.Hex})** usually means {mentioned.Likely}.", 60);
            else d.P("If Windows restarted without a message, a power or heat problem is more likely than a driver; the log only records stop errors.", 50);
            d.Follow("Is my RAM bad?", "What are my crash dump settings?", "Check my drivers");
            return;
        }
        // history[0] is the newest record because of the ordering above; its StopLikely text
        // drives both lead wordings.
        var latest = history[0];
        var likely = StopLikely(latest);
        d.Lead($"**Your PC stopped {history.Count} {(history.Count == 1 ? "time" : "times")} in the last 180 days; the latest was {latest.Label} {Fmt.Ago(latest.Utc, req.Now)}, which points to {likely}.**",
               $"**The latest blue screen was {latest.Label}, {Fmt.Ago(latest.Utc, req.Now)}:** it usually means {likely}. There {(history.Count == 1 ? "is" : "are")} {history.Count} in the last 180 days.");
        // The table covers at most the five newest crashes, each explained through the same
        // StopLikely lookup as the lead.
        d.Tbl(new[] { "When", "Stop code", "Usually means" },
            history.Take(5).Select(b => (IReadOnlyList<string>)new[] { Fmt.Ago(b.Utc, req.Now), b.Label, StopLikely(b) }).ToList(), 65);
        // One record can count toward both tallies. The advice below takes the RAM-first wording
        // whenever both are non-zero, since it is checked first.
        int mem = history.Count(b => b.MemoryRelated), drv = history.Count(b => b.DriverRelated);
        if (mem > 0 && drv > 0)
            d.P($"{mem} of them are memory-related and {drv} driver-related; test the RAM first, because bad RAM looks like a driver fault.", 60);
        else if (mem > 0)
            d.P("Memory-related codes point at the RAM, an unstable memory overclock or a driver corrupting memory; test the RAM before anything else.", 60);
        else if (drv > 0)
            d.P("Driver-related codes name a faulty or outdated driver; look at what was installed or updated just before the crash.", 60);
        // Verifier state is read through a property pattern, so a missing Security or Verifier
        // section just skips the note.
        if (f.DriverHealth?.Security?.Verifier is { Enabled: true })
            d.P("Driver Verifier is on, and it makes blue screens more likely on purpose; reset it before chasing anything else.", 70);
        // Needs more than two resets in 30 days, so three or more, before the graphics driver is
        // called a suspect.
        if (f.DriverHealth is { DisplayResets30d: > 2 } disp)
            d.P("The graphics driver also reset " + Fmt.Count(disp.DisplayResets30d, "time") + " in 30 days, so the graphics driver is a prime suspect.", 55);
        // The memory test is offered only when at least one crash is memory-related, and the
        // verifier reset only when Verifier is on.
        if (mem > 0)
            d.Action("Schedule the Windows memory test (restarts the PC)", "memory.scheduleMemoryTest", new {}, RiskTier.Medium, Admin(req));
        if (f.DriverHealth?.Security?.Verifier is { Enabled: true })
            d.Action("Reset Driver Verifier (restart needed)", "drivers.resetVerifier", new {}, RiskTier.Medium, Admin(req));
        d.P("See each crash next to your driver installs on the " + Link("driver timeline", "timeline") + ".", 25);
        d.Follow("Is my RAM bad?", "What are my crash dump settings?", "Check my drivers");
    }

    // ----- drv.security and drv.verifier ----------------------------------------------------

    private static string On(string v) => v switch { "on" => "on", "off" => "off", _ => "unknown" };

    /// <summary>The names of the known-vulnerable drivers loaded right now, falling back to the
    /// fact's own list when the detailed one is missing.</summary>
    private static string[] VulnerableNames(FactDriverHealth h)
    {
        // When the detailed list exists its names are used, with empty names dropped; otherwise
        // the health fact's plain list is returned as it is.
        var known = h.Security?.KnownVulnerableLoaded;
        return known is null ? h.VulnerableLoaded : known.Select(x => x.Name).Where(n => n.Length > 0).ToArray();
    }

    private static void Security(SkillRequest req, Draft d)
    {
        var h = req.Facts.DriverHealth;
        // Security is reached through h?, so a missing health fact and a missing security section
        // both lead to the fallback.
        var s = h?.Security;
        if (s is null)
        {
            d.Lead("I could not read the driver security settings just now.");
            d.P("Memory integrity and the vulnerable driver blocklist live in Windows Security, under Device security, Core isolation.", 55);
            // Background text comes from the topic GuideFor picks for the question; when no topic
            // is found, an empty string is passed.
            d.P(GuideFor(req.Normalized())?.Direct ?? "", 50);
            d.Follow("Check my drivers", "Is Driver Verifier on?", "What caused my blue screen?");
            return;
        }
        string q = req.Normalized();
        // The summary of the three settings is built once and appended after whichever setting
        // leads.
        var states = new List<string> { "memory integrity is " + On(s.MemoryIntegrity), "the vulnerable driver blocklist is " + On(s.VulnerableDriverBlocklist), "test signing is " + (s.TestSigning ? "on" : "off") };
        // The setting the user asked about leads: blocklist terms are tested first, then
        // test-signing terms, then Secure Boot, and anything else leads with memory integrity.
        string ask = System.Text.RegularExpressions.Regex.IsMatch(q, @"\bblocklist|byovd|loldrivers\b")
            ? "**The vulnerable driver blocklist is " + On(s.VulnerableDriverBlocklist) + ".**"
            : System.Text.RegularExpressions.Regex.IsMatch(q, @"\btest signing|testsigning|test mode|watermark\b")
                ? "**Test signing is " + (s.TestSigning ? "on" : "off") + ".**"
                : System.Text.RegularExpressions.Regex.IsMatch(q, @"\bsecure boot\b")
                    ? "**Secure Boot is " + On(s.SecureBoot) + ".**"
                    : "**Memory integrity is " + On(s.MemoryIntegrity) + ".**";
        d.Lead(ask + " Overall: " + string.Join(", ", states) + ".", ask + " For the full picture, " + string.Join(", ", states) + ".");
        // Library background is added only when the question asks what something is, what it means
        // or why, and only if the chosen topic has direct text.
        if (System.Text.RegularExpressions.Regex.IsMatch(q, @"\b(?:what is|what are|what does|whats|explain|meaning|mean|why)\b") is { } explain && explain)
        {
            string? dir = GuideFor(q)?.Direct;
            if (!string.IsNullOrEmpty(dir)) d.P(dir, 48);
        }
        // The table always lists all four settings. On maps any value other than "on" or "off",
        // including null, to "unknown".
        d.Tbl(new[] { "Setting", "Status", "What it does" }, new List<IReadOnlyList<string>>
        {
            new[] { "Memory integrity", On(s.MemoryIntegrity), "Blocks unsafe drivers from loading into the kernel" },
            new[] { "Vulnerable driver blocklist", On(s.VulnerableDriverBlocklist), "Refuses drivers that attackers are known to abuse" },
            new[] { "Test signing", s.TestSigning ? "on" : "off", "Lets unsigned drivers load; should be off on a normal PC" },
            new[] { "Secure Boot", On(s.SecureBoot), "Stops untrusted code loading before Windows" },
        }, 65);
        // Advice is added only for a setting in its off state. An "unknown" value gives no advice,
        // because it is compared against the literal "off".
        if (s.MemoryIntegrity == "off")
            d.P("To turn memory integrity on: Windows Security, Device security, Core isolation details. Windows lists any drivers that are incompatible; update or remove those first. It costs a few percent in some games, rarely more.", 60);
        if (s.VulnerableDriverBlocklist == "off")
            d.P("Turn the blocklist on in the same Core isolation screen; it blocks signed drivers that are known to be abused.", 55);
        // The test-signing advice puts the BitLocker precaution before the bcdedit command, since
        // that boot change can trigger a recovery-key prompt.
        if (s.TestSigning)
            d.P("Test signing is meant for driver developers. Turning it off changes a boot setting. Before you change this boot setting, check whether BitLocker or device encryption is on: make sure you have the recovery key, and suspend protection for one restart (Settings, Privacy & security, Device encryption, or `manage-bde -protectors -disable C: -RebootCount 1` in an administrator prompt). Otherwise the next start can ask for the 48-digit recovery key, and without it the drive cannot be opened. Then turn it off from an administrator Command Prompt with `bcdedit /set testsigning off` and restart.", 65);
        // h cannot be null here, because s was read from it and checked above.
        var vulnerable = VulnerableNames(h!);
        // At most three names are printed, while the verb and pronoun follow the full count; four
        // drivers print three names with "are" and "them".
        if (vulnerable is { Length: > 0 })
            d.P($"**{string.Join(", ", vulnerable.Take(3))}** {(vulnerable.Length == 1 ? "is" : "are")} loaded and on Windows' vulnerable driver list; update or uninstall the software that installed {(vulnerable.Length == 1 ? "it" : "them")}.", 75);
        d.P("Windows Security holds these switches, so Jalvarex only reads them. The " + Link("security view", "security") + " explains each one.", 25);
        d.Follow("Is Driver Verifier on?", "Check my drivers", "What caused my blue screen?");
    }

    /// <summary>
    /// Chooses a topic id with keyword tests like the lead's. Vulnerable counts toward the
    /// blocklist topic, and signature, signing and Secure Boot words select the signatures topic;
    /// anything else falls back to memory integrity.
    /// </summary>
    private static Knowledge.Topic? GuideFor(string q) =>
        Knowledge.Topics.Find(
            System.Text.RegularExpressions.Regex.IsMatch(q, @"\bblocklist|byovd|loldrivers|vulnerable\b") ? "vulnerable-driver-blocklist" :
            System.Text.RegularExpressions.Regex.IsMatch(q, @"\btest signing|testsigning|test mode|watermark|signature|signing|secure boot\b") ? "driver-signatures" :
            "memory-integrity-hvci");

    private static void Verifier(SkillRequest req, Draft d)
    {
        var h = req.Facts.DriverHealth;
        var v = h?.Security?.Verifier;
        // Both the health fact and its Verifier state are needed; if either is missing, the reply
        // gives general guidance only.
        if (h is null || v is null)
        {
            d.Lead("I could not read the Driver Verifier setting just now.");
            d.P("Driver Verifier is a Windows tool that stresses drivers on purpose to expose bugs. It belongs on only while you test a driver, because it slows the PC and can cause blue screens.", 55);
            d.Follow("Check my drivers", "What caused my blue screen?", "Is memory integrity on?");
            return;
        }
        if (v.Enabled)
        {
            // Names up to three verified drivers and counts the rest, so five drivers print three
            // names and "and 2 more". An empty or missing list adds no suffix.
            string what = v.Drivers is { Length: > 0 } ? " for " + string.Join(", ", v.Drivers.Take(3)) + (v.Drivers.Length > 3 ? $" and {v.Drivers.Length - 3} more" : "") : "";
            d.Lead("**Yes, Driver Verifier is on" + what + ".** It stresses drivers on purpose, which slows Windows and can cause blue screens at start-up.");
            d.P("Unless you are testing a driver, reset it. The change takes effect after a restart, and stops the extra checking and the crashes it provokes.", 65);
            // Counts stop records from both sources whose code fits the pattern (any case,
            // optional zero padding, such as "0x000000C4") or whose name contains VERIFIER.
            int stops = (req.Facts.MemDiagnostics?.BugChecks ?? Array.Empty<FactBugCheck>())
                        .Concat(h.BugChecks ?? Array.Empty<FactBugCheck>())
                        .Count(b => System.Text.RegularExpressions.Regex.IsMatch(b.Code, @"(?i)0x0*c[1469]$") || (b.Name?.Contains("VERIFIER", StringComparison.OrdinalIgnoreCase) ?? false));
            if (stops > 0) d.P(Fmt.Count(stops, "recent blue screen") + " carry a Verifier stop code.", 55);
            d.Action("Reset Driver Verifier (restart needed)", "drivers.resetVerifier", new {}, RiskTier.Medium, Admin(req));
        }
        else
        {
            // When Verifier is off, no action is offered; only the query command is mentioned.
            d.Lead("**No, Driver Verifier is off,** so it is not slowing Windows down or causing blue screens.");
            d.P("It is a developer tool that stresses drivers on purpose. It only matters if you turned it on yourself or an app did; you can check at any time with `verifier /querysettings`.", 50);
        }
        // When asked how to switch it off or recover from a boot loop, add the steps from the
        // library's driver-verifier topic.
        if (System.Text.RegularExpressions.Regex.IsMatch(req.Normalized(),
            @"\b(?:boot ?loop|loop|looping|cannot start|can not start|will not start|stuck|rescue|recover|safe mode|how do i turn|how to turn|reset|turn off|disable|switch off)\b"))
        {
            // Runs whether Verifier is on or off. The topic's steps are added only when the
            // library holds the driver-verifier topic.
            var topic = Knowledge.Topics.Find("driver-verifier");
            if (topic is not null) d.Steps(topic.Steps, 62, "To switch it off, or recover if Windows will not start:");
        }
        d.P("The setting is on the " + Link("security view", "security") + ".", 25);
        d.Follow("What caused my blue screen?", "Check my drivers", "Is memory integrity on?");
    }

    // ----- drv.display ----------------------------------------------------------------------

    private static void Display(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var h = f.DriverHealth;
        // Takes a present display-class device, preferring one whose status is problem; the result
        // is null when no display device is listed.
        var gpu = (f.Devices ?? Array.Empty<FactDevice>())
            .Where(x => x.ClassName.Equals("Display", StringComparison.OrdinalIgnoreCase) && x.IsPresent)
            .OrderBy(x => x.Status == "problem" ? 0 : 1).FirstOrDefault();

        // Without the health fact the reset count is unknown, so only general causes are given.
        if (h is null)
        {
            d.Lead("I could not read the graphics driver history just now, so I cannot say how often it has reset.");
            d.P("A black flash followed by 'display driver stopped responding' is Windows restarting the graphics driver. Common causes are an unstable driver, heat, a graphics overclock or a weak power supply.", 60);
            d.Follow("Check my drivers", "Is my PC overheating?", "What caused my blue screen?");
            return;
        }
        // Both lead wordings split on whether any reset was logged in 30 days; zero resets steer
        // the reader away from a driver timeout.
        d.Lead(h.DisplayResets30d > 0
            ? $"**Windows reset the graphics driver {Fmt.Count(h.DisplayResets30d, "time")} in the last 30 days,** which is what the black flash is."
            : "**The event log shows no graphics driver resets in the last 30 days,** so the flicker is probably not a driver timeout.",
            h.DisplayResets30d > 0
                ? $"**{Fmt.Count(h.DisplayResets30d, "graphics driver reset")} in 30 days:** each one is a black flash while Windows restarts the driver."
                : "**No graphics driver resets are logged in 30 days.**");
        // Version and month-year date are added only when known, and the problem clause only when
        // the device reports a problem, with a stock phrase if its Problem is null.
        if (gpu is not null)
            d.P($"The graphics driver is **{gpu.Name}**{(string.IsNullOrWhiteSpace(gpu.DriverVersion) ? "" : " version " + gpu.DriverVersion)}{(gpu.DriverDateUtc is DateTime dd ? $" from {dd:MMM yyyy}" : "")}{(gpu.Status == "problem" ? ", and Windows reports a problem with it (" + (gpu.Problem?.Title ?? "it did not start cleanly") + ")" : "")}.", 60);
        // Ordered troubleshooting steps appear only when resets were logged; otherwise cable,
        // temperature and power-saving checks are suggested.
        if (h.DisplayResets30d > 0)
            d.Steps(new[]
            {
                "Check temperatures and remove any graphics overclock or undervolt.",
                "Do a clean install of the newest driver from the maker; if the resets began after an update, roll back to the one before.",
                "Reseat the power cables, and try a different cable or port for the monitor.",
                "If it persists, test with another power supply or graphics card.",
            }, 65, "What to try, in order:");
        else
            d.P("Check the cable and port first, then temperatures. A flicker without resets is usually the cable, the monitor's refresh setting or power-saving.", 55);
        // A restart is offered only for a display device that has a problem, is not critical and
        // has an instance id.
        if (gpu is { Status: "problem", IsCritical: false } && !string.IsNullOrEmpty(gpu.InstanceId))
            d.Action("Restart " + gpu.Name, "drivers.deviceAction", new { instanceId = gpu.InstanceId, action = "restart", expectedName = gpu.Name }, RiskTier.Low, Admin(req));
        // Background text from the display topic is added when the library has that topic; a null
        // Direct becomes an empty paragraph.
        var ko = Knowledge.Topics.Find("display-driver-tdr");
        if (ko is not null) d.P(ko.Direct ?? "", 45);
        d.P("See each reset on the " + Link("driver timeline", "timeline") + ".", 25);
        d.Follow("Check my drivers", "Is my PC overheating?", "What caused my blue screen?");
    }
}
