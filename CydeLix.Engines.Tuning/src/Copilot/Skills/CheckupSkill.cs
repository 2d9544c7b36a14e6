/*
 * Builds a whole-machine checkup answer from the facts attached to a request. Nine numbered
 * sections (disk space with shader caches and other drives, junk, duplicates, startup, memory,
 * CPU, temperatures, restore points with the vault, and uptime with TRIM) each grade their area
 * and add a card to the draft; most fall back to an Info card when their facts are missing. A
 * finding that needs attention also adds a ranked issue with a title, a reason and an optional
 * action, while a healthy area adds a short "win" phrase. Once every section has run, the issues
 * are sorted by rank and turned into the lead line, a bullet list, a numbered plan and up to three
 * action buttons, topped up from stored recommendations.
 */
using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot.Understanding;
using CydeLix.Engines.Tuning.Gaming;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>
/// One pain word becomes the full picture: space, junk, startup, memory, CPU, temperatures and the
/// safety net, each graded against what would actually slow a PC down, then reconciled into a prioritised
/// plan.
/// </summary>
public sealed class CheckupSkill : SkillBase
{
    /// <summary>
    /// Only the exact id "checkup.run" is handled; string equality here is ordinal and
    /// case-sensitive.
    /// </summary>
    public override bool Handles(string intentId)
        => intentId == "checkup.run";

    /// <summary>
    /// Nothing is awaited: the draft is built synchronously on the caller's thread and wrapped in a
    /// completed task, so the cancellation token is never consulted.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
        => Task.FromResult(Build(req));

    /// <summary>Knowledge intents that explain each checkup finding.</summary>
    public static string? IntentFor(string key) => key.ToLowerInvariant() switch
    {
        "space" or "space-other" => "storage.whyFilling",
        "memory" => "perf.memory",
        "junk" => "cleaner.whatCanIClean",
        "startup" => "startup.disable",
        "cpu" => "perf.cpu",
        "temperature" => "perf.thermal",
        "safety" => "safety.restorePoints",
        "duplicates" => "duplicates.find",
        "uptime" => "perf.slowPc",
        "trim" => "knowledge.ssd-health-trim",
        _ => null
    };

    /// <summary>Exposed for tests: how memory use grades on the checkup's status scale.</summary>
    public static DiagnosticStatus MemoryStatus(FactMemory m)
    {
        // A zero or negative total means there is no usable reading, so the grade is a neutral
        // Info instead of a division by zero.
        if (m.TotalBytes <= 0) return DiagnosticStatus.Info;
        // Math.Round uses its default round-half-to-even rule, so 92.5 % becomes 92 and stays
        // below the Bad cut unless free memory is also short.
        var pct = Math.Round(100.0 * m.UsedBytes / m.TotalBytes);
        // Available memory in GiB (1,073,741,824 bytes each), compared against the 1.5 and 2.5 GiB
        // cuts.
        var avail = m.AvailableBytes / 1_073_741_824.0;
        // Either test alone can trip a grade. For example, 16 GiB with 14 GiB used and 2 GiB
        // available gives 88 %, which is Warn on both tests; 64 GiB at 98 % used is Bad on the
        // percentage even with 1.5 GiB available.
        return pct >= 93 || avail < 1.5 ? DiagnosticStatus.Bad
             : pct >= 85 || avail < 2.5 ? DiagnosticStatus.Warn
             : DiagnosticStatus.Good;
    }

    /// <summary>
    /// A softer tier inside Good: true when use is 78 % or more or less than 3.5 GiB is available.
    /// For example, 16 GiB at 80 % used with 3.2 GiB available grades Good but counts as tight.
    /// </summary>
    public static bool MemoryTight(FactMemory m)
    {
        // Warn and Bad never count as tight, so the card cannot carry both a warning and the
        // milder "on the high side" note.
        if (m.TotalBytes <= 0 || MemoryStatus(m) != DiagnosticStatus.Good) return false;
        var pct = Math.Round(100.0 * m.UsedBytes / m.TotalBytes);
        var avail = m.AvailableBytes / 1_073_741_824.0;
        return pct >= 78 || avail < 3.5;
    }

    private static bool IsEditor(string name)
        => Knowledge.ProcessKnowledge.IsEditor(name);

    /// <summary>
    /// Sections run in a fixed order: space, shaders, other drive, junk, duplicates, startup,
    /// memory, CPU, temperature, safety, uptime, trim. Because the final sort is stable, that order
    /// also breaks ties between issues of the same rank.
    /// </summary>
    public static Draft Build(SkillRequest req)
    {
        CopilotFacts f = req.Facts;
        var d = new Draft { SuppressNotes = false };
        // Rank 3 counts as urgent, 2 as important and 1 as minor. The key matches the card id and
        // the keys IntentFor understands; the action may be null when the issue has no button.
        var issues = new List<(int rank, string key, string title, string why, SuggestedAction? action)>();
        // Wins appear only in the all-clear lead (first four) or the "Looking fine" line (first
        // five).
        var wins = new List<string>();

        // ---- 1. Disk space (system drive first). -------------------------------------------------
        FactDrive? sys = f.SystemDrive;
        // Without a positive total the space card falls back to Info, and the shader and
        // other-drive checks below are skipped as well.
        if (sys is { TotalBytes: > 0 })
        {
            // For example, a 500 GB drive with 30 GB free is 6 %, which is Warn; with 20 GB free
            // it is 4 %, which is Bad.
            double pct = 100.0 * sys.FreeBytes / sys.TotalBytes;
            DiagnosticStatus status = pct < 5 ? DiagnosticStatus.Bad
                                    : pct < 10 ? DiagnosticStatus.Warn
                                    : DiagnosticStatus.Good;
            // Built once and shared: the card shows it only when space is not Good, and the issue
            // reuses the same object.
            var scanAction = new SuggestedAction
            {
                Id = "chk-scan",
                Label = $"Scan {sys.Letter}: for a breakdown",
                RpcMethod = "storage.scan",
                Params = new { roots = new[] { Root(sys) } },
                Risk = RiskTier.Safe
            };
            d.Card("space", "Space", status,
                $"{Fmt.B(sys.FreeBytes)} free",
                $"{DriveLabel(sys)}: {Fmt.B(sys.FreeBytes)} of {Fmt.B(sys.TotalBytes)} free ({Fmt.PctFree(pct)}). " +
                status switch
                {
                    DiagnosticStatus.Warn => $"Under {10:0} % free; Windows Update and games start to struggle.",
                    DiagnosticStatus.Good => "Comfortable headroom.",
                    _ => "Critically low; Windows needs room to update and to use as spare memory."
                },
                status == DiagnosticStatus.Good ? null : scanAction);
            // Bad space ranks 3 (urgent) and Warn ranks 2.
            if (status != DiagnosticStatus.Good)
                issues.Add(((status == DiagnosticStatus.Bad ? 3 : 2), "space", $"{DriveLabel(sys)} has only {Fmt.B(sys.FreeBytes)} free ({Fmt.PctFree(pct)})",
                    $"under {10:0} % free is where Windows Update and games start to misbehave; a few GB of headroom fixes that", scanAction));
            else
                wins.Add($"{Fmt.B(sys.FreeBytes)} free on {sys.Letter}:");

            // Quick win that costs nothing to undo.
            long shaderBytes = (f.ShaderCaches ?? Array.Empty<ShaderCache>()).Sum(x => x.Bytes);
            // The cache total must reach the shared ShaderOptionalBytes threshold. On a drive with
            // Good space it must also reach 5 GiB before the quick-win card appears at all.
            if (shaderBytes >= ShaderOptionalBytes && (status != DiagnosticStatus.Good || shaderBytes >= 5L * 1024 * 1024 * 1024))
            {
                // The size counts every cache, but only caches with bytes are sent for clearing;
                // if none has any, no card is shown.
                var ids = (f.ShaderCaches ?? Array.Empty<ShaderCache>()).Where(x => x.Bytes > 0).Select(x => x.Id).ToArray();
                if (ids.Length > 0)
                {
                    var a = new SuggestedAction
                    {
                        Id = "chk-shaders",
                        Label = $"Clear shader caches ({Fmt.B(shaderBytes)})",
                        RpcMethod = "gaming.clearShaderCaches",
                        Params = new { ids },
                        Risk = RiskTier.Low
                    };
                    d.Card("shaders", "Quick win", DiagnosticStatus.Info,
                        Fmt.B(shaderBytes),
                        $"{Fmt.B(shaderBytes)} of game shader files, safe to clear: games rebuild them, so the first start of each game is a little slower afterwards.", a);
                    // The card is offered whenever the size test passes, but the rank-1 issue (and
                    // its place in the plan) is added only when the system drive is short.
                    if (status != DiagnosticStatus.Good)
                        issues.Add((1, "shaders", $"the quickest win is {Fmt.B(shaderBytes)} of game shader files, safe to clear",
                            "games rebuild shader files on their next launch, so clearing them costs only a slower first start per game", a));
                }
            }

            // Looks at other drives with a positive total and under 8 % free, and reports only the
            // first such drive. The title uses the used share: a 2 TB drive with 100 GB free is 5
            // % free and is called 95 % full.
            foreach (var other in f.Drives.Where(x => x != sys && x.TotalBytes > 0 && 100.0 * x.FreeBytes / x.TotalBytes < 8.0).Take(1))
                issues.Add((1, "space-other", $"{DriveLabel(other)} is {Fmt.Pct(100.0 * other.UsedBytes / other.TotalBytes)} full",
                    "a nearly full data drive fails saves and downloads before Windows notices", null));
        }
        else d.Card("space", "Space", DiagnosticStatus.Info, null, "The drive list did not answer; open the Drives page for free space.", null);

        // ---- 2. Junk. -----------------------------------------------------------------------------
        if (f.Clean is { } clean)
        {
            (long safe, List<FactCleanCategory> cats) = SafeJunk(clean);
            var ageNote = IsStale(clean.CompletedUtc, f.NowUtc) ? " The analysis is over a day old." : "";
            // Only bytes in the safe tiers (from SafeJunk) drive the grade, with Warn above 2 GiB;
            // the full amount found appears only in the card text.
            DiagnosticStatus status = safe > 2L * 1024 * 1024 * 1024 ? DiagnosticStatus.Warn : DiagnosticStatus.Good;
            // There is no button when nothing is safe to clean. Elevation is flagged true only
            // when a selected category needs it and the request is not elevated; otherwise it
            // stays null rather than false.
            var action = safe <= 0 ? null : new SuggestedAction
            {
                Id = "chk-clean",
                Label = $"Clean {Fmt.B(safe)} of safe junk (kept in the vault for 30 days)",
                RpcMethod = "cleaner.execute",
                Params = new { analysisId = clean.AnalysisId, selection = new { categoryIds = cats.Select(c => c.Id).ToArray() }, options = new { quarantine = true } },
                Risk = RiskTier.Low,
                RequiresElevation = cats.Any(c => c.RequiresElevation) && !req.IsElevated ? true : null
            };
            d.Card("junk", "Junk", status,
                Fmt.B(safe),
                $"{Fmt.B(clean.TotalBytes)} found {Fmt.Ago(clean.CompletedUtc, f.NowUtc)}, {Fmt.B(safe)} in the safe tiers.{ageNote}", action);
            // More than 2 GiB of safe junk is a rank-2 issue; anything less counts as a win.
            if (status == DiagnosticStatus.Warn)
                issues.Add((2, "junk", $"{Fmt.B(safe)} of safe junk is waiting in the cleaner",
                    "more than 2 GB of caches and temp files is worth a clean; apps rebuild what they need", action));
            else wins.Add($"junk is low ({Fmt.B(safe)})");
        }
        else
        {
            var a = new SuggestedAction { Id = "chk-analyze", Label = "Analyze junk", RpcMethod = "cleaner.analyze", Params = new { }, Risk = RiskTier.Safe };
            d.Card("junk", "Junk", DiagnosticStatus.Info, null, "No junk analysis yet; a minute-long analysis measures caches, temp files and leftovers, and removes nothing.", a);
            // A missing analysis still becomes a rank-1 issue, so the read-only analyze button can
            // reach the plan and the answer is never "all clear" before junk has been measured.
            issues.Add((1, "junk", "no junk analysis has run yet", "until one runs I cannot say how much junk is on the drive; it takes about a minute and changes nothing", a));
        }

        // ---- 3. Duplicates. -----------------------------------------------------------------------
        if (f.Duplicates is { } dup)
        {
            // The duplicate button is offered whenever any groups exist, even when the grade is
            // Good; only wasted bytes above ShaderOptionalBytes raise the rank-1 issue.
            DiagnosticStatus status = dup.WastedBytes > ShaderOptionalBytes ? DiagnosticStatus.Warn : DiagnosticStatus.Good;
            var action = dup.TotalGroups <= 0 ? null : new SuggestedAction
            {
                Id = "chk-dupes",
                Label = $"Resolve duplicates, keep newest ({Fmt.B(dup.WastedBytes)})",
                RpcMethod = "duplicates.resolve",
                Params = new { scanId = dup.ScanId, keep = "newest", quarantine = true },
                Risk = RiskTier.Medium
            };
            d.Card("duplicates", "Duplicates", status,
                Fmt.B(dup.WastedBytes),
                $"{Fmt.N(dup.TotalGroups)} groups waste {Fmt.B(dup.WastedBytes)}{(dup.CompletedUtc is { } dt ? $" (scan from {Fmt.Ago(dt, f.NowUtc)})" : "")}.", action);
            if (status == DiagnosticStatus.Warn)
                issues.Add((1, "duplicates", $"{Fmt.B(dup.WastedBytes)} in duplicate files",
                    "more than 1 GB of identical copies is space for nothing; one copy of each is kept", action));
        }

        // ---- 4. Startup. ---------------------------------------------------------------------------
        if (f.Startup is { } st)
        {
            var enabled = st.Where(i => i.Enabled).ToList();
            // High-impact items are sorted by ImpactScore, heaviest first, so the names quoted in
            // the card (three) and in the issue title (two) are the heaviest.
            var highEnabled = enabled.Where(i => i.Impact == "high").OrderByDescending(i => i.ImpactScore).ToList();
            // Four or more high-impact items grade Bad, one to three grade Warn. Even Bad startup
            // ranks only 2, so it is never counted as urgent.
            DiagnosticStatus status = highEnabled.Count >= 4 ? DiagnosticStatus.Bad
                                    : highEnabled.Count >= 1 ? DiagnosticStatus.Warn
                                    : DiagnosticStatus.Good;
            // The button targets the heaviest item that can be toggled, carries a "disable" or
            // "delay" suggestion and has no update-like name; if none qualifies, there is no
            // button.
            FactStartupItem? first = highEnabled.FirstOrDefault(i => i.CanToggle && i.Suggestion?.Action is "disable" or "delay" && !IsUpdater(i.Name));
            var action = first is null ? null : new SuggestedAction
            {
                Id = "chk-startup",
                Label = $"Disable {first.Name} at startup",
                RpcMethod = "startup.setEnabled",
                Params = new { id = first.Id, enabled = false },
                Risk = RiskTier.Low,
                RequiresElevation = NeedsAdmin(first, req)
            };
            // When high-impact items exist but none qualified for a button, this sentence explains
            // why nothing is offered.
            var extra = highEnabled.Count > 0 && first is null ? $" {(highEnabled.Count == 1 ? "It is" : "They are")} flagged to keep or cannot be toggled from here." : "";
            d.Card("startup", "Startup", status,
                $"{enabled.Count} items",
                $"{enabled.Count} programs start with Windows, {highEnabled.Count} high-impact{(highEnabled.Count > 0 ? $" ({string.Join(", ", highEnabled.Take(3).Select(i => i.Name))})" : "")}.{extra}", action);
            if (status != DiagnosticStatus.Good)
                issues.Add((status == DiagnosticStatus.Bad ? 2 : 1, "startup",
                    $"{Fmt.Count(highEnabled.Count, "high-impact startup program")}{(highEnabled.Count > 0 ? $" ({string.Join(", ", highEnabled.Take(2).Select(i => i.Name))})" : "")}",
                    "a high-impact program competes for the disk at sign-in and keeps running afterwards; disabling it changes nothing about the app itself", action));
            else wins.Add(enabled.Count > 8 ? $"no high-impact startup programs ({enabled.Count} items)" : "startup is lean");
        }
        else d.Card("startup", "Startup", DiagnosticStatus.Info, null, "The startup list did not answer; open the Startup page.", null);

        // ---- 5. Memory. ------------------------------------------------------------------------------
        FactSnapshot? snap = f.Snapshot;
        FactMemory? m = snap?.Memory;
        // Requires a positive memory total; a null snapshot or memory reading gives an Info card
        // and no issue.
        if (m is { TotalBytes: > 0 })
        {
            double usedPct = 100.0 * m.UsedBytes / m.TotalBytes;
            DiagnosticStatus status = MemoryStatus(m);
            // Processes are grouped by normalised name, ignoring case. Each group keeps its
            // largest process (First), its count, its summed memory, and its oldest process by
            // start time, where an unknown start sorts last and ties go to the lowest Pid. Groups
            // are ordered by total memory.
            var groups = (f.Processes ?? Array.Empty<FactProcess>())
                .GroupBy(p => ProcessGuard.Normalize(p.Name), StringComparer.OrdinalIgnoreCase)
                .Select(g => (First: g.OrderByDescending(p => p.MemoryBytes).First(), Count: g.Count(),
                              Total: g.Sum(p => p.MemoryBytes), Oldest: g.OrderBy(p => p.StartedUtc ?? DateTime.MaxValue).ThenBy(p => p.Pid).First()))
                .OrderByDescending(g => g.Total)
                .ToList();
            // With no processes this is the default tuple with a null First, which is why every
            // later use checks First before reading it.
            var group = groups.FirstOrDefault();
            string culprit = group.First is { } ? group.Count <= 1 ? group.First.Name : $"{group.First.Name} ({group.Count} processes)" : "";
            // The candidate for a memory action is the first group whose largest and oldest
            // members are not ignored, and which is not system, protected, a shell or remote
            // access. It must also hold at least 8 % of RAM, for example 1.28 GiB on a 16 GiB
            // machine.
            var appGroup = groups.FirstOrDefault(g =>
                !g.First.OnIgnoreList && !g.Oldest.OnIgnoreList && !g.First.IsSystem && !ProcessGuard.IsProtected(g.First.Name) &&
                g.First.Category != "system" &&
                Knowledge.ProcessKnowledge.Find(g.First.Name)?.Protected != true && !IsShell(g.First.Name) && !PerformanceSkill.IsRemoteAccess(g.First.Name) &&
                g.Total >= m.TotalBytes * 0.08);
            // The action targets the group's oldest process, not its largest; when no group
            // qualified, the default tuple makes this null.
            FactProcess? app = appGroup.Oldest;
            // vmmem is WSL2/Docker/Sandbox compute: real machine use, but the lever is the WSL
            // kernel, not an advisory about a VM the user never opened as an app
            bool wsl = group.First is { } && Regex.IsMatch(group.First.Name, "^vmmem", RegexOptions.IgnoreCase);
            SuggestedAction? memAction = null;
            string addend = "";
            // An action or addend appears only when memory is Warn or Bad and a candidate exists;
            // a Good grade leaves both empty.
            if (status != DiagnosticStatus.Good && app is { })
            {
                // The browser test matches the whole normalised name, so a name such as
                // "chromedriver" is not treated as a browser.
                bool browser = Regex.IsMatch(ProcessGuard.Normalize(app.Name), "^(?:chrome|msedge|firefox|brave|opera|vivaldi)$", RegexOptions.IgnoreCase);
                // For the kill button's label, the name includes the process count when the group
                // has more than one member.
                var cpuName = appGroup.Count <= 1 ? app.Name : $"{app.Name} ({appGroup.Count} processes)";
                if (IsEditor(app.Name))
                {
                    // An editor holds the biggest single chunk this machine has for a whole workday;
                    // "End" forces users to choose between that and unsaved work. Offer the reversible
                    // pause (resumable) and name the way to close politely.
                    memAction = new SuggestedAction { Id = "chk-mem", Label = $"Pause {app.Name} for now (resume any time)", RpcMethod = "monitor.processAction", Params = ProcessActionParams(app, "suspend"), Risk = RiskTier.Medium };
                    addend = $" Save your work in {app.Name} and close it from its own window to get that back; ending it from here would lose unsaved changes.";
                }
                else if (browser)
                {
                    // Ending one tab's process dumps every tab; closing the window is what
                    // gives the memory back, so name that and offer nothing destructive.
                    memAction = null;
                    addend = $" Closing {ProcessGuard.Normalize(app.Name)} yourself ({appGroup.Count} tabs and helpers) gives that {Fmt.B(appGroup.Total)} back; finish anything you are typing in it first.";
                }
                else
                    memAction = new SuggestedAction { Id = "chk-mem", Label = $"End {cpuName} to free {Fmt.B(appGroup.Total)}", RpcMethod = "monitor.processAction", Params = ProcessActionParams(app, "kill"), Risk = RiskTier.Medium };
            }
            // The card's "biggest user" always describes the top group overall, which can differ
            // from the candidate the button acts on.
            string ask = wsl
                ? $"; {group.First!.Name} (the WSL 2 / Docker VM) holds {Fmt.B(group.Total)}, released by wsl --shutdown"
                : group.First is { } ? $"; biggest user {culprit} ({Fmt.B(group.Total)}, private memory)" : "";
            bool tight = MemoryTight(m);
            d.Card("memory", "Memory", status,
                Fmt.Pct(usedPct),
                $"{Fmt.B(m.UsedBytes)} of {Fmt.B(m.TotalBytes)} used, {Fmt.B(m.AvailableBytes)} available{ask}." +
                (tight ? " On the high side, not starved." : "") + addend, memAction);
            // Bad memory ranks 3 and Warn ranks 2. The title names the vmmem holder or the top
            // group, using the same top group as the card.
            if (status != DiagnosticStatus.Good)
                issues.Add(((status == DiagnosticStatus.Bad ? 3 : 2), "memory", $"memory is {Fmt.Pct(usedPct)} full ({Fmt.B(m.AvailableBytes)} left{(wsl ? $", {group.First!.Name} holds {Fmt.B(group.Total)}" : group.First is { } ? $"; {culprit} alone holds {Fmt.B(group.Total)}" : "")})",
                    "with under 2.5 GB to spare Windows starts using the disk as spare memory and apps stall for a second when you switch to them", memAction));
            else wins.Add(tight ? $"memory {Fmt.Pct(usedPct)} (on the high side, not starved)" : $"memory {Fmt.Pct(usedPct)}");
        }
        else d.Card("memory", "Memory", DiagnosticStatus.Info, null, "The live monitor did not answer; the Dashboard shows memory use.", null);

        // ---- 6. CPU. -------------------------------------------------------------------------------
        if (snap?.Cpu is { } cpu)
        {
            // CPU grades only Warn (above 85 %) or Good, never Bad, so its issue is at most rank
            // 2.
            DiagnosticStatus status = cpu.TotalPercent > 85 ? DiagnosticStatus.Warn : DiagnosticStatus.Good;
            // The busiest process must be above 5 % CPU; otherwise none is named.
            var top = (f.Processes ?? Array.Empty<FactProcess>()).OrderByDescending(p => p.CpuPercent).FirstOrDefault(p => p.CpuPercent > 5);
            // A kill button is offered only when load is Warn and the busiest process is not
            // ignored, system, protected or a shell.
            SuggestedAction? action = top is null || top.OnIgnoreList || top.IsSystem || ProcessGuard.IsProtected(top.Name) || IsShell(top.Name) || status != DiagnosticStatus.Warn ? null : new SuggestedAction
            {
                Id = "chk-cpu",
                Label = $"End {top.Name} ({Fmt.Pct(top.CpuPercent)} CPU)",
                RpcMethod = "monitor.processAction",
                Params = ProcessActionParams(top, "kill"),
                Risk = RiskTier.Medium
            };
            d.Card("cpu", "CPU", status,
                Fmt.Pct(cpu.TotalPercent),
                $"{Fmt.Pct(cpu.TotalPercent)} load across {Fmt.N(cpu.Processes)} processes{(top is { } ? $"; busiest {top.Name} ({Fmt.Pct(top.CpuPercent)})" : "")}.", action);
            if (status == DiagnosticStatus.Warn)
                issues.Add((2, "cpu", $"CPU load is at {Fmt.Pct(cpu.TotalPercent)}{(top is { } ? $", mostly {top.Name}" : "")}",
                    "above 85 % everything else waits its turn; one runaway program is the usual reason", action));
            else wins.Add($"CPU load {Fmt.Pct(cpu.TotalPercent)}");
        }
        else d.Card("cpu", "CPU", DiagnosticStatus.Info, null, "The live monitor did not answer.", null);

        // ---- 7. Temperatures. ------------------------------------------------------------------------
        List<FactTemp> temps = (snap?.Temps ?? Array.Empty<FactTemp>()).Concat(
                snap?.Gpus?.Where(g => g.TemperatureC is not null).Select(g => new FactTemp(g.Name, g.TemperatureC!.Value, "")) ?? Array.Empty<FactTemp>())
            .GroupBy(t => t.Sensor, StringComparer.OrdinalIgnoreCase).Select(g => g.OrderByDescending(t => t.Celsius).First()).ToList();
        // The merged list combines sensor readings with GPU temperatures. It keeps one reading per
        // sensor name, ignoring case and taking the hottest, and is empty when there is no
        // snapshot.
        if (temps.Count > 0)
        {
            FactTemp hottest = temps.OrderByDescending(t => t.Celsius).First();
            // The single hottest reading decides the grade: 85 °C is Warn and a rank-1 issue,
            // while 92 °C is Bad and a rank-3 issue.
            DiagnosticStatus status = hottest.Celsius >= 90 ? DiagnosticStatus.Bad
                                    : hottest.Celsius >= 80 ? DiagnosticStatus.Warn
                                    : DiagnosticStatus.Good;
            // When no sensor name contains cpu, package or core and the app is not elevated, the
            // card adds that the CPU sensor needs administrator rights.
            bool denied = !temps.Any(t => Regex.IsMatch(t.Sensor, "cpu|package|core", RegexOptions.IgnoreCase)) && !req.IsElevated;
            d.Card("temperature", "Temperature", status,
                Fmt.Temp(hottest.Celsius),
                $"Hottest sensor: {hottest.Sensor} at {Fmt.Temp(hottest.Celsius)}. " +
                (status == DiagnosticStatus.Good ? "Normal." :
                 status == DiagnosticStatus.Warn ? "Warm; fine under load, worth a look at idle." : "Throttling territory; check airflow and dust.") +
                (denied ? " The CPU sensor needs administrator rights to read." : ""), null);
            if (status != DiagnosticStatus.Good)
                issues.Add(((status == DiagnosticStatus.Bad ? 3 : 1), "temperature", $"{hottest.Sensor} is at {Fmt.Temp(hottest.Celsius)}{(status == DiagnosticStatus.Bad ? " (throttling territory)" : "")}",
                    "above about 90 °C the chip slows itself down to survive; dust and blocked vents are the usual reasons", null));
            else wins.Add($"temperatures peak at {Fmt.Temp(hottest.Celsius)}");
        }
        else d.Card("temperature", "Temperature", DiagnosticStatus.Info,
            null, snap is null ? "No live data." : req.IsElevated ? "No temperature sensors are exposed on this machine." : "Temperature sensors need administrator rights.",
            req.IsElevated || snap is null ? null : new SuggestedAction { Id = "chk-elevate", Label = "Restart as administrator", RpcMethod = "app.restartElevated", Params = new { }, Risk = RiskTier.Safe });

        // ---- 8. Restore point & vault. ---------------------------------------------------------------
        var rp = f.RestorePoints;
        // A null restore-point fact gives an Info card; the vault is reported only inside this
        // branch.
        if (rp is { })
        {
            FactQuarantine? vault = f.Quarantine;
            DiagnosticStatus status;
            string line;
            // The grade is Warn when System Restore is off, when no point exists yet, or when the
            // newest point is more than 30 days old; otherwise it is Good.
            if (!rp.Enabled)
            {
                status = DiagnosticStatus.Warn;
                line = "System Restore is off, so Windows has no snapshot to roll back to after a bad driver or update.";
            }
            else if (rp.LastCreatedUtc is null)
            {
                status = DiagnosticStatus.Warn;
                line = "System Restore is on but no restore point exists yet. A restore point is a snapshot Windows can roll back to if something goes wrong.";
            }
            else if (f.NowUtc - rp.LastCreatedUtc.Value > TimeSpan.FromDays(30))
            {
                status = DiagnosticStatus.Warn;
                line = $"The last restore point is {Fmt.Ago(rp.LastCreatedUtc.Value, f.NowUtc)}.";
            }
            else
            {
                status = DiagnosticStatus.Good;
                line = $"Restore point from {Fmt.Ago(rp.LastCreatedUtc.Value, f.NowUtc)}.";
            }
            // Vault contents are appended to any grade's text, and an empty vault is stated
            // explicitly.
            if (vault is { })
                line += vault.Count > 0 ? $" Vault: {Fmt.N(vault.Count)} items ({Fmt.B(vault.TotalBytes)}) restorable." : " Vault is empty.";
            // A create button exists only when System Restore is on and a point is missing or
            // stale; when it is off, no button is offered.
            SuggestedAction? action = !rp.Enabled || status != DiagnosticStatus.Warn ? null : new SuggestedAction
            {
                Id = "chk-rp",
                Label = "Create a restore point now",
                RpcMethod = "safety.createRestorePoint",
                Params = new { description = "CydeLix checkpoint" },
                Risk = RiskTier.Safe,
                RequiresElevation = req.IsElevated ? null : true
            };
            // The short summary picks between "System Restore off", "No restore point yet" and the
            // age of the last point.
            d.Card("safety", "Safety net", status,
                rp.Enabled ? rp.LastCreatedUtc is { } d6 ? $"Last restore point {Fmt.Ago(d6, f.NowUtc)}" : "No restore point yet" : "System Restore off",
                line, action);
            if (status == DiagnosticStatus.Warn)
                issues.Add((1, "safety", rp.Enabled ? "no recent restore point" : "System Restore is turned off",
                    "a restore point lets Windows itself be rolled back after a bad driver or update; cleaning junk does not need one, driver and system changes do", action));
            else wins.Add("a recent restore point exists");
        }
        else d.Card("safety", "Safety net", DiagnosticStatus.Info, null, "Restore point status did not answer.", null);

        // ---- 9. Uptime and trim. ---------------------------------------------------------------------
        if (snap is { UptimeMs: > 0 })
        {
            // Uptime in days. For example, 1,296,000,000 ms is 15 days, which is above 14 and
            // graded Warn.
            double days = snap.UptimeMs / 86_400_000.0;
            DiagnosticStatus status = days > 14 ? DiagnosticStatus.Warn : DiagnosticStatus.Good;
            // TRIM counts as due when any volume recommends it; the first such volume's letter is
            // used for the label, the parameters and the texts.
            bool trimDue = (f.Volumes ?? Array.Empty<VolumeInfo>()).Any(v => v.Recommendation == OptimizeRecommendation.Trim);
            SuggestedAction? action = !trimDue ? null : new SuggestedAction
            {
                Id = "chk-trim",
                Label = $"Run TRIM on {(f.Volumes ?? Array.Empty<VolumeInfo>()).First(v => v.Recommendation == OptimizeRecommendation.Trim).Letter}: (the SSD's weekly tidy-up)",
                RpcMethod = "optimize.run",
                Params = new { letter = (f.Volumes ?? Array.Empty<VolumeInfo>()).First(v => v.Recommendation == OptimizeRecommendation.Trim).Letter, mode = "trim" },
                Risk = RiskTier.Safe,
                RequiresElevation = req.IsElevated ? null : true
            };
            // Below one day the summary shows a formatted duration; otherwise it shows days to one
            // decimal.
            d.Card("uptime", "Uptime", status, days < 1 ? Fmt.Duration(TimeSpan.FromMilliseconds(snap.UptimeMs)) : $"{days:0.#} days",
                (days > 14 ? "A restart applies pending updates and clears leaked memory." : "Restarted recently enough.") + (trimDue ? $" The SSD's weekly tidy-up (TRIM, which keeps it fast) has not run on {(f.Volumes ?? Array.Empty<VolumeInfo>()).First(v => v.Recommendation == OptimizeRecommendation.Trim).Letter}: for over a month." : ""),
                action);
            // Long uptime is a rank-1 issue with no button, since only a restart clears it.
            if (status == DiagnosticStatus.Warn)
                issues.Add((1, "uptime", $"the PC has been up for {days:0} days without a restart", "pending updates and leaked memory only clear with a restart", null));
            // A due TRIM is a separate rank-1 issue that reuses the card's action.
            if (trimDue)
                issues.Add((1, "trim", $"the SSD's weekly tidy-up (TRIM) has not run on {(f.Volumes ?? Array.Empty<VolumeInfo>()).First(v => v.Recommendation == OptimizeRecommendation.Trim).Letter}: for over a month",
                    "TRIM tells the SSD which blocks are free so it stays fast; Windows normally runs it weekly", action));
        }

        // ---- The plan. --------------------------------------------------------------------------------
        // Health score: the live Performance snapshot's number when it has one, else the
        // DNA score. Prefer live, and say nothing when neither exists.
        double score = (snap is { HealthScore: > 0 } ? snap.HealthScore : f.Dna?.HealthScore) ?? 0;
        // OrderByDescending is stable, so equal ranks keep the section order above.
        var ranked = issues.OrderByDescending(i => i.rank).ToList();
        // Only rank-3 issues count as urgent: Bad space, Bad memory or Bad temperature.
        int urgent = ranked.Count(i => i.rank >= 3);
        bool why = req.Ask.Mode == AskMode.Why;

        // The all-clear lead appears only when there are no issues at all. A score of zero, which
        // is used when neither health score exists, drops the score text.
        if (ranked.Count == 0)
        {
            d.Lead($"**All clear{(score > 0 ? $" (health score {score:0}/100)" : "")}.** Nothing needs attention: {string.Join(", ", wins.Take(4))}.",
                   "Nothing stands out; every check came back green.");
        }
        else if (why)
        {
            d.Lead($"Why each of the {ranked.Count} {Fmt.Plural(ranked.Count, "thing", "things")} is flagged, most important first:",
                   "The reason behind each item on the list:");
        }
        else
        {
            // For example, three issues with one urgent read "3 things worth attention, one of
            // them urgent, the urgent one first"; a single issue gets no ordering phrase.
            string order = ranked.Count == 1 ? "" : urgent == 1 ? ", the urgent one first" : urgent == 0 ? ", most important first" : ", the urgent ones first";
            string urg = urgent == 1 ? ", one of them urgent" : urgent == 0 ? ", none of them urgent" : $", {urgent} of them urgent";
            d.Lead($"**{ranked.Count} {Fmt.Plural(ranked.Count, "thing", "things")} worth attention{(score > 0 ? $" (health score {score:0}/100)" : "")}**{urg}{order}:",
                   $"{(score > 0 ? $"Health score {score:0}/100: " : "")}{Fmt.Count(ranked.Count, "issue")} found{order}:");
        }

        if (why)
        {
            // Why mode lists at most nine issues, each with its title capitalised and its reason
            // after it.
            d.Blocks.Add(new Bullets(ranked.Take(9).Select(i => $"**{Cap(i.title)}**: {i.why}.").ToList(), 95, false, Math.Min(9, ranked.Count)));
        }
        else
        {
            // Otherwise the bullets are the bare titles, at most nine, in rank order.
            d.Blocks.Add(new Bullets(ranked.Take(9).Select(i => i.title).ToList(), 95, false, Math.Min(9, ranked.Count)));
        }
        // Wins are shown next to the issues only in the normal mode; the all-clear lead already
        // lists them.
        if (wins.Count > 0 && ranked.Count > 0 && !why)
                d.P($"Looking fine: {string.Join(", ", wins.Take(5))}.", 40);

        // Plan: the issue-driven actions first (in priority order), then the rest of the recommendations.
        var planned = ranked.Where(i => i.action is not null).Select(i => i.action!).Take(3).ToList();
        // The numbered plan names the first three issue actions in rank order, and only outside
        // Why mode.
        if (planned.Count > 0 && !why)
        {
            // Bold markers are stripped from labels, and each step carries the phrase PlanRisk
            // gives for its method.
            var lines = planned.Select((a, i) => $"{i + 1}. {a.Label.Replace("**", "")} ({PlanRisk(a)})").ToList();
            d.P($"What to do first, in order: {string.Join("; ", lines)}. Each one is a button below; nothing runs until you confirm it.", 60);
        }
        // The same three actions are added as buttons in every mode, including Why.
        foreach (SuggestedAction a in ranked.Where(i => i.action is not null).Select(i => i.action!).Take(3))
            d.Add(a);
        // Remaining slots, up to three actions on the draft, are filled from undismissed
        // recommendations with the highest confidence first; a null Dismissed counts as not
        // dismissed.
        if (d.Actions.Count < 3)
            foreach (FactRecommendation r in (f.Recommendations ?? Array.Empty<FactRecommendation>()).Where(r => r.Dismissed != true).OrderByDescending(r => r.Confidence).Take(3 - d.Actions.Count))
                d.Add(r.Action);

        // Issue keys are recorded in rank order, the same keys IntentFor maps to explanations.
        d.ListItems.AddRange(ranked.Select(i => i.key));
        d.Follow("What is using my CPU?", "What can I clean safely?", "Why is my drive filling up?");
        return d;
    }

    /// <summary>
    /// Uppercases only the first character; an empty string is returned unchanged.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Turns an action's method into a short risk phrase for the plan. Unlisted methods fall back
    /// to their risk tier, for example Medium becomes "medium risk".
    /// </summary>
    private static string PlanRisk(SuggestedAction a) => a.RpcMethod switch
    {
        "cleaner.analyze" or "duplicates.scan" or "copilot.checkup" or "storage.scan" => "reads only",
        "startup.setEnabled" => "one-click undo",
        "cleaner.execute" or "duplicates.resolve" => "removed files wait in the vault for 30 days",
        "gaming.clearShaderCaches" => "games rebuild these files",
        "safety.createRestorePoint" => "needs administrator rights",
        _ => a.Risk == RiskTier.Safe ? "safe" : a.Risk.ToString().ToLowerInvariant() + " risk"
    };

    /// <summary>
    /// A substring match, so any name containing "update", "updater" or "upgrade" in any case is
    /// kept out of the startup button; a null name is treated as empty.
    /// </summary>
    private static bool IsUpdater(string name) =>
        Regex.IsMatch(name ?? "", @"update|updater|upgrade", RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches only whole names, ignoring case, so "pwsh" matches while a longer name merely
    /// containing it does not; a null name is treated as empty.
    /// </summary>
    internal static bool IsShell(string name) =>
        Regex.IsMatch(name ?? "", @"^(?:powershell|pwsh|cmd|WindowsTerminal|conhost|OpenConsole|CydeLix|msedgewebview2)$", RegexOptions.IgnoreCase);
}
