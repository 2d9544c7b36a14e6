namespace CydeLix.Engines.Tuning.Copilot.Skills;

using CydeLix.Core.Rpc;
using CydeLix.Engines.Tuning;
using CydeLix.Engines.Tuning.Copilot;
using CydeLix.Engines.Tuning.Copilot.Understanding;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>Yes/no, "why that action", "where is that from" and "tell me more" follow-ups.</summary>
public sealed class MetaSkill : SkillBase
{
    public override bool Handles(string intentId) => intentId.StartsWith("meta.", StringComparison.Ordinal);

    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        var ctx = req.Context;
        var last = ctx?.PrimaryAction;
        var tour = AppHelpSkill.Examples(req.PageName);
        d.SuppressSources = true;
        switch (req.Ask.IntentId)
        {
            case "meta.confirm":
                if (last == null)
                {
                    d.Lead("Happy to, but I have not offered an action yet; tell me what you would like done.",
                        "Nothing is queued up yet. What should I do?");
                    d.P("Three things I can start right away: " + string.Join(" · ", tour.Select(e => "**" + e + "**")) + ".", 60);
                    d.Action("Run a checkup", "copilot.checkup", new JsonObject());
                    d.Follow(ctx?.LastQuestion is { Length: > 0 } ? "Tell me more" : tour[0], "Is my PC healthy?");
                    break;
                }
                var multi = Regex.IsMatch(SkillRequestExtensions.Normalized(req),
                         @"\b(?:all|both|everything|them|each)\b") && ctx!.LastActions.Count > 1;
                var nuke = Regex.IsMatch(SkillRequestExtensions.Normalized(req),
                    @"\b(?:nuke|wipe|yeet|kill|clear|delete|remove|purge|zap)\b");
                if (multi)
                {
                    // Queue up to three of the answer's offers behind one acknowledgement.
                    // Only one boost can run at a time, so at most one boost is queued.
                    var queue = new List<SuggestedAction>();
                    foreach (var p in ctx!.LastActions)
                    {
                        if (p.RpcMethod == "gaming.boost" && queue.Any(c => c.RpcMethod == "gaming.boost")) continue;
                        queue.Add(p);
                        if (queue.Count == 3) break;
                    }
                    var collidedBoosts = ctx.LastActions.Count(a => a.RpcMethod == "gaming.boost") > 1;
                    d.Lead("Here you go: " + SafetySkill.JoinAnd(queue.Select(a => "**" + a.Label + "**")) + ". "
                        + "Tap each button below; I can't run them without your confirmation."
                        + (collidedBoosts ? " Only one boost profile can run at a time, so I kept the first one; say the other name if you want that instead." : ""),
                        $"All {queue.Count} are below: {SafetySkill.JoinAnd(queue.Select(a => a.Label))}. One tap each.");
                    foreach (var p in queue) d.Add(p);
                    d.Follow(ctx?.LastQuestion is { Length: > 0 } ? "Tell me more" : tour[0], "Is my PC healthy?");
                    break;
                }
                var framed = Regex.IsMatch(SkillRequestExtensions.Normalized(req),
                         @"\b(?:do not|dont|never) (?:remove|delete|erase|clean|touch|change|wipe) (?:anything|something|any files|files|stuff|nothing)\b");
                var ro = CopilotService.ReadOnlyMethods.Contains(last.RpcMethod);
                d.Lead(nuke ? "On it: **" + last.Label + "** is the button below; confirm it and it runs."
                            : "Confirm **" + last.Label + "** below and it starts.",
                       "Ready: confirm the button below to go ahead with **" + last.Label + "**.");
                if (framed && ro) d.P("And nothing is removed: it only reads and counts, so your files stay exactly where they are.", 90, mustKeep: true);
                else if (framed) d.P("Nothing is removed until you confirm that step separately; this one is the only thing that runs.", 90, mustKeep: true);
                d.P(TierNote(last, req.IsElevated), 50);
                d.Add(last);
                d.Promote(last);
                foreach (var p in ctx!.LastActions.Skip(1).Take(2)) d.Add(p);
                d.Follow(ctx?.LastQuestion is { Length: > 0 } ? "Tell me more" : tour[0], "Is my PC healthy?");
                break;

            case "meta.deny":
                var asked = SkillRequestExtensions.Normalized(req);
                var allOff = Regex.IsMatch(asked,
                    @"\b(?:do not do anything|dont do anything|changed my mind|too much|not today|stop everything|cancel everything|leave everything|nothing at all)\b");
                if (allOff)
                {
                    d.Lead("Alright, nothing will run. Nothing on your PC has changed, and I am here whenever you want to pick it up.",
                           "Understood: nothing runs, nothing has changed, and there is no hurry.");
                    d.Follow(tour[0], tour[1], "Run a checkup");
                    break;
                }
                var saidThanks = Regex.IsMatch(asked, @"\b(?:thanks|thank you|thx|ty|cheers)\b");
                if (last != null && ctx!.OfferAge > 2) last = null;
                if (last == null)
                {
                    d.Lead(saidThanks ? "No problem. Nothing has changed, and I am here whenever you want to pick it up."
                                      : "No problem, nothing changes.",
                           "Alright, leaving things as they are.");
                }
                else
                {
                    d.Lead(saidThanks ? "No problem, I will leave it as it is. Nothing has changed."
                                      : "No problem, I will leave it as it is.",
                           "Understood, nothing changes.",
                           "Fine, leaving that alone.");
                    var page = last.RpcMethod.StartsWith("cleaner") ? "Cleaner"
                             : last.RpcMethod.StartsWith("startup") ? "Startup"
                             : last.RpcMethod.StartsWith("gaming") ? "Gaming"
                             : last.RpcMethod.StartsWith("storage") ? "Drives"
                             : last.RpcMethod.StartsWith("duplicates") ? "Duplicates"
                             : last.RpcMethod.StartsWith("safety") ? "Vault & undo" : null;
                    d.P(last.RpcMethod == "copilot.checkup" ? "**Run a checkup** is one click away up top if you change your mind."
                        : page is null ? $"**{last.Label}** is here if you change your mind; just ask."
                        : $"**{last.Label}** stays on the {page} page if you change your mind.", 40);
                }
                d.Follow(tour[0], tour[1], "Run a checkup");
                break;

            case "meta.whyAction":
                WhyAction(req, d, ctx);
                break;

            case "meta.sources":
                var sources = ctx?.LastSources ?? Array.Empty<string>();
                if (sources.Count > 0)
                {
                    d.Lead("From CydeLix's own data on this PC: " + SafetySkill.JoinAnd(sources.Select(s => s.ToLowerInvariant() == s ? s : s)) + ".",
                           "The last answer came from: " + string.Join(", ", sources) + ".");
                    d.P("Nothing is guessed and nothing comes from the internet: the live monitor reads the PC every few seconds, scans and analyses are the app's own indexes, and the support guide is built in. "
                        + "When a source is older than a day I say so and offer a refresh.", 60);
                }
                else
                {
                    d.Lead("Everything I say comes from CydeLix's own data on this PC: the live monitor (CPU, memory, disk, temperatures, processes), the storage scans, the junk analysis, the startup and service lists, and the audit log.",
                           "My sources are the app's own data on this PC, plus a built-in support guide; nothing is guessed and nothing is fetched online.");
                    d.P("Each answer lists its sources with their age underneath; when one is older than a day I say so and offer a refresh.", 50);
                }
                d.Follow("What do you know about my PC?", "Run a checkup", "What can you do?");
                break;

            default:
                d.Lead("There is no previous answer to expand on; ask me something and I will go into detail.",
                       "Nothing to elaborate on yet; what would you like to know?");
                d.Follow(tour[0], tour[1], "Run a checkup");
                break;
        }
        return Task.FromResult(d);
    }

    /// <summary>
    /// "Why are you doing that?" - answer from the action we last offered, using the current
    /// process and startup facts.
    /// </summary>
    private static void WhyAction(SkillRequest req, Draft d, SessionContext? ctx)
    {
        var action = ctx?.LastActions.FirstOrDefault();
        var f = req.Facts;
        if (action == null)
        {
            d.Lead("There is no chip on the table right now; ask me something and I will explain any action I offer.",
                   "Nothing was offered yet, so there is nothing to justify.");
            d.Follow("Is my PC healthy?", "What can I clean safely?");
            return;
        }
        d.SuppressSources = false;
        switch (action.RpcMethod)
        {
            case "monitor.processAction":
                var pidM = Regex.Match(RpcJson.Serialize(action.Params), "\"pid\":\\s*(\\d+)");
                int pid = pidM.Success ? int.Parse(pidM.Groups[1].Value) : -1;
                var procS = f.Processes ?? Array.Empty<FactProcess>();
                var named = procS.FirstOrDefault(p => p.Pid == pid);
                string name = named?.Name ?? Understander.ActionTarget(action) ?? ctx?.LastProcess ?? "it";
                bool suspend = RpcJson.Serialize(action.Params).Contains("suspend", StringComparison.OrdinalIgnoreCase);
                var same = procS.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
                var totalBytes = same.Sum(p => p.MemoryBytes);
                if (same.Count > 1 && named != null)
                {
                    // Several processes share the name - acting on that pid frees far less than the total.
                    var isBrowser = Regex.IsMatch(name, "^(?:chrome|msedge|firefox|brave|opera|vivaldi)$", RegexOptions.IgnoreCase);
                    d.Lead($"**Fair point, it would not help much.** That pid is one of {same.Count} {name} processes{(isBrowser ? " (a tab, an extension or a helper)" : "")} holding {Fmt.B(named.MemoryBytes)}; {(suspend ? "pausing" : "ending")} it frees only that much{(isBrowser ? " and would crash that tab" : "")}.",
                           $"Honestly, not a lot: pid {pid} is one {name} process of {same.Count}, {Fmt.B(named.MemoryBytes)} of the {Fmt.B(totalBytes)} the app holds altogether.");
                    d.P(isBrowser ? $"To get the {Fmt.B(totalBytes)} back, close tabs you are not reading or quit {name} from its own window (Shift+Esc opens its own task manager and names the heavy tabs)."
                                  : $"To free the {Fmt.B(totalBytes)} the app holds, close it from its own window rather than one process at a time.", 70);
                    break;
                }
                if (named != null)
                {
                    d.Lead($"Because **{name}** holds {Fmt.B(named.MemoryBytes)} and {Fmt.Pct(named.CpuPercent)} of the CPU right now; {(suspend ? "pausing it keeps that memory but stops it competing for the CPU" : "ending it gives that back immediately")}.",
                           $"{name} costs {Fmt.B(named.MemoryBytes)} and {Fmt.Pct(named.CpuPercent)} CPU at the moment; that is the whole reason.");
                    if (Regex.IsMatch(name, "^(?:phpstorm64|idea64|webstorm64|pycharm64|rider64|Code|devenv|WINWORD|EXCEL|POWERPNT|Photoshop)$", RegexOptions.IgnoreCase))
                        d.P("It is an editor, so save first and close it from its own window; ending it from here loses unsaved work.", 65);
                }
                else d.Lead($"That chip targets **{name}**, which is no longer running under that id, so it would do nothing now.",
                            $"{name} has since exited or restarted; the chip is stale.");
                break;

            case "startup.setEnabled":
                var item = Understander.ActionTarget(action) ?? "that program";
                var entry = (f.Startup ?? Array.Empty<FactStartupItem>()).FirstOrDefault(i => i.Name.Equals(item, StringComparison.OrdinalIgnoreCase));
                d.Lead($"Because **{item}** starts itself at sign-in{(entry != null ? " with " + entry.Impact + " impact" : "")}: it competes for the disk while everything else loads, then keeps running in the background. Disabling it only stops the automatic start; the program opens normally when you use it.",
                       item + " costs time at every sign-in" + (entry?.Suggestion is { } sug ? ": " + sug.Reason : "") + ". Nothing is uninstalled, and the toggle has an Undo.");
                break;

            case "cleaner.execute":
                d.Lead($"Because **{action.Label.Replace("**", "")}** removes caches and temporary files programs rebuild on their own; the space comes back and everything removed waits in the vault for 30 days.",
                       "Those files are copies programs recreate when needed; removing them costs nothing and the vault keeps them 30 days in case.");
                break;

            case "gaming.clearShaderCaches":
                d.Lead("Because a shader cache built for an older driver, or one that went corrupt, causes stutter in games that used to run smoothly; clearing it makes the game rebuild a fresh one. The cost is a slower first launch per game.",
                       "A stale or corrupt shader cache is a common stutter cause; clearing it is the reset button, and games rebuild it.");
                break;

            case "gaming.boost":
                d.Lead("Because a boost pauses the background apps that steal CPU and disk from a game, switches to the High performance plan and raises the game's priority; it all reverses when you end it.",
                       "A boost removes the background competition for the game; nothing permanent changes.");
                break;

            case "safety.createRestorePoint":
                d.Lead("Because a restore point lets Windows itself be rolled back if a driver or update change goes wrong; it does not touch your own files, and it is the cheapest insurance before a system change.",
                       "A restore point is a bookmark for Windows: cheap now, invaluable after a bad driver.");
                break;

            default:
                d.Lead($"**{action.Label.Replace("**", "")}**: " + TierNote(action, req.IsElevated),
                       "That chip is " + action.Risk.ToString().ToLowerInvariant() + " risk; " + TierNote(action, req.IsElevated));
                break;
        }
        d.Add(action);
        d.Follow("What is eating my RAM?", "Is my PC healthy?", "What can I clean safely?");
    }

    internal static string TierNote(SuggestedAction a, bool isElevated)
    {
        var priv = a.RequiresElevation == true && !isElevated
            ? " It needs administrator rights: Windows asks yes or no in a permission box, then CydeLix reopens itself as administrator; the PC stays on."
            : "";
        return a.Risk switch
        {
            RiskTier.Safe => (CopilotService.ReadOnlyMethods.Contains(a.RpcMethod)
                    ? "It only reads or measures, so nothing changes; the confirmation is just so nothing runs on its own."
                    : "It is a safe action that changes nothing of yours; the confirmation is just so nothing runs on its own.") + priv,
            RiskTier.Low => (a.RpcMethod.StartsWith("cleaner", StringComparison.Ordinal)
                    ? "Low risk: what it removes goes to the vault for 30 days, so it can be put back."
                    : "Low risk: the change is recorded in the undo journal and can be reversed from the Vault & undo page.") + priv,
            _ => "It is marked " + a.Risk.ToString().ToLowerInvariant() + " risk, so the confirmation dialog shows exactly what it touches first."
                 + priv
        };
    }
}

/// <summary>A question that fits more than one reading; ask rather than guess.</summary>
public sealed class ClarifySkill : SkillBase
{
    public override bool Handles(string intentId) => intentId == "clarify";

    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        // Offer the process reading only when the question actually names a process.
        var options = req.Ask.ClarifyOptions
            .Where(o => o.Intent.Id != "perf.explainProcess" || req.E.Processes.Any(p => p.Via is "exe" or "live" or "alias"))
            .Take(4).ToList();
        if (options.Count < 2) options = req.Ask.ClarifyOptions.Take(4).ToList(); // keep the question: pick at least 2 to show
        var drive = req.E.FirstDriveLetter;
        var proc = req.E.FirstProcess;
        d.SuppressSources = true;
        // Vault and restore points both fit: name the three kinds of restore.
        if (options.Any(o => o.Intent.Id == "safety.vault") && options.Any(o => o.Intent.Id == "safety.restorePoints"))
        {
            d.Lead("Restore what, exactly? A file the cleaner removed comes back from the vault; a restore point rolls Windows itself back; an undo reverses the last change.",
                   "Three kinds of restore live here; which one did you mean?");
            d.Quick("A file that was removed", "restore a file from the vault")
             .Quick("Windows to an earlier point", "create or use a restore point")
             .Quick("The last change Jalvarex made", "undo the last change");
            return Task.FromResult(d);
        }
        d.Lead("I can read that a couple of ways; which did you mean?",
               "Two readings fit; pick the one you meant:",
               "Quick check before I answer: which of these is it?");
        d.List(options.Select(o => Label(o.Intent.ClarifyLabel, drive, proc)), 90, options.Count);
        foreach (var o in options) d.Quick(Label(o.Intent.ClarifyLabel, drive, proc), Label(o.Intent.ClarifyLabel, drive, proc));
        return Task.FromResult(d);
    }

    private static string Label(string label, string? drive, string? proc) => Fill(label, drive, proc);

    private static string Fill(string text, string? drive, string? proc)
    {
        var s = text;
        if (drive != null) s = s.Replace("C:", $"{drive}:").Replace(" on the drive", $" on {drive}:");
        if (proc != null) s = s.Replace("svchost.exe", proc).Replace("OneDrive", proc);
        return s;
    }
}

/// <summary>Nothing matched: one clear sentence plus three of the best examples for this page.</summary>
public sealed class FallbackSkill : SkillBase
{
    public override bool Handles(string intentId) => intentId == "fallback";

    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        var examples = AppHelpSkill.Examples(req.PageName);
        d.SuppressSources = true;
        string? page = req.PageName switch
        {
            "cleaner" => "on the Cleaner page",
            "processes" => "on the Processes page",
            "drives" or "hunter" or "analyzer" => "on the storage pages",
            "duplicates" => "on the Duplicates page",
            "startup" or "services" => "on the Startup pages",
            "debloat" => "on the Debloat page",
            "gaming" => "on the Gaming page",
            "optimize" => "on the SSD & HDD page",
            "reports" or "vault" => "on the history pages",
            _ => null
        };
        var near = req.Ask.Ranked.Take(2).Where(c => c.Score > 0.8).ToList();
        var nearLine = near.Count > 0 ? "If you meant **" + near[0].Intent.ClarifyLabel.ToLowerInvariant() + "**, the chip below does that." : null;
        // Text without any ordinary English word reads as noise; otherwise a page-flavoured
        // line reads better than a generic capability list.
        var axis = Regex.IsMatch(SkillRequestExtensions.Normalized(req),
            @"\b(?:the|my|is|are|can|how|what|why|it|to|a|an|of|for|on|in|with|do|does|you|i|me|please|help)\b");
        d.Lead(!axis ? "I did not catch that one; here is what I can do about this PC:"
             : page != null ? "I am not sure what you are after, but " + page + " I can help with these:"
             : "That one is outside what I know about this PC, so here is what I can help with:",
               "I did not understand that one, but these are close by:",
               "I did not understand that; try one of these, or say it another way:");
        d.List(examples.Select(e => "**" + e + "**"), 80, 3);
        if (nearLine != null) d.P(nearLine, 60);
        d.P("I can also run a full checkup and explain any Windows trouble spot (slow PC, 100 % disk, Windows Update, overheating, blue screens).", 45);
        foreach (var c in near) d.Quick(c.Intent.ClarifyLabel, c.Intent.ClarifyExample);
        d.Action("Run a checkup", "copilot.checkup", new JsonObject());
        d.Follow(examples[0], examples[1], examples[2]);
        return Task.FromResult(d);
    }
}
