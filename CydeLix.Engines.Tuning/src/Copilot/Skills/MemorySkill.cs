/*
 * Builds the answer for each memory question by picking a handler from the intent id. Each handler
 * reads measured facts from the request and writes into one Draft: a lead sentence, paragraphs,
 * lists, tables, steps, suggested actions and follow-up questions. When the facts it needs are
 * missing, a handler writes a short fallback answer and returns early. The normalized question
 * text is matched against regular expressions to decide which optional paragraphs to add, so one
 * intent can give different answers depending on wording. Leak suspects, growth rates and short
 * first-sentence summaries come from shared helpers that several handlers use.
 */
using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot.Knowledge;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

// Answers Memory questions from measured facts: how full RAM is and what is in
// it, whether something is leaking, the page file and crash dump settings, the
// kernel pools, RAM speed (contrasting the rating with what the PC is running
// at), the hardware and slots, the diagnostics and history, and standby memory.
public sealed class MemorySkill : SkillBase
{
    /// <summary>
    /// Claims any intent whose id begins with the exact, case-sensitive prefix "mem.", including
    /// ids the switch below does not name.
    /// </summary>
    public override bool Handles(string intentId) => intentId.StartsWith("mem.", StringComparison.Ordinal);

    /// <summary>
    /// Fills a fresh Draft synchronously and wraps it in a completed task, so callers can await it
    /// like any other skill.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        switch (req.Ask.IntentId)
        {
            case "mem.why": Why(req, d); break;
            case "mem.leak": Leak(req, d); break;
            case "mem.pageFile": PageFile(req, d); break;
            case "mem.crashDump": CrashDump(req, d); break;
            case "mem.pools": Pools(req, d); break;
            case "mem.speed": Speed(req, d); break;
            case "mem.hardware": Hardware(req, d); break;
            case "mem.test": Test(req, d); break;
            case "mem.standby": Standby(req, d); break;
            // Any other "mem." intent gets the general memory-use answer rather than an empty
            // draft.
            default: Why(req, d); break;
        }
        return Task.FromResult(d);
    }

    /// <summary>
    /// Every link points at the memory page with a tab query, for example Link("page file view",
    /// "pagefile") routes to "memory?tab=pagefile".
    /// </summary>
    private static string Link(string label, string tab) => RouteLink(label, "memory?tab=" + tab);

    /// <summary>
    /// Passes 150 as the length bound to Fmt.FirstSentence, so long recommendation reasons,
    /// warnings and notes are cut down before they are embedded in a paragraph.
    /// </summary>
    internal static string Short(string text) => Fmt.FirstSentence(text, 150);

    /// <summary>
    /// A null process list is treated as empty. Protected processes are left out, and the rest are
    /// sorted by growth rate with a missing rate counted as 0, so element 0 is always the
    /// fastest-growing suspect.
    /// </summary>
    private static List<FactMemProcess> Suspects(CopilotFacts f)
        => (f.MemProcesses ?? Array.Empty<FactMemProcess>())
            .Where(p => p.LeakSuspect && !p.IsProtected)
            .OrderByDescending(p => p.GrowthBytesPerMin ?? 0).ToList();

    /// <summary>
    /// 1048576 bytes is one MB, so 1572864 bytes a minute prints "1.5 MB a minute". Smaller rates
    /// print in KB with a floor of 1, so 300 bytes a minute prints "1 KB a minute" rather than "0
    /// KB".
    /// </summary>
    private static string Rate(double bytesPerMin)
        => bytesPerMin >= 1048576 ? $"{bytesPerMin / 1048576.0:0.#} MB a minute" : $"{Math.Max(1, bytesPerMin / 1024.0):0} KB a minute";

    /// <summary>
    /// Explains how full RAM is, using the detailed status when present and falling back to the
    /// coarse snapshot totals when it is not.
    /// </summary>
    private static void Why(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var m = f.MemStatus;
        // A missing status, or one with a zero total, means no breakdown is possible. The code
        // then tries the snapshot memory figures and returns before any division by TotalBytes can
        // happen.
        if (m is null || m.TotalBytes <= 0)
        {
            var mem = f.Snapshot?.Memory;
            if (mem is not null && mem.TotalBytes > 0)
            {
                // The snapshot total is checked to be above zero on the line before, so this
                // percentage cannot divide by zero.
                var p = 100.0 * mem.UsedBytes / mem.TotalBytes;
                d.Lead($"**{Fmt.B(mem.UsedBytes)} of {Fmt.B(mem.TotalBytes)} RAM is in use ({Fmt.Pct(p)}).** The detailed memory breakdown did not load, so I cannot split that into apps and cache.");
                d.P("Windows keeps recently used data in spare memory and hands it back the moment an app asks, so a high percentage alone is not a problem. It becomes one when available memory runs low and the disk gets busy.", 60);
            }
            else d.Lead("I could not read memory numbers just now.");
            d.P($"The {Link("Memory page", "overview")} shows the full breakdown once it can read the PC.", 30);
            d.Follow("What is eating my RAM?", "Do I have enough RAM?", "Do I have a memory leak?");
            return;
        }
        // The load is recomputed from in-use over total rather than taken from the reported
        // percentage.
        var load = m.TotalBytes > 0 ? 100.0 * m.InUseBytes / m.TotalBytes : m.LoadPercent;
        // Three bands by load: 92% gives "nearly full", 75% gives "busy but not full", and 40%
        // gives "not full". The boundaries 90 and 70 fall into the higher band.
        var band = load >= 90 ? "nearly full" : load >= 70 ? "busy but not full" : "not full";
        d.Lead($"**Memory is {band}: {Fmt.B(m.InUseBytes)} of {Fmt.B(m.TotalBytes)} is in use ({Fmt.Pct(load)}), and {Fmt.B(m.AvailableBytes)} is available.**",
               $"**{Fmt.B(m.InUseBytes)} of {Fmt.B(m.TotalBytes)} RAM is in use ({Fmt.Pct(load)})**, which makes memory {band}; {Fmt.B(m.AvailableBytes)} can still be handed to an app.");
        var parts = new List<string>();
        // Each cache category is listed only when it is reported and positive, so a paragraph
        // appears only if at least one of standby, compressed or modified memory has bytes.
        if (m.StandbyBytes is long sb && sb > 0) parts.Add(Fmt.B(sb) + " cached (standby)");
        if (m.CompressedBytes is long cp && cp > 0) parts.Add(Fmt.B(cp) + " compressed");
        if (m.ModifiedBytes is long mod && mod > 0) parts.Add(Fmt.B(mod) + " waiting to be written to disk");
        if (parts.Count > 0)
            d.P($"Besides apps, memory holds {string.Join(", ", parts)}. Windows keeps recent files and app data in spare memory so they open fast, and gives it back instantly when an app needs it, so a full-looking bar often overstates the problem.", 55);

        // Lists the four non-protected processes holding the most private bytes. A process that is
        // also a leak suspect is tagged as growing steadily.
        var top = (f.MemProcesses ?? Array.Empty<FactMemProcess>())
            .Where(p => !p.IsProtected).OrderByDescending(p => p.PrivateBytes).Take(4).ToList();
        if (top.Count > 0)
            d.List(top.Select(p => $"**{p.Name}** — {Fmt.B(p.PrivateBytes)}{(p.LeakSuspect ? ", growing steadily" : "")}"), 65, 2, "What the apps hold:");

        var suspects = Suspects(f);
        if (suspects.Count > 0)
            d.P($"**{suspects[0].Name}** keeps growing{(suspects[0].GrowthBytesPerMin is double g && g > 0 ? $" (about {Rate(g)})" : "")}, which can mean a leak; closing and reopening it frees what it holds.", 70);

        // Warns only when a commit limit is known and commit is above 85% of it, because near the
        // limit new allocations fail.
        if (m.CommitLimitBytes > 0 && m.CommitPercent > 85)
            d.P($"Commit charge is {Fmt.Pct(m.CommitPercent)} of the limit ({Fmt.B(m.CommitBytes)} of {Fmt.B(m.CommitLimitBytes)}); near the limit apps fail to start. A bigger page file raises it — {Link("page file settings", "pagefile")}.", 68);
        // Mentions hardware-reserved memory only when it is at least 256 MB and the installed size
        // is known, so small firmware reservations are not reported.
        if (m.HardwareReservedBytes is long r && r >= 256L * 1024 * 1024 && m.InstalledBytes is long inst)
            d.P($"Of {Fmt.B(inst)} installed, {Fmt.B(r)} is reserved by hardware (firmware, integrated graphics) and never shows as usable.", 35);

        // The trim action needs a positive process id so the action can target it. It also passes
        // the name so the action can check it is still the same process.
        if (top.Count > 0 && suspects.Count > 0 && suspects[0].Pid > 0)
            d.Action($"Trim {suspects[0].Name}'s memory", "memory.trimProcess", new { pid = suspects[0].Pid, expectedName = suspects[0].Name }, RiskTier.Low);
        d.Follow("Do I have a memory leak?", "What is standby memory?", "How big should my page file be?");
    }

    /// <summary>
    /// Reports whether a process or a kernel pool tag is leaking. Process suspects win unless the
    /// question is about pools or drivers and a pool tag is growing.
    /// </summary>
    private static void Leak(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var procs = f.MemProcesses;
        var pools = f.MemPools;
        var suspects = Suspects(f);
        // Growing pool tags are ordered fastest first in the same way as process suspects, with a
        // missing rate counted as 0.
        var tagSuspects = (pools?.Tags ?? Array.Empty<FactPoolTag>())
            .Where(t => t.LeakSuspect).OrderByDescending(t => t.GrowthBytesPerMin ?? 0).ToList();
        // The watch time is the longest any process has been observed, in minutes. For example,
        // 300000 ms gives 5.0. With no processes it is 0, which later selects the "only watched
        // briefly" wording.
        var minutes = procs is not null && procs.Length > 0 ? procs.Max(p => p.WatchedMs) / 60000.0 : 0;

        // Only when both process and pool data are missing is the answer a plain "could not read".
        // With either one present, the code below still runs.
        if (procs is null && pools is null)
        {
            d.Lead("I could not read per-process memory just now, so I cannot say whether anything is leaking.");
            d.P($"A leak shows as one app (or one driver pool tag) growing steadily and never shrinking. The {Link("Memory page", "processes")} watches that over time and flags suspects.", 60);
            d.Follow("What is eating my RAM?", "Why is my RAM full?", "What is non-paged pool?");
            return;
        }

        // Detects questions about pools, kernel or drivers on whole words. Together with the
        // condition below, this makes a pool-focused question prefer a growing tag over a growing
        // process.
        var pooly = Regex.IsMatch(req.Normalized(), @"\b(?:pool|pools|pooltag|pooltags|kernel|driver|drivers|nonpaged|non paged|tag|tags|poolmon)\b");
        if (suspects.Count > 0 && (!pooly || tagSuspects.Count == 0))
        {
            var s = suspects[0];
            // The watched time shown is never less than one minute, so a suspect seen for 20
            // seconds is reported over "the last 1 minute" or however Fmt.Duration renders 60
            // seconds.
            d.Lead($"**Yes, {s.Name} looks like it is leaking:** it holds {Fmt.B(s.PrivateBytes)}{(s.GrowthBytesPerMin is double g && g > 0 ? $" and has grown about {Rate(g)}" : "")} over the last {Fmt.Duration(TimeSpan.FromMilliseconds(Math.Max(s.WatchedMs, 60000)))}.",
                   $"**{s.Name} is the likely leak**: steady growth to {Fmt.B(s.PrivateBytes)}{(s.GrowthBytesPerMin is double r && r > 0 ? $" at about {Rate(r)}" : "")}.");
            // The first suspect is in the lead, so the list shows at most the next three.
            if (suspects.Count > 1)
                d.List(suspects.Skip(1).Take(3)
                    .Select(p => $"**{p.Name}** — {Fmt.B(p.PrivateBytes)}{(p.GrowthBytesPerMin is double gr && gr > 0 ? $", +{Rate(gr)}" : "")}"), 55, 2, "Also growing:");
            d.P("A suspect is steady growth, not proof. Restarting the app frees everything it holds; if it fills up again within hours, update it or report the bug to its maker.", 60);
            if (s.Pid > 0)
                d.Action($"Trim {s.Name}'s memory", "memory.trimProcess", new { pid = s.Pid, expectedName = s.Name }, RiskTier.Low);
        }
        else if (tagSuspects.Count > 0)
        {
            var t = tagSuspects[0];
            // The tracing steps are added only when the kernel-pools topic exists and the question
            // itself was about pools.
            var topic = Topics.Find("kernel-pools");
            if (topic is not null && pooly)
                d.Steps(topic.Steps, 66, "To trace it:");
            // The size shown is the tag's non-paged plus paged bytes. The tag is trimmed because
            // pool tags can carry padding spaces.
            d.Lead($"**A kernel pool tag, {t.Tag.Trim()}, keeps growing** ({Fmt.B(t.NonPagedBytes + t.PagedBytes)} now{(t.GrowthBytesPerMin is double tg && tg > 0 ? $", about {Rate(tg)}" : "")}), which is how a driver leak looks.");
            d.P((string.IsNullOrWhiteSpace(t.Owner) ? "The owner is not known yet; the pool tags page can search driver files for the tag."
                : $"The tag is usually owned by {t.Owner}{(string.IsNullOrWhiteSpace(t.Description) ? "" : " (" + t.Description + ")")}.") + " Updating or removing that driver stops the growth.", 60);
            // The full, untrimmed tag is passed to the owner lookup, while the trimmed form is
            // used only for display.
            d.Action($"Find the driver that owns tag {t.Tag.Trim()}", "memory.poolTagOwners", new { tag = t.Tag }, RiskTier.Safe);
        }
        else
        {
            // Under 5 minutes of watching, the answer says it is too early rather than "no leak".
            // Math.Max(1, minutes) keeps the displayed time at least one minute, so 0.4 minutes
            // shows as one minute.
            var window = minutes < 5
                ? $"**No leak is showing, but I have only watched for {Fmt.Duration(TimeSpan.FromMinutes(Math.Max(1, minutes)))}.** A leak needs about 5 minutes of steady growth before I will call it."
                : $"**No leak is showing:** I have watched {Fmt.N(procs?.Length ?? 0)} processes for {Fmt.Duration(TimeSpan.FromMinutes(minutes))} and none grew steadily.";
            d.Lead(window);
            // States whether pool data was unreadable or absent, because a clean process list
            // alone cannot rule out a driver leak.
            if (pools is not null && !pools.Available)
                d.P($"Kernel pool tags could not be read ({pools.Reason ?? "access denied on this build"}), so a driver leak is not ruled out.", 50);
            else if (pools is null)
                d.P("I could not check kernel pool tags, so a driver leak is not ruled out.", 40);
            d.P("If memory keeps climbing over days until you restart, leave CydeLix open and ask again; the longer I watch, the sharper the answer.", 45);
        }
        d.P($"See the full lists on the {Link("processes", "processes")} and {Link("pool tags", "pools")} views.", 25);
        d.Follow("What is non-paged pool?", "What is eating my RAM?", "Why is my RAM full?");
    }

    /// <summary>
    /// Describes the page file and answers the "turn it off", "too small", "which drive" and "what
    /// size" variants from the question text.
    /// </summary>
    private static void PageFile(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var pf = f.MemPageFile;
        var status = f.MemStatus;
        if (pf is null)
        {
            d.Lead("I could not read the page file settings just now.");
            d.P($"As a rule, leave Windows to manage the page file: it sizes it for your commit and crash dump needs, and some apps and crash dumps need one even with lots of RAM. The {Link("page file view", "pagefile")} shows the details once it can read them.", 60);
            d.Follow("What are my crash dump settings?", "Why is my RAM full?", "How much RAM do I have?");
            return;
        }

        var files = pf.PageFiles ?? Array.Empty<FactPageFileUse>();
        var manual = pf.AutomaticManaged ? "managed by Windows" : "set by hand";
        if (files.Length == 0)
        {
            d.Lead("**There is no page file on this PC.**");
            // The recommendation is in MB and is converted to bytes for display, so an InitialMb
            // of 4096 shows as 4 GB. The size range is added only when a positive initial size is
            // recommended.
            d.P($"Without one, apps can crash when memory runs out and Windows cannot write a crash dump after a blue screen. {(pf.Recommendation is { InitialMb: > 0 } rec ? $"A good size here is {Fmt.B(rec.InitialMb * 1024 * 1024)} to {Fmt.B(rec.MaximumMb * 1024 * 1024)}." : "")}", 70);
            // Setting the page file is tagged medium risk because it needs a restart. The last
            // argument is null when already elevated and true otherwise, which marks whether
            // elevation is still required.
            d.Action("Turn on a system-managed page file (restart needed)", "memory.setPageFile", new { automatic = true }, RiskTier.Medium, req.IsElevated ? null : true);
        }
        else
        {
            // Drive names are joined without blanks or duplicates, so two files on the same drive
            // name it once.
            var where = string.Join(", ", files.Select(p => p.Drive).Where(x => x.Length > 0).Distinct());
            var n = req.Normalized();
            // A "disable" question needs both a page-file phrase and a removal phrase. A question
            // about clearing or wiping the file at shutdown is excluded, since that concerns the
            // clear-at-shutdown setting rather than removing the file.
            var disable = Regex.IsMatch(n, @"\b(?:page ?file|virtual memory|paging file|swap ?file)\b")
                          && Regex.IsMatch(n, @"\b(?:disable|disabling|turn off|turning off|switch off|remove|delete|get rid of|without|no)\b")
                          && !Regex.IsMatch(n, @"\b(?:clear|wipe|erase)\b.*\bshutdown\b");
            var askedTooSmall = Regex.IsMatch(n, @"\b(?:too small|too low|not enough|too little|running out|runs out|maxed|insufficient|big enough|large enough)\b");
            var askedSsd = Regex.IsMatch(n, @"\b(?:ssd|hdd|nvme|wear|another drive|other drive|second drive|which drive|move it|moving it)\b");
            // Near the limit means the peak reached 85% of the allocated size or commit is above
            // 90% of its limit. For example, a 7 GB peak on an 8 GB file is 0.875, which counts as
            // near.
            var nearLimit = pf.AllocatedBytes > 0 && ((double)pf.PeakBytes / pf.AllocatedBytes >= 0.85 || (status is not null && status.CommitLimitBytes > 0 && status.CommitPercent > 90));

            if (disable)
            {
                d.Lead($"**No, keep the page file on.** Turning it off saves almost nothing and can make apps crash while RAM is free, and a blue screen would leave no dump. Yours is {Fmt.B(pf.AllocatedBytes)}{(where.Length > 0 ? " on " + where : "")}, {manual}, and it peaked at {Fmt.B(pf.PeakBytes)}.",
                       $"**Leave it on.** The page file raises the commit limit and is needed for crash dumps; yours is {Fmt.B(pf.AllocatedBytes)}, {manual}.");
            }
            else if (askedTooSmall)
            {
                d.Lead(!nearLimit
                    ? $"**No, it is not too small:** it is {Fmt.B(pf.AllocatedBytes)} and the busiest moment since start used only {Fmt.B(pf.PeakBytes)}{(status is not null && status.CommitLimitBytes > 0 ? ", with commit at " + Fmt.Pct(status.CommitPercent) + " of its limit" : "")}."
                    : $"**Yes, it is on the tight side:** the page file is {Fmt.B(pf.AllocatedBytes)} and it peaked at {Fmt.B(pf.PeakBytes)}{(status is not null && status.CommitLimitBytes > 0 ? ", with commit at " + Fmt.Pct(status.CommitPercent) + " of its limit" : "")}.");
            }
            else
            {
                d.Lead($"**Your page file is {Fmt.B(pf.AllocatedBytes)}{(where.Length > 0 ? " on " + where : "")}, {manual}; it peaked at {Fmt.B(pf.PeakBytes)}.**",
                       $"**{Fmt.B(pf.AllocatedBytes)} of page file{(where.Length > 0 ? " on " + where : "")}** ({manual}), with {Fmt.B(pf.UsedBytes)} in use now and a peak of {Fmt.B(pf.PeakBytes)}.");
            }
            // The SSD paragraph is fixed text, but it is added only when the page-file-basics
            // topic exists.
            if (askedSsd && Topics.Find("page-file-basics") is not null)
                d.P("It can live on an SSD or a hard disk; an SSD is faster, page file writes are too small to wear one out, and keep one on the system drive so a crash dump can be written.", 66);
            if (Regex.IsMatch(n, @"\b(?:best|ideal|recommended|optimal|right|correct|proper|how big|how large|what size|size should|minimum|maximum)\b")
                && status is { CommitPeakBytes: > 0 } && status.TotalBytes > 0)
            {
                // The file must cover how far peak commit went above RAM. For example, a 20 GB
                // peak with 16 GB of RAM gives a 4 GB gap, times 1.25 is 5 GB. A 1 GB gap gives
                // 1.25 GB, which is raised to the 2 GB floor.
                var gap = status.CommitPeakBytes - status.TotalBytes;
                d.P(gap <= 0
                    ? $"Commit never passed your {Fmt.B(status.TotalBytes)} of RAM, so even a small file would have covered it; keep at least 2 GB, and system-managed is simplest."
                    : $"As a rule, the file must cover the gap between peak commit and RAM: commit peaked {Fmt.B(gap)} above your {Fmt.B(status.TotalBytes)} of RAM, so at least {Fmt.B(Math.Max(2147483648L, (long)(gap * 1.25)))} is needed if you set it by hand.", 72);
            }
            // Headroom is the unused share of the file at its peak: 3 GB peak on 8 GB gives 0.625,
            // which is "plenty". A zero-size file counts as full headroom so the division never
            // runs.
            var headroom = pf.AllocatedBytes > 0 ? 1.0 - (double)pf.PeakBytes / pf.AllocatedBytes : 1.0;
            // High commit is checked first so it overrides any headroom wording. Between 15% and
            // 50% headroom is called comfortable, and below 15% the file is called tight.
            if (status is not null && status.CommitLimitBytes > 0 && status.CommitPercent > 90)
                d.P($"Commit is at {Fmt.Pct(status.CommitPercent)} of its limit, so a larger page file would help: it is what raises the limit.", 70);
            else if (headroom > 0.5)
                d.P("That leaves plenty of headroom: even the busiest moment since start used less than half of it.", 55);
            else if (headroom > 0.15)
                d.P($"That is a comfortable margin: the busiest moment since start used {Fmt.Pct(100.0 * pf.PeakBytes / pf.AllocatedBytes)} of it, and a system-managed file can grow if it has to.", 55);
            else d.P("The peak came close to the size, so keep it system-managed and leave free space on that drive for it to grow.", 55);

            // Windows' own sizing is shown only when the file is set by hand, since a managed file
            // already follows it.
            if (pf.Recommendation is { InitialMb: > 0 } rec2 && !pf.AutomaticManaged)
                d.P($"Windows' own sizing would be {Fmt.B(rec2.InitialMb * 1024 * 1024)} to {Fmt.B(rec2.MaximumMb * 1024 * 1024)}{(string.IsNullOrWhiteSpace(rec2.Reason) ? "" : ": " + Short(rec2.Reason))}", 50);
            if (!pf.AutomaticManaged)
                d.Action("Let Windows manage the page file (restart needed)", "memory.setPageFile", new { automatic = true }, RiskTier.Medium, req.IsElevated ? null : true);
        }
        // These paragraphs follow both branches, so they also appear when there is no page file.
        if (pf.PendingReboot)
            d.P("A page file change is waiting for the next restart.", 60);
        d.P("Keep a page file even with lots of RAM: turning it off saves little, and some apps and crash dumps need it.", 40);
        var dump = pf.CrashDump;
        if (dump is not null && dump.Warning is string w && w.Length > 0)
            d.P("Crash dumps: " + Short(w), 45);
        d.P($"Change it on the {Link("page file view", "pagefile")}; the change is saved with an undo step.", 25);
        d.Follow("What are my crash dump settings?", "Why is my RAM full?", "What is standby memory?");
    }

    /// <summary>
    /// Reports the crash dump type, explains the types when asked, and offers to switch to
    /// automatic when the setting is none or carries a warning.
    /// </summary>
    private static void CrashDump(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var dump = f.MemPageFile?.CrashDump;
        var diag = f.MemDiagnostics;
        // An empty type is treated like missing settings, so every path below has a non-empty type
        // to look up and compare.
        if (dump is null || string.IsNullOrEmpty(dump.Type))
        {
            d.Lead("I could not read the crash dump settings just now.");
            d.P($"The default, an automatic memory dump, is right for almost everyone. It needs a page file on the system drive. The {Link("page file view", "pagefile")} shows what is set once it can read it.", 60);
            d.Follow("What caused my blue screen?", "How big should my page file be?", "Is my RAM bad?");
            return;
        }

        // The lookup ignores case, and an unknown type is shown as its raw name followed by "
        // dump".
        var known = DumpTypes.TryGetValue(dump.Type, out var info);
        var label = known ? info.Name : dump.Type + " dump";
        // The article depends on the label's first letter, so "automatic memory dump" gets "an"
        // and "kernel memory dump" gets "a".
        d.Lead($"**Windows is set to write {(Regex.IsMatch(label, @"^[aeiouAEIOU]") ? "an" : "a")} {label} after a blue screen:** {(known ? info.Detail : "see the Memory page for details")}.",
               $"**Crash dump type: {(known ? info.Name : dump.Type)}** — {(known ? info.Detail : "details are on the Memory page")}.");
        if (!string.IsNullOrWhiteSpace(dump.Warning))
            d.P("**Heads up:** " + Short(dump.Warning), 80);
        var n = req.Normalized();
        var page = f.MemPageFile;
        // Type, comparison or type-name words trigger a list of every type except "none".
        if (Regex.IsMatch(n, @"\b(?:types?|difference|differences|versus|vs|which|kinds?|compare|complete|kernel|small|automatic|active)\b"))
        {
            d.List(DumpTypes.Where(kv => kv.Key != "none")
                .Select(kv => $"**{kv.Value.Name}**: {kv.Value.Detail}"), 66, 3, "The types:");
            // Compares the page file with RAM. A file at least the size of RAM is called enough
            // for every type, and a smaller one is called too small only for a complete dump.
            if (f.MemStatus is { TotalBytes: > 0 } st && page is not null && page.AllocatedBytes > 0)
                d.P($"A complete dump needs a page file about as big as your RAM plus a little ({Fmt.B(st.TotalBytes)} here); yours is {Fmt.B(page.AllocatedBytes)}, {(page.AllocatedBytes >= st.TotalBytes ? "which is enough for any type" : "which is enough for an automatic or kernel dump but not for a complete one")}.", 64);
        }
        // The pattern binds the count only when the stop-error array exists and is non-empty, so a
        // null array or zero entries add nothing.
        if (diag?.BugChecks?.Length is > 0 and int crashes)
            d.P($"Windows logged {Fmt.Count(crashes, "stop error")} in the last 180 days, so a dump is worth keeping.", 50);
        if (dump.Type.Equals("none", StringComparison.OrdinalIgnoreCase))
            d.P("With no dump, a blue screen leaves nothing to analyse. The automatic setting costs a few GB only while a dump exists.", 65);
        else if (dump.Type.Equals("complete", StringComparison.OrdinalIgnoreCase))
            d.P("A complete dump is rarely needed and needs a page file about as big as your RAM plus a little; automatic is the safer default.", 60);
        // The dump was read through MemPageFile, so reaching this line means page is not null.
        // Trim removes the trailing space when the clear-at-shutdown sentence is empty.
        d.P($"Page file in use: {(page!.AllocatedBytes > 0 ? Fmt.B(page.AllocatedBytes) : "none")}. {(page.ClearAtShutdown ? "It is cleared at shutdown, which slows shutdown." : "")}".Trim(), 35);
        // Offers the change when the type is not already automatic and the setting is either none
        // or has a warning. A complete or kernel dump with no warning is left alone.
        if (!dump.Type.Equals("automatic", StringComparison.OrdinalIgnoreCase) &&
            (dump.Type.Equals("none", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(dump.Warning)))
            d.Action("Set the crash dump to automatic", "memory.setCrashDump", new { type = "automatic" }, RiskTier.Low, req.IsElevated ? null : true);
        d.P($"Change it on the {Link("page file view", "pagefile")}.", 25);
        d.Follow("What caused my blue screen?", "How big should my page file be?", "Is my RAM bad?");
    }

    // The meaning of each dump type Windows can be set to write after a crash,
    // in plain words, so "what is a full dump" has an answer without a search.
    private static readonly Dictionary<string, (string Name, string Detail)> DumpTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["automatic"] = ("automatic memory dump", "the Windows default: a kernel dump whose size Windows picks, usually the best balance"),
        ["kernel"] = ("kernel memory dump", "everything the kernel was using, enough to find nearly any driver crash"),
        ["small"] = ("small memory dump (minidump)", "only 256 KB, which names the crashing driver but loses detail"),
        ["complete"] = ("complete memory dump", "all of RAM; it needs a page file as big as your memory and is only useful for deep debugging"),
        ["active"] = ("active memory dump", "like a complete dump, including the memory of running apps, but without free pages, the file cache and the memory of virtual machines, so it is smaller on big or Hyper-V machines"),
        ["none"] = ("no dump", "nothing is saved after a blue screen, so there is nothing to analyse"),
    };

    /// <summary>
    /// Reports the non-paged and paged kernel pool sizes, the largest pool tags, any growing tags,
    /// and how to trace an owner.
    /// </summary>
    private static void Pools(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var m = f.MemStatus;
        var pools = f.MemPools;
        // Per-tag totals are used only when the pool read succeeded. Otherwise the status counters
        // are used, and 0 when those are missing too.
        var nonPaged = pools is not null && pools.Available ? pools.NonPagedTotalBytes : m?.NonPagedPoolBytes ?? 0;
        var paged = pools is not null && pools.Available ? pools.PagedTotalBytes : m?.PagedPoolBytes ?? 0;
        // Both sizes at zero or below counts as unreadable. A single positive size is enough to
        // answer.
        if (nonPaged <= 0 && paged <= 0)
        {
            d.Lead("I could not read the kernel pool sizes just now.");
            d.P("The non-paged pool is memory drivers and Windows use that can never move to disk; paged pool is the same but can. Normal is a few hundred MB; several GB usually means a driver leak.", 60);
            d.Follow("Do I have a memory leak?", "Why is my RAM full?", "What caused my blue screen?");
            return;
        }
        // The verdict depends on the non-paged size only. Unless it is "normal", the verdict word
        // is placed after "the non-paged pool is" in the lead.
        var verdict = MemoryAdvice.PoolVerdict(nonPaged);
        d.Lead($"**Non-paged pool is {Fmt.B(nonPaged)} and paged pool {Fmt.B(paged)}: {(verdict == "normal" ? "both are in the normal range" : "the non-paged pool is " + verdict)}.**",
               $"**Kernel memory: {Fmt.B(nonPaged)} non-paged, {Fmt.B(paged)} paged**, which is {verdict}.");
        d.P("The non-paged pool is memory drivers and Windows use that can never move to disk. A few hundred MB is typical; several GB usually means a driver is not giving memory back.", 50);
        // The topic's direct explanation is added only for "what is" style or tag questions, and
        // only when the topic has non-empty text.
        if (Regex.IsMatch(req.Normalized(), @"\b(?:what is|what are|whats|explain|tag|tags|poolmon|meaning)\b")
            && Topics.Find("kernel-pools") is { } poolTopic && poolTopic.Direct is { Length: > 0 })
            d.P(poolTopic.Direct, 52);
        // The table shows the five tags with the most combined bytes. The owner column falls back
        // to the description, then to "unknown".
        var tags = (pools?.Tags ?? Array.Empty<FactPoolTag>()).OrderByDescending(t => t.NonPagedBytes + t.PagedBytes).Take(5).ToList();
        if (tags.Count > 0)
            d.Tbl(new[] { "Tag", "Non-paged", "Paged", "Likely owner" },
                tags.Select(t => (IReadOnlyList<string>)new[] { "`" + t.Tag.Trim() + "`", Fmt.B(t.NonPagedBytes), Fmt.B(t.PagedBytes), string.IsNullOrWhiteSpace(t.Owner) ? t.Description ?? "unknown" : t.Owner }).ToList(), 65);
        // Unlike the table, the growing list is not limited to the top five by size. Any
        // leak-suspect tag qualifies, and at most three are named.
        var growing = (pools?.Tags ?? Array.Empty<FactPoolTag>()).Where(t => t.LeakSuspect).ToList();
        if (growing.Count > 0)
            d.P($"**{string.Join(", ", growing.Take(3).Select(t => t.Tag.Trim()))}** grew steadily while I watched, which is the leak pattern.", 70);
        if (pools is not null && !pools.Available)
            d.P($"Per-tag detail is not available: {pools.Reason ?? "Windows refused access on this build"}.", 45);
        // The owner lookup targets the largest tag by combined bytes, whether or not it is
        // growing.
        if (tags.Count > 0)
            d.Action($"Find the driver that owns tag {tags[0].Tag.Trim()}", "memory.poolTagOwners", new { tag = tags[0].Tag }, RiskTier.Safe);
        if (Regex.IsMatch(req.Normalized(), @"\b(?:find|trace|which driver|owner|owns|behind|leak|leaking|track)\b")
            && Topics.Find("kernel-pools") is { } trace)
            d.Steps(trace.Steps, 68, "To trace a leak:");
        d.P($"The full list is on the {Link("pool tags view", "pools")}.", 25);
        d.Follow("Do I have a memory leak?", "What caused my blue screen?", "Check my drivers");
    }

    /// <summary>
    /// Compares the speed the RAM runs at with its rating and explains memory profiles when it runs
    /// slower.
    /// </summary>
    private static void Speed(SkillRequest req, Draft d)
    {
        var hw = req.Facts.MemHardware;
        // Modules reporting no capacity are dropped, so empty slots do not count as modules.
        var modules = (hw?.Modules ?? Array.Empty<FactMemModule>()).Where(m => m.CapacityBytes > 0).ToList();
        if (hw is null || modules.Count == 0)
        {
            d.Lead("I could not read the memory modules just now, so I cannot compare speed with the rating.");
            d.P($"XMP, EXPO or DOCP is a BIOS setting that runs RAM at the speed printed on its label; without it most RAM falls back to 2133 to 4800 MT/s. The {Link("modules view", "modules")} compares the two once it can read them.", 60);
            d.Follow("How much RAM do I have?", "Can I upgrade my RAM?", "Is my RAM bad?");
            return;
        }
        // The slowest reported module sets each speed, since a mixed set runs at the lowest.
        // DefaultIfEmpty(0) turns "no module reported a speed" into 0 instead of an exception from
        // Min.
        var configured = modules.Where(m => m.ConfiguredSpeedMTs is double s && s > 0).Select(m => m.ConfiguredSpeedMTs!.Value).DefaultIfEmpty(0).Min();
        var rated = modules.Where(m => m.RatedSpeedMTs is double s && s > 0).Select(m => m.RatedSpeedMTs!.Value).DefaultIfEmpty(0).Min();
        var type = modules.Select(m => m.Type).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

        // A 5% tolerance avoids calling small reporting differences a shortfall. For example, 3200
        // against 3600 is below the 3420 threshold, while 3466 against 3600 counts as a match.
        if (configured > 0 && rated > 0 && configured < rated * 0.95)
        {
            // The profile steps are shown only when MemoryAdvice says these modules can carry a
            // profile. Otherwise the slower speed is put down to the processor or board.
            if (MemoryAdvice.CanHaveProfile(modules))
            {
                d.Lead($"**Your RAM runs at {configured:0} MT/s but is rated {rated:0} MT/s.** A memory profile (XMP or EXPO) may be off, or the processor or board may limit it.",
                       $"**It is running below its rating: {configured:0} MT/s against {rated:0} MT/s.** A memory profile may be off, or the CPU or board may limit it.");
                d.Steps(new[]
                {
                    "Restart and open the BIOS or UEFI (usually Delete or F2 at the logo).",
                    "Find the memory profile setting, called XMP, EXPO or DOCP, and pick Profile 1 if the board offers it.",
                    "Save and restart; the Memory page should then show the rated speed."
                }, 65, "To check for a profile:");
                d.P("A memory profile is a vendor-provided overclock: it is usually stable, but it runs the memory outside the processor's official specification, which can void the warranty on some processors, so turn it off again if the PC becomes unstable or logs memory errors.", 50);
            }
            else
            {
                d.Lead($"**Your RAM runs at {configured:0} MT/s, below the module's {rated:0} MT/s rating.** The processor or board may limit it.",
                       $"**{configured:0} MT/s against a rating of {rated:0} MT/s:** the CPU or board may limit it.");
                d.P("Laptop memory and soldered memory usually have no profile setting in the BIOS, so there is normally nothing to switch on.", 55);
            }
        }
        else if (configured > 0 && rated > 0)
        {
            d.Lead($"**Your RAM runs at {configured:0} MT/s, which matches its {rated:0} MT/s rating**{(string.IsNullOrWhiteSpace(type) ? "" : " (" + type + ")")}; nothing to switch on.");
        }
        else if (configured > 0 || rated > 0)
        {
            // With only one speed reported, the larger value is the one that is non-zero, and the
            // XMP question is left open.
            d.Lead($"**Your RAM runs at {Math.Max(configured, rated):0} MT/s**{(string.IsNullOrWhiteSpace(type) ? "" : " (" + type + ")")}, but the other speed was not reported, so I cannot say whether XMP is on.");
        }

        if (!string.IsNullOrWhiteSpace(hw.ChannelHint))
            d.P($"Channels: {hw.ChannelHint} (a guess from how the modules sit, not a measurement).", 55);
        if (Regex.IsMatch(req.Normalized(), @"\b(?:channel|channels|dual|single|quad)\b")
            && Topics.Find("ram-channels") is { } topic)
            d.P(topic.Direct ?? "", 62);
        // Only the first hardware note is used, shortened to its first sentence.
        foreach (var note in (hw.Notes ?? Array.Empty<string>()).Take(1))
            d.P(Short(note), 40);
        d.P($"See each module on the {Link("modules view", "modules")}.", 25);
        d.Follow("How much RAM do I have?", "Can I upgrade my RAM?", "Is my RAM bad?");
    }

    /// <summary>
    /// Reports installed and usable RAM, the modules, free slots and the board's maximum, and
    /// explains any large gap between installed and usable.
    /// </summary>
    private static void Hardware(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var hw = f.MemHardware;
        var status = f.MemStatus;
        // Installed size is taken from the hardware facts, then the memory status, then the sum of
        // module capacities. Each source is used only when the earlier one gave no value.
        var installed = hw is null ? (long?)null : hw.InstalledBytes;
        installed ??= status?.InstalledBytes;
        installed ??= hw?.Modules?.Sum(m => m.CapacityBytes);
        // Usable size prefers a positive hardware figure. It falls back to the status total when
        // status exists, even if that total is zero, and uses the snapshot total only when status
        // is missing.
        var usable = hw is not null && hw.UsableBytes > 0 ? hw.UsableBytes : (status is not null ? status.TotalBytes : f.Hardware?.Memory?.TotalBytes ?? 0);
        if ((installed is null || installed <= 0) && usable <= 0)
        {
            d.Lead("I could not read how much RAM is installed just now.");
            d.P($"The {Link("modules view", "modules")} lists every module, its size and speed, and how many slots are free once it can read the board.", 55);
            d.Follow("Is my RAM running at its rated speed?", "Do I have enough RAM?", "Why is my RAM full?");
            return;
        }
        var mods = (hw?.Modules ?? Array.Empty<FactMemModule>()).Where(m => m.CapacityBytes > 0).ToList();
        // When installed size is unknown or not positive, the usable size stands in, so the lead
        // always has a positive number.
        var have = installed is long iv && iv > 0 ? iv : usable;
        var detail = mods.Count > 0
            ? $" in {mods.Count} {(mods.Count == 1 ? "module" : "modules")} ({string.Join(" + ", mods.Select(m => Fmt.B(m.CapacityBytes)))}{(mods.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Type))?.Type is { } ty ? " " + ty : "")})"
            : "";
        d.Lead($"**You have {Fmt.B(have)} of RAM installed{detail}.**", $"**{Fmt.B(have)} of RAM is installed{detail}.**");
        // Gaps of 256 MB or less are not mentioned. Above that, a gap that leaves at least 75%
        // usable is called normal: 15.2 GB of 16 GB is 95%, while 8 GB of 16 GB is flagged as
        // large and passed a higher number.
        if (usable > 0 && usable < have - 256L * 1024 * 1024)
        {
            d.P(usable >= have * 0.75
                    ? $"Windows can use {Fmt.B(usable)}; the other {Fmt.B(have - usable)} is reserved by hardware (firmware and integrated graphics), which is normal."
                    : $"Windows can use only {Fmt.B(usable)}; the other {Fmt.B(have - usable)} is a large gap. Check that Maximum memory is not ticked in System Configuration, Boot, Advanced options, and reseat the modules.",
                usable < have * 0.75 ? 75 : 50);
        }
        if (hw is not null && hw.SlotsTotal is int slots && slots > 0)
        {
            // Free slots are clamped at 0 in case more slots are reported used than exist.
            var free = Math.Max(0, slots - hw.SlotsUsed);
            d.P(free <= 0 ? $"**All {hw.SlotsTotal} slots are used**{(hw.MaxCapacityBytes is long max && max > 0 ? "; the board supports up to " + Fmt.B(max) : "")}, so an upgrade means replacing modules with larger ones."
                          : $"**{free} of {hw.SlotsTotal} slots {(free == 1 ? "is" : "are")} free**{(hw.MaxCapacityBytes is long cap && cap > 0 ? ", and the board supports up to " + Fmt.B(cap) : "")}, so you can add RAM without removing any.", 70);
        }
        else d.P("I could not read the slot count, so I cannot say whether there is room to add a module.", 45);
        d.P("For an upgrade, match the type (DDR4 or DDR5), add modules in pairs to keep dual channel, and check the laptop or board manual for its maximum. More RAM only helps if memory actually runs short.", 55);
        if (status is not null && status.TotalBytes > 0)
            d.P($"Right now {Fmt.Pct(100.0 * status.InUseBytes / status.TotalBytes)} is in use with {Fmt.B(status.AvailableBytes)} available.", 45);
        d.P($"See every module on the {Link("modules view", "modules")}.", 25);
        d.Follow("Do I have enough RAM?", "Is my RAM running at its rated speed?", "Why is my RAM full?");
    }

    /// <summary>
    /// Reports whether the RAM looks faulty from the Windows memory test, hardware memory errors
    /// and memory-related blue screens, and always offers to schedule a test.
    /// </summary>
    private static void Test(SkillRequest req, Draft d)
    {
        var diag = req.Facts.MemDiagnostics;
        // Memory-related stop errors are sorted newest first, so element 0 is the latest one named
        // below.
        var crashes = (diag?.BugChecks ?? Array.Empty<FactBugCheck>()).Where(b => b.MemoryRelated)
            .OrderByDescending(b => b.Utc).ToList();
        if (diag is null)
        {
            d.Lead("I could not read the memory diagnostics just now, so I cannot say whether Windows has logged memory errors.");
            d.P("To test RAM properly, run the Windows Memory Diagnostic (it restarts the PC and takes about 20 minutes), and choose the Extended test for a deeper look; some PC makers also ship a boot-time memory test in their own diagnostics. An error on any pass means a module or its settings are bad.", 60);
        }
        else
        {
            var last = diag.LastMemoryTest;
            // The verdicts are checked in order: a failed last test, then logged hardware memory
            // errors, then a passed test, then no test ever run. A failed test therefore outranks
            // everything else.
            if (last is not null && !last.Passed)
            {
                d.Lead($"**Windows' last memory test found errors ({Fmt.Ago(last.Utc, req.Now)}).**{(string.IsNullOrWhiteSpace(last.Summary) ? "" : " " + Short(last.Summary))}");
                d.P("Test one module at a time and reseat them; turn XMP or EXPO off in case the overclock is the cause. A module that still fails should be replaced.", 70);
            }
            else if (diag.WheaMemoryErrors > 0)
            {
                d.Lead($"**Windows logged {Fmt.Count(diag.WheaMemoryErrors, "hardware memory error")} in the last 90 days, which is a real warning sign.**");
                d.P("WHEA memory errors come from the hardware itself: a failing module, a loose DIMM or an unstable memory overclock. Run the memory test, reseat the modules and turn XMP or EXPO off to see whether they stop.", 70);
            }
            else if (diag.LastMemoryTest is { Passed: true } pass)
            {
                d.Lead($"**Nothing points to faulty RAM:** the Windows memory test passed {Fmt.Ago(pass.Utc, req.Now)} and no hardware memory errors are logged.");
            }
            else
            {
                d.Lead("**Nothing in the logs points to faulty RAM, but that is not proof:** the Windows memory test has never run on this PC.");
                d.P("No logged hardware errors is a good sign. If you see random crashes or corrupted files, run the test to be sure.", 55);
            }
        }
        if (crashes.Count > 0)
            d.P($"**{Fmt.Count(crashes.Count, "memory-related blue screen")}** in the last 180 days, the latest {crashes[0].Label} {Fmt.Ago(crashes[0].Utc, req.Now)}. These codes often come from bad RAM, though a driver can cause them too.", 65);
        // The explanation of how the test runs is added only when diagnostics were read and no
        // test has run, since a missing diagnostics read already explains the test above.
        if (diag is not null && diag.LastMemoryTest is null)
            d.P("The Windows Memory Diagnostic restarts the PC, runs for about 20 minutes and shows its result after sign-in.", 40);
        // The action is added on every path, including when diagnostics could not be read.
        d.Action("Schedule the Windows memory test (restarts the PC)", "memory.scheduleMemoryTest", new { }, RiskTier.Medium, req.IsElevated ? null : true);
        d.P($"Results and event history are on the {Link("diagnostics view", "diagnostics")}.", 25);
        d.Follow("What caused my blue screen?", "Is my RAM running at its rated speed?", "Do I have a memory leak?");
    }

    /// <summary>
    /// Explains standby, commit charge or compressed memory depending on the wording, then shows
    /// the current breakdown.
    /// </summary>
    private static void Standby(SkillRequest req, Draft d)
    {
        var m = req.Facts.MemStatus;
        var n = req.Normalized();
        // The alternation matches any word starting with "commit", such as "commit", "committed"
        // or "commitment".
        var committy = Regex.IsMatch(n, @"\bcommit|committed\b");
        var compressy = Regex.IsMatch(n, @"\bcompress");
        var clearAsk = Regex.IsMatch(n, @"\b(?:clear|free|flush|purge|empty|clean|drop|reset|release|reclaim)\b");

        // Commit wording wins over compression, and compression over the default standby
        // explanation. A question mentioning both commit and compression gets the commit lead.
        if (committy)
            d.Lead(m is not null && m.CommitLimitBytes > 0
                ? $"**Commit charge is how much memory Windows has promised to apps: {Fmt.B(m.CommitBytes)} of a {Fmt.B(m.CommitLimitBytes)} limit ({Fmt.Pct(m.CommitPercent)}).** The limit is RAM plus the page file."
                : "**Commit charge is how much memory Windows has promised to apps, against a limit of RAM plus the page file.**");
        else if (compressy)
            d.Lead(m is { CompressedBytes: > 0 } cm
                ? $"**{Fmt.B(cm.CompressedBytes!.Value)} of memory is compressed:** Windows shrinks rarely used pages in RAM instead of writing them to disk, which is faster and is normal."
                : "**Compressed memory is Windows shrinking rarely used pages in RAM instead of writing them to disk;** it is normal and fast.");
        else
            d.Lead(m is { StandbyBytes: > 0 } sb
                ? $"**Standby memory is a cache: {Fmt.B(sb.StandbyBytes!.Value)} of your RAM holds recently used data** that Windows can hand to an app the instant it asks."
                : "**Standby memory is a cache of recently used data** that Windows can hand to an app the instant it asks.");

        if (m is not null && m.TotalBytes > 0)
        {
            // In-use bytes always come first and available bytes always last. The other rows
            // appear whenever a value is reported, including zero, since only null is skipped.
            var rows = new List<IReadOnlyList<string>> { new[] { "In use (apps and Windows)", Fmt.B(m.InUseBytes) } };
            if (m.StandbyBytes is long sb) rows.Add(new[] { "Standby (cache)", Fmt.B(sb) });
            if (m.ModifiedBytes is long md) rows.Add(new[] { "Modified (waiting for disk)", Fmt.B(md) });
            if (m.CompressedBytes is long cp) rows.Add(new[] { "Compressed", Fmt.B(cp) });
            if (m.FreeBytes is long fr) rows.Add(new[] { "Free", Fmt.B(fr) });
            rows.Add(new[] { "Available (free + standby)", Fmt.B(m.AvailableBytes) });
            d.Tbl(new[] { "Part of memory", "Right now" }, rows, 65);
        }
        d.P("Available memory counts standby as free because Windows reclaims it on demand, which is why a nearly full bar is usually fine as long as available memory stays above a few hundred MB.", 50);
        // The advice against clearing standby is added only when the question asks to clear, free
        // or flush memory.
        if (clearAsk)
            d.P("You do not need to clear it: emptying standby only throws away data that speeds things up, and Windows refills it. Only a tool that guards against a bloated standby list on a nearly starved PC does any good.", 60);
        d.P($"The live breakdown is on the {Link("Memory page", "overview")}.", 25);
        d.Follow("Why is my RAM full?", "How big should my page file be?", "Do I have a memory leak?");
    }
}
