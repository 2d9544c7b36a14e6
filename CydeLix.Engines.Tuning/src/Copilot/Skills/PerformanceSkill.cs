/*
 * Answers "what is using my CPU, memory, disk or GPU" by turning a live snapshot and a process
 * list into a draft reply. WhatIsUsing first writes a lead and verdict from the snapshot for the
 * chosen metric, or a timeout lead when there is no snapshot. It then lists the top process groups
 * and explains any gap between their sum and the total. Last come action chips for the first group
 * that is not Protected, and follow-up questions. The Draft is the only shared state: each step
 * appends paragraphs, lists, actions and follow-ups to it.
 */
using System.Text.RegularExpressions;
using CydeLix.Core;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>"Why is my PC slow/hot/loud", in all its phrasings and question types: who is using the
/// CPU, memory, a specific item, a ranking with the remainder accounted for, or a yes/no/is-this-normal.</summary>
public sealed partial class PerformanceSkill : SkillBase
{
    /// <summary>
    /// The metric picks one of four live branches, and any value other than "cpu", "memory" or "io"
    /// takes the GPU branch. Lead is written before any list so that the headline comes first, and
    /// the ranking, chips and follow-ups are added afterwards for every metric.
    /// </summary>
    private void WhatIsUsing(SkillRequest req, Draft d, string metric)
    {
        // Every unrecognised metric is labelled GPU, which matches the GPU branch being the final
        // else below.
        var label = metric switch { "cpu" => "CPU", "memory" => "memory", "io" => "disk", _ => "GPU" };
        // A null process list becomes empty, so every count and LINQ call below works without null
        // checks.
        var procs = (req.Facts.Processes ?? []).ToList();
        var key = Key(metric);
        var deep = req.Ask.Mode == AskMode.More || req.Ask.WantsDetail;
        // Groups with a zero key are dropped before Take, so the list can hold fewer than 5 (or 10
        // when more detail is asked for) and can be empty.
        var top = GroupByName(procs).OrderByDescending(g => Key(g, metric)).Where(g => Key(g, metric) > 0).Take(deep ? 10 : 5).ToList();
        // Each entry is the largest process of the matching group in top, in the same order, so
        // biggest[0] belongs to top[0].
        var biggest = top.Select(g => g.Biggest).ToList();

        var q = req.Normalized();
        // This flag is read only in the disk branch, where it lets the reply contradict a "100 %"
        // or "always" claim that the current reading does not support.
        var claimsMaxed = Regex.IsMatch(q, @"\b100\s?%|\bmaxed|\ball the time\b|\bconstantly\b|\balways\b");
        var live = req.Facts.Snapshot;
        if (live is not null)
        {
            if (metric == "cpu" && live.Cpu is not null)
            {
                var total = live.Cpu.TotalPercent;
                var p1 = biggest.FirstOrDefault()?.Name;
                d.Lead($"**CPU is at {Fmt.Pct(total)}** right now{(p1 is null ? "" : $", and **{p1}** is the biggest consumer")}.",
                       $"{(p1 is null ? "" : $"**{p1}** leads the CPU list; ")}overall load is **{Fmt.Pct(total)}**{(live.Cpu.Name.Length > 0 ? " on the " + live.Cpu.Name.Trim() : "")}.",
                       $"Right now the processor sits at **{Fmt.Pct(total)}** with {Fmt.N(live.Cpu.Processes)} processes running.");
                // Idle needs both a low total and every leading process under 10 %: a total of 12
                // % with one process at 11 % gets neither remark.
                if (total < 15 && biggest.All(p => p.CpuPercent < 10)) d.P("That is idle territory; nothing is working hard.", 40);
                else if (total > 85) d.P("That is pegged: something is working flat out and everything else waits for it.", 70);
            }
            else if (metric == "memory" && live.Memory is not null)
            {
                // A zero total gives 0 instead of dividing by zero. For example, 12 GB used of 16
                // GB gives 75.
                var pct = live.Memory.TotalBytes > 0 ? 100.0 * live.Memory.UsedBytes / live.Memory.TotalBytes : 0;
                var top1 = top.FirstOrDefault(); var proc1 = biggest.FirstOrDefault();
                // A group with several processes shows its count, e.g. "**chrome** (14
                // processes)", so the summed figure is not read as one process.
                var topName = top1 is null ? null : top1.Count > 1 ? $"**{top1.Name}** ({top1.Count} processes)" : $"**{top1.Name}**";
                d.Lead($"**{Fmt.B(live.Memory.UsedBytes)} of {Fmt.B(live.Memory.TotalBytes)} RAM is in use ({Fmt.Pct(pct)})**{(top1 is null ? "" : $"; {topName} holds the most at {Fmt.B(top1.Memory)}")}.",
                       $"Memory is **{Fmt.Pct(pct)} used** ({Fmt.B(live.Memory.AvailableBytes)} available){(top1 is null ? "" : $", led by {topName} at {Fmt.B(top1.Memory)}")}.",
                       $"{(top1 is null ? "" : $"{topName} is the biggest memory user at {Fmt.B(top1.Memory)}; ")}in total {Fmt.B(live.Memory.UsedBytes)} of {Fmt.B(live.Memory.TotalBytes)} is in use.");
                // Bad and Warn are tested before the reassured case, so the milder reassured
                // wording appears only when the status is neither.
                var status = CheckupSkill.MemoryStatus(live.Memory);
                var reassured = CheckupSkill.MemoryTight(live.Memory);
                // This only softens the wording of the reassured and comfortable replies ("Not
                // bad…", "No, that is fine") when the user asked whether the level is acceptable;
                // it never changes which branch runs.
                var relaxedHow = Regex.IsMatch(q, @"\b(?:bad|too high|too much|is that (?:ok|okay|fine|normal|high)|thats bad|that is bad|is (?:fine|ok|okay)|what do i close|what to close|is \d+ ?% (?:bad|ok|okay|fine|normal|high|a lot)|\d+ ?% (?:is|s) fine)\b");
                if (status == DiagnosticStatus.Bad)
                {
                    // When the top process is missing or Protected, a VM host gets the wsl advice
                    // and anything else gets generic advice. Otherwise proc1 exists, so top1 does
                    // too, which is why the null-forgiving top1! holds.
                    d.P("That is memory pressure: Windows starts moving memory to disk and apps stutter. " +
                        (proc1 is null || Protected(proc1)
                            ? (proc1 is not null && IsVmHost(proc1.Name) ? $"`wsl --shutdown` (or quitting Docker Desktop) releases the {Fmt.B(proc1.MemoryBytes)} {proc1.Name} holds"
                                                                          : "Closing the biggest consumers below helps immediately")
                            : $"Closing {proc1.Name} frees {Fmt.B(top1!.Memory)} straight away") +
                        "; a restart clears anything that has leaked.", 75);
                }
                else if (status == DiagnosticStatus.Warn)
                {
                    d.P($"That is high: with only {Fmt.B(live.Memory.AvailableBytes)} to spare, Windows starts using the disk as spare memory and switching between apps gets sluggish. " +
                        (proc1 is null || Protected(proc1) ? "Closing the biggest consumer below helps straight away"
                                                            : $"Closing {proc1.Name}{(IsEditor(proc1) ? " (save your work first)" : "")} gives back {Fmt.B(top1!.Memory)}") +
                        "; if it sits here every day, more RAM is the real fix.", 88, mustKeep: true);
                }
                else if (reassured)
                {
                    d.P($"{(relaxedHow ? "Not bad, but on the high side" : "On the high side, though not starved")}: {Fmt.B(live.Memory.AvailableBytes)} to spare is enough for now, and Windows hands cached memory back on demand. " +
                        (proc1 is null || Protected(proc1) ? "Closing the biggest consumer below gives room back if you want it"
                                                            : $"Closing {proc1.Name}{(IsEditor(proc1) ? " (save your work first)" : "")} gives back {Fmt.B(top1!.Memory)} if you want more room") +
                        "; trouble starts above 85 % with the disk busy.", 80, mustKeep: true);
                }
                else
                {
                    d.P((relaxedHow ? "No, that is fine" : "Comfortable") +
                        ": Windows keeps recently used files in RAM as a cache and frees it on demand, so nothing is starved.", 35);
                }
            }
            else if (metric == "io")
            {
                // Disks are sorted by active percent, so pdisk is the busiest one and a null list
                // just leaves pdisk null.
                var disks = (live.Disks ?? []).OrderByDescending(x => x.ActivePercent).ToList();
                var pdisk = disks.FirstOrDefault();
                // This branch disputes the claim only when the user said it is maxed and the
                // busiest disk is under 60 %. At 35 % the reply calls the 100 % a burst; at 70 %
                // the plain lead runs instead.
                if (pdisk is not null && claimsMaxed && pdisk.ActivePercent < 60)
                    d.Lead($"**Right now it is only {Fmt.Pct(pdisk.ActivePercent)}**, so the 100 % comes and goes: **{Fmt.DiskLabel(pdisk.Name)}** is reading {Fmt.Rate(pdisk.ReadBytesPerSec)} and writing {Fmt.Rate(pdisk.WriteBytesPerSec)}{(biggest.FirstOrDefault() is { } src ? $", mostly **{src.Name}**" : "")}. The usual culprits for the spikes are indexing, Defender scans, a sync client and paging when memory is full.",
                           $"Not at the moment: {Fmt.DiskLabel(pdisk.Name)} sits at {Fmt.Pct(pdisk.ActivePercent)} active, so the 100 % is a burst rather than a constant; indexing, Defender, a sync client or paging are the usual bursts.");
                else
                    d.Lead(pdisk is null ? "No disk counters came back, but the process list still shows who is reading and writing."
                                         : $"**{Fmt.DiskLabel(pdisk.Name)}** is **{Fmt.Pct(pdisk.ActivePercent)} active** (reading {Fmt.Rate(pdisk.ReadBytesPerSec)}, writing {Fmt.Rate(pdisk.WriteBytesPerSec)}){(biggest.FirstOrDefault() is { } src ? $", mostly **{src.Name}**" : "")}.",
                           pdisk is null ? "Here is what the process list says about disk use."
                                         : $"Disk activity right now: {Fmt.Pct(pdisk.ActivePercent)} on **{Fmt.DiskLabel(pdisk.Name)}**{(biggest.FirstOrDefault() is { } isrc ? $", led by **{isrc.Name}**" : "")}.");
                // The per-disk list appears only with two or more disks and shows at most three.
                if (disks.Count > 1)
                    d.List(disks.Take(3).Select(x => $"**{Fmt.DiskLabel(x.Name)}** — {Fmt.Pct(x.ActivePercent)} active, {Fmt.Rate(x.ReadBytesPerSec)} read, {Fmt.Rate(x.WriteBytesPerSec)} write"), 50, 2, null, false);
                // A disk over 90 % active with read plus write under 2,000,000 bytes per second,
                // e.g. 98 % at 300 KB/s, gets the failing-drive hint; a busy disk moving 150 MB/s
                // does not.
                if (pdisk is not null && pdisk.ActivePercent > 90 && pdisk.ReadBytesPerSec + pdisk.WriteBytesPerSec < 2_000_000)
                    d.P("100 % active with almost no throughput is the signature of a struggling hard disk or a drive with errors; the SSD & HDD page shows its health.", 70);
            }
            else // gpu
            {
                // The GPU with the most total VRAM comes first, with a missing total counted as 0.
                // On a tie, names matching intel, uhd or iris sort after the others, so two GPUs
                // that both lack a memory total put the non-Intel one first.
                var gpus = (live.Gpus ?? []).OrderByDescending(x => x.MemoryTotalBytes ?? 0).ThenBy(x => Regex.IsMatch(x.Name ?? "", "intel|uhd|iris", RegexOptions.IgnoreCase) ? 1 : 0).ToArray();
                if (gpus.Length == 0)
                {
                    d.Lead("No GPU counters are available on this machine right now (the GPU Engine performance counters may be missing or the driver does not expose them).",
                           "The GPU is not reporting usage counters here, so I can only go by the process list.");
                }
                else
                {
                    var g = gpus[0];
                    var bits = new List<string>();
                    // Only the counters that are present are added, so the lead falls back to "no
                    // live counters" when all three are missing.
                    if (g.UsagePercent.HasValue) bits.Add($"**{Fmt.Pct(g.UsagePercent!.Value)} busy**");
                    if (g.MemoryUsedBytes.HasValue) bits.Add($"{Fmt.B(g.MemoryUsedBytes!.Value)}{(g.MemoryTotalBytes.HasValue ? $" of {Fmt.B(g.MemoryTotalBytes!.Value)}" : "")} VRAM used");
                    if (g.TemperatureC.HasValue) bits.Add(Fmt.Temp(g.TemperatureC!.Value));
                    d.Lead($"**{g.Name}**: {(bits.Count > 0 ? string.Join(", ", bits) : "no live counters")}{(biggest.FirstOrDefault() is { } topg ? $"; **{topg.Name}** is the main user" : "")}.",
                           $"The GPU ({g.Name}) is {(g.UsagePercent.HasValue ? $"at **{Fmt.Pct(g.UsagePercent!.Value)}**" : "reporting no usage counter")}{(biggest.FirstOrDefault() is { } gp ? $", mostly from **{gp.Name}**" : "")}.");
                    // At most one extra GPU is described: Skip(1).Take(1) ignores a third chip.
                    foreach (var g2 in gpus.Skip(1).Take(1))
                        d.P($"The second chip, {g2.Name}, drives the desktop and sits at {(g2.UsagePercent.HasValue ? Fmt.Pct(g2.UsagePercent!.Value) : "no counters")}; games should land on {g.Name}, and if one does not, Settings, System, Display, Graphics pins it there.", 45);
                    if (Regex.IsMatch(q, @"\bbottleneck|bottlenecking|holding (?:me|it) back|the limit|limiting\b"))
                    {
                        // This picks from the raw process list rather than the groups: the single
                        // process with the highest GPU share above 20 %.
                        var gGame = procs.Where(p => (p.GpuPercent ?? 0) > 20).OrderByDescending(p => p.GpuPercent).FirstOrDefault();
                        var cpuNow = live.Cpu?.TotalPercent;
                        // Because the comparison is lifted, a null usage makes `< 30` false, so
                        // with a game found and no usage counter the comparison branch still runs
                        // and reports the GPU as 0 %.
                        if (gGame is null || g.UsagePercent < 30)
                            d.P($"**I can't tell while no game is running**: the GPU is only {(g.UsagePercent.HasValue ? Fmt.Pct(g.UsagePercent!.Value) : "lightly")} busy right now, so there is nothing to compare. Launch the game, then ask again and I will compare GPU load with CPU load: a GPU near 100 % with the CPU well below it means the GPU is the limit; the other way round means the CPU is.", 95, mustKeep: true);
                        else
                            d.P($"**With {gGame.Name} running: GPU {Fmt.Pct(g.UsagePercent ?? 0)}, CPU {(cpuNow is { } ncpu ? Fmt.Pct(ncpu) : "unknown")}.** " +
                                ((g.UsagePercent ?? 0) >= 90 ? "The GPU is the limit; lower the resolution or the heaviest graphics settings."
                                 : cpuNow is { } c && c >= 85 ? "The CPU is the limit; a boost that pauses background apps and a frame cap help more than graphics settings."
                                 : "Neither is pegged, so the limit is elsewhere: a frame cap, V-Sync, the power plan or the game's own engine."), 95, mustKeep: true);
                    }
                    // Both tests are false when usage is null, so a GPU without a usage counter
                    // gets neither remark.
                    if (g.UsagePercent > 30 && biggest.Count == 0)
                        d.P("The load is not attributed to a process, which usually means the Desktop Window Manager compositing several high-refresh or HDR screens.", 55);
                    else if (g.UsagePercent is < 20)
                        d.P("That is idle territory for a GPU; the desktop compositor and a browser account for a few percent each.", 35);
                }
            }
        }
        else
        {
            // A null snapshot leaves only the process list, so the ranking below still runs but
            // every live-total note is skipped.
            d.Lead($"The live monitor did not answer within the time budget, so I can't give the exact {label} number; here is what the process list says.",
                   $"No live {label} number this time (the monitor timed out), but the process list still tells the story.");
        }

        // Break-down questions: add up the lines and say where the rest goes.
        var accounting = req.Ask.ResolvedVia == "accounting" || Regex.IsMatch(q, @"\b(?:add up|adds up|the rest|where (?:is|does) the rest|missing|unaccounted|only (?:add|sum|come)|do not match|does not match)\b");
        if (top.Count > 0)
        {
            // Despite its name, this is true when any listed app combines several processes, and
            // it only changes the header wording.
            var cpu = top.Any(g => g.Count > 1);
            var listHeader = metric == "memory"
                ? $"Top memory consumers ({(cpu ? "an app's processes added together; " : "")}each app's private memory, the figure in Task Manager's Memory column):"
                : $"Top {label} consumers{(cpu ? " (an app's processes added together, like Task Manager)" : "")}:";
            d.List(top.Select(FormatLine), 85, 3, listHeader, true);
            // ListItems receives the group names in the same order as the lines just listed.
            d.ListItems.AddRange(top.Select(g => g.Name));

            // The accounting for a shortfall.
            var rest = Math.Max(0, (live?.Cpu?.Processes ?? procs.Count) - top.Sum(g => g.Count));
            if (metric == "cpu" && live?.Cpu is not null)
            {
                var sum = top.Sum(g => g.Cpu);
                var gap = live.Cpu.TotalPercent - sum;
                // A gap of 8 points or more triggers the note without an accounting question. A 62
                // % total with the list summing to 48 % gives a 14 % gap, spread over the
                // remaining processes. The "do add up" wording under 3 points only appears when
                // accounting is asked.
                if (gap >= 8 || accounting)
                {
                    var note = gap < 3
                        ? $"{(accounting ? "**They do add up here:** " : "")}the apps above account for almost all of the {Fmt.Pct(live.Cpu.TotalPercent)}; the remaining {Fmt.N(rest)} processes share the last few percent."
                        : $"{(accounting ? $"**Fair question: the list only shows the top {top.Count}.** " : "")}{(accounting ? "They" : "The apps above")} add up to about {Fmt.Pct(sum)}; the other {Fmt.Pct(gap)} is spread over the remaining {Fmt.N(rest)} processes and Windows itself (drivers, the kernel and interrupts), none of them big enough for a line of its own. The total is also averaged over every core, so a single busy program shows as a smaller number than its own window suggests.";
                    d.P(note, accounting ? 96 : 70, mustKeep: accounting);
                }
            }
            else if (metric == "memory" && live?.Memory is { TotalBytes: > 0 } mem)
            {
                var sum = top.Sum(g => g.Memory);
                var gap = mem.UsedBytes - sum;
                // The memory note appears once the unlisted gap exceeds ShaderOptionalBytes or
                // accounting was asked. Within 256 MiB it is described as adding up; above that it
                // is attributed to other processes, Windows and the file cache.
                if (gap > ShaderOptionalBytes || accounting)
                {
                    var note = gap <= 256 * 1024 * 1024
                        ? $"{(accounting ? "**They do add up here:** " : "")}the apps above hold almost all of the {Fmt.B(mem.UsedBytes)} in use."
                        : $"{(accounting ? $"**Fair question: the list only shows the top {top.Count}.** " : "")}{(accounting ? "They" : "The apps above")} hold about {Fmt.B(sum)}; the other {Fmt.B(gap)} is spread across the remaining {Fmt.N(rest)} processes plus Windows itself, drivers, and the file cache Windows keeps in spare memory and hands back on demand.";
                    d.P(note, accounting ? 96 : 70, mustKeep: accounting);
                }
            }

            var total = metric == "memory" ? (live?.Memory?.TotalBytes ?? 0) : 0;
            var pressure = metric == "memory" && total > 0 && 100.0 * (live!.Memory!.UsedBytes) / total > 90;
            // Chips attach to the first group whose biggest process is not Protected, and
            // ResolvedProcess follows that group.
            var head1 = top.FirstOrDefault(g => !Protected(g.Biggest));
            // When every listed group is Protected, no chips are added and ResolvedProcess is left
            // as it was.
            if (head1 is not null)
            {
                d.ResolvedProcess = head1.Name;
                AddProcessChips(d, head1.Biggest, procs, metric == "memory" ? $"frees {Fmt.B(head1.Memory)}" : metric == "io" ? $"{Fmt.Rate(head1.Io)} disk" : $"{Fmt.Pct(Key(head1, metric))} {label}", metric != "gpu");
                if (IsEditor(head1.Biggest))
                    d.P($"{head1.Name} is an editor: save your work and close it from its own window to get the memory back; the End chip force-stops it and loses unsaved changes.", 62);
            }
            // This is safe because this block runs only when top has at least one group; the
            // follow-ups name this first group even when chips went to a later one.
            var dir = top[0].Biggest;
            // This is the first VM host among the per-group largest processes, not necessarily the
            // top one.
            var exe = biggest.FirstOrDefault(p => IsVmHost(p.Name));
            if (exe is not null && metric == "memory")
                d.P($"**{exe.Name}** is the WSL 2 / Docker virtual machine holding {Fmt.B(exe.MemoryBytes)}; do not end it from Task Manager, run `wsl --shutdown` (or quit Docker Desktop) to release it, and cap it with memory=8GB in %USERPROFILE%\\.wslconfig.", 70);
            if (deep && metric == "memory")
                d.P("The numbers are each process's private memory (what it holds for itself), which is what closing it gives back; Task Manager's default column adds shared pages, so its figures run a little higher.", 40);
            // For Protected or VM-host processes, the follow-up asks why it uses so much instead
            // of offering to close it.
            if (Protected(dir) || IsVmHost(dir.Name))
                d.Follow($"What is {ExeName(dir.Name)}?", $"Why is {dir.Name} using so much {label}?");
            else
                d.Follow($"What is {ExeName(dir.Name)}?", $"Can I close {dir.Name}?");
        }
        else if (procs.Count == 0)
        {
            d.P($"The process list was not available, so I can't name the culprits; the {RouteLink("Processes page", "processes")} has the live view.", 60);
        }
        else
        {
            d.P($"No process is using a noticeable amount of {label} at the moment.", 60);
        }

        AskedAbout(req, d, procs, metric);
        // The gaming boost is offered only above 85 % memory use and when a game was recognised or
        // the question mentions games, play or fps.
        if (metric == "memory" && live?.Memory is { TotalBytes: > 0 } am && 100.0 * am.UsedBytes / am.TotalBytes > 85 &&
            (req.E.Game is not null || Regex.IsMatch(q, @"\b(?:game|games|gaming|play|playing|fps)\b")))
            d.Action("Pause background apps to free memory (gaming boost, reversible)", "gaming.boost", new { profileId = "competitive" });
        // At most one resource aside is added: the first of cpu, memory, disk or gpu that the
        // request names.
        foreach (var res in req.E.Resources.Where(r => r is "cpu" or "memory" or "disk" or "gpu").Take(1)) AddResourceAside(req, d, res);
        // A CPU question is steered to RAM next; every other metric is steered to CPU.
        d.Follow("Is my PC healthy?", metric == "cpu" ? "What is eating my RAM?" : "What is using my CPU?");
    }
}
