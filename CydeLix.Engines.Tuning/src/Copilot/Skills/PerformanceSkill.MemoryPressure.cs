/*
 * Answers questions about whether a PC has enough RAM or is paging. A requested size taken from
 * the question (req.E.Bytes) is judged against fixed GB bands and then compared with this
 * machine's installed memory. Without such a size, the live snapshot's used percentage sets a
 * verdict of short, close to the limit, or fine. That verdict decides the lead text, the follow-up
 * advice and whether to offer ending a process or a gaming boost. The three processes holding the
 * most memory feed the explanations, the list items and the end-process candidate.
 */
using System.Text.RegularExpressions;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

public sealed partial class PerformanceSkill : SkillBase
{
    private void MemoryPressure(SkillRequest req, Draft d)
    {
        // Maps a byte count to a one-line judgement using binary gigabytes (bytes / 2^30). Each
        // band's upper bound is exclusive, so exactly 12 GB falls in the 12–24 band. For example,
        // 16 GiB gives gb = 16, which lands in the third band, and forGames picks the wording
        // there.
        string Verdict(long bytes, bool forGames)
        {
            double gb = bytes / 1073741824.0;
            if (gb < 8)
            {
                return "below the floor: Windows 11 itself wants 8 GB, and anything less pages constantly";
            }

            if (gb < 12)
            {
                return "the floor: enough for Windows and a browser, tight for games or many apps at once";
            }

            if (gb < 24)
            {
                return forGames
                    ? "enough for most games, though a few recent titles list 32 GB"
                    : "comfortable for everyday use and most games";
            }

            if (gb < 48)
            {
                return forGames
                    ? "plenty for any current game"
                    : "plenty: it suits video editing, virtual machines and heavy multitasking";
            }

            return "far more than everyday use or gaming needs; it only pays off for large video projects, VMs or data work";
        }

        CopilotFacts f = req.Facts;
        FactMemory? mem = f.Snapshot?.Memory;
        FactHardwareMemory? hwMem = f.Hardware?.Memory;
        string text = req.Normalized();

        // A size counts as the user's question only if it lies between 2 GiB and 512 GiB
        // inclusive. A null or out-of-range value, such as 1 GiB, leaves needed null and sends the
        // request to the live-measurement path below.
        long? needed = req.E.Bytes is >= 2L * 1024 * 1024 * 1024 and <= 512L * 1024 * 1024 * 1024
            ? req.E.Bytes
            : null;
        // Either a recognised game entity or any of these whole words in the normalised text
        // counts as gaming. This includes the bare word "play".
        bool forGames = req.E.Game != null || Regex.IsMatch(text, @"\b(?:gaming|games|game|play|fps)\b");
        bool asksPaging = Regex.IsMatch(text, @"\b(?:paging|swapping|pagefile|page file|commit|virtual memory|thrashing)\b");
        // The installed size prefers the live snapshot total when it is positive and otherwise
        // falls back to the hardware inventory. So owned can be known even when the snapshot is
        // missing.
        long? installed = mem is { TotalBytes: > 0 } ? mem.TotalBytes : hwMem?.TotalBytes;
        // A null process list becomes an empty list. At most the three largest consumers by
        // MemoryBytes are kept, and biggest[0] is the largest.
        List<FactProcess> biggest = (f.Processes ?? [])
            .OrderByDescending(p => p.MemoryBytes)
            .Take(3)
            .ToList();

        // Size-question path: it judges the asked-for amount first and then relates it to this PC.
        // It returns early, so none of the live verdict logic or actions below run.
        if (needed is long need)
        {
            d.Lead(
                $"**{Fmt.B(need)} is {Verdict(need, forGames)}.** The short scale: 8 GB is the minimum, 16 GB is comfortable for everyday use and most games, 32 GB for heavy games, video editing and virtual machines.",
                Fmt.B(need) + ": " + Verdict(need, forGames) + ". As a rule 8 GB is the floor, 16 GB comfortable, 32 GB roomy.");
            if (installed is long owned)
            {
                // Live usage is only quoted when the snapshot has a positive total. In that case
                // owned came from the snapshot too, so the percentage and the size refer to the
                // same reading.
                if (mem is { TotalBytes: > 0 })
                {
                    double pct = 100.0 * mem.UsedBytes / mem.TotalBytes;
                    // When the installed amount is within ShaderOptionalBytes of the asked size,
                    // the two are treated as the same. The "is not your question" clause is then
                    // dropped from the sentence.
                    bool alreadyAnswered = Math.Abs(owned - need) < ShaderOptionalBytes;
                    d.P(
                        $"This PC has **{Fmt.B(owned)}**{(alreadyAnswered ? "" : ", so " + Fmt.B(need) + " is not your question")}: right now {Fmt.Pct(pct)} is in use{(biggest.Count > 0 ? ", mostly because **" + biggest[0].Name + "** holds " + Fmt.B(biggest[0].MemoryBytes) : "")}.",
                        priority: 85);
                    if (pct > 90)
                    {
                        // Above 90 % use, the advice depends on whether the top consumer passes
                        // IsVmHost. If it does, shutting that VM down is recommended instead of an
                        // upgrade.
                        d.P(biggest.Count > 0 && IsVmHost(biggest[0].Name)
                            ? "`wsl --shutdown` (or quitting Docker Desktop) releases what " + biggest[0].Name + " holds; that is the lever, not a RAM upgrade."
                            : "Closing the biggest consumers helps today; if it sits above 90 % every day, more RAM is the fix.",
                            priority: 65);
                    }
                }
                else
                {
                    d.P("This PC has **" + Fmt.B(owned) + "** installed.", priority: 80);
                }
            }

            if (hwMem is { Slots: > 0 })
            {
                d.P("The board reports " + Fmt.Count(hwMem.Slots!.Value, "memory slot")
                    + (hwMem.SpeedMhz is double mhz ? $" at {mhz:0} MHz" : "")
                    + "; a matching second stick is the cheapest upgrade if you ever need one.",
                    priority: 40);
            }

            d.Source("Support guide: RAM upgrade advice");
            d.Follow("What is eating my RAM?", "Do I need more memory?", "Is my PC healthy?");
            return;
        }

        // No memory numbers collected in this attempt: rule of thumb, honestly
        if (mem is not { TotalBytes: > 0 })
        {
            d.Lead(
                "I could not read memory numbers just now, so here is the rule of thumb.",
                "No live memory reading this time; the rule of thumb still applies.");
            d.P("16 GB covers everyday use and most games; 32 GB suits video editing, virtual machines and heavy multitasking; 8 GB is where Windows 11 struggles. Used memory above 90 % with a busy disk means the PC is short.",
                priority: 70);
            d.Follow("What is eating my RAM?", "Is my PC healthy?");
            return;
        }

        double usedPct = 100.0 * mem.UsedBytes / mem.TotalBytes;
        string size = Fmt.B(mem.TotalBytes);
        // Counts as paging when committed memory exceeds physical RAM and a commit limit was
        // reported. For example, 20 GB committed against 16 GB installed is paging.
        bool paging = mem.CommitLimitBytes > 0 && mem.CommitBytes > mem.TotalBytes;
        // Thresholds are strict: above 92 % is short, above 80 % is close to the limit. So 85 %
        // gives "close to the limit", and exactly 92 % is still "close to the limit".
        string verdict = usedPct > 92 ? "short" : usedPct > 80 ? "close to the limit" : "fine";

        if (asksPaging)
        {
            // For paging questions, the answer is yes when either commit exceeds RAM or usage is
            // above 92 %. The same condition picks both lead strings and the follow-up paragraph.
            d.Lead(
                paging || usedPct > 92
                    ? $"**Yes, you are paging.** Windows has promised out {Fmt.B(mem.CommitBytes)} against {size} of physical memory ({Fmt.Pct(usedPct)} in use), so part of that lives on the disk right now."
                    : $"**Not really.** {Fmt.B(mem.CommitBytes)} is promised out against {size} of physical memory and {Fmt.Pct(usedPct)} is actually in use, so the pagefile is mostly a reservation, not traffic.",
                paging || usedPct > 92
                    ? "Yes: reserved memory (" + Fmt.B(mem.CommitBytes) + ") is above the " + size + " installed, which means the pagefile is carrying real load."
                    : "No: " + Fmt.Pct(usedPct) + " of " + size + " is in use, and the pagefile is only a safety reservation at that level.");
            d.P(paging || usedPct > 92
                ? "The tell is a busy disk while memory sits above 90 %: apps stall for a second when you switch to them. Closing the biggest consumers helps now; more RAM is the fix if this is the normal state."
                : "Paging becomes a problem only when the disk is busy while memory is above 90 %; a large reservation alone costs nothing.",
                priority: 65);
        }
        else
        {
            d.Lead(
                verdict == "fine"
                    ? $"**Yes, {size} is enough** for what you are doing: {Fmt.Pct(usedPct)} in use, {Fmt.B(mem.AvailableBytes)} available."
                    : verdict == "short"
                        ? $"**Not quite**: {Fmt.Pct(usedPct)} of {size} is in use with {Fmt.B(mem.AvailableBytes)} left, so Windows is moving memory to disk."
                        : $"**Borderline**: {Fmt.Pct(usedPct)} of {size} is in use right now, with {Fmt.B(mem.AvailableBytes)} available.",
                $"{size} installed, **{Fmt.Pct(usedPct)} used**, {Fmt.B(mem.AvailableBytes)} available: that is {verdict}.");
        }

        if (biggest.Count > 0)
        {
            d.P("Biggest users: " + string.Join(", ", biggest.Select(p => "**" + p.Name + "** " + Fmt.B(p.MemoryBytes))) + ".",
                priority: 60);
            // The same three process names are also exposed as list items next to the prose.
            d.ListItems.AddRange(biggest.Select(p => p.Name));
        }

        // The VM advice is added whatever the verdict, as long as the top consumer is a VM host.
        if (biggest.Count > 0 && IsVmHost(biggest[0].Name))
        {
            d.P($"**{biggest[0].Name}** is the WSL 2 / Docker virtual machine; `wsl --shutdown` (or quitting Docker Desktop) gives that {Fmt.B(biggest[0].MemoryBytes)} back without touching anything else.",
                priority: 70);
        }

        if (hwMem is { Slots: > 0 })
        {
            d.P("The board reports " + Fmt.Count(hwMem.Slots!.Value, "memory slot")
                + (hwMem.SpeedMhz is double mhz ? $" at {mhz:0} MHz" : "")
                + "; a matching second stick is the cheapest upgrade when it is needed.",
                priority: 45);
        }

        // Paging questions already received their advice paragraph above, so the verdict-based
        // advice is only added for other questions.
        if (!asksPaging)
        {
            d.P(verdict switch
            {
                "short" => "Closing the biggest consumers helps today; if this is the normal state of the machine, more RAM is the upgrade that pays off, not more cleaning.",
                "close to the limit" => "Keep an eye on it during your heaviest work; if it sits above 90 % with the disk busy, more RAM is the fix.",
                _ => "No upgrade needed for now; if you plan video editing or virtual machines, 32 GB is the comfortable target.",
            }, priority: 65);
        }

        // One-click assists: end the top consumer, pause background apps
        FactProcess? target = biggest.FirstOrDefault(p => !Protected(p) && !IsVmHost(p.Name)
            && p.MemoryBytes >= mem.TotalBytes * 0.10);
        // The end-process candidate is the first of the top three that is neither protected nor a
        // VM host and holds at least 10 % of total RAM. On 16 GiB that means about 1.6 GiB or
        // more. It is offered only when the verdict is not fine.
        if (verdict != "fine" && target is not null)
        {
            d.Action(
                EndLabel(target, biggest, "frees " + Fmt.B(target.MemoryBytes)),
                "monitor.processAction",
                ProcessActionParams(target, "kill"),
                RiskTier.Medium);
        }

        // The reversible background-pause action needs both memory pressure and a gaming context.
        // It uses the fixed "competitive" profile.
        if (verdict != "fine" && forGames)
        {
            d.Action("Pause background apps to free memory (gaming boost, reversible)",
                "gaming.boost",
                new { profileId = "competitive" },
                RiskTier.Low);
        }

        d.Follow("What is eating my RAM?", "Is my PC healthy?", "What starts with Windows?");
    }
}
