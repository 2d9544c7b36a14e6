/*
 * Builds short answers about resource use. AskedAbout takes the process names the request matched,
 * finds running processes with those names, and sums their memory and CPU. It grades each name
 * against thresholds for the metric and adds one paragraph listing all the names. AddResourceAside
 * adds a single system-wide line for one resource from the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

public sealed partial class PerformanceSkill : SkillBase
{
    /// <summary>
    /// The metric "io" becomes "disk"; any other value is returned unchanged.
    /// </summary>
    static string MetricName(string metric) =>
        metric == "io" ? "disk" : metric;

    static void AskedAbout(SkillRequest req, Draft d,
        List<FactProcess> procs, string metric)
    {
        // Only names matched through these kinds count. Names that differ only in case collapse to
        // one, and at most the first four are kept.
        var names = req.E.Processes
            .Where(p => p.Via is "exe" or "alias" or "live" or "live-fuzzy"
                or "phrase")
            .Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4).ToList();
        if (names.Count == 0) return;

        // When the total memory is unknown, share stays 0, so a memory verdict falls to "not the
        // problem".
        var total = req.Facts.Snapshot?.Memory?.TotalBytes ?? 0;
        var lines = new List<string>();
        foreach (var name in names)
        {
            var norm = Gaming.ProcessGuard.Normalize(name);
            // A query for "vmmem" also matches any VM host process, and all matches are summed
            // together.
            var matches = procs.Where(p =>
                Gaming.ProcessGuard.Normalize(p.Name)
                    .Equals(norm, StringComparison.OrdinalIgnoreCase)
                || (norm.Equals("vmmem", StringComparison.OrdinalIgnoreCase)
                    && IsVmHost(p.Name))).ToList();
            if (matches.Count == 0)
            {
                lines.Add($"**{ExeName(name)}**: not running"
                    + (IsVmHost(norm) ? ", so WSL and Docker are idle" : "") + ".");
                continue;
            }
            var mem = matches.Sum(p => p.MemoryBytes);
            var cpu = matches.Sum(p => p.CpuPercent);
            var share = total > 0 ? 100.0 * mem / total : 0;
            // Memory is graded by its share of total memory, and other metrics by summed CPU
            // percent. For example, 1.2 GB of 16 GB is 7.5%, which gives "noticeable but not the
            // problem".
            var verdict = metric == "memory"
                ? (share >= 8 ? "a real share" : share >= 3 ? "noticeable but not the problem" : "not the problem")
                : (cpu >= 15 ? "a real share" : cpu >= 5 ? "noticeable but not the problem" : "not the problem");
            lines.Add($"**{ExeName(matches[0].Name)}**: "
                + (matches.Count > 1 ? $"{matches.Count} processes, " : "")
                + $"{Fmt.B(mem)} and {Fmt.Pct(cpu)} CPU, {verdict}.");
        }
        d.P("You asked about: " + string.Join(" ", lines), 78, true);
    }

    static void AddResourceAside(SkillRequest req, Draft d, string resource)
    {
        var s = req.Facts.Snapshot; if (s == null) return;
        // The GPU line uses the GPU with the most memory, counting a null total as 0, and only
        // when that GPU reports usage. The disk line shows the busiest disk. An unknown resource
        // or missing data gives null, so nothing is added.
        string? line = resource switch
        {
            "memory" when s.Memory is { TotalBytes: > 0 } m =>
                $"Memory: {Fmt.B(m.UsedBytes)} of {Fmt.B(m.TotalBytes)} used " +
                $"({Fmt.Pct(100.0 * m.UsedBytes / m.TotalBytes)}).",
            "cpu" when s.Cpu is not null =>
                "CPU: " + Fmt.Pct(s.Cpu.TotalPercent) + " overall.",
            "gpu" when s.Gpus is { Length: > 0 } gpus &&
                       gpus.OrderByDescending(x => x.MemoryTotalBytes ?? 0)
                           .First() is { UsagePercent: { } u } g =>
                $"GPU: {Fmt.Pct(u)} on {g.Name}.",
            "disk" when s.Disks is { Length: > 0 } disks =>
                "Disk: " + Fmt.Pct(disks.Max(x => x.ActivePercent)) + " active at most.",
            _ => null
        };
        if (line != null) d.P(line, 45, false);
    }
}
