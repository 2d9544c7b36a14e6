/*
 * Answers a "my PC is slow" request from the live snapshot and the gathered facts. Each
 * measurement is sorted into a likely cause, a busy-but-inconclusive note, or a ruled-out item.
 * The reply shape then depends on whether steps were asked for, how many causes were found, and
 * whether the user asked what to fix first. After the text it attaches a chip for the heaviest
 * process, a checkup action, an optional startup-disable action, clean actions and follow-up
 * questions.
 */
using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

public sealed partial class PerformanceSkill : SkillBase
{
    /// <summary>
    /// Fills d in place. The checks run in a fixed order (CPU, memory, disk, heat, free space,
    /// startup, uptime), so causes[0] is always the earliest one that triggered, and every reply
    /// branch leads with it.
    /// </summary>
    private void SlowPc(SkillRequest req, Draft d)
    {
        var facts = req.Facts;
        var snap = facts.Snapshot;
        // star is the short noun used in "X first, then Y" wording; line is the full sentence
        // shown to the user.
        var causes = new List<(string star, string line)>();     // why the PC feels slow
        var clear = new List<string>();                          // NOT the bottleneck
        var middling = new List<string>();                       // busy but not conclusive; mentioned on the no-cause path
        // What was looked at and found not to be the bottleneck, said after a cause is named.
        string RuledOutNote() => clear.Count == 0 ? "" : "Ruled out: " + string.Join(", ", clear) + ".";

        // ----- 1. live observations -------------------------------------------------------
        if (snap?.Cpu != null && snap.Cpu.TotalPercent > 80)
        {
            // Takes the single top CPU process but names it only above 5 percent, so a total of 92
            // percent spread thinly with a top process at 3 percent gives no name.
            var hog = (facts.Processes ?? []).OrderByDescending(p => p.CpuPercent).FirstOrDefault();
            causes.Add(("the CPU", $"CPU is at {Fmt.Pct(snap.Cpu.TotalPercent)}" +
                (hog != null && hog.CpuPercent > 5 ? $", mostly **{hog.Name}**" : "")));
        }
        else if (snap?.Cpu != null && snap.Cpu.TotalPercent >= 40)
            middling.Add($"CPU load {Fmt.Pct(snap.Cpu.TotalPercent)} (busy but not pegged; nothing is stuck at full)");
        else if (snap?.Cpu != null) clear.Add($"CPU load {Fmt.Pct(snap.Cpu.TotalPercent)}");

        FactProcess memHog = null;
        var mem = snap?.Memory;
        if (mem != null && mem.TotalBytes > 0)
        {
            // Used only in the tight and ruled-out wording; for example, 12 GB used of 16 GB gives
            // 75.
            var pct = 100.0 * mem.UsedBytes / mem.TotalBytes;
            var status = CheckupSkill.MemoryStatus(mem);
            // Groups processes by name and picks the group with the largest Memory. Its Biggest
            // member becomes memHog, which is reused later for the close-programs step and the
            // memory chip.
            var biggest = GroupByName(facts.Processes ?? []).OrderByDescending(g => g.Memory).ToList().FirstOrDefault();
            memHog = biggest?.Biggest;
            // Any status other than Good makes memory a cause. MemoryTight is checked only when
            // the status is Good, and then memory is only noted as middling.
            if (status != DiagnosticStatus.Good)
            {
                causes.Add(("memory", $"memory is nearly full: {Fmt.B(mem.UsedBytes)} of {Fmt.B(mem.TotalBytes)} in use, only {Fmt.B(mem.AvailableBytes)} to spare" +
                    (biggest != null ? $"; **{biggest.Name}**{(biggest.Count > 1 ? $" ({biggest.Count} processes)" : "")} alone holds {Fmt.B(biggest.Memory)}" : "")));
            }
            else if (CheckupSkill.MemoryTight(mem))
            {
                middling.Add($"memory {Fmt.Pct(pct)} (on the high side, {Fmt.B(mem.AvailableBytes)} to spare" +
                    (biggest != null && !Protected(biggest.Biggest) ? $"; **{biggest.Name}** holds {Fmt.B(biggest.Memory)}" : "") + ")");
            }
            else clear.Add($"memory {Fmt.Pct(pct)}");
        }

        // Only the first disk above 85 percent active is reported, even if several are. With no
        // disks listed, the disk is neither a cause nor ruled out.
        var busyDisk = (snap?.Disks ?? []).FirstOrDefault(x => x.ActivePercent > 85);
        if (busyDisk != null) causes.Add(("the disk", $"{Fmt.DiskLabel(busyDisk.Name)} at {Fmt.Pct(busyDisk.ActivePercent)} active"));
        else if ((snap?.Disks?.Length ?? 0) > 0) clear.Add("disk idle");

        // When several sensors exceed 88 °C, the first one in list order is the one named.
        var hottest = (snap?.Temps ?? []).Where(t => t.Celsius > 88).ToList();
        if (hottest.Count > 0) causes.Add(("heat", $"{hottest[0].Sensor} at {Fmt.Temp(hottest[0].Celsius)} (throttling territory)"));

        var sys = facts.SystemDrive;
        if (sys != null && Fmt.IsLowOnSpace(sys))
            causes.Add(("free space", $"{DriveLabel(sys)} is nearly full, with only {Fmt.B(sys.FreeBytes)} free " +
                $"({Fmt.PctFree(100.0 * sys.FreeBytes / sys.TotalBytes)}); a drive that full makes Windows slower to update and " +
                "leaves it little free disk to use as overflow memory"));

        // Three or more enabled high-impact startup entries make a cause. The same count also
        // gates the quickWin action further down.
        var bootHeavy = (facts.Startup ?? []).Count(s => s.Enabled && s.Impact == "high");
        if (bootHeavy >= 3) causes.Add(("startup", $"{bootHeavy} high-impact programs starting with Windows"));

        // Ten days is 864,000,000 ms. Dividing by 3.6e6 (ms per hour) and then by 24 gives days,
        // so 1,036,800,000 ms displays as 12.
        if (snap != null && snap.UptimeMs > 10L * 24 * 3600 * 1000) causes.Add(("the uptime", $"{snap.UptimeMs / 3.6e6 / 24:0} days since the last restart"));

        // Matches phrasings such as "which first", "what should i fix first", or "disk or memory".
        // It only matters when at least two causes were found and no steps were requested.
        var wantsOrder = Regex.IsMatch(SkillRequestExtensions.Normalized(req),
            @"\b(?:which|what) (?:one |do i |should i |to )?(?:first|fix first)\b|\bfirst i fix\b|\bfix first\b|" +
            @"\b(?:disk|memory|ram|space) or (?:the )?(?:disk|memory|ram|space)\b");
        var lead = "";
        // A request for steps or for what to do takes this branch regardless of how many causes
        // exist; the causes only supply the closing "Why" line.
        if (req.Ask.WantsSteps || req.Ask.Mode == AskMode.WhatToDo)
        {
            // Without a clean analysis the plan has two cleaning steps (analyze, then clean); with
            // one it has a single step quoting the safe-junk size.
            var cleanBytes = SafeJunk(facts.Clean).bytes;
            var fixes = new List<string>();
            fixes.Add(facts.Clean == null
                ? "Press **Analyze junk** below. It only looks and counts (about a minute); nothing is removed."
                : $"Press **Clean {Fmt.B(cleanBytes)} of safe junk** below. Those files go to the vault for 30 days, so it can be undone.");
            if (facts.Clean == null)
                fixes.Add("When it finishes, press **Clean**. Only temporary files go, and they wait in the vault for 30 days, so it can be undone.");
            // The close-programs step needs memory that is not Good and a hog that is not
            // Protected, so a busy system process is never suggested for closing.
            if (memHog != null && !Protected(memHog) && snap?.Memory is { } freeMem && CheckupSkill.MemoryStatus(freeMem) != DiagnosticStatus.Good)
                fixes.Add($"Close programs you are not using{(IsEditor(memHog) ? " (save first)" : "")}: **{memHog.Name}** is holding " +
                    $"{Fmt.B(GroupByName(facts.Processes!).First(g => g.Biggest == memHog).Memory)} right now. Nothing is uninstalled.");
            // Picks the enabled, toggleable, high-impact entry with the highest ImpactScore whose
            // suggestion is not "keep".
            var offending = (facts.Startup ?? []).Where(i => i.Enabled && i.Impact == "high" && i.CanToggle
                && i.Suggestion?.Action != "keep").OrderByDescending(i => i.ImpactScore).FirstOrDefault();
            if (offending != null) fixes.Add($"Stop **{offending.Name}** starting with Windows (button below). The program still opens normally when you want it; it just does not start itself at sign-in. Reversible.");
            // The restart step cites the uptime past 7 days, a lower bar than the 10 days that
            // make uptime a cause.
            if (snap is { UptimeMs: > 7L * 24 * 3600 * 1000 }) fixes.Add($"Restart the PC: it has been on for {snap.UptimeMs / 3.6e6 / 24:0} days, and a restart clears leaked memory and finishes updates.");
            else fixes.Add("Restart the PC once a week: it clears leaked memory and finishes pending updates. Nothing else changes.");
            fixes.Add("Run the checkup (button below) to see everything at once: space, junk, startup, memory, temperatures. It only reads.");
            // fixes.Count is read after every step is added, so the stated step count matches the
            // list.
            d.Lead($"{lead}Here is the plan, {fixes.Count} steps in order; each one is safe and says what it changes.",
                   "In order, simplest first:");
            d.Steps(fixes, 90);
            if (offending != null)
                d.Action($"Disable {offending.Name} at startup", "startup.setEnabled",
                    new { id = offending.Id, enabled = false }, RiskTier.Low, NeedsAdmin(offending, req));
            if (causes.Count > 0) d.P("Why: " + causes[0].line + ".", 60);
            d.Detail = true;
        }
        else if (causes.Count == 0)
        {
            // Without a snapshot the reply admits it has no live data. Otherwise it quotes the
            // ruled-out items followed by the middling ones as evidence that nothing is pegged.
            d.Lead($"{lead}" + (snap == null
                ? "I could not read the live numbers, so let me point you at the usual suspects."
                : $"The live numbers look calm ({string.Join(", ", clear.Concat(middling))}), so the slowness is not a runaway process right now."),
                   snap == null ? "Without live data I can only give you the checklist." : "Nothing is pegged at the moment; the cause is more likely startup load, disk health or the drive being full.");
            d.Steps(["Run the checkup for the full picture (space, junk, startup, memory, temperatures).",
                     "Trim the startup list; every autostart app costs memory forever.",
                     "Restart if it has been more than a week.",
                     "If it is slow only at boot or only in games, tell me and I will dig into that."], 70);
        }
        else if (causes.Count == 1)
        {
            d.Lead($"{lead}The likely reason it feels slow: {causes[0].line}.",
                   $"Most likely cause: {causes[0].line}.", $"What stands out: {causes[0].line}.");
            // RuledOutNote returns an empty string when nothing was ruled out, so no paragraph is
            // added.
            var note = RuledOutNote();
            if (!string.IsNullOrEmpty(note)) d.P(note, 35);
            if (!req.Context.CheckupRan)
                d.P("A quick checkup (it only reads) will show the rest: junk, startup, memory and temperatures in one pass.", 45);
        }
        else if (wantsOrder && causes.Count >= 2)
        {
            var (first, firstLine) = causes[0];
            // Capitalizes the star, so ("the disk", …) followed by memory reads "**The disk
            // first**, then memory: …".
            d.Lead($"**{char.ToUpperInvariant(first[0])}{first[1..]} first**, then {causes[1].star}: {firstLine}.",
                   $"Start with {first}: {firstLine}; {causes[1].star} comes second.");
            d.List(causes.Skip(1).Select(c => c.line), 85, 1, heading: "After that:");
            var note = RuledOutNote();
            if (!string.IsNullOrEmpty(note)) d.P(note, 35);
        }
        else
        {
            // Words spells out the cause count for the opening, and the remaining causes follow as
            // a list.
            d.Lead($"{lead}" + Words(causes.Count) + $" likely {Fmt.Plural(causes.Count, "cause", "causes")}. First, {causes[0].line}.",
                   $"{lead}Something concrete stands out: {causes[0].line}; the rest is below.");
            d.List(causes.Skip(1).Select(c => c.line), 85, 1, heading: causes.Count == 2 ? "The other one:" : "The others, weaker:");
            var note = RuledOutNote();
            if (!string.IsNullOrEmpty(note)) d.P(note, 35);
        }

        // A process is picked only above 25 percent CPU and only if it is not Protected and not a
        // VM host. It takes precedence over the memory chip.
        var cpuHog = (facts.Processes ?? []).Where(p => !Protected(p) && !IsVmHost(p.Name) && p.CpuPercent > 25)
            .OrderByDescending(p => p.CpuPercent).FirstOrDefault();
        if (cpuHog != null)
        {
            AddProcessChips(d, cpuHog, facts.Processes, Fmt.Pct(cpuHog.CpuPercent) + " CPU");
            d.ResolvedProcess = cpuHog.Name;
        }
        else if (memHog != null && !Protected(memHog) && !IsVmHost(memHog.Name)
                 && snap?.Memory is { } m && CheckupSkill.MemoryStatus(m) != DiagnosticStatus.Good
                 && GroupByName(facts.Processes!).First(g => g.Biggest == memHog) is { } hogGroup && hogGroup.Memory >= m.TotalBytes * 0.08)
        {
            AddProcessChips(d, memHog, facts.Processes, "frees " + Fmt.B(hogGroup.Memory), true);
            d.ResolvedProcess = memHog.Name;
        }
        d.Action("Run a full checkup", "copilot.checkup", new { });
        // Offered only when the startup cause triggered, and only for an entry whose suggestion is
        // explicitly "disable".
        var quickWin = bootHeavy >= 3
            ? (facts.Startup ?? []).Where(i => i.Enabled && i.CanToggle && i.Suggestion?.Action == "disable")
                                  .OrderByDescending(i => i.ImpactScore).FirstOrDefault()
            : null;
        if (quickWin != null) d.Action($"Disable {quickWin.Name} at startup", "startup.setEnabled",
            new { id = quickWin.Id, enabled = false }, RiskTier.Low, NeedsAdmin(quickWin, req));
        // The flag tells AddCleanActions that no clean analysis exists yet.
        AddCleanActions(req, d, facts.Clean == null);
        d.Follow("What is using my CPU?", "Why does my PC take so long to start?", "Is my PC healthy?");
    }
}
