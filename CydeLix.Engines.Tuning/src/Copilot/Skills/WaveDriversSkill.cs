/*
 * Answers driver and driver-security questions by building a Draft reply for one of ten intent
 * ids. Handles accepts those ids, and AnswerAsync sends each one to a static builder that writes a
 * lead, paragraphs, lists, proposed actions, a source and follow-up questions into a fresh Draft.
 * The builders read measured facts from the request, such as devices, driver health, boot impact,
 * minifilters and Windows Update's known drivers, and switch to "could not read" wording when a
 * fact object is null. Several builders also parse the question with regexes to pick out a device
 * code, a stop code or a device category. The only state shared between calls is the static set of
 * intent ids.
 */
using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot.Knowledge;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>
/// Skills over what the Drivers and Memory tabs measure: device codes and driver versions,
/// stop codes, file system filters, boot driver delays, Windows Update's own
/// driver list, and driver signing and security.
/// </summary>
public sealed class WaveDriversSkill : SkillBase
{
    /// <summary>
    /// Intent ids this skill answers, compared ordinally, so "drv.Code" is not accepted. Each entry
    /// must have a matching case in AnswerAsync, or it is claimed here and then returns an empty
    /// Draft.
    /// </summary>
    static readonly HashSet<string> Mine = new(StringComparer.Ordinal)
    {
        "drv.code", "drv.stopCode", "drv.gpuVersion", "drv.rollback", "drv.bootDelay",
        "drv.minifilter", "drv.updates", "drv.vulnerable", "drv.hvci", "drv.unsigned"
    };

    /// <summary>
    /// Exact, case-sensitive membership test against the intent set.
    /// </summary>
    public override bool Handles(string intentId) => Mine.Contains(intentId);

    /// <summary>
    /// Builds the reply synchronously and wraps it with Task.FromResult. Each builder appends to
    /// the same Draft in the order it calls the Draft methods.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        // Dispatch by intent id. An id with no case falls through and leaves the Draft empty.
        switch (req.Ask.IntentId)
        {
            case "drv.code": Code(req, d); break;
            case "drv.stopCode": StopCodeAnswer(req, d); break;
            case "drv.gpuVersion": GpuVersion(req, d); break;
            case "drv.rollback": Rollback(req, d); break;
            case "drv.bootDelay": BootDelay(req, d); break;
            case "drv.minifilter": Minifilters(req, d); break;
            case "drv.updates": Updates(req, d); break;
            case "drv.vulnerable": Vulnerable(req, d); break;
            case "drv.hvci": MemoryIntegrity(req, d); break;
            case "drv.unsigned": Unsigned(req, d); break;
        }
        return Task.FromResult(d);
    }

    // ---- helpers ---------------------------------------------------------

    static string Link(string label, string tab) => RouteLink(label, $"drivers?tab={tab}");

    /// <summary>
    /// Yields true only when the process is not elevated and null when it is. Every Low or Medium
    /// risk action passes it as its last argument, while the Safe "reopen as administrator" actions
    /// omit it.
    /// </summary>
    static bool? Admin(SkillRequest req) => req.IsElevated ? null : true;

    /// <summary>
    /// The first sentence of a longer reason or detail text, capped at 150 characters unless the
    /// caller gives another limit.
    /// </summary>
    static string Short(string? text, int max = 150) => Fmt.FirstSentence(text, max);

    /// <summary>
    /// Pulls a one- or two-digit number that follows "code", "error", "problem" or "status". For
    /// example, "what is error 43" gives 43. "code 123" gives null, because the word boundary after
    /// \d{1,2} cannot fall between two digits.
    /// </summary>
    static int? CodeAsked(string q)
    {
        // The pattern is lowercase and case-sensitive, so it relies on the normalized question
        // text the caller passes in.
        var m = Regex.Match(q, @"\b(?:code|error|problem|status)\s+(\d{1,2})\b");
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }

    // ---- device codes ----------------------------------------------------

    static void Code(SkillRequest req, Draft d)
    {
        var facts = req.Facts;
        // The number the user asked about, or null. It decides the wording of the lead and of the
        // device list heading further down.
        var ask = CodeAsked(req.Normalized());
        // A plain-words entry for the asked code, if the reference table has one.
        var named = ask is { } c ? DriverReference.Problem(c) : null;

        // Only present devices whose status is exactly "problem" count. A null device list is
        // treated as empty here and is checked separately below.
        var problems = (facts.Devices ?? Array.Empty<FactDevice>())
            .Where(x => x.Status == "problem" && x.IsPresent).ToList();
        // With a code asked, only devices reporting that code are kept. Without one, every problem
        // device is kept.
        var matching = ask is { } c2 ? problems.Where(x => x.ProblemCode == c2).ToList() : problems.ToList();

        // Three possible leads: an unknown code, a known code with its cause and fix, or a general
        // summary when no code was asked.
        if (ask is { } code)
        {
            if (named is null)
            {
                d.Lead($"**I do not have a plain-words entry for code {code}.** The codes Windows uses run from 1 to 54, and the common ones are 10, 22, 28, 31, 39, 43, 45 and 52.");
                d.P("Open the " + Link("devices view", "devices") + ": it explains the error each of your devices reports.", 50);
            }
            else
            {
                d.Lead($"**Code {named.Code} means: {named.Title}.**", $"**Code {named.Code}:** {named.Title}.");
                d.P("**Why:** " + named.Cause, 75);
                d.P("**What usually fixes it:** " + named.Fix, 80);
            }
        }
        else
            d.Lead("**Device Manager codes name what Windows could not do with a device:** 10 cannot start, 22 disabled, 28 no driver, 31 and 39 cannot load it, 43 the device reported problems, 45 not connected, 52 signature not verified.");

        var health = facts.DriverHealth;
        // Device data is missing only when both the device list and driver health are null. If
        // just the device list is null, matching is empty and none of these three branches writes
        // anything.
        if (facts.Devices == null && health == null)
            d.P("I could not read the device list just now, so I cannot say whether any of your devices has it.", 60);
        else if (matching.Count > 0)
        {
            // The first matching device is the one the restart and rollback actions target. At
            // most four devices are listed.
            var first = matching[0];
            d.List(matching.Take(4).Select(x => $"**{x.Name}** ({x.ClassName})" +
                (x.ProblemCode is { } cc ? $", code {cc}" : "") + (x.IsCritical ? ", a device Windows relies on" : "")),
                72, 1,
                heading: ask is null ? "Devices with a problem here:" : $"On this PC, code {ask} is on:");

            // A restart is offered only for a device with an instance id that Windows does not
            // rely on.
            if (!string.IsNullOrEmpty(first.InstanceId) && !first.IsCritical)
                d.Action("Restart " + first.Name, "drivers.deviceAction",
                    new { instanceId = first.InstanceId, action = "restart", expectedName = first.Name },
                    RiskTier.Low, Admin(req));

            // 10, 31, 39 and 43 are often a driver that will not start; a rollback is the usual step.
            if (!string.IsNullOrEmpty(first.InstanceId)
                && first.ProblemCode is 10 or 31 or 39 or 43 && !string.IsNullOrEmpty(first.DriverVersion))
                d.Action("Roll " + first.Name + " back to its previous driver", "drivers.deviceAction",
                    new { instanceId = first.InstanceId, action = "rollback", expectedName = first.Name },
                    RiskTier.Medium, Admin(req));
        }
        else if (facts.Devices != null)
            d.P(ask is null
                ? "No device on this PC reports a problem right now."
                : $"No device on this PC reports code {ask} right now.", 60);

        // A code 19 can be a leftover filter registry entry Windows no longer removes by itself.
        var filters = health?.FilterIssues ?? Array.Empty<FactFilterIssue>();
        // Stale-filter advice is given only when the asked code is 19 or 31 and driver health
        // reports at least one filter issue. Only the first issue is named and offered for
        // removal.
        if (ask is 19 or 31 && filters.Length > 0)
        {
            var f = filters[0];
            d.P($"A stale {f.Kind} filter, {f.Filter}, is registered for {f.ClassName}; that is a known cause of this code.", 70);
            d.Action("Remove the stale filter " + f.Filter, "drivers.fixFilter",
                new { classGuid = f.ClassGuid, kind = f.Kind, filter = f.Filter },
                RiskTier.Medium, Admin(req));
        }

        // Reported only when code 49 is asked and driver health counts more than zero hidden
        // devices.
        if (ask is 49 && health is { HiddenDevices: > 0 })
            d.P(Fmt.Count(health.HiddenDevices, "old hidden device") + " on this PC hold registry space; removing the ones you do not use is the fix.", 70);

        // Shown only when code 52 is asked and the security facts say test signing is on.
        if (ask is 52 && health?.Security is { TestSigning: true })
            d.P("Test mode is on, which is why unsigned drivers can load here; that lowers protection.", 65);

        // Codes 48 and 52 both get the advice to fetch a signed driver, whether or not any device
        // reports them.
        if (ask is 48 or 52)
            d.P("Get a newer, signed driver from the maker; do not switch checks off to force the old one.", 55);

        // The closing link, source and follow-ups are written on every path, so each reply ends
        // the same way.
        d.P("The " + Link("devices view", "devices") + " lists every device with its error and fix.", 25);
        d.Source("Support guide: Device Manager error codes");
        d.Follow("Which devices have a problem?", "How do I back up my drivers?", "Can I roll back a driver?");
    }

    // ---- stop codes ------------------------------------------------------

    static StopCode? StopAsked(SkillRequest req)
    {
        // The first catalogue stop code whose name appears in the normalized question wins, in
        // catalogue order. Each name is tried with underscores removed and with underscores turned
        // into spaces, so "dpc watchdog violation" and "dpcwatchdogviolation" both match
        // DPC_WATCHDOG_VIOLATION.
        var q = req.Normalized();
        foreach (var s in DriverReference.StopCodes)
            if (q.Contains(s.Name.Replace("_", "").ToLowerInvariant(), StringComparison.Ordinal)
                || q.Contains(s.Name.Replace('_', ' ').ToLowerInvariant(), StringComparison.Ordinal))
                return s;
        // Second try: a hex literal such as "0x124". Once a hex literal is found, its lookup
        // result is returned as is, even when null, and the name pattern below is not tried.
        var hex = Regex.Match(q, @"\b0x[0-9a-f]{1,8}\b");
        if (hex.Success) return DriverReference.Stop(hex.Value);
        // Last try: an underscore-joined name of at least three words, taken from the raw question
        // text, not the normalized one. A two-word name such as MEMORY_MANAGEMENT is found only
        // through the catalogue loop above.
        var name = Regex.Match(req.Ask.Text, @"[A-Za-z]+(?:_[A-Za-z]+){2,}");
        return name.Success ? DriverReference.Stop(name.Value) : null;
    }

    /// <summary>
    /// Maps a stop code's area to a first step. Any area other than the five listed gets the
    /// general system file and drive advice.
    /// </summary>
    static string AreaAdvice(string area) => area switch
    {
        "memory" => "The memory test and turning XMP or EXPO off are the first two things to try.",
        "driver" => "Look at the .sys file named on the blue screen, then at whatever driver or program you installed last.",
        "storage" => "Check the drive's health and its cable, and back up what matters.",
        "graphics" => "Do a clean install of the graphics driver and watch temperatures.",
        "hardware" => "Undo any overclock or undervolt, check temperatures and test the memory.",
        _ => "System File Checker and DISM, then drivers and the drive's health."
    };

    /// <summary>
    /// Without a recognised stop code, explains stop codes and lists common ones by kind. With one,
    /// gives its meaning and first steps, and says how often this PC logged it.
    /// </summary>
    static void StopCodeAnswer(SkillRequest req, Draft d)
    {
        var facts = req.Facts;
        var named = StopAsked(req);

        // Bug checks come from driver health if that list is present, otherwise from the memory
        // diagnostics, otherwise an empty list.
        var bugchecks = (facts.DriverHealth?.BugChecks ?? facts.MemDiagnostics?.BugChecks
                ?? Array.Empty<FactBugCheck>()).ToList();

        if (named is null)
        {
            d.Lead("**A stop code names the kind of failure, and the file on the blue screen names the driver.** Most are drivers, then memory, then storage and hardware errors.",
                   "**Most blue screens are drivers; the stop code tells you which kind.**");
            d.List(new[]
            {
                "**Driver:** IRQL_NOT_LESS_OR_EQUAL, DRIVER_IRQL_NOT_LESS_OR_EQUAL, SYSTEM_SERVICE_EXCEPTION, DPC_WATCHDOG_VIOLATION",
                "**Memory:** MEMORY_MANAGEMENT, PAGE_FAULT_IN_NONPAGED_AREA, PFN_LIST_CORRUPT",
                "**Storage:** KERNEL_DATA_INPAGE_ERROR, INACCESSIBLE_BOOT_DEVICE, UNEXPECTED_STORE_EXCEPTION",
                "**Hardware:** WHEA_UNCORRECTABLE_ERROR, CLOCK_WATCHDOG_TIMEOUT"
            }, 70, 4, heading: null);
            // The latest logged stop error is found by sorting on the UTC time. Its age is
            // computed against req.Now, so the reply does not depend on the machine clock.
            if (bugchecks.Count > 0)
                d.P($"On this PC Windows logged {Fmt.Count(bugchecks.Count, "stop error")} recently, the latest {bugchecks.OrderByDescending(b => b.Utc).First().Label} " +
                    $"{Fmt.Ago(bugchecks.Max(b => b.Utc), req.Now)}.", 75);
            else if (facts.DriverHealth != null || facts.MemDiagnostics != null)
                d.P("Windows has not logged a stop error on this PC in the last 180 days.", 55);
            d.P("Name a code, such as DPC_WATCHDOG_VIOLATION or 0x124, and I will say what it usually means.", 50);
        }
        else
        {
            // The detailed lead lowercases the first letter of Points so it reads on after the
            // colon. The short form uses Points unchanged.
            d.Lead($"**{named.Name} ({named.Hex}):** {char.ToLowerInvariant(named.Points[0])}{named.Points[1..]}",
                   $"**{named.Name}:** {named.Points}");
            d.P($"**Look at first:** {named.LookFirst}", 75);
            d.P(AreaAdvice(named.Area), 60);

            // A logged bug check counts as this code when its code resolves to the same hex value
            // or its name matches case-insensitively. Newest first, so logged[0] is the most
            // recent one.
            var logged = bugchecks.Where(b => DriverReference.Stop(b.Code)?.Hex == named.Hex
                                              || string.Equals(b.Name, named.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(b => b.Utc).ToList();
            // Three cases: this code was logged, other codes were logged, or nothing was logged
            // although a source of bug checks was read. When both sources are null, nothing is
            // said.
            if (logged.Count > 0)
                d.P($"**It happened {Fmt.Count(logged.Count, "time")} on this PC**, most recently {Fmt.Ago(logged[0].Utc, req.Now)}.", 80);
            else if (bugchecks.Count > 0)
                d.P($"It has not been logged on this PC; the latest stop error here was " +
                    $"{bugchecks.OrderByDescending(b => b.Utc).First().Label} {Fmt.Ago(bugchecks.Max(b => b.Utc), req.Now)}.", 60);
            else if (facts.DriverHealth != null || facts.MemDiagnostics != null)
                d.P("Windows has not logged any stop error on this PC in the last 180 days.", 55);

            // The memory test is offered only for codes whose area is exactly "memory".
            if (named.Area == "memory")
                d.Action("Schedule the Windows memory test (restarts the PC)", "memory.scheduleMemoryTest",
                    new { }, RiskTier.Medium, Admin(req));

            var verifier = facts.DriverHealth?.Security?.Verifier;
            // A Driver Verifier reset is offered only when the verifier is reported enabled and
            // the stop code's name starts with DRIVER_VERIFIER.
            if (verifier is { Enabled: true } && named.Name.StartsWith("DRIVER_VERIFIER", StringComparison.Ordinal))
                d.Action("Reset Driver Verifier (restart needed)", "drivers.resetVerifier", new { },
                    RiskTier.Medium, Admin(req));
        }

        d.P("Stop errors Windows logged are on the " + Link("blue screens view", "bsod") + ".", 25);
        d.Source("Support guide: Blue screen stop codes");
        d.Follow("What caused my blue screen?", "What are my crash dump settings?", "Is my RAM bad?");
    }

    // ---- graphics driver version ----------------------------------------

    /// <summary>The <c>nnn.nn</c> form a maker quotes, taken from a long Windows version where it can be.</summary>
    static string MakerVersion(string vendorText, string? version)
    {
        // Blank or null versions give an empty string, which callers read as "no maker form".
        if (string.IsNullOrWhiteSpace(version)) return "";
        // For the first vendor pattern, the maker form is the last five digits of the version with
        // the dots removed, split 3 + 2. For example, "31.0.15.3623" becomes "310153623", then
        // "53623", then "536.23".
        var digits = Regex.Replace(version, @"\D", "");
        if (Regex.IsMatch(vendorText ?? "", "nvidia|geforce", RegexOptions.IgnoreCase) && digits.Length >= 5)
        {
            var v = digits[^5..];
            return v[..3] + "." + v[3..];
        }
        // For the second vendor pattern, the maker form needs exactly four dot parts with at least
        // three characters in the third. It is the last three characters of the third part, a dot,
        // then the fourth part, so "31.0.101.4502" gives "101.4502".
        if (Regex.IsMatch(vendorText ?? "", "intel", RegexOptions.IgnoreCase))
        {
            var p = version.Split('.');
            if (p.Length == 4 && p[2].Length >= 3) return p[2][^3..] + "." + p[3];
        }
        // Any other vendor, or a version that does not fit, yields an empty string.
        return "";
    }

    /// <summary>
    /// Reports the graphics driver in use. It prefers the device list, falls back to the hardware
    /// inventory, and then checks Windows Update's known list for a newer graphics driver.
    /// </summary>
    static void GpuVersion(SkillRequest req, Draft d)
    {
        var facts = req.Facts;
        // A present device counts as a graphics adapter if its class is Display in any case, or if
        // its name matches one of the graphics brand patterns.
        var gpus = (facts.Devices ?? Array.Empty<FactDevice>()).Where(x => x.IsPresent
            && (x.ClassName.Equals("Display", StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(x.Name, @"geforce|radeon|nvidia|intel.*(arc|uhd|iris)", RegexOptions.IgnoreCase))).ToList();

        // Gives up early only when both the device list and the hardware inventory are missing.
        if ((facts.Devices ?? null) == null && facts.Hardware == null)
        {
            d.Lead("I could not read the device list just now, so I cannot say which graphics driver is installed.");
            d.P(Topics.Find("gpu-driver-versions")?.Direct ?? "Device Manager shows the driver version under Display adapters.", 55);
            d.Follow("Check my drivers", "Where do I get safe driver updates?", "Can I roll back a driver?");
            return;
        }

        // With no adapter in the device list, the first GPU in the hardware inventory is used if
        // it reports a non-empty driver string.
        if (gpus.Count == 0)
        {
            var hw = facts.Hardware?.Gpus ?? Array.Empty<FactHardwareGpu>();
            if (hw.Length > 0 && hw[0].Driver is { Length: > 0 } hd)
                d.Lead($"**{hw[0].Name} is using driver version {hd}.**");
            else
                d.Lead("**I cannot see a graphics adapter driver in the device list.** Windows may be using its basic display driver.");
        }
        else
        {
            // Devices Windows relies on sort first. OrderByDescending is stable, so among equals
            // the device list's order decides.
            var gpu = gpus.OrderByDescending(x => x.IsCritical).First();
            // Manufacturer, name and driver provider are joined so any of them can carry the
            // vendor word that MakerVersion looks for.
            var marketing = MakerVersion(gpu.Manufacturer + " " + gpu.Name + " " + gpu.DriverProvider, gpu.DriverVersion);
            var dated = gpu.DriverDateUtc is { } d0 ? $", dated {d0.ToLocalTime():d MMM yyyy}" : "";

            // If a maker form exists, it is shown with the raw Windows version in brackets.
            // Otherwise only the raw version is shown.
            d.Lead(gpu.DriverVersion is { Length: > 0 } ver
                ? $"**{gpu.Name} is using driver {(marketing.Length > 0 ? marketing + " (Windows lists it as " + ver + ")" : ver)}{dated}.**"
                : $"**{gpu.Name} is installed, but Windows does not report its driver version.**");

            // Up to two other adapters are mentioned, for example an integrated GPU next to a
            // discrete one.
            foreach (var other in gpus.Where(x => x != gpu).Take(2))
                d.P($"**{other.Name}** uses {(other.DriverVersion is { Length: > 0 } ov ? ov : "a driver whose version is not reported")}.", 55);

            // The age check uses req.Now and only applies when the driver date is known. A driver
            // 366 days old gets the note; one 365 days old does not.
            if (gpu.DriverDateUtc is { } dd && req.Now - dd > TimeSpan.FromDays(365))
                d.P("That driver is more than a year old; that is fine if nothing is wrong, and worth updating if a game or app needs a fix.", 60);
        }

        var updates = (facts.KnownUpdates?.Updates ?? Array.Empty<FactKnownUpdate>()).ToList();
        // A known update counts as a graphics driver by its Display class or by a graphics word in
        // its title. Only the first one found is named.
        var newer = updates.Where(u => string.Equals(u.DriverClass, "Display", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(u.Title, @"graphics|display|nvidia|radeon|intel", RegexOptions.IgnoreCase)).ToList();
        if (newer.Count > 0)
            d.P($"Windows Update already knows of a newer one: **{newer[0].Title}**{(string.IsNullOrWhiteSpace(newer[0].Version) ? "" : " (" + newer[0].Version + ")")}. Nothing has been downloaded.", 70);
        else if (facts.KnownUpdates is { Available: true })
            d.P("Windows Update's local list shows no newer graphics driver for this PC.", 55);

        d.P(Topics.Find("gpu-driver-versions")?.Direct ?? "", 45);
        d.P("Every device and driver is on the " + Link("Drivers page", "devices") + ".", 25);
        d.Source("Support guide: Graphics driver versions and updates");
        d.Follow("Can I roll back a driver?", "My screen goes black and comes back", "Where do I get safe driver updates?");
    }

    // ---- roll back -------------------------------------------------------

    /// <summary>The device the user means: a named category, else the one on this PC with a problem.</summary>
    static FactDevice? DeviceAsked(SkillRequest req)
    {
        // Only present devices are candidates. A null list gives an empty list, so the method
        // returns null.
        var devices = (req.Facts.Devices ?? Array.Empty<FactDevice>()).Where(x => x.IsPresent).ToList();
        var q = req.Normalized();

        // The first keyword group that matches picks the class, in this order. For example, "my
        // usb audio is broken" picks "media", because the audio words are tested before "usb".
        string? cls = Regex.IsMatch(q, @"\b(?:graphics|gpu|nvidia|amd|radeon|geforce|display|video)\b") ? "display"
            : Regex.IsMatch(q, @"\b(?:wifi|wireless|network|ethernet|lan|adapter)\b") ? "net"
            : Regex.IsMatch(q, @"\b(?:audio|sound|speaker|speakers|realtek)\b") ? "media"
            : Regex.IsMatch(q, @"\bbluetooth\b") ? "bluetooth"
            : Regex.IsMatch(q, @"\busb\b") ? "usb"
            : Regex.IsMatch(q, @"\b(?:touchpad|mouse|keyboard)\b") ? "hid"
            : null;

        if (cls != null)
        {
            // Devices Windows relies on come first, then non-inbox drivers before inbox ones,
            // since false sorts before true in ThenBy.
            var match = devices
                .Where(x => x.ClassName.Contains(cls, StringComparison.OrdinalIgnoreCase)
                            || (cls == "net" && x.ClassName.Equals("Net", StringComparison.OrdinalIgnoreCase))
                            || (cls == "display" && Regex.IsMatch(x.Name, @"nvidia|geforce|radeon|intel.*(arc|uhd|iris)", RegexOptions.IgnoreCase)))
                .OrderByDescending(x => x.IsCritical).ThenBy(x => x.IsInbox).FirstOrDefault();
            // If a category was named but no device fits it, the search falls through to problem
            // devices instead of returning null.
            if (match != null) return match;
        }

        // Fallback: a present device with status "problem", again with devices Windows relies on
        // first.
        return devices.Where(x => x.Status == "problem").OrderByDescending(x => x.IsCritical).FirstOrDefault();
    }

    /// <summary>
    /// Offers to roll back the driver of the device from DeviceAsked. The manual Device Manager
    /// steps are written whether or not a device was found.
    /// </summary>
    static void Rollback(SkillRequest req, Draft d)
    {
        var facts = req.Facts;
        var device = DeviceAsked(req);
        var topic = Topics.Find("driver-rollback");

        // Null here means either the device list could not be read or nothing matched. The lead
        // tells these apart by checking the device list itself.
        if (device is null)
            d.Lead(facts.Devices == null
                ? "I could not read the device list just now, so I cannot pick the device to roll back."
                : "**Name the device (the graphics card, Wi-Fi, audio, a USB device) and I will offer to roll its driver back.**");
        else
        {
            d.Lead($"**You can roll back {device.Name}'s driver{(device.DriverVersion is { Length: > 0 } dv ? " from " + dv : "")} if Windows still holds the previous one.**",
                   $"**Rolling back {device.Name}** puts its previous driver back, when Windows still has it.");

            if (device.DriverDateUtc is { } dd)
                d.P($"The current driver is dated {dd.ToLocalTime():d MMM yyyy} ({Fmt.Ago(dd, req.Now)}).", 50);

            // Devices Windows relies on get a restore-point warning before the actions.
            if (device.IsCritical)
                d.P(device.Name + " is a " + device.ClassName + " device that Windows relies on, so make a restore point first and expect the screen to flicker or restart.", 70);

            // Both actions need an instance id. Uninstall is offered only for devices Windows does
            // not rely on, while rollback is offered either way.
            if (!string.IsNullOrEmpty(device.InstanceId))
            {
                d.Action("Roll " + device.Name + " back to its previous driver", "drivers.deviceAction",
                    new { instanceId = device.InstanceId, action = "rollback", expectedName = device.Name },
                    RiskTier.Medium, Admin(req));
                if (!device.IsCritical)
                    d.Action("Uninstall " + device.Name + " so Windows reinstalls it", "drivers.deviceAction",
                        new { instanceId = device.InstanceId, action = "uninstall", expectedName = device.Name },
                        RiskTier.Medium, Admin(req));
            }
            d.P("If the rollback is refused, the older driver is gone; install the earlier version from the maker instead.", 55);
        }
        // The same steps, for a user who rolls back by hand rather than through the app.
        d.Steps(new[] { "In Device Manager: right-click the device, Properties, Driver, Roll Back Driver.",
                "Restart afterwards, then test the thing that broke." }, 60, heading: "By hand:");
        if (topic != null) d.P(topic.Direct ?? "", 45);
        d.P("The " + Link("devices view", "devices") + " lists every device with its driver version.", 25);
        d.Source("Support guide: Rolling back or removing a driver");
        d.Follow("What caused my blue screen?", "How do I back up my drivers?", "Where do I get safe driver updates?");
    }

    // ---- driver boot impact ---------------------------------------------

    static void BootDelay(SkillRequest req, Draft d)
    {
        // Names the drivers Windows logged as slowing startup, worst first.
        var facts = req.Facts;
        var impact = facts.BootImpact;

        // A null impact, or an unavailable one with the "Startup delays" label listed under
        // NeedsElevation, gets the administrator wording. The relaunch action is added only when
        // the process is not already elevated.
        if (impact is null || (!impact.Available && facts.NeedsElevation.Contains("Startup delays")))
        {
            d.Lead(facts.NeedsElevation.Contains("Startup delays")
                ? "**Windows only lets administrators read the startup delay log,** so I cannot see which drivers slowed startup."
                : "I could not read the startup delay log just now.");
            if (!req.IsElevated)
                d.Action("Reopen CydeLix as administrator", "app.restartElevated", new { }, RiskTier.Safe);
        }
        else if (!impact.Available)
            d.Lead("**The startup delay log is not available on this PC:** " + Short(impact.Reason ?? "Windows did not return it."));
        else if ((impact.Items ?? Array.Empty<FactBootImpactItem>()).Length == 0)
            d.Lead("**Windows has logged no driver that slowed startup recently,** so drivers are not what holds your boot up.");
        else
        {
            // Sorted by delay, largest first, so items[0] is the worst. DelayMs / 1000.0 formatted
            // as "0.#" turns 1500 into "1.5" and 2000 into "2".
            var items = impact.Items!.OrderByDescending(x => x.DelayMs).ToList();
            var first = items[0];
            d.Lead($"**{first.Name} added the most delay to startup: {first.DelayMs / 1000.0:0.#} seconds** ({Fmt.Ago(first.Utc, req.Now)}).",
                   $"**{Fmt.Count(items.Count, "driver")} slowed startup recently; the worst is {first.Name}** at {first.DelayMs / 1000.0:0.#} seconds.");
            // At most five entries. The file is shown only when it is not blank and differs from
            // the name, ignoring case.
            d.List(items.Take(5).Select(x => $"**{x.Name}** — {x.DelayMs / 1000.0:0.#} s" +
                (string.IsNullOrWhiteSpace(x.File) || string.Equals(x.File, x.Name, StringComparison.OrdinalIgnoreCase) ? "" : " (" + x.File + ")") +
                $", {Fmt.Ago(x.Utc, req.Now)}"), 72, 2, heading: "The slowest:");
            d.P("One slow start is noise; a driver that shows up on several days is the one to update or remove.", 55);
        }

        var topic = Topics.Find("boot-driver-delays");
        d.P(topic?.Direct ?? "", 45);
        d.P("The " + Link("startup delays view", "boot") + " lists them with times.", 25);
        d.Source("Support guide: Slow startup caused by drivers");
        d.Follow("Why is my startup slow?", "Which startup items should I disable?", "Check my drivers");
    }

    // ---- minifilters -----------------------------------------------------

    static void Minifilters(SkillRequest req, Draft d)
    {
        // Lists loaded file system minifilters by altitude, highest first, with the same elevation
        // handling as the startup delay reply.
        var facts = req.Facts;
        var mf = facts.Minifilters;

        if (mf is null || (!mf.Available && facts.NeedsElevation.Contains("File system filters")))
        {
            d.Lead(facts.NeedsElevation.Contains("File system filters")
                ? "**Windows only lets administrators list the file system filters,** so I cannot show them."
                : "I could not read the file system filters just now.");
            if (!req.IsElevated)
                d.Action("Reopen CydeLix as administrator", "app.restartElevated", new { }, RiskTier.Safe);
        }
        else if (!mf.Available)
            d.Lead("**The filter list is not available on this PC:** " + Short(mf.Reason ?? "Windows did not return it."));
        else
        {
            var all = (mf.Filters ?? Array.Empty<FactMinifilter>()).ToList();
            // Altitudes are strings, so they are parsed as numbers before sorting. "328010" then
            // comes before "40900", which a string sort would reverse. An altitude that cannot be
            // parsed sorts as 0, at the bottom.
            var ordered = all.OrderByDescending(x => double.TryParse(x.Altitude, out var a) ? a : 0).ToList();

            // With no filters loaded, the count says zero and the highest-altitude name reads
            // "none".
            d.Lead($"**{Fmt.Count(ordered.Count, "file system filter is", "file system filters are")} loaded.** The highest altitude, which sees file operations first, is {(ordered.Count > 0 ? ordered[0].Name : "none")}.",
                   $"**{Fmt.Count(ordered.Count, "minifilter")} loaded on this PC.**");

            // The table shows at most eight rows, the highest altitudes first.
            d.Tbl(new[] { "Filter", "Altitude", "Instances" },
                ordered.Take(8).Select(x => (IReadOnlyList<string>)new[] { "`" + x.Name + "`", x.Altitude, x.Instances.ToString() }).ToList(),
                trimTo: 68);

            d.P("Antivirus, backup, cloud sync and encryption tools each add one; a filter you do not recognise belongs to some installed software, and an old one can belong to software you removed.", 55);
        }

        var topic = Topics.Find("minifilter-drivers");
        d.P(topic?.Direct ?? "", 45);
        d.P("The " + Link("filters view", "filters") + " shows each one with its altitude.", 25);
        d.Source("Support guide: File system minifilter drivers");
        d.Follow("Check my drivers", "Which driver is slowing my boot?", "What is a pool tag?");
    }

    // ---- driver updates --------------------------------------------------

    static void Updates(SkillRequest req, Draft d)
    {
        // Reports what Windows Update's saved list holds about driver updates for this PC.
        var facts = req.Facts;
        var ku = facts.KnownUpdates;

        // Four cases: not read, unavailable with its reason, an empty list, or a list to show.
        if (ku is null)
            d.Lead("I could not read what Windows Update knows about drivers just now.");
        else if (!ku.Available)
            d.Lead("**Windows Update's driver list is not available:** " + Short(ku.Reason ?? "Windows did not return it."));
        else if ((ku.Updates ?? Array.Empty<FactKnownUpdate>()).Length == 0)
            d.Lead("**Windows Update knows of no driver updates for this PC**" +
                   (ku.CheckedUtc is { } when ? " (read from Windows Update's saved list " + Fmt.Ago(when, req.Now) + "; that list can be older than its last scan)" : "") + ".");
        else
        {
            var updates = ku.Updates!;
            d.Lead($"**Windows Update already knows of {Fmt.Count(updates.Length, "driver update")} for this PC.** Nothing has been downloaded or installed.",
                   $"**{Fmt.Count(updates.Length, "driver update")} waiting in Windows Update's list.**");
            // At most five updates are listed. The version and driver class are each added only
            // when not blank.
            d.List(updates.Take(5).Select(u => $"**{u.Title}**{(string.IsNullOrWhiteSpace(u.Version) ? "" : " " + u.Version)}{(string.IsNullOrWhiteSpace(u.DriverClass) ? "" : " (" + u.DriverClass + ")")}"),
                70, 2, heading: null);
        }

        d.P("This is Windows Update's own local list: Jalvarex reads it and never downloads or installs a driver. A newer driver is not always a better one; update when a fix or a new game needs it.", 55);
        var topic = Topics.Find("driver-updates");
        d.P(topic?.Direct ?? "", 40);
        d.P("The " + Link("Drivers page", "devices") + " lists every driver with its date.", 25);
        d.Source("Support guide: Where to get safe driver updates");
        d.Follow("What graphics driver version do I have?", "Can I roll back a driver?", "How do I back up my drivers?");
    }

    // ---- vulnerable drivers ----------------------------------------------

    static string BlocklistWord(string? s) => s switch { "on" => "on", "off" => "off", _ => "not reported" };

    /// <summary>
    /// Reports loaded drivers that match the known-vulnerable list, along with the blocklist and
    /// Memory integrity switches.
    /// </summary>
    static void Vulnerable(SkillRequest req, Draft d)
    {
        var health = req.Facts.DriverHealth;
        var sec = health?.Security;

        if (health is null)
        {
            d.Lead("I could not read the driver security details just now.");
            d.P(Topics.Find("vulnerable-driver-blocklist")?.Direct ?? "", 55);
        }
        else
        {
            // Names come from two sources: the security facts' matches and driver health's own
            // list.
            var known = (sec?.KnownVulnerableLoaded ?? Array.Empty<FactKnownVulnerable>()).ToList();
            // Both sources are merged, blank names are dropped, and duplicates are removed
            // case-insensitively, so a driver reported by both sources counts once.
            var loaded = known.Select(x => x.Name)
                .Concat(health.VulnerableLoaded ?? Array.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            if (loaded.Count == 0)
                d.Lead("**No known vulnerable driver is loaded on this PC.** The vulnerable driver blocklist is " + BlocklistWord(sec?.VulnerableDriverBlocklist) + ".");
            else
            {
                // Up to three names go in the lead, while the count covers all of them.
                d.Lead($"**{Fmt.Count(loaded.Count, "loaded driver matches", "loaded drivers match")} Microsoft's list of known vulnerable drivers: {string.Join(", ", loaded.Take(3))}.**",
                       $"**{string.Join(", ", loaded.Take(3))} {(loaded.Count == 1 ? "is" : "are")} on the known-vulnerable list.** Attackers abuse such drivers to gain control of the kernel.");

                // A driver caught by name alone may be a patched file; say which ones those are.
                var byName = known.Where(x => string.Equals(x.Match, "name", StringComparison.OrdinalIgnoreCase)).ToList();
                // Only entries whose Match field is "name", in any case, are called out as
                // possibly patched.
                if (byName.Count > 0)
                    d.P(string.Join(", ", byName.Select(x => x.Name)) +
                        " matched by name and version only, so it may be a patched file; check the software that owns it.", 70);

                d.Steps(new[] { "Find which software installed it: hardware monitors, overclocking, RGB and fan tools, old anti-cheat or virtual drive software are common.",
                        "Update that software, or uninstall it if you do not use it.",
                        "Restart and check the Drivers page again." },
                        75, heading: "What to do:");
                d.P("Do not delete the driver file by hand; its service stays behind and fails to start.", 55);
            }

            // BlocklistWord shows only the exact values "on" and "off"; anything else, including
            // null or "On", reads "not reported".
            d.P($"The vulnerable driver blocklist is {BlocklistWord(sec?.VulnerableDriverBlocklist)} and Memory integrity is {BlocklistWord(sec?.MemoryIntegrity)}; Windows Security owns both switches.", 60);
        }

        var topic = Topics.Find("vulnerable-driver-blocklist");
        d.P(topic?.Direct ?? "", 40);
        d.P("See the " + Link("driver security view", "security") + ".", 25);
        d.Source("Support guide: The vulnerable driver blocklist");
        d.Follow("Is memory integrity on?", "Is test signing on?", "Check my drivers");
    }

    /// <summary>
    /// Says whether Memory integrity is on, and if it is not, names the first driver health check
    /// that looks like the blocker.
    /// </summary>
    static void MemoryIntegrity(SkillRequest req, Draft d)
    {
        var facts = req.Facts;
        var sec = facts.DriverHealth?.Security;
        // A missing value becomes "unknown", which leads to the "not reported" lead unless driver
        // health itself is null.
        var state = sec?.MemoryIntegrity ?? "unknown";
        // The blocker is the first check whose id or title mentions integrity or incompatible,
        // matched case-insensitively.
        var blockers = (facts.DriverHealth?.Checks ?? Array.Empty<FactSystemCheck>())
            .FirstOrDefault(c => Regex.IsMatch(c.Id + " " + c.Title, @"integrity|incompatible", RegexOptions.IgnoreCase));

        if (facts.DriverHealth == null)
            d.Lead("I could not read the driver security details just now, so I cannot say whether Memory integrity is on.");
        else if (state == "on")
            d.Lead("**Memory integrity is on,** so no incompatible driver is blocking it right now.");
        else if (state == "off")
            d.Lead("**Memory integrity is off.** If it will not turn on, an incompatible driver is usually the reason, and Windows Security lists it.");
        else
            d.Lead("**Windows does not report Memory integrity on this PC,** which often means virtualization is off in the BIOS or the CPU does not support it.");

        // The blocker is shown only when the switch is not reported as "on", with its detail cut
        // to the first sentence of at most 150 characters.
        if (blockers != null && state != "on")
            d.P("**" + blockers.Title + "** — " + Short(blockers.Detail, 150), 70);

        d.Steps(new[] { "Open Windows Security, Device security, Core isolation details, Memory integrity.",
                "Choose Review incompatible drivers and note each file name.",
                "Update or uninstall the software that installed it, then turn Memory integrity on and restart." },
                75, heading: "To find and fix it:");
        d.P("Jalvarex cannot see which drivers are incompatible, because Windows Security keeps that list; it can only read whether the switch is on. Windows Security owns the switch.", 60);

        var topic = Topics.Find("memory-integrity-hvci");
        d.P(topic?.Direct ?? "", 40);
        d.P("See the " + Link("driver security view", "security") + ".", 25);
        d.Source("Support guide: Memory integrity (HVCI) and incompatible drivers");
        d.Follow("Is a vulnerable driver loaded?", "Is test signing on?", "Check my drivers");
    }

    /// <summary>
    /// Answers whether test signing is on, lists devices refused for their signature, and mentions
    /// Secure Boot when asked.
    /// </summary>
    static void Unsigned(SkillRequest req, Draft d)
    {
        var facts = req.Facts;
        var sec = facts.DriverHealth?.Security;
        var q = req.Normalized();
        // Present devices reporting code 52, whatever their status string.
        var code52 = (facts.Devices ?? Array.Empty<FactDevice>())
            .Where(x => x.ProblemCode == 52 && x.IsPresent).ToList();

        // Only the value true counts as test mode. A false or null flag with security facts
        // present reads as off, and missing security facts read as not reported.
        if (facts.DriverHealth == null)
            d.Lead("I could not read the driver security details just now, so I cannot say whether test mode is on.");
        else if (sec?.TestSigning == true)
            d.Lead("**Yes, Windows is in test mode:** test signing is on, so unsigned drivers can load and the desktop shows a Test mode watermark. That lowers protection.");
        else
            d.Lead(sec == null
                ? "**Windows does not report test signing here,** so I cannot confirm it."
                : "**No, test signing is off:** Windows only loads drivers that are signed.");

        // The turn-off steps are given only when test signing is on. BitLocker protection is
        // suspended first, because changing the boot setting can otherwise trigger a recovery-key
        // prompt at the next start.
        if (sec?.TestSigning == true)
            d.Steps(new[] { "Before you change this boot setting, check whether BitLocker or device encryption is on: make sure you have the recovery key, and suspend protection for one restart (Settings, Privacy & security, Device encryption, or `manage-bde -protectors -disable C: -RebootCount 1` in an administrator prompt). Otherwise the next start can ask for the 48-digit recovery key, and without it the drive cannot be opened.",
                    "Open an administrator prompt and run bcdedit /set testsigning off.",
                    "Restart; the watermark goes.",
                    "If a driver stops loading, it was unsigned; get a signed version from its maker." },
                    75, heading: "To turn it off:");

        // Up to three code 52 devices are named. The all-clear is given only when the device list
        // was actually read.
        if (code52.Count > 0)
            d.P($"**{Fmt.Count(code52.Count, "device has", "devices have")} code 52,** Windows could not verify the driver's signature: {string.Join(", ", code52.Take(3).Select(x => x.Name))}.", 72);
        else if (facts.Devices != null)
            d.P("No device reports code 52, so no driver is being refused for its signature right now.", 55);

        // The Secure Boot state is added only when the question mentions "secure boot" and
        // security facts exist.
        if (sec != null && Regex.IsMatch(q, @"\bsecure boot\b"))
            d.P("Secure Boot is " + BlocklistWord(sec.SecureBoot) + ".", 50);

        d.P("Jalvarex reads these switches but does not change them; test signing is a boot setting you change yourself.", 50);
        var topic = Topics.Find("driver-signatures");
        d.P(topic?.Direct ?? "", 40);
        d.P("See the " + Link("driver security view", "security") + ".", 25);
        d.Source("Support guide: Driver signatures");
        d.Follow("Is memory integrity on?", "What does code 52 mean?", "Is a vulnerable driver loaded?");
    }
}
