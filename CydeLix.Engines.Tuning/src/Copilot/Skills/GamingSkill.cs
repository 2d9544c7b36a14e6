/*
 * Answers gaming questions for the copilot. AnswerAsync routes each gaming.* intent to one of four
 * builders: stutter, shader cache, profile, and boost as the fallback. Each builder fills a fresh
 * Draft with a lead, paragraphs, lists, action buttons and follow-ups, all drawn from the
 * request's live facts. PickProfile and KeepsChat decide which boost profile the user's wording
 * points at, and the boost, stutter and profile builders rely on them, so changing their
 * precedence changes which profile the buttons start. Regexes over the normalized question work
 * out what kind of answer is wanted.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot.Knowledge;
using CydeLix.Engines.Tuning.Copilot.Understanding;
using CydeLix.Engines.Tuning.Gaming;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>Gaming questions and boost commands: boost my PC, why do games stutter, shader cache.</summary>
public sealed partial class GamingSkill : SkillBase
{
    /// <summary>
    /// Claims every intent whose id starts with the exact, case-sensitive prefix "gaming.",
    /// including ids that have no case of their own in AnswerAsync.
    /// </summary>
    public override bool Handles(string intentId) => intentId.StartsWith("gaming.", StringComparison.Ordinal);

    /// <summary>
    /// Builds the whole answer synchronously and wraps it in a completed task, so callers can await
    /// it like the other skills.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        switch (req.Ask.IntentId)
        {
            case "gaming.fpsStutter": FpsStutter(req, d); break;
            case "gaming.shaderCache": ShaderCache(req, d); break;
            case "gaming.profile": Profile(req, d); break;
            // Any gaming intent not named above, such as a boost or end-boost request, lands in
            // Boost. Boost then works out from the wording whether to start, describe or end a
            // boost.
            default: Boost(req, d); break;
        }
        return Task.FromResult(d);
    }

    /// <summary>
    /// Drops the reason and keeps only the id. Each call re-runs the full PickProfile decision on
    /// the request.
    /// </summary>
    private static string ProfileId(SkillRequest req) => PickProfile(req).Id;

    // ---- which profile the user wants: the sentence is the override, explicit names come next, ----
    // ----- and keeping chat is the final word (Competitive pauses Discord, which the user's asking -----
    // --------- us not to do, so that overrides the GPU's default-competitive reading) ---------

    [GeneratedRegex(@"\b(?:keep|need|needs|want|use|using|stays?|stay|leave|with|but) (?:my |the )?(?:discord|voice|voice chat|chat|comms|obs|stream|streaming|teamspeak|mumble)\b|\b(?:discord|voice|chat|comms|obs|teamspeak) (?:stays?|stay|open|running|on|alive|up|going|needs to stay|has to stay|must stay|should stay)\b|\b(?:do not|dont|never) (?:kill|close|pause|touch|stop) (?:my |the )?(?:discord|voice|chat|comms|obs)\b|\bwhile (?:i )?(?:stream|streaming|record|recording)\b|\bfor streaming\b", RegexOptions.IgnoreCase)]
    private static partial Regex KeepsChatRe();

    /// <summary>The user wants to keep their voice chat and voice clients running during the game,
    /// which the Competitive profile would pause.</summary>
    internal static bool KeepsChat(SkillRequest req)
    {
        // Explicit exclusions win before any wording is read. Both the current entities and the
        // conversation context count, so excluding "obs" in an earlier turn still counts as
        // keeping chat now.
        if (req.E.Excluded.Any(x => x is "discord" or "obs") ||
            (req.Context is { } c && c.Excluded.Any(x => x is "discord" or "obs")))
            return true; // the user said which one they do not want paused
        // Without an exclusion, the answer rests on KeepsChatRe matching the normalized question,
        // e.g. "keep my discord", "discord stays open", "while streaming" or "do not kill the
        // chat".
        return KeepsChat(req.Normalized());
    }

    /// <summary>
    /// A bare match test with no request context, usable on any already-normalized text.
    /// </summary>
    internal static bool KeepsChat(string q) => KeepsChatRe().IsMatch(q);

    /// <summary>
    /// Finds every profile name mentioned anywhere in the text, even in passing, as in "is
    /// competitive better than balanced".
    /// </summary>
    [GeneratedRegex(@"\b(competitive|balanced|streaming)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ProfileNameRe();

    /// <summary>
    /// Matches a decisive choice in one of two forms. In the first the name comes before a word
    /// like "it is" or "profile" ("balanced it is") and is captured in group 1. In the second a
    /// verb comes first ("switch to the streaming") and the name is captured in group 2.
    /// </summary>
    [GeneratedRegex(@"\b(?:(competitive|balanced|streaming) (?:it is|then|please|boost|profile|mode|one)|(?:go with|pick|choose|use|start|do|try|switch to) (?:the )?(competitive|balanced|streaming))\b", RegexOptions.IgnoreCase)]
    private static partial Regex LastSaysRe();

    /// <summary>The boost profile this question is about: "apply competitive in the next question" and
    /// "balanced it is" both beat the question's own leaning; keeping chat alive beats the GPU's
    /// default competitive reading; the rest beats nothing. Returns the profile and why we pick it.</summary>
    internal static (string Id, string Why) PickProfile(SkillRequest req)
    {
        // Everything below reads the same normalized text, so profile names, decisive phrases and
        // chat wording are all judged on one string.
        var text = req.Normalized();
        var names = ProfileNameRe().Matches(text)
            .Select(m => m.Value.ToLowerInvariant()).ToList();
        var said = LastSaysRe().Matches(text);
        // Only the presence of a decisive phrase matters here; which one counts is settled below
        // by taking the last match.
        var lastSaid = said.Count > 0; // "balanced it is" moves on
        // A name wins outright if the user phrased a choice or named exactly one profile. So
        // "balanced it is" gives balanced even when chat must stay open. "Competitive or balanced,
        // keep discord" names two with no choice and falls through to the chat check.
        if (names.Count > 0 && (lastSaid || names.Count == 1))
            return (lastSaid ? PickedName(said[said.Count - 1]) : names[^1], "the one you asked for");
        // Keeping chat beats a plain comparison of several names, because Competitive would pause
        // the chat the user asked to keep.
        if (KeepsChat(req))
            return ("streaming", "it keeps Discord and OBS running");
        // Several names and no chat concern: the last one mentioned wins, e.g. "competitive vs
        // balanced" gives balanced.
        if (names.Count > 0)
            return (names[^1], "the one you asked for"); // "start Balanced" after YES-from-context
        // An entity profile is only accepted if it is one of the three built-in ids; any other
        // value falls through to the default.
        if (req.E.Profile is "competitive" or "balanced" or "streaming")
            return (req.E.Profile!, "the one you asked for");
        // The final fallback when nothing in the text or the entities chose a profile.
        return ("competitive", "the most aggressive one");
    }

    /// <summary>
    /// Exactly one of the two capture groups succeeds, depending on which LastSaysRe branch
    /// matched.
    /// </summary>
    private static string PickedName(Match m) =>
        (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToLowerInvariant();

    // ---- boost / session start / end ----
    private void LiveGamingFacts(SkillRequest req, Draft d)
    {
        // Adds a short "Right now" line of live readings to the draft and warns about heat. It
        // does nothing when there is no snapshot.
        var f = req.Facts;
        if (f.Snapshot is null) return;
        var parts = new List<string>();
        // The power plan is shown only when it has a non-empty name. A battery note is appended
        // because unplugged machines may not reach full clocks.
        if (f.Snapshot.Power is { Plan: { Length: > 0 } } pw)
            parts.Add($"power plan **{pw.Plan}**" + (pw.OnBattery ? " (on battery; plug in for full clocks)" : ""));
        if (f.Snapshot.Memory is { TotalBytes: > 0 } m)
            parts.Add($"{Fmt.B(m.AvailableBytes)} RAM free");
        // Picks the GPU with the most reported memory and treats unknown memory as 0. On a tie, a
        // name containing intel, uhd or iris sorts last. So two GPUs with no memory figure put the
        // non-Intel one first.
        var dGpu = (f.Snapshot.Gpus ?? []).OrderByDescending(g => g.MemoryTotalBytes ?? 0).ThenBy(g => Regex.IsMatch(g.Name ?? "", "intel|uhd|iris", RegexOptions.IgnoreCase) ? 1 : 0)
            .FirstOrDefault();
        if (dGpu is not null) parts.Add($"{dGpu.Name}{(dGpu.TemperatureC is { } t ? " at " + Fmt.Temp(t) : "")}");
        if (parts.Count > 0) d.P("Right now: " + string.Join(", ", parts) + ".", 60);
        // Warns about the first sensor over 85 °C in snapshot order, not necessarily the hottest
        // one.
        var hot = (f.Snapshot.Temps ?? []).Where(t => t.Celsius > 85).ToList();
        if (hot.Count > 0) d.P($"{hot[0].Sensor} is at {Fmt.Temp(hot[0].Celsius)}: thermal throttling causes stutter, so check fans and dust before anything else.", 80);
    }

    private void Boost(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var profiles = f.GameProfiles ?? [];
        // Branch one: a boost is already running, so describe it and offer only the end action.
        if (f.Boost is { Active: true } bs)
        {
            // The display name falls back from the profile list to the raw profile id and then to
            // "a", which still reads as "a profile".
            var name = profiles.FirstOrDefault(p => p.Id == bs.ProfileId)?.Name ?? bs.ProfileId ?? "a";
            d.Lead($"A gaming boost is **already active** ({name} profile, started {(bs.StartedUtc is { } s ? Fmt.Ago(s, f.NowUtc) : "recently")}) with {bs.SuspendedPids.Count} background {Fmt.Plural(bs.SuspendedPids.Count, "app", "apps")} paused.",
                $"Boost is on: the {name} profile has been running since {(bs.StartedUtc is { } t ? Fmt.Ago(t, f.NowUtc) : "a moment ago")}.");
            // At most the first five recorded actions are listed.
            if (bs.Actions.Count > 0) d.List(bs.Actions.Take(5), 60);
            if (bs.FreedMemoryBytes > 0) d.P($"It freed {Fmt.B(bs.FreedMemoryBytes)} of memory.", 50);
            d.Action("End the boost and restore everything", "gaming.endBoost", new { }, RiskTier.Safe);
        }
        // Ending a boost the user didn't start: never end what isn't running.
        else if (Regex.IsMatch(req.Normalized(), @"\b(?:end|stop|finish|cancel|turn off|disable|deactivate|kill|quit|exit|close|undo|revert)\b(?:(?!\b(?:and|then)\b).)*\b(?:boost|session|game mode|gaming mode|it)\b|\bboost (?:off|over|done|ended|finished)\b"))
        {
            // This branch returns early, so it skips the live facts and the CPU-hog list below.
            d.Lead("No boost is running right now, so there is nothing to end; everything is already in its normal state.",
                "Nothing to end: no gaming boost is active at the moment.");
            d.P($"Power plan **{f.Snapshot?.Power?.Plan ?? "unknown"}**; when a boost is active this answer shows what it paused and offers to restore it.", 50);
            // The button's label is fixed text, but the profile id sent with it comes from
            // PickProfile.
            d.Action("Start a Competitive boost", "gaming.boost", new { profileId = ProfileId(req) }, RiskTier.Low);
            d.Follow("Boost my PC for gaming", "Why do my games stutter?", "What is using my GPU?");
            return;
        }
        else
        {
            // A question about a boost (*what does it change*) is answered in words; naming the profile,
            // mentioning a game, or an explicit imperative means they want to start one.
            var asksWhat = Regex.IsMatch(req.Normalized(), @"\bwhat (?:does|do|will|would) (?:it|that|this|the boost|a boost|boost) (?:change|do|touch|pause|suspend|kill|close|alter|affect)\b")
                || req.Ask.Mode is AskMode.What or AskMode.Why;
            if (asksWhat)
            {
                var (pid, _) = PickProfile(req);
                // Falls back from the picked profile to competitive, then to any profile. The
                // detailed answer needs at least one profile in the facts.
                var p = profiles.FirstOrDefault(x => x.Id == pid) ?? profiles.FirstOrDefault(x => x.Id == "competitive") ?? profiles.FirstOrDefault();
                if (p is not null)
                {
                    d.Lead($"The **{p.Name}** profile changes {(p.SuspendBackground ? "four" : "three")} things, all reversed when you end the boost:",
                        $"Exactly what a {p.Name} boost touches, and all of it comes back when it ends:");
                    // Always builds four lines: background apps, power plan, priority with
                    // notifications, and memory with timer. The suspend-list line shows at most
                    // eight names plus a count of the rest.
                    var lines = new List<string>
                    {
                        p.SuspendBackground
                            ? "**Pauses background apps**: " + (p.SuspendList.Count > 0 ? string.Join(", ", p.SuspendList.Take(8)) + (p.SuspendList.Count > 8 ? $" and {p.SuspendList.Count - 8} more" : "") : "the default list of sync clients, launchers and chat apps") + " (paused, not closed; they resume afterwards)."
                            : "**Background apps are left running** in this profile.",
                        $"**Power plan**: switches to {p.PowerPlan} and back to your usual plan afterwards.",
                        $"**Game priority**: {(p.SetPriority ? $"raised to {p.GamePriority}" : "unchanged")}; **notifications**: {(p.DisableNotifications ? "silenced" : "unchanged")}.",
                        $"**Memory and timer**: {(p.ClearStandbyMemory ? "the standby cache is cleared" : "memory is left alone")}, {(p.TimerResolution ? "the 1 ms timer is set" : "the timer is unchanged")}."
                    };
                    d.List(lines, 85, 3);
                    d.P("Nothing is uninstalled or deleted; the boost writes an undo entry and the End boost button (or closing the game) restores everything.", 50);
                    d.Action($"Start a {p.Name} boost", "gaming.boost", new { profileId = p.Id }, RiskTier.Low);
                    // Offers at most two other built-in profiles as alternatives. Custom profiles
                    // are never offered here.
                    foreach (var alt in profiles.Where(x => x.Id != p.Id && x.BuiltIn).Take(2))
                        d.Action($"Start a {alt.Name} boost instead", "gaming.boost", new { profileId = alt.Id }, RiskTier.Low);
                    d.Detail = true;
                    d.Follow("Why do my games stutter?", "What does the Streaming profile do?", "What is using my GPU?");
                    // The detailed description is complete on its own, so it returns before the
                    // live facts and the hog list.
                    return;
                }
                else
                    d.Lead("A **gaming boost** pauses cloud sync and updaters, switches to the High performance plan, raises the game's priority and silences notifications; everything reverses when you end it.");
            }
            else
            {
                var (pid, _) = PickProfile(req);
                var exe = profiles.FirstOrDefault(p => p.Id == pid);
                var t = req.Normalized();
                // Both tests must hit: a chat app is named, and a word about losing or killing it
                // (or a safety question) appears. "will discord close" qualifies; "discord" alone
                // does not.
                var asksVoiceKill = Regex.IsMatch(t, @"\b(?:discord|voice|chat|comms|obs|teamspeak)\b")
                    && Regex.IsMatch(t, @"\b(?:close|closed|kill|killed|pause|paused|stop|stopped|touch|lose|drop|disconnect|will it|does it|do i|will my|is it safe|safe)\b");
                var keep = KeepsChat(req);
                if (asksVoiceKill || keep) // Competitive pauses voice chat; say so, and aim at Streaming when chat matters
                {
                    d.Lead("**Competitive pauses Discord (paused, not closed; it comes back when the boost ends); Streaming keeps it running.**"
                        + (keep ? " Since Discord has to stay up, Streaming is the one for you: it still pauses cloud sync and updaters and switches to High performance, so you keep almost all of the gain."
                                : " Pick Streaming if you need voice chat during the game, Competitive if you do not."),
                        "Yes for Competitive (Discord is paused, not closed, until the boost ends), no for Streaming; with voice chat in use, Streaming is the right pick.");
                    // When chat must stay up, the promoted button forces streaming. A worry alone
                    // keeps the picked profile and shows the alternatives.
                    var pick = keep ? "streaming" : pid;
                    // If the profile list lacks the id, the label falls back to the built-in name
                    // for streaming, otherwise to "Competitive".
                    var pickName = profiles.FirstOrDefault(p => p.Id == pick)?.Name ?? (pick == "streaming" ? "Streaming" : "Competitive");
                    d.Promote(d.Action($"Start a {pickName} boost" + (pick == "streaming" ? " (keeps Discord)" : ""), "gaming.boost", new { profileId = pick }, RiskTier.Low));
                    if (!keep)
                        foreach (var alt in profiles.Where(p => p.Id != pick && p.BuiltIn).Take(2))
                            d.Action($"Start a {alt.Name} boost instead", "gaming.boost", new { profileId = alt.Id }, RiskTier.Low);
                    // This branch adds the live facts itself and then returns, so it never reaches
                    // the hog list.
                    LiveGamingFacts(req, d);
                    d.Follow("What does the Streaming profile do?", "Why do my games stutter?", "What is using my GPU?");
                    return;
                }
                else
                {
                    d.Lead("A **gaming boost** pauses cloud sync and updaters, switches to the High performance plan, raises the game's priority and silences notifications; everything reverses when you end it.",
                        "Ready to boost: background sync and chat apps get paused, the power plan goes to High performance, and it all comes back when you end the session.",
                        $"The **{exe?.Name ?? "Competitive"}** profile is the one to start; it undoes itself when you finish.");
                    // Gives a one-line summary of every profile, custom ones included, whenever
                    // any are known.
                    if (profiles.Length > 0) d.P("Profiles: " + string.Join(", ", profiles.Select(p => "**" + p.Name + "**")) + ". Competitive is the aggressive one (pauses chat too); Streaming keeps Discord and OBS alive; Balanced is the middle.", 55);
                    var act = d.Action($"Start a {exe?.Name ?? "Competitive"} boost", "gaming.boost", new { profileId = pid }, RiskTier.Low);
                    d.Promote(act);
                    foreach (var alt in profiles.Where(p => p.Id != pid && p.BuiltIn).Take(2))
                        d.Action($"Start a {alt.Name} boost instead", "gaming.boost", new { profileId = alt.Id }, RiskTier.Low);
                }
            }
        }
        // Reached after an active boost, after a generic what-does-it-do answer, or after the
        // default start pitch.
        LiveGamingFacts(req, d);
        // The CPU customers are the profile's own suspend list: anything the boost would pause that is
        // actually burning CPU right now, so the list is not a guess (Competitive pauses Discord too).
        var activeProfile = profiles.FirstOrDefault(p => p.Id == ProfileId(req)) ?? profiles.FirstOrDefault(p => p.Id == "competitive");
        // Names are normalized through ProcessGuard on both sides and compared without case, so a
        // suspend-list entry and a running process match when they normalize to the same name.
        var pauseSet = new HashSet<string>((activeProfile?.SuspendList ?? [])
            .Select(x => Gaming.ProcessGuard.Normalize(x)), StringComparer.OrdinalIgnoreCase);
        // Up to three processes over 5% CPU that the boost would pause. Ignored, system and
        // protected processes are left out, and an empty suspend list gives no hogs at all.
        var hogs = (f.Processes ?? []).Where(p => !p.OnIgnoreList && !p.IsSystem && p.CpuPercent > 5
            && !Gaming.ProcessGuard.IsProtected(p.Name)
            && pauseSet.Contains(Gaming.ProcessGuard.Normalize(p.Name))).OrderByDescending(p => p.CpuPercent).Take(3).ToList();
        if (hogs.Count > 0)
        {
            d.P("Background apps burning CPU that the " + (activeProfile?.Name ?? "Competitive") + " profile would pause: " + string.Join(", ", hogs.Select(p => $"**{p.Name}** ({Fmt.Pct(p.CpuPercent)})")) + ".", 55);
            // The hog names are also added to the draft's list items.
            d.ListItems.AddRange(hogs.Select(p => p.Name));
        }
        d.Follow("Why do my games stutter?", "Should I clear the shader cache?", "What is using my GPU?");
    }

    // ---- why does it stutter ----
    private void FpsStutter(SkillRequest req, Draft d)
    {
        // Gathers concrete stutter causes from the live facts, in a fixed order: heat, CPU hogs,
        // memory, power plan, disk, then memory channels. That order is the order the lead calls
        // "most likely first".
        var f = req.Facts;
        var snap = f.Snapshot;
        var causes = new List<string>();
        // Merges sensor temperatures with GPU temperatures, skipping GPUs without a reading, and
        // keeps only the single hottest reading above 85 °C as one cause.
        if ((snap?.Temps ?? []).Concat((snap?.Gpus ?? []).Where(g => g.TemperatureC is not null)
                .Select(g => new FactTemp(g.Name, g.TemperatureC!.Value, ""))).Where(t => t.Celsius > 85).OrderByDescending(t => t.Celsius).FirstOrDefault() is { } hot)
            causes.Add($"**{hot.Sensor} is at {Fmt.Temp(hot.Celsius)}**: thermal throttling drops clocks mid-session, which feels exactly like stutter");
        // A stricter bar than the boost list: over 8% CPU, top two only. Shell processes and one
        // fixed process name are excluded as well as ignored, system and protected ones.
        var hogs = (f.Processes ?? []).Where(p => !p.OnIgnoreList && !p.IsSystem && p.CpuPercent > 8 && !Gaming.ProcessGuard.IsProtected(p.Name)
                && !ProcessKnowledge.IsShell(p.Name) && !p.Name.Equals("CydeLix", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.CpuPercent).Take(2).ToList();
        if (hogs.Count > 0) causes.Add($"background CPU from {string.Join(" and ", hogs.Select(p => $"**{p.Name}** ({Fmt.Pct(p.CpuPercent)})"))}");
        // The percentage is computed in double to avoid integer division. 15 GB used of 16 GB is
        // 93.75%, so it counts.
        if (snap?.Memory is { TotalBytes: > 0 } m && 100.0 * m.UsedBytes / m.TotalBytes > 90)
            causes.Add($"memory is {Fmt.Pct(100.0 * m.UsedBytes / m.TotalBytes)} full, so textures page to disk");
        // Any plan name without "performance" counts as a cause, including custom plan names.
        if (snap?.Power is { Plan: { Length: > 0 } } pw && !pw.Plan.Contains("performance", StringComparison.OrdinalIgnoreCase))
            causes.Add($"the **{pw.Plan}** power plan{(pw.OnBattery ? " on battery" : "")} keeps clocks conservative");
        // Under 10% free counts: 40 GB free of 500 GB is 8%.
        if (f.SystemDrive is { TotalBytes: > 0 } dd && 100.0 * dd.FreeBytes / dd.TotalBytes < 10)
            causes.Add($"{DriveLabel(dd)} is nearly full, which slows asset streaming");
        // Summed here but used only later, to decide whether to offer a shader-cache clear.
        var shaderBytes = f.ShaderCaches?.Sum(x => x.Bytes) ?? 0;
        var game = req.E.Game;
        if (f.Hardware?.Memory is { SingleChannel: true } hm)
            causes.Add($"the memory runs **single channel** ({hm.SlotsText()}); a matching second stick is a real FPS win on a laptop like this");

        var nq = req.Normalized();
        var keepsChat = KeepsChat(req);
        // Spots a request to choose for the user, e.g. "just pick" or "which profile should i
        // use". It changes how the profile advice below is worded.
        var asksPick = Regex.IsMatch(nq, @"\b(?:pick|choose|decide|select) (?:one|for me|the best|a profile)\b|\bjust pick\b|\bwhich (?:one|profile) (?:should|do) i\b");

        // The lead changes with the cause count: none (split on whether a snapshot exists), one
        // inline, or several as a list.
        if (causes.Count == 0)
        {
            d.Lead(snap is null
                    ? "I could not read the live numbers, so here is the stutter checklist in order of likelihood."
                    : $"Nothing on the live side explains it{(game is not null ? " for " + game : "")}, so the usual suspects are shader compilation, the GPU driver, or an overlay.",
                "The live readings are clean, which points at drivers, shaders or overlays rather than load.");
        }
        else if (causes.Count == 1)
            d.Lead($"One likely cause{(game is not null ? " for " + game : "")}: {causes[0]}.",
                $"Something concrete is in the way: {causes[0]}.");
        else
        {
            d.Lead($"I see {causes.Count} likely {Fmt.Plural(causes.Count, "cause", "causes")}{(game is not null ? " for " + game : "")}, most likely first:",
                $"{causes.Count} things are in the way, in order:");
            d.List(causes, 80);
        }
        d.Steps(["Start a gaming boost: it pauses sync and chat apps, switches to the High performance power plan and raises the game's priority. Competitive pauses Discord too; pick Streaming if you need voice chat.",
                 "Update the GPU driver from NVIDIA, AMD or Intel directly (clean install), then clear the shader cache once.",
                 "Close overlays you do not use (Discord, GeForce Experience, Xbox Game Bar).",
                 "Cap the frame rate just below the monitor refresh rate for even frame pacing."],
            55, "What to do, in order:", true);
        // Keeping chat alive overrides the competitive pick, since Competitive pauses it.
        if (keepsChat)
        {
            d.P((asksPick ? "My pick: " : "") + "**Streaming**, since Discord has to stay open: it pauses cloud sync and updaters and switches to High performance, and Discord and OBS keep running. Competitive would pause Discord (paused, not closed) for a few frames more.", 92, mustKeep: true);
            d.Promote(d.Action("Start a Streaming boost (keeps Discord)", "gaming.boost", new { profileId = "streaming" }, RiskTier.Low));
        }
        else
        {
            if (asksPick)
                d.P("My pick: **Competitive**, the most aggressive profile; it pauses Discord too, so say so if you need voice chat and I will point you at Streaming instead.", 92, mustKeep: true);
            // Without a chat concern Competitive is always offered. Streaming is added as a second
            // button only when the user did not ask to have one picked for them.
            d.Action("Start a Competitive boost", "gaming.boost", new { profileId = "competitive" }, RiskTier.Low);
            if (!asksPick)
                d.Action("Start a Streaming boost (keeps Discord)", "gaming.boost", new { profileId = "streaming" }, RiskTier.Low);
        }
        // Offered only above 100 MiB (104,857,600 bytes) of cache. The action lists the id of
        // every cache, whatever its size.
        if (shaderBytes > 100L * 1024 * 1024 && f.ShaderCaches is not null)
            d.Action($"Clear shader caches ({Fmt.B(shaderBytes)})", "gaming.clearShaderCaches",
                new { ids = f.ShaderCaches.Select(x => x.Id).ToArray() }, RiskTier.Low);
        if (hogs.Count > 0)
        {
            // Only the top CPU hog gets an end-process button, at Medium risk, and it becomes the
            // resolved process for the draft.
            d.Action($"End {hogs[0].Name} ({Fmt.Pct(hogs[0].CpuPercent)} CPU)", "monitor.processAction",
                SkillBase.ProcessActionParams(hogs[0], "kill"), RiskTier.Medium);
            d.ResolvedProcess = hogs[0].Name;
            d.ListItems.AddRange(hogs.Select(p => p.Name));
        }
        d.Source("Support guide: Game stutter and FPS");
        d.Follow("Is my PC overheating?", "What is using my GPU?", "Should I clear the shader cache?");
    }

    // ---- shader cache ----
    private void ShaderCache(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // Works out whether this is a command to clear or a question, then builds the matching
        // answer from the cache sizes.
        var caches = f.ShaderCaches ?? [];
        var total = caches.Sum(x => x.Bytes);
        var n = req.Normalized();
        // Takes the first vendor word found, checked in order nvidia, amd, intel, steam, as a
        // plain substring of the text.
        var vendorWord = n.Contains("nvidia") ? "nvidia" : n.Contains("amd") ? "amd" : n.Contains("intel") ? "intel" : n.Contains("steam") ? "steam" : null;
        // The vendor filter matches against name and vendor together. It can leave an empty list,
        // which the imperative path treats as "everything".
        var caches2 = vendorWord is null
            ? caches.ToList()
            : caches.Where(x => (x.Name + " " + x.Vendor).Contains(vendorWord, StringComparison.OrdinalIgnoreCase)).ToList();

        // "Clear the NVIDIA ones" is an action with a named scope, not a question about caches in
        // general: give the button, and say what it touches.
        if (req.Ask.IsImperative && caches.Length > 0)
        {
            var selected = caches2.Count > 0 ? caches2 : caches.ToList();
            var sel = selected.Sum(x => x.Bytes);
            // "clear it again" is still imperative, just not new: a repeat gets "On it" and skips the explanation
            var again = req.Context?.LastIntentId == "gaming.shaderCache" || (req.Context?.LastContent?.Contains("shader", StringComparison.OrdinalIgnoreCase) ?? false);
            if (again)
                d.Lead($"Clearing **{Fmt.B(sel)}** of shader cache: tap the chip below and it goes. First launch of each game will stutter for a minute while it rebuilds.",
                    $"On it: the chip below clears {Fmt.B(sel)}; games rebuild what they need.");
            else
                d.Lead($"Ready to clear **{Fmt.B(sel)}** of shader cache ({SafetySkill.JoinAnd(selected.Select(x => x.Name))}); games rebuild it on their next launch, so the first minutes of each game stutter a little and then it is back to normal.",
                    $"**{Fmt.B(sel)}** of compiled shaders can go; the only cost is a stuttery first launch per game while they rebuild.");
            // The label names the chosen caches only when they are a subset. Zero-byte caches are
            // left out of the ids to clear.
            d.Promote(d.Action($"Clear {(selected.Count == caches.Length ? "shader caches" : SafetySkill.JoinAnd(selected.Select(x => x.Name)))} ({Fmt.B(sel)})", "gaming.clearShaderCaches",
                new { ids = selected.Where(x => x.Bytes > 0).Select(x => x.Id).ToArray() }, RiskTier.Low));
            // When the vendor narrowed the choice, a second button offers to clear every non-empty
            // cache.
            if (selected.Count != caches.Length) d.Action($"Clear all shader caches ({Fmt.B(total)})", "gaming.clearShaderCaches",
                new { ids = caches.Where(x => x.Bytes > 0).Select(x => x.Id).ToArray() }, RiskTier.Low);
            if (!again)
                d.P("Worth doing after a GPU driver update or when a game stutters on effects it used to handle; otherwise the cache is why the second launch is smoother than the first.", 50);
            d.Source("Cleaner catalog");
            d.Follow("Why do my games stutter?", "Boost my PC for gaming", "What can I clean safely?");
            return;
        }
        var drive = f.SystemDrive;
        // IsLowOnSpace is only consulted when the system drive is known.
        var low = drive is not null && Fmt.IsLowOnSpace(drive);
        // Compares the cache total with the drive's free space using integer division, largest
        // share first. For example, with 30 GB free and 12 GB of cache, 12 is below 15 but at
        // least 10, so the result is "a third". It is null with no free space, no cache, or under
        // a fifth.
        var oneDrive = drive is { FreeBytes: > 0 } && total > 0 ? total >= drive.FreeBytes / 2 ? "half" : total >= drive.FreeBytes / 3 ? "a third" : total >= drive.FreeBytes / 5 ? "a fifth" : null : null;

        // Which question is this?
        var low2 = Regex.IsMatch(n, @"\b(?:what (?:is|are|s)|what is this|what is that|what even|explain|meaning|mean)\b");
        var worse = Regex.IsMatch(n, @"\b(?:stutter more|more stutter|stutter worse|worse|make (?:it|things|them) worse|slower|hurt|lag more)\b");
        // Decides whether the when-is-it-worth-it list is shown, from the wording or a What/Why
        // ask.
        var when = Regex.IsMatch(n, @"\b(?:when|why|worth|should i|is it worth|do i need|good idea)\b") || req.Ask.Mode is AskMode.What or AskMode.Why;
        // Known game names in the text, without duplicates. Names over four letters get a capital
        // first letter ("fortnite" becomes "Fortnite"); shorter ones are uppercased ("cod" becomes
        // "COD", "rust" becomes "RUST").
        var gameNames = Regex.Matches(n, @"\b(fortnite|minecraft|valorant|roblox|warzone|apex|overwatch|league of legends|gta|elden ring|cyberpunk|rocket league|call of duty|cod|cs2|csgo|rust|dota|pubg|destiny|starfield|helldivers|tarkov|baldur)\b", RegexOptions.IgnoreCase)
            .Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Length > 4 ? char.ToUpperInvariant(g[0]) + g[1..] : g.ToUpperInvariant()).ToList();
        var gameWhich = gameNames.Count > 0 ? SafetySkill.JoinAnd(gameNames) : null;
        // "Why is fortnite 40gb" is an explanation, not the clearing conversation: when they ask why
        // a game is the size it is, the answer is what is inside the cache, not a list of games.
        var why = Regex.IsMatch(n, @"\bwhy\b.*\b(?:big|huge|large|gb|much|so many)\b|\b(?:that is|thats) (?:huge|big|a lot)\b") || req.Ask.Mode == CydeLix.Engines.Tuning.Copilot.Understanding.AskMode.Why;
        // "Will it break any games I have if I clear it?" gets the answer to the question they
        // actually asked.
        var breaks = Regex.IsMatch(n, @"\b(?:still work|still run|still play|break|breaks|broken|lose|games ok|games okay|will (?:the |my )?games)\b");
        // The question is about space if the context carries a byte target, the text mentions
        // space or deleting, or it is a yes/no question.
        var amount = req.Context?.LastBytes is not null || Regex.IsMatch(n, @"\b(?:space|gb|free up|delete it|can i delete|room)\b") || req.Ask.IsYesNo;

        const string What = "A shader cache is a set of files a game saves so it starts faster the second time (the graphics card's compiled instructions); games rebuild it on their own, so deleting it is safe.";
        // The largest cache, used to explain why the total is big.
        var top = caches.OrderByDescending(x => x.Bytes).FirstOrDefault();
        // The lead is chosen by priority: worse-but-not-why, then why (with a largest cache), then
        // breaks, then what-is, then the general summary. Each question gets exactly one lead.
        if (worse && !why)
        {
            // The honest shape: it stutters once per game as it rebuilds, and a rebuilt cache is
            // often fine or better; deleting it is never what breaks things.
            d.Lead("**A little, once per game, then no.** The first launch of each game after clearing recompiles its shaders for a minute or two, which can stutter; after that it runs exactly as before, and a cache rebuilt for the current driver often stutters less than an old one did." + (caches.Length > 0 ? $" On this PC that is {Fmt.B(total)} of files, all rebuilt on demand." : ""),
                "Briefly, on the first launch of each game while it recompiles; then it is as before or better.");
        }
        else if (why && top is not null)
        {
            d.Lead($"**Because every game you have played on this driver adds to it, and nothing prunes it.** {top.Name} alone is {Fmt.B(top.Bytes)} of the {Fmt.B(total)}: big open-world titles add gigabytes each, and the entries stay after the game is gone until the cache is cleared.",
                $"It grows with every game played on this driver: {top.Name} holds {Fmt.B(top.Bytes)} of the {Fmt.B(total)}, and nothing trims it except clearing.");
        }
        else if (breaks)
        {
            d.Lead($"**Yes, the games still work.** {What} {(caches.Length > 0 ? $"Clearing the {Fmt.B(total)} here " : "Clearing it ")}only makes the first start of each game a bit slower while it rebuilds its files{(gameWhich is not null ? $"; {gameWhich} will take a little longer on their first launch afterwards, then run as before" : "")}.",
                $"Yes: clearing shader caches breaks nothing; games rebuild them, so the first launch after is slower and then it is back to normal{(gameWhich is not null ? $" ({gameWhich} included)" : "")}.");
        }
        else if (low2)
        {
            // The share-of-free-space clause appears only when oneDrive was set, which implies the
            // drive exists.
            d.Lead($"{What}{(caches.Length > 0 ? $" On this PC they take **{Fmt.B(total)}**{(oneDrive is null ? "" : $", {oneDrive} of what is free on {drive!.Letter}:")}." : "")}",
                "Shader caches are the files games keep so they start faster the second time." + (caches.Length > 0 ? " Here: " + Fmt.B(total) + ", safe to clear." : ""));
        }
        else
        {
            d.Lead(caches.Length > 0
                    ? $"Shader caches take **{Fmt.B(total)}** across {caches.Length} {Fmt.Plural(caches.Length, "location", "locations")} on this PC{(oneDrive is null ? "" : $", {oneDrive} of what is free on {drive!.Letter}:")}; clearing them is safe, and worth it in three situations."
                    : "Shader caches are the files games keep so they start faster the second time; clearing them is safe, and worth it in three situations.",
                caches.Length > 0 ? $"**{Fmt.B(total)}** of shader caches is stored here; games rebuild them after a clear, so clearing is safe." : "A shader cache is rebuilt automatically, so clearing it costs a slower first launch and nothing else.");
        }
        // A byte target from context takes priority. Otherwise a low drive gets its own trade-off
        // note, unless the user asked why the cache is big.
        if (amount && req.Context?.LastBytes is long gone && total > 0)
            d.P($"Since you want {Fmt.B(gone)} back: clearing them gives **{Fmt.B(total)}** straight away; the cost is a slower first start of each game.", 88, mustKeep: true);
        else if (low && total > 0 && !why)
            d.P($"With {drive!.Letter}: at {Fmt.B(drive.FreeBytes)} free, clearing them is a sensible trade: {Fmt.B(total)} back now, a slower first start per game later.", 80);
        // The when-worth-it list is skipped for "will it break" questions, which already got a
        // direct answer.
        if (when && !breaks)
            d.List(["**After a GPU driver update**, when the old files were built for the previous driver.",
                    "**When a game stutters on effects it used to run smoothly**, which points at a corrupted cache.",
                    "**When you are short on disk space**: the space comes back now, and the games rebuild only what they use."], 75, 3, "When clearing is worth it:", true);
        // Only caches of at least 1 MiB (1,048,576 bytes) are listed by location, largest first.
        var big2 = caches.Where(x => x.Bytes >= 1L << 20).OrderByDescending(x => x.Bytes).ToList();
        if (big2.Count > 0 && !breaks)
        {
            // Shows at most six rows. The rest are summarized by the largest left over: with eight
            // caches, "And 2 more under X each", where X is the bigger of the last two.
            var rows = big2.Take(6).ToList();
            d.List(rows.Select(x => $"**{x.Name}** — {Fmt.B(x.Bytes)}, {Fmt.Count(x.FileCount, "file")}"), 50, Math.Min(rows.Count, 3), "Where they are:");
            if (big2.Count > rows.Count)
                d.P($"And {big2.Count - rows.Count} more under {Fmt.B(big2.Skip(rows.Count).Max(x => x.Bytes))} each.", 45);
            d.ListItems.AddRange(big2.Select(x => x.Name));
        }
        else if (big2.Count > 0 && breaks)
            d.P($"The big one is {big2[0].Name} at {Fmt.B(big2[0].Bytes)}{(big2.Count > 1 ? $"; the other {Fmt.Count(big2.Count - 1, "location")} {Fmt.Plural(big2.Count - 1, "adds", "add")} {Fmt.B(big2.Skip(1).Sum(x => x.Bytes))}" : "")}.", 60);
        // Space-focused questions get the rebuild-cost sentence; other questions get the advice to
        // leave the caches alone.
        d.P(low || amount
            ? "Games rebuild the files as they run: the first minutes after clearing are a little stuttery, then it is as before."
            : "Otherwise leave them: they are why the second launch of a game is smoother than the first. The first launch after clearing recompiles for a few minutes.", 45);
        var sel4 = caches.Where(x => x.Bytes > 0).ToList();
        // The general clear button appears only when the caches hold any bytes, and it skips empty
        // ones.
        if (total > 0) d.Action($"Clear shader caches ({Fmt.B(total)})", "gaming.clearShaderCaches", new { ids = sel4.Select(x => x.Id).ToArray() }, RiskTier.Low);
        d.Source("Cleaner catalog");
        d.Follow("Why do my games stutter?", "Boost my PC for gaming", "What can I clean safely?");
    }

    private void Profile(SkillRequest req, Draft d)
    {
        var profiles = req.Facts.GameProfiles ?? [];
        var game = req.E.Game;
        var n = req.Normalized();
        // PickProfile is used only when a profile name or discord appears in the text. Otherwise
        // the entity's profile id is used as given, and may be null or unknown.
        var pid = Regex.IsMatch(n, @"\b(?:competitive|balanced|streaming)\b|\bdiscord\b") ? PickProfile(req).Id : req.E.Profile;
        // An unknown or missing id leads to the generic explanation of profiles below.
        var p = pid is null ? null : profiles.FirstOrDefault(x => x.Id == pid);

        if (p is not null)
        {
            d.Lead($"**{p.Name}**: {p.Description ?? "a gaming boost profile"}",
                $"{p.Description ?? "A gaming boost profile"} — that is the **{p.Name}** profile.");
            // Describes the found profile field by field. The suspend list is cut to six names
            // plus a count of the rest.
            d.List(new[]
            {
                $"Pauses background apps: {(p.SuspendBackground ? (p.SuspendList.Count > 0 ? string.Join(", ", p.SuspendList.Take(6)) + (p.SuspendList.Count > 6 ? $" and {p.SuspendList.Count - 6} more" : "") : "the default list") : "no")}",
                $"Power plan: {p.PowerPlan}; game priority: {(p.SetPriority ? p.GamePriority.ToString() : "unchanged")}",
                $"Notifications off: {(p.DisableNotifications ? "yes" : "no")}; clear standby memory: {(p.ClearStandbyMemory ? "yes" : "no")}; 1 ms timer: {(p.TimerResolution ? "yes" : "no")}"
            }, 70);
            d.Action($"Start a {p.Name} boost", "gaming.boost", new { profileId = p.Id }, RiskTier.Low);
        }
        else
        {
            d.Lead(game is not null
                    ? $"A per-game profile for **{game}** is a copy of a built-in profile with its own suspend list and game path; the Gaming page creates it in a few clicks."
                    : "Profiles decide what a boost pauses and tweaks; there are three built-in ones and you can add per-game copies.",
                "Three built-in profiles cover most cases; per-game profiles are copies you tune.");
            // Lists built-in profiles with their description or a fixed summary by id. When no
            // built-ins are known it falls back to one line naming the three.
            d.List(profiles.Where(x => x.BuiltIn).Select(x => "**" + x.Name + "** — " + (x.Description ?? (x.Id == "competitive" ? "pauses chat and sync, High performance" : x.Id == "streaming" ? "keeps Discord and OBS alive" : "the middle ground"))).DefaultIfEmpty("**Competitive**, **Balanced** and **Streaming**"), 70);
            d.Steps(["Open the Gaming page and click New profile (or duplicate a built-in one).",
                     "Set the game path" + (game is not null ? " to " + game + "'s executable" : "") + " so the boost starts with the game.",
                     "Adjust the suspend list: keep Discord for voice chat, drop launchers and sync clients.",
                     "Save; the profile appears in the boost list."], 55);
            d.P($"Open the {RouteLink("Gaming page", "gaming")} to create it.", 40);
            // Offers start buttons for the first two built-in profiles, in list order.
            foreach (var x in profiles.Where(y => y.BuiltIn).Take(2))
                d.Action($"Start a {x.Name} boost", "gaming.boost", new { profileId = x.Id }, RiskTier.Low);
        }
        // Every known profile name goes into the list items, built-in or not.
        d.ListItems.AddRange(profiles.Select(x => x.Name));
        d.Follow("Boost my PC for gaming", "Why do my games stutter?", "What does the boost change?");
    }
}
