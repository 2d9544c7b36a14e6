/*
 * Answers knowledge.* intents by finding a catalog topic and building a Draft from it: a lead, an
 * optional measured tie-in, a step ladder split into GUI and command steps, expert notes, a
 * when-to-worry paragraph, actions and follow-ups. AnswerAsync drives the flow. PivotByMedia may
 * first swap a storage topic to match the asked drive's media. LiveContext, which falls through to
 * LiveContextWave, then turns measured facts into a lead line and a tie-in, DirectFor supplies a
 * crisp per-topic answer when no live line exists, and StepsFor trims the ladder to fit the ask.
 * AskedVolume is shared by the pivot, the volume actions and the live disk block, so all three
 * resolve the same drive. DirectoryExists and CrashDumps are static, settable probes shared by
 * every caller in the process.
 */
using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot;
using CydeLix.Engines.Tuning.Copilot.Knowledge;
using CydeLix.Engines.Tuning.Copilot.Understanding;
using CydeLix.Engines.Tuning.Gaming;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>
/// Support and how-to guides for the built-in catalog (<see cref="Topics"/>), phrased the way a human
/// at a keyboard would; a little live context where the measured facts make the answer specific.
/// </summary>
public sealed class KnowledgeSkill : SkillBase
{
    /// <summary>
    /// Claims every intent id that starts with "knowledge." using an ordinal, case-sensitive test;
    /// the topic itself is resolved later from the full id by Topics.Find.
    /// </summary>
    public override bool Handles(string intentId)
        => intentId.StartsWith("knowledge.", StringComparison.Ordinal);

    /// <summary>
    /// Builds the answer in a fixed order: lookup, media pivot, the Windows.old existence shortcut,
    /// live context, the lead, steps, expert notes, the worry paragraph, actions, source and
    /// follow-ups. Every path finishes synchronously and returns through Task.FromResult, and the
    /// cancellation token is not consulted.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        Draft d = new Draft();
        // A null lookup ends the answer with a single lead, with no source, steps or follow-ups.
        Topic? topic = Topics.Find(req.Ask.IntentId);
        if (topic is null)
        {
            d.Lead("I could not find that guide.");
            return Task.FromResult(d);
        }

        CopilotFacts facts = req.Facts;
        // The pivot runs before anything else reads the topic. The Windows.old check, live
        // context, direct answer, steps and actions therefore all follow the swapped topic, for
        // example when a defrag ask lands on an SSD.
        topic = PivotByMedia(req, topic);
        string? direct = null;

        // "Do I have a Windows.old folder?" is a fact about THIS PC: the clean analysis has either
        // measured it or the folder is on disk. When it is present, the guide still follows.
        if (topic.Id == "windows-old" && ExistenceAsk.IsMatch(req.Normalized()))
        {
            // With no system drive in the facts the probe assumes C. The measured size sums every
            // clean category whose id starts with windows.old, ignoring case; a missing analysis
            // or category list yields 0 rather than null.
            string drive = facts.SystemDrive?.Letter ?? "C";
            long found = facts.Clean?.Categories?.Where(c => c.Id.StartsWith("windows.old", StringComparison.OrdinalIgnoreCase))
                                                .Sum(c => c.Bytes) ?? 0;
            // Either piece of evidence is enough: a measured size above zero, or the folder found
            // on disk by the replaceable probe. Example: categories of 3 GB and 0 bytes under that
            // prefix give found = 3 GB, so the lead is Yes with the size even when the probe
            // returns false.
            if (found > 0 || DirectoryExists(drive + ":\\Windows.old"))
            {
                // The yes branch only adds a lead and then falls through, so the tie-in, steps and
                // actions still follow. The later Leads check discards any direct answer because
                // this lead already exists.
                d.Lead("**Yes.** Windows.old is on this PC"
                    + (found > 0 ? " and the last analysis measured it at **" + Fmt.B(found) + "**" : "")
                    + "; it is the previous Windows kept for ten days after a big update so you can roll "
                    + "back, and once the new version is stable it is safe to remove through the cleaner.");
            }
            else
            {
                // The no branch finishes the answer by itself: a lead, one paragraph, the source
                // and follow-ups, with notes suppressed. No steps or removal actions are offered
                // for a folder that is not there.
                d.Lead("**No.** There is no Windows.old folder on this PC, so there is nothing to "
                    + "remove there.",
                    "No Windows.old here: " + drive + ":\\Windows.old does not exist, so that one is "
                    + "already taken care of.");
                d.P("It only appears for about ten days after a big Windows update (it is the previous "
                    + "version, kept so you can roll back), and Windows removes it by itself afterwards.",
                    55, false);
                d.Source("Support guide: " + topic.Title);
                d.SuppressNotes = true;
                d.Follow("What can I clean safely?", "Why is my drive filling up?", "Is my PC healthy?");
                return Task.FromResult(d);
            }
        }

        (string? line, string? tie, bool follow) = LiveContext(req, topic);

        // Asks about fixing or stopping something, and asks for detail, count as action asks: they get
        // the step ladder rather than only the short answer.
        bool action = req.Ask.Mode == AskMode.WhatAboutIt || req.Ask.Mode == AskMode.HowDoIFix
                   || req.Ask.Mode == AskMode.HowDoIStop || req.Ask.WantsDetail;
        // LiveContext's third value arrives as follow. A measured line from LiveContext takes
        // precedence, and DirectFor is only asked when LiveContext produced none.
        direct = line ?? DirectFor(req, topic);
        // Of the paths that reach this point, only the Windows.old yes branch can have added a
        // lead.
        if (d.Leads.Count > 0) direct = null;     // the measured-fact lead above already answers first
        // A crisp answer that only needs repeating gives only that: the topic behind it means
        // "what you recommended", and its steps are still on the previous message for "tell me more".
        if (direct is not null && req.Context?.LastIntentId == topic.IntentId && !action
            && req.Context.LastContent?.Contains("What to do:", StringComparison.Ordinal) == true)
        {
            // This repeat-ask path needs three things: the previous answer came from the same
            // topic intent, this is not an action ask, and the previous content carried the "What
            // to do:" title this skill writes. Asking the same thing twice in a row then gets only
            // the verdict, the tie-in and a pointer back to the earlier steps.
            d.Lead(direct, direct + " (" + topic.Title + ".)");
            // The tie-in weight is 95 when LiveContext flagged it and 80 otherwise, and the same
            // flag is passed to P as its third argument.
            if (tie is not null) d.P(tie, follow ? 95 : 80, follow);
            d.P("The steps from a moment ago still apply; say \"what should I do about it\" and I will "
                + "list them again.", 40, false);
            d.Source("Support guide: " + topic.Title);
            d.SuppressNotes = true;
            // Related entries come first and the two fixed prompts fill in behind them. Take(3)
            // keeps at most three, so a topic with three related links shows no fixed prompt at
            // all.
            var nextSame = topic.Related.Length > 0 ? topic.Related.ToList() : new List<string>();
            d.Follow(nextSame.Concat(new[] { "What should I do about it?", "Run a checkup" }).Take(3).ToArray());
            return Task.FromResult(d);
        }

        // There are three lead shapes. A direct answer leads and the explanation follows at weight
        // 60. An earlier measured lead keeps the explanation as a paragraph. Otherwise the
        // explanation itself becomes the lead.
        if (direct is not null)
        {
            // Crisp direct answer stays the lead. The detailed topic prose lives on the step path.
            d.Lead(direct, direct + " (" + topic.Title + ".)");
            if (tie is not null) d.P(tie, follow ? 95 : 80, follow);
            // The explanation sits at weight 60, below the tie-in's 80 or 95.
            d.P(topic.Explanation, 60, false);
        }
        else if (d.Leads.Count > 0)
        {
            // The measured lead above already answers; the guide follows it.
            if (tie is not null) d.P(tie, follow ? 95 : 80, follow);
            d.P(topic.Explanation, 60, false);
        }
        else
        {
            // With no direct answer and no earlier lead, the explanation leads, and its second
            // form is prefixed with the topic title.
            d.Lead(topic.Explanation, topic.Title + ", in short: " + topic.Explanation);
            if (tie is not null) d.P(tie, follow ? 95 : 80, follow);
        }

        // StepsFor can return fewer steps than the topic holds, or none when a filter matches
        // nothing; with no GUI steps no ladder is added.
        string[] steps = StepsFor(req, topic);
        // Real-app GUI paths first; PowerShell/CMD steps are folded into the ladder when they are at
        // least as many as the GUI ones, or when the topic is command-line by nature.
        string[] guiSteps = steps.Where(s => !CommandStep.IsMatch(s)).ToArray();
        // A step counts as a command step when CommandStep matches anywhere in its text.
        string[] cmdSteps = steps.Where(s => CommandStep.IsMatch(s)).ToArray();
        // Example: steps [GUI, GUI, cmd] give 1 ≥ 2, which is false, so the two GUI steps form the
        // ladder and the command gets its own paragraph. Steps [GUI, cmd] give 1 ≥ 1, which is
        // true, so the commands are folded back into one ladder. The three named topics always
        // fold.
        bool wantCommands = cmdSteps.Length >= guiSteps.Length
                            || topic.Id is "wsl-docker" or "sfc-dism" or "safe-mode";
        if (wantCommands)
        {
            // When folded, the ladder is rebuilt from topic.Steps in authored order, and the
            // command block is emptied so no step is shown twice.
            guiSteps = topic.Steps;
            cmdSteps = Array.Empty<string>();
        }

        // The count is clamped to 1..3: zero GUI steps give 1 and five give 3. Action asks pass
        // the full ladder length instead, together with the action flag.
        int stepCount = Math.Min(3, Math.Max(1, guiSteps.Length));
        // The title becomes "In order:" for WhatToDo asks. The repeat-ask check looks only for
        // "What to do:", so only answers with that title count as having already shown steps.
        if (guiSteps.Length > 0)
            d.Blocks.Add(new Bullets(guiSteps, 85, true, action ? guiSteps.Length : stepCount, action)
            {
                Title = req.Ask.Mode == AskMode.WhatToDo ? "In order:" : "What to do:"
            });

        // A single command reads as a sentence; two or more get their own bullet block at the same
        // weight, 62.
        if (cmdSteps.Length == 1)
            d.P("If you are comfortable with a command: " + cmdSteps[0], 62, false);
        else if (cmdSteps.Length > 0)
            d.Blocks.Add(new Bullets(cmdSteps, 62, true, cmdSteps.Length, true)
            {
                Title = "If you are comfortable with a command:"
            });

        // Expert notes appear only on action or detail asks, and the count argument caps them at
        // two.
        if (action || req.Ask.WantsDetail)
        {
            if (topic.Expert.Length > 0)
                d.Blocks.Add(new Bullets(topic.Expert, 62, false, Math.Min(2, topic.Expert.Length), false)
                {
                    Title = "For experts:"
                });
        }

        // The worry paragraph is added on every path that reaches this point, at weight 70 with
        // the flag set.
        d.P("**When to worry:** " + topic.WhenToWorry, 70, true);

        // Route actions are collected as links for one shared paragraph; RPC actions become Draft
        // actions directly.
        var actions = new List<string>();
        foreach (TopicAction a in topic.Actions)
        {
            // An action with a Route never becomes an RPC action, even when it also carries an
            // RpcMethod. The elevation argument is true only when the action needs elevation and
            // the request is not elevated; otherwise it is null.
            if (a.Route is not null) actions.Add(SkillBase.RouteLink(a.Label, a.Route));
            else if (a.RpcMethod is not null && !OptimizeActionHandled(req, topic, a))
                d.Action(a.Label, a.RpcMethod, a.Params, a.Risk, a.NeedsElevation && !req.IsElevated ? true : null);
        }

        // Per-volume optimize actions are added after the topic's own actions.
        // OptimizeActionHandled drops the generic optimize.run entry whenever volume facts exist,
        // so the two do not both appear.
        AddVolumeActions(req, topic, d);

        // The links are joined with a middle dot and closed with a period, at weight 30.
        if (actions.Count > 0)
            d.P(string.Join(" · ", actions) + ".", 30, false);

        d.Source("Support guide: " + topic.Title);
        // Detail is true for action asks and detail asks alike.
        d.Detail = req.Ask.WantsDetail || action;

        // Related comes from the topic's own link list when there is one (cross-linked by hand:
        // defrag → TRIM → SMART, WSL ↔ Docker, startup ↔ running programs), otherwise from
        // neighbouring topics that overlap in intents.
        var related = topic.Related.Length > 0
            ? topic.Related.ToList()
            : Topics.All.Where(t => (t.Id != topic.Id && t.Overrides.Any(o => o == topic.IntentId))
                                 || topic.Overrides.Contains(t.IntentId))
                         .Take(2).Select(t => char.ToUpperInvariant(t.ClarifyExample[0]) + t.ClarifyExample[1..]).ToList();
        // Without a Related list, the neighbours are topics that override this topic's intent or
        // whose intent this topic overrides, at most two of them. Each is shown as its
        // ClarifyExample with the first letter upper-cased, which needs a non-empty
        // ClarifyExample. The follow-ups are capped at three.
        d.Follow(related.Concat(new[] { "Run a checkup", "What can you do?" }).Take(3).ToArray());
        return Task.FromResult(d);
    }

    /// <summary>
    /// Optimize actions are offered per measured volume by <see cref="AddVolumeActions"/>, so the topic's
    /// own generic optimize action is skipped whenever volume facts exist.
    /// </summary>
    private static bool OptimizeActionHandled(SkillRequest req, Topic topic, TopicAction a)
    {
        // Only optimize.run is considered. It is reported as handled when at least one volume is
        // known, because AddVolumeActions then offers optimize actions per drive.
        if (a.RpcMethod == "optimize.run")
            return req.Facts.Volumes is { Length: > 0 };
        return false;
    }

    /// <summary>
    /// How the topic's own step ladder reads for THIS ask: the disk side of "WSL is eating my RAM" only
    /// wants the disk-image steps, and the RAM side only the shutdown/memory side. Topics keep one step
    /// list; the pivot trims which steps are worth saying out loud.
    /// </summary>
    private static string[] StepsFor(SkillRequest req, Topic topic)
    {
        // Both regexes run on the normalized text. Text that matches both counts as neither a disk
        // ask nor a memory ask, and the full step list is kept.
        string text = req.Normalized();
        bool diskAsk = WslDiskAsk.IsMatch(text) && !WslMemoryAsk.IsMatch(text);
        bool memoryAsk = WslMemoryAsk.IsMatch(text) && !WslDiskAsk.IsMatch(text);
        // Example: "how big is the WSL vhdx" matches only the disk regex, so only steps that
        // mention vhdx, prune, disk, shrink or compact survive. If none do, the result is empty
        // and no ladder is shown.
        if (topic.Id == "wsl-docker" && diskAsk)
            return topic.Steps.Where(s => Regex.IsMatch(s, @"vhdx|prune|disk|shrink|compact", RegexOptions.IgnoreCase)).ToArray();
        if (topic.Id == "wsl-docker" && memoryAsk)
            return topic.Steps.Where(s => Regex.IsMatch(s, @"memory|wslconfig|shutdown|vmmem|task manager", RegexOptions.IgnoreCase)).ToArray();

        // MsMpEng is the Defender engine: when nothing is scanning, "wait for the scan to finish" is
        // advice that never ends.
        if (topic.Id == "msmpeng")
        {
            // Process names pass through ProcessGuard.Normalize before a case-insensitive match,
            // and CPU is summed over every matching process. The scan-wait step is dropped only
            // when the engine is running at under 10 % in total; if it is not running at all, the
            // list stays whole.
            List<FactProcess> engine = (req.Facts.Processes ?? Array.Empty<FactProcess>()).Where(
                    x => ProcessGuard.Normalize(x.Name).Equals("MsMpEng", StringComparison.OrdinalIgnoreCase)).ToList();
            if (engine.Count > 0 && engine.Sum(x => x.CpuPercent) < 10)
                return topic.Steps.Where(s => !s.StartsWith("Wait for the scan", StringComparison.OrdinalIgnoreCase)).ToArray();
        }
        return topic.Steps;
    }

    /// <summary>
    /// A step is a command when it has a switch such as /x, -x or --x after the start or
    /// whitespace; or one of the listed tools followed by a switch, or by a word and then a slash,
    /// dash or one of the given subcommands; or one of the standalone tool names. Matching ignores
    /// case, so "SFC /scannow" and "wsl --shutdown" both match.
    /// </summary>
    private static readonly Regex CommandStep = new(
        @"(?:^|\s)(?:/[a-z]|-{1,2}[a-z])|\b(?:powercfg|sfc|dism|chkdsk|diskpart|fsutil|wsl|docker|optimize-vhd)\s+(?:/[a-z]|-{1,2}[a-z]|[a-z]+\s+(?:/|-|prune|shutdown|vdisk))|\b(?:rstrui|mdsched|wsreset|cleanmgr|get-physicaldisk)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // "Do I have a Windows.old folder?" is asked as "do I have Windows.old", "do I even have one",
    // "is there one", about THIS PC: and that is a measured fact (the clean analysis) before it is a guide.
    private static readonly Regex ExistenceAsk = new(
        @"\b(?:do i (?:even |still |actually )?have (?:one|it|that|a windows\.old|windows\.old|a windows old)|is there (?:one|a windows\.old|windows\.old)|does it exist|is it (?:there|on my pc|on this pc)|do i have (?:that|one) on (?:my|this) pc|have i got one)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Disk-side words for WSL asks. Broad words such as space, disk, images and gb count, so the
    /// memory regex is what separates the two sides.
    /// </summary>
    private static readonly Regex WslDiskAsk = new(
        @"\b(?:vhdx|ext4|virtual disk|disk image|how big|how large|file size|size of|gb|shrink|compact|space|disk|storage|docker images|images)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Memory-side words. Holding, hogging and eating also count, so "WSL is eating my disk"
    /// matches both regexes.
    /// </summary>
    private static readonly Regex WslMemoryAsk = new(
        @"\b(?:ram|memory|vmmem|holding|hogging|eating)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Probe for the Windows.old folder when the clean analysis has not measured one. The injectable
    /// probe keeps the tests off the real disk.
    /// </summary>
    public static Func<string, bool> DirectoryExists { get; set; } = path =>
    {
        // Any exception from the directory check reads as absent. As a settable static, a
        // replacement probe applies to every caller until it is restored.
        try { return System.IO.Directory.Exists(path); } catch { return false; }
    };

    /// <summary>
    /// The newest crash dumps in the Windows Minidump folder (file name and last write time in UTC),
    /// at most five. Injectable so the tests stay off the real disk.
    /// </summary>
    public static Func<IReadOnlyList<(string File, DateTime Utc)>> CrashDumps { get; set; } = () =>
    {
        // The folder is the Windows special folder plus Minidump. A missing folder or any I/O
        // failure gives an empty list, which DirectFor reports as no crash record.
        try
        {
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
            if (!System.IO.Directory.Exists(folder)) return Array.Empty<(string File, DateTime Utc)>();
            // ToList runs inside the try, so enumeration and timestamp errors are caught here
            // instead of reaching the caller. Files come newest first by last write time, five at
            // most.
            return System.IO.Directory.EnumerateFiles(folder, "*.dmp")
                .Select(file => (File: System.IO.Path.GetFileName(file), Utc: System.IO.File.GetLastWriteTimeUtc(file)))
                .OrderByDescending(x => x.Utc)
                .Take(5)
                .ToList();
        }
        catch
        {
            return Array.Empty<(string File, DateTime Utc)>();
        }
    };

    /// <summary>
    /// Resolves which volume an ask means. The order is: an explicit drive letter; then the
    /// context's last drive when the ask carries a pronoun; then the first drive mention with a
    /// role, matched by media; and finally the system drive letter, defaulting to C. It returns
    /// null when no volumes are known, or when a resolved letter matches no volume.
    /// </summary>
    private static VolumeInfo? AskedVolume(SkillRequest req, bool preferHdd = false)
    {
        VolumeInfo[]? volumes = req.Facts.Volumes;
        if (volumes is not { Length: > 0 }) return null;
        // A drive letter from the text beats a pronoun; a pronoun reuses the context's LastDrive
        // even when no letter is typed.
        string? letter = req.E.FirstDriveLetter
            ?? (req.E.HasPronoun ? req.Context?.LastDrive : null);
        if (letter is null)
        {
            DriveRef? drive = req.E.Drives.FirstOrDefault(x => x.Role is not null);
            if (drive is not null)
            {
                // Outside the defrag topic, a plain "hard drive" is how people name the PC's main
                // drive, whatever its media; anything unmatched falls back to the system volume.
                bool meansMainDrive = (drive.Role is "hdd" && Regex.IsMatch(drive.Raw, @"hard\s+(?:drive|disk)", RegexOptions.IgnoreCase)) && !preferHdd;
                VolumeInfo? systemVolume = volumes.FirstOrDefault(v => v.Letter.Equals(req.Facts.SystemDrive?.Letter ?? "C", StringComparison.OrdinalIgnoreCase));
                // The ssd role takes the first SSD volume. The hdd role takes the first hard disk
                // unless it means the main drive. Any other role, and the main-drive case, fall to
                // the system volume.
                VolumeInfo? match = drive.Role switch
                {
                    "ssd" => volumes.FirstOrDefault(v => v.Kind == DriveKind.Ssd),
                    "hdd" when !meansMainDrive => volumes.FirstOrDefault(v => v.Kind == DriveKind.Hdd),
                    _ => systemVolume
                };
                // A role never yields null here: unmatched media fall back to the system volume,
                // and then to the first volume in the list.
                return match ?? systemVolume ?? volumes[0];
            }
        }
        letter ??= req.Facts.SystemDrive?.Letter ?? "C";
        // The letter comparison ignores case. A letter with no measured volume returns null, and
        // callers treat that as unknown.
        return volumes.FirstOrDefault(v => v.Letter.Equals(letter, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A defrag or TRIM ask about a drive of the other kind (named by letter, or in a follow-up) is
    /// answered with the storage topic that fits that drive's media: SSD topic ↔ defrag topic.
    /// </summary>
    private static Topic PivotByMedia(SkillRequest req, Topic topic)
    {
        // Only the two media-specific storage topics can swap; every other topic passes through
        // unchanged.
        if (topic.Id is not ("ssd-health-trim" or "hdd-defrag")) return topic;
        // AskedVolume is resolved before the explicit-letter check, but its result only matters
        // once that check passes.
        VolumeInfo? asked = AskedVolume(req, preferHdd: topic.Id == "hdd-defrag");
        if (asked is null) return topic;
        // Without an explicit drive letter or a follow-up, the topic asked for stays as it is.
        if (req.E.FirstDriveLetter is null && !req.Ask.IsFollowUp) return topic;
        if (asked.Kind == DriveKind.Hdd && topic.Id == "ssd-health-trim")
            return Topics.Find("hdd-defrag") ?? topic;
        if (asked.Kind == DriveKind.Ssd && topic.Id == "hdd-defrag")
            return Topics.Find("ssd-health-trim") ?? topic;
        return topic;
    }

    /// <summary>
    /// Selections by drive role ("defrag my HDD", "should I trim my SSD") turn into Optimize-Volume
    /// clicks for the drive that actually matches, instead of a hardcoded C:.
    /// </summary>
    private static void AddVolumeActions(SkillRequest req, Topic topic, Draft d)
    {
        // This runs only for the two media topics and disk-health, and only when volumes are
        // measured. pick falls back to the first volume when AskedVolume returns null. disk-health
        // passes the guard but has no branch below, so it adds no volume action.
        VolumeInfo[]? vol = req.Facts.Volumes;
        if (topic.Id is not ("ssd-health-trim" or "hdd-defrag" or "disk-health") || vol is not { Length: > 0 }) return;
        VolumeInfo pick = AskedVolume(req, preferHdd: topic.Id == "hdd-defrag") ?? vol[0];

        if (topic.Id == "hdd-defrag")
        {
            // Up to two hard disks, most fragmented first with unknown fragmentation counted as 0,
            // each get a defrag action with their letter and mode. Risk is the RiskTier default,
            // and elevation is flagged true only when the request is not elevated.
            foreach (VolumeInfo hdd in vol.Where(x => x.Kind == DriveKind.Hdd).OrderByDescending(x => x.FragmentationPercent ?? 0).Take(2))
                d.Action($"Defragment {hdd.Letter}:" + (hdd.FragmentationPercent is double f ? $" ({f:0} % fragmented)" : ""),
                    "optimize.run", new { letter = hdd.Letter, mode = "defrag" }, default(RiskTier),
                    !req.IsElevated ? true : null);
            // When there is no hard disk at all and the picked SSD supports TRIM, a TRIM action
            // stands in for the defrag.
            if (!vol.Any(x => x.Kind == DriveKind.Hdd) && pick.Kind == DriveKind.Ssd && pick.TrimSupported)
                d.Action($"Run TRIM on {pick.Letter}: instead (the SSD's weekly tidy-up)",
                    "optimize.run", new { letter = pick.Letter, mode = "trim" }, default(RiskTier),
                    !req.IsElevated ? true : null);
        }
        else if (topic.Id == "ssd-health-trim")
        {
            // The asked volume is used when it is an SSD, otherwise the first SSD; TRIM is offered
            // only when that SSD reports support.
            VolumeInfo? ssd = pick.Kind == DriveKind.Ssd ? pick : vol.FirstOrDefault(x => x.Kind == DriveKind.Ssd);
            if (ssd is not null && ssd.TrimSupported)
                d.Action($"Run TRIM on {ssd.Letter}: now (the SSD's weekly tidy-up)",
                    "optimize.run", new { letter = ssd.Letter, mode = "trim" }, default(RiskTier),
                    !req.IsElevated ? true : null);
        }
    }

    // -- Per-topic direct answers --------------------------------------------

    private static string? DirectFor(SkillRequest req, Topic topic)
    {
        // Crisp per-topic answers, chosen by regex tests on the normalized text. Null means no
        // direct answer, and AnswerAsync then leads with the explanation.
        string t = req.Normalized();
        switch (topic.Id)
        {
            case "defender-scans":
                // The second-antivirus test runs first, so "what does a second antivirus do" gets
                // the one-is-enough answer rather than the definition.
                if (Regex.IsMatch(t, @"\b(?:second|another|third party|extra|additional|need an? antivirus|do i need|should i (?:get|buy|install))\b"))
                    return "**No, one is enough.** Microsoft Defender is already on and scanning; a second real-time "
                        + "antivirus fights it and makes the PC slower, not safer.";
                if (Regex.IsMatch(t, @"\bwhat (?:does|is)\b"))
                    return "**Defender is the antivirus built into Windows**: it checks files as they are opened and "
                        + "runs a full scan on a schedule, usually when the PC is idle.";
                // When neither pattern matches, this topic returns null even if topic.Direct is
                // set, so it leads with its explanation.
                return null;

            // "how long", "normal" or "should" anywhere in the text gets the normal-range answer;
            // any other ask gets the topic's own Direct text.
            case "startup-slow":
                // "How long should login take?" gets the normal range first; long boots land in the tie-in.
                if (Regex.IsMatch(t, @"\bhow long\b|\bnormal\b|\bshould\b"))
                    return "**Under a minute** from sign-in to a usable desktop on an SSD, two to three minutes "
                        + "on a hard disk; longer than that means startup programs are fighting for the disk, or "
                        + "updates are finishing in the background.";
                return topic.Direct;

            // For these storage and heat topics, a null here keeps topic.Direct from competing
            // with whatever measured line LiveContext supplies.
            case "hdd-defrag":
            case "ssd-health-trim":
            case "disk-health":
            case "overheating":
            case "thermal-throttling":
                return null;   // the live blocks in LiveContext answer these

            case "blue-screens":
                // The two patterns are checked independently, so one ask can get the virus reply
                // followed by the crash history.
                bool virusAsk = Regex.IsMatch(t, @"\b(?:virus|malware|hacked|hack|spyware|trojan)\b");
                bool historyAsk = Regex.IsMatch(t, @"\b(?:when|last|latest|recent|yesterday|history|how often|how many times|see when|what was the reason|the reason|which driver|what caused)\b");
                string? crashAnswer = null;
                if (virusAsk)
                    crashAnswer = "**No, a blue screen is almost never a virus.** It is Windows itself hitting an error it could "
                        + "not survive, nearly always in a driver or a piece of hardware; the blue page with the sad face is "
                        + "Windows stopping on purpose to protect your files.";
                if (historyAsk)
                {
                    // The history reads the CrashDumps probe at answer time. Element 0 is the
                    // newest because the probe sorts in descending order.
                    IReadOnlyList<(string File, DateTime Utc)> dumps = CrashDumps();
                    if (dumps.Count > 0)
                    {
                        (string file, DateTime utc) = dumps[0];
                        DateTime localTime = utc.ToLocalTime();
                        // Example: three dumps name the newest with its age and local time, then
                        // add "2 older dumps sit beside it"; a single dump leaves that clause out.
                        crashAnswer = $"{(crashAnswer is null ? "" : crashAnswer + " ")}**The last blue screen Windows recorded was {Fmt.Ago(utc, req.Facts.NowUtc)}** ({localTime:d MMM yyyy, HH:mm}), crash dump {file}"
                            + (dumps.Count > 1 ? $"; {dumps.Count - 1} older {Fmt.Plural(dumps.Count - 1, "dump", "dumps")} {Fmt.Plural(dumps.Count - 1, "sits", "sit")} beside it" : "")
                            + ". The stop code and the driver at fault are inside that file; Reliability Monitor (Start, type \"reliability\") shows them in plain text next to the date.";
                    }
                    else
                    {
                        // An empty probe result, whether from no folder, no files or a read error,
                        // leads to this no-record reply, appended after any virus reply.
                        crashAnswer = (crashAnswer is null ? "" : crashAnswer + " ")
                            + "**I cannot see a crash record on this PC**: there is no dump file in C:\\Windows\\Minidump, which usually "
                            + "means Windows was set not to keep one or the crash was a hard reset rather than a blue screen. Reliability "
                            + "Monitor (Start, type \"reliability\") lists every crash with its date and code, and Event Viewer's "
                            + "Kernel-Power event 41 marks unexpected restarts.";
                    }
                }
                // When neither pattern matched, crashAnswer is still null and the topic's Direct
                // text is used.
                return crashAnswer ?? topic.Direct;

            case "browser-slow":
                // Freezing/hanging when an app OPENS is a memory-and-startup question, not a network
                // one: every tab and extension starts as its own process, and on a short-of-RAM PC the
                // pile-up stalls everything.
                if (Regex.IsMatch(t, @"\b(?:freeze|freezes|freezing|frozen|hang|hangs|hanging|stuck|locks up|lock up)\b"))
                {
                    // The memory clause is added only when a total is measured. Example: 12 GB
                    // used of 16 GB gives 75 % with the available figure.
                    FactMemory? mem = req.Facts.Snapshot?.Memory;
                    string tightness = mem is { TotalBytes: > 0 }
                        ? $" On this PC memory is at {Fmt.Pct(100.0 * mem.UsedBytes / mem.TotalBytes)} with {Fmt.B(mem.AvailableBytes)} to spare, "
                          + "so a browser opening a pile of tabs at once has little room to work in."
                        : "";
                    return "**Freezing when the browser opens is usually memory, not the connection**: every "
                        + "tab and extension is its own process, they all start at once, and when the PC is "
                        + "short of memory everything stalls for a moment." + tightness
                        + " Fewer tabs at startup, fewer extensions and a browser restart are the fixes; "
                        + "the network is a separate question.";
                }
                // Browser asks that are not about freezing get the topic's Direct text.
                return topic.Direct;

            case "wsl-docker":
                // "Is it safe to shut WSL down / stop Docker?" is an answerable safety question, not a
                // hands-up: shutdown stops the VM (everything inside is saved), `docker system prune`
                // never touches volumes unless asked.
                if (Regex.IsMatch(t, @"\b(?:safe|safely|ok|okay|fine|harmless|risky|dangerous|lose|break)\b")
                    && Regex.IsMatch(t, @"\b(?:shutdown|shut down|prune|shut it down)\b"))
                    return "**Yes, both are safe**: wsl --shutdown stops the Linux VM and releases every byte "
                        + "vmmem holds (WSL restarts on demand), and docker system prune only removes stopped "
                        + "containers, unused images and build cache, never running work or your volumes "
                        + "unless you add --volumes.";
                // An answer needs both a safety word and a shutdown or prune word. Any other WSL
                // ask returns null, leaving the lead to LiveContext's line or, failing that, to
                // the explanation.
                return null;

            default:
                // Topics without a case fall back to their authored Direct text, which may itself
                // be null.
                return topic.Direct;
        }
    }

    // -- Live context from the facts -----------------------------------------

    private static (string? Line, string? Tie, bool Critical) LiveContext(SkillRequest req, Topic topic)
    {
        // Returns (Line, Tie, Critical). Line can become the lead, Tie the measured paragraph, and
        // Critical its weight and flag in AnswerAsync. Each case returns only when its facts are
        // present; a break falls through to LiveContextWave.
        CopilotFacts f = req.Facts;
        FactSnapshot? s = f.Snapshot;
        string text = req.Normalized();
        switch (topic.Id)
        {
            case "slow-pc":
            case "high-cpu-idle":
                // Without CPU facts nothing is said, even when memory is known. The top process is
                // named only above 5 %: CPU at 40 % with one program at 22 % reads "mostly" that
                // program. Memory is appended as a percentage when a total exists.
                if (s?.Cpu is not null)
                {
                    FactProcess? top = (f.Processes ?? Array.Empty<FactProcess>()).OrderByDescending(p => p.CpuPercent).FirstOrDefault();
                    return (null, "On this PC right now: CPU " + Fmt.Pct(s.Cpu.TotalPercent)
                        + (top is not null && top.CpuPercent > 5 ? $", mostly **{top.Name}**" : "")
                        + (s.Memory is { TotalBytes: > 0 } m ? $"; memory {Fmt.Pct(100.0 * m.UsedBytes / m.TotalBytes)} used" : "") + ".", false);
                }
                break;

            case "high-memory":
            case "ram-upgrade":
                FactMemory? mem = s?.Memory;
                if (mem is { TotalBytes: > 0 })
                {
                    double pct = 100.0 * mem.UsedBytes / mem.TotalBytes;
                    string? upgrade = null;
                    // This needs a parsed amount of at least 2 GiB (2L << 30). Example: 16 GiB
                    // gives gb = 16, past 12 and under 24, so the verdict is "comfortable". 8 GiB
                    // lands in the second band because the first test is gb < 8.
                    if (topic.Id == "ram-upgrade" && req.E.Bytes is long amount && amount >= 2L << 30)
                    {
                        double gb = amount / (double)(1L << 30);
                        string verdict = gb < 8 ? "below the floor for Windows 11"
                            : gb < 12 ? "the minimum: fine for Windows and a browser, tight for games"
                            : gb < 24 ? "comfortable for everyday use and most games"
                            : gb < 48 ? "plenty, including video editing and virtual machines"
                            : "far more than everyday use needs";
                        upgrade = $"**{Fmt.B(amount)} is {verdict}.** 8 GB is the minimum, 16 GB is comfortable, 32 GB is roomy; "
                            + $"this PC has **{Fmt.B(mem.TotalBytes)}**.";
                    }
                    // The first number between 50 and 100 is read as the quoted usage; when none
                    // is in range the default value is rejected by the tests. 70 gets the normal
                    // reply, and 85 or more gets the high-side reply.
                    if (topic.Id == "high-memory" && req.E.Numbers.FirstOrDefault(n => n is >= 50 and <= 100) is double asked && asked > 0)
                    {
                        upgrade = asked < 85
                            ? $"**Yes, {asked:0} % is normal**: Windows uses spare memory as a cache and gives it back on demand; "
                            + "trouble starts above 90 % with the disk busy."
                            : $"**{asked:0} % is on the high side**: fine if it drops when you close a browser, a problem if it sits above 90 % with the disk busy.";
                    }
                    // The tie-in is always the measured usage. upgrade stays null unless one of
                    // the two asks matched, so a ram-upgrade question without a size gets no lead
                    // from here.
                    return (upgrade, $"On this PC right now: {Fmt.B(mem.UsedBytes)} of {Fmt.B(mem.TotalBytes)} used "
                        + $"({Fmt.Pct(pct)}), {Fmt.B(mem.AvailableBytes)} available.", false);
                }
                break;

            case "overheating":
            case "thermal-throttling":
                // "Thermal throttling" and "overheating" are the same thing measured two ways:
                // the chip's own temperature is the one the answer is ABOUT, the GPU might only matter.
                List<FactTemp> temps = (s?.Temps ?? Array.Empty<FactTemp>()).ToList();
                // GPU temperatures are turned into FactTemp entries from the card's name and
                // reading, tagged "gpu". Readings of 120 or more are discarded.
                List<FactTemp> gpus = (s?.Gpus ?? Array.Empty<FactGpu>())
                    .Where(g => g.TemperatureC is double && g.TemperatureC < 120)
                    .Select(g => new FactTemp(g.Name, g.TemperatureC!.Value, "gpu")).ToList();
                // With no reading of either kind the case breaks and falls through to
                // LiveContextWave.
                if (temps.Count == 0 && gpus.Count == 0) break;

                // hottest covers both lists. cpu is the hottest of the non-GPU sensors, whatever
                // chip that sensor belongs to.
                FactTemp hottest = temps.Concat(gpus).OrderByDescending(t => t.Celsius).First();
                FactTemp? cpu = temps.OrderByDescending(t => t.Celsius).FirstOrDefault();
                FactTemp? gpu = gpus.OrderByDescending(t => t.Celsius).FirstOrDefault();

                string? answer = null;
                // Only thermal-throttling asks phrased about the user's own machine, such as "is
                // my PC throttling", get the per-chip verdict. The GPU at 83 or above and the chip
                // sensor at 90 or above read as yes.
                if (topic.Id == "thermal-throttling" && Regex.IsMatch(text, @"\b(?:am i|is my|is it|is the|are my)\b.*\bthrottl"))
                {
                    var bits = new List<string>();
                    if (gpu is not null) bits.Add($"**GPU {Fmt.Temp(gpu.Celsius)}: {(gpu.Celsius >= 83 ? "yes" : "no")}**");
                    if (cpu is not null) bits.Add($"**{cpu.Sensor} {Fmt.Temp(cpu.Celsius)}: {(cpu.Celsius >= 90 ? "yes, that is the one throttling" : "no")}**");
                    answer = string.Join(". ", bits) + ".";
                }
                else if (Regex.IsMatch(text, @"\b(?:is my|is it|is the|am i|are my)\b.*\b(?:hot|overheat|overheating|too hot|warm)\b"))
                {
                    // Heat questions on either topic get a three-band verdict from the hottest
                    // reading: 90 and up is yes, 80 up to 90 is warm, and below 80 is normal.
                    // Example: 84 reads warm.
                    answer = hottest.Celsius >= 90 ? $"**Yes, {hottest.Sensor} is at {Fmt.Temp(hottest.Celsius)}**, which is throttling territory."
                        : hottest.Celsius >= 80 ? $"**Warm but not alarming**: {hottest.Sensor} is at {Fmt.Temp(hottest.Celsius)}."
                        : $"**No, temperatures are normal**: the hottest sensor ({hottest.Sensor}) reads {Fmt.Temp(hottest.Celsius)}.";
                }
                // The GPU is appended only when it is not itself the hottest, judged by sensor
                // name.
                return (answer, "On this PC right now: the hottest sensor is " + hottest.Sensor + " at **" + Fmt.Temp(hottest.Celsius) + "**"
                    + (gpu is not null && gpu.Sensor != hottest.Sensor ? ", the GPU at " + Fmt.Temp(gpu.Celsius) : "") + ".", false);

            case "disk-full":
                FactDrive? drv = f.SystemDrive;
                // This needs a measured total. Example: 40 GB free of 500 GB gives 8 %, and the
                // junk total is added when a clean analysis exists.
                if (drv is { TotalBytes: > 0 })
                    return (null, $"On this PC right now: {SkillBase.DriveLabel(drv)} has **{Fmt.B(drv.FreeBytes)} free** "
                        + $"({Fmt.Pct(100.0 * drv.FreeBytes / drv.TotalBytes)})"
                        + (f.Clean is not null ? ", and the last analysis found " + Fmt.B(f.Clean.TotalBytes) + " of junk" : "") + ".", false);
                break;

            case "disk-100":
                FactDisk[]? disks = s?.Disks;
                if (disks is { Length: > 0 })
                {
                    FactDisk d = disks.OrderByDescending(x => x.ActivePercent).First();
                    // The lead contradicts the user only when they claim a constant 100 % and the
                    // busiest disk is under 60 % right now; otherwise the activity appears as the
                    // tie-in alone.
                    string? busyAnswer = Regex.IsMatch(text, @"\b100\s?%|\ball the time\b|\bconstantly\b|\balways\b|\bstuck\b") && d.ActivePercent < 60
                        ? $"**Right now it is only {Fmt.Pct(d.ActivePercent)}**, so the 100 % comes and goes rather than sitting there; that pattern is indexing, Defender, a sync client or paging, not a dying drive."
                        : null;
                    return (busyAnswer, $"On this PC right now: {Fmt.DiskLabel(d.Name)} is {Fmt.Pct(d.ActivePercent)} active.", false);
                }
                break;

            case "startup-slow":
                if (f.Startup is not null)
                {
                    // Only enabled entries are counted, and impact must equal "high" exactly.
                    int high = f.Startup.Count(i => i.Enabled && i.Impact == "high");
                    return (null, $"On this PC: {f.Startup.Count(i => i.Enabled)} programs start with Windows, {high} of them high-impact.", false);
                }
                break;

            case "windows-old" or "recycle-bin" or "windows-update-stuck" or "winsxs":
                FactCleanCategory[]? cats = f.Clean?.Categories;
                if (cats is not null)
                {
                    // Each topic maps to a clean-category id prefix, and the fallback prefix
                    // covers windows-update-stuck. A zero total still returns, with a null tie-in,
                    // so LiveContextWave is not consulted.
                    string prefix = topic.Id switch { "winsxs" => "windows.componentstore", "windows-old" => "windows.old", "recycle-bin" => "recyclebin", _ => "windows.update" };
                    List<FactCleanCategory> hits = cats.Where(c => c.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
                    return (null, hits.Count > 0 && hits.Sum(c => c.Bytes) > 0
                        ? "On this PC the last analysis found **" + Fmt.B(hits.Sum(c => c.Bytes)) + "** there."
                        : null, false);
                }
                break;

            case "disk-health" or "ssd-health-trim" or "hdd-defrag":
                // Volume measurements anywhere (clean or optimize) when the disk facts carry them.
                VolumeInfo[]? vol = f.Volumes;
                if (vol is { Length: > 0 })
                {
                    // askedLetter repeats AskedVolume's first step so that a letter with no
                    // measured volume can be named in the reply.
                    string? askedLetter = req.E.FirstDriveLetter ?? (req.E.HasPronoun ? req.Context?.LastDrive : null);
                    VolumeInfo? pick = AskedVolume(req, preferHdd: topic.Id == "hdd-defrag");
                    // That reply is flagged critical, so the "no details" line carries the higher
                    // weight.
                    if (pick is null && askedLetter is not null)
                        return (null, $"I have no volume details for {askedLetter}: on this PC; the SSD & HDD page lists every volume it can read.", true);
                    // pick falls back to the first volume when nothing specific resolved.
                    pick ??= vol[0];
                    // Health comes from the volume itself, or else from the drive facts with the
                    // same letter.
                    double? health = pick.HealthPercent ?? f.DriveByLetter(pick.Letter)?.HealthPercent;
                    string mediaWord = pick.Kind == DriveKind.Ssd ? "an SSD"
                        : pick.Kind == DriveKind.Hdd ? "a hard disk"
                        : pick.Kind.ToString().ToLowerInvariant();
                    // Example: D: as an SSD with TRIM on and 92 % health renders "D: is an SSD,
                    // TRIM enabled, health 92 %". Each clause is left out when its value is
                    // missing.
                    string volumeLine = $"On this PC: {pick.Letter}: is {mediaWord}"
                        + (pick.TrimEnabled is bool trim ? ", TRIM " + (trim ? "enabled" : "disabled") : "")
                        + (pick.FragmentationPercent is double fr ? $", {fr:0} % fragmented" : "")
                        + (health is double hp ? $", health {hp:0} %" : "")
                        + (pick.LastOptimizedUtc is DateTime lo ? $", last optimized {Fmt.Ago(lo, f.NowUtc)}" : "")
                        + ".";
                    string? medianTie = null;
                    if (topic.Id == "hdd-defrag")
                    {
                        List<VolumeInfo> hdds = vol.Where(x => x.Kind == DriveKind.Hdd).ToList();
                        List<VolumeInfo> ssds = vol.Where(x => x.Kind == DriveKind.Ssd).ToList();
                        VolumeInfo? systemVolume = vol.FirstOrDefault(x => x.Letter.Equals(f.SystemDrive?.Letter ?? "C", StringComparison.OrdinalIgnoreCase));
                        if (pick.Kind == DriveKind.Hdd)
                        {
                            string why = pick.FragmentationPercent is double f0
                                ? (f0 >= 10 ? $"it is a hard disk at {f0:0} % fragmentation, above the 10 % mark where a defrag pays off"
                                    : $"it is a hard disk, but at {f0:0} % fragmentation there is little to gain; Windows' weekly optimize keeps it there")
                                : "it is a hard disk, so a defrag helps when fragmentation is above about 10 %; measure it first";
                            // Unknown fragmentation counts as 10, so an unmeasured hard disk still
                            // gets yes. Example: 6 % gives "not yet" and 14 % gives "yes".
                            bool yesDefrag = (pick.FragmentationPercent ?? 10) >= 10;
                            // When the system volume is an SSD with a different letter from the
                            // picked hard disk, the verdict names both drives and the volume line
                            // is rewritten to describe the pair.
                            bool ssdBeside = systemVolume is not null && systemVolume.Kind == DriveKind.Ssd && systemVolume.Letter != pick.Letter;
                            medianTie = ssdBeside
                                ? $"**Not {systemVolume!.Letter}: (an SSD, so defragmenting does nothing), but {pick.Letter}: {(yesDefrag ? "yes" : "not yet")}**: {why}."
                                : $"**{(yesDefrag ? "Yes" : "Not yet")}, for {pick.Letter}:** {why}.";
                            if (ssdBeside)
                            {
                                volumeLine = $"On this PC: {systemVolume!.Letter}: is an SSD{(systemVolume.TrimEnabled is bool otherTrim ? $" (TRIM {(otherTrim ? "on" : "off")})" : "")}; {pick.Letter}: is a hard disk{(pick.FragmentationPercent is double pf0 ? $" at {pf0:0} % fragmented" : "")}{(pick.LastOptimizedUtc is DateTime plo ? $", last optimized {Fmt.Ago(plo, f.NowUtc)}" : "")}.";
                            }
                        }
                        else if (pick.Kind == DriveKind.Ssd && hdds.Count > 0)
                        {
                            // An SSD pick with hard disks present points the verdict at the most
                            // fragmented hard disk, and the volume line lists every hard disk.
                            VolumeInfo hdd = hdds.OrderByDescending(x => x.FragmentationPercent ?? 0).First();
                            medianTie = $"**Not {pick.Letter}:** it is an SSD, so defragmenting does nothing and adds wear. **{hdd.Letter}: yes**: it is a hard disk"
                                + (hdd.FragmentationPercent is double hf
                                    ? $" at {hf:0} % fragmentation" + (hf >= 10 ? ", above the 10 % mark where a defrag pays off" : ", which is low enough to leave")
                                    : "")
                                + ".";
                            volumeLine = $"On this PC: {pick.Letter}: is an SSD" + (pick.TrimEnabled is bool trim2 ? $" (TRIM {(trim2 ? "on" : "off")})" : "")
                                + "; " + SafetySkill.JoinAnd(hdds.Select(h => h.Letter + ": is a hard disk" + (h.FragmentationPercent is double h0 ? $" at {h0:0} % fragmented" : ""))) + ".";
                        }
                        else if (pick.Kind == DriveKind.Ssd)
                            medianTie = $"**No.** {pick.Letter}: is an SSD, so defragmenting does nothing and adds wear; Windows only runs TRIM on it" + (ssds.Count > 1 ? ", and the same goes for your other SSDs" : "") + ".";
                    }
                    else if (topic.Id == "ssd-health-trim")
                    {
                        // This applies to SSD picks only. An ask without the word trim gets a
                        // health verdict, and only when the volume itself reports health: 80 and
                        // up is healthy, 50 to 79 is worn, and below that means back up. An ask
                        // with trim gets the TRIM state whatever the health.
                        if (pick.Kind == DriveKind.Ssd)
                        {
                            if (!Regex.IsMatch(text, @"\btrim\b"))
                            {
                                if (pick.HealthPercent is double health0)
                                    medianTie = $"**{pick.Letter}: reports {health0:0} % health**, which is {(health0 >= 80 ? "healthy" : health0 >= 50 ? "worn but fine" : "worn out: back up now")}"
                                        + (pick.TrimEnabled is bool t0 ? $", with TRIM {(t0 ? "on" : "off")}" : "") + ".";
                            }
                            else
                            {
                                medianTie = $"**{(pick.TrimEnabled == true ? "Yes, TRIM is on" : pick.TrimEnabled == false ? "No, TRIM is off" : "TRIM support is not reported")} for {pick.Letter}:**"
                                    + (pick.HealthPercent is double h1 ? $", and the drive reports {h1:0} % health" : "")
                                    + (pick.LastOptimizedUtc is DateTime lo2 ? $" (last optimized {Fmt.Ago(lo2, f.NowUtc)})" : "") + ".";
                            }
                        }
                    }
                    else if (topic.Id == "disk-health")
                    {
                        // Other volumes are listed only when they report health, taken from the
                        // volume or from the matching drive facts.
                        List<(string Letter, double? Health)> rest = vol.Where(x => x.Letter != pick.Letter).Select(x => (x.Letter, x.HealthPercent ?? f.DriveByLetter(x.Letter)?.HealthPercent)).Where(o => o.Item2 is not null).ToList();
                        string others = rest.Count > 0 ? " " + SafetySkill.JoinAnd(rest.Select(o => $"{o.Letter}: reports {o.Health:0} %")) + "." : "";
                        // Worry words get a verdict on the picked volume using the same 80 and 50
                        // bands; otherwise disk-health returns no lead.
                        if (Regex.IsMatch(text, @"\b(?:dying|failing|fail|dead|broken|bad|healthy|ok|okay|fine|worried|worry|paranoid|check)\b"))
                        {
                            string healthAnswer = health is double h2
                                ? (h2 >= 80 ? $"**No sign of it: {pick.Letter}: reports {h2:0} % health.**{others}"
                                    : h2 >= 50 ? $"**Some wear but not failing: {pick.Letter}: reports {h2:0} % health.**{others}"
                                    : $"**Yes, worry: {pick.Letter}: reports only {h2:0} % health.** Back up now.{others}")
                                : $"**{pick.Letter}: does not report a health number**, so the SSD & HDD page and the maker's tool are the places to look.{others}";
                            // For these storage topics the critical flag follows IsFollowUp, so
                            // follow-up asks weight the volume line higher.
                            return (healthAnswer, volumeLine, req.Ask.IsFollowUp);
                        }
                    }
                    // medianTie can still be null here, for example on an ssd-health-trim ask
                    // about a hard disk, but the volume line always comes back.
                    return (medianTie, volumeLine, req.Ask.IsFollowUp);
                }
                break;

            case "backups" or "system-restore":
                // The line reports System Restore as on or off, plus the age of the newest point,
                // or "no point yet" when it is enabled without one.
                FactRestorePointStatus? rp = f.RestorePoints;
                if (rp is not null)
                    return (null, $"On this PC: System Restore is {(rp.Enabled ? "on" : "off")}"
                        + (rp.LastCreatedUtc is DateTime when ? $", last point {Fmt.Ago(when, f.NowUtc)}" : rp.Enabled ? ", no point yet" : "") + ".", false);
                break;

            case "game-stutter":
                // The power plan is appended only when no boost is active and a plan name is
                // known.
                if (f.Boost is not null)
                    return (null, f.Boost.Active
                        ? "A gaming boost is active right now."
                        : "No boost is active" + (s?.Power is { Plan.Length: > 0 } pw ? $"; power plan {pw.Plan}" : "") + ".", false);
                break;

            case "battery-power-plans":
                FactPower? power = s?.Power;
                // The battery level appears only when it is reported.
                if (power is not null)
                    return (null, $"On this PC right now: {(power.OnBattery ? "on battery" : "plugged in")}, {power.Plan} plan"
                        + (power.BatteryPercent is double lvl ? $", {lvl:0} %" : "") + ".", false);
                break;

            case "msmpeng" or "svchost" or "compattelrunner" or "search-indexer" or "defender-scans" or "dwm" or "wmi-provider-host":
                // The process the topic is about, measured by name; MsMpEng resting in the hundreds of
                // megabytes is normal, not an infection.
                FactProcess[]? procs = f.Processes;
                if (procs is { Length: > 0 })
                {
                    // Two topic ids share MsMpEng, and the fallback name covers compattelrunner.
                    string name = topic.Id switch
                    {
                        "msmpeng" or "defender-scans" => "MsMpEng",
                        "wmi-provider-host" => "WmiPrvSE",
                        "svchost" => "svchost",
                        "dwm" => "dwm",
                        "search-indexer" => "SearchIndexer",
                        _ => "CompatTelRunner"
                    };
                    List<FactProcess> hits = procs.Where(
                        x => ProcessGuard.Normalize(x.Name).Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();

                    // An absent process still returns a line, so its absence is stated rather than
                    // skipped.
                    if (hits.Count == 0)
                        return (null, $"{name} is not running on this PC at the moment.", false);

                    // CPU, memory and GPU are summed over every process with that name, so
                    // svchost's many instances read as one total.
                    double gpuLoad = hits.Sum(x => x.GpuPercent ?? 0);
                    string? stopAnswer = null;
                    double hitCpu = hits.Sum(x => x.CpuPercent);
                    bool quiet = hitCpu < 10;
                    // Stop words matter only for msmpeng. The idle variant quotes live CPU and
                    // memory and uses the same 10 % threshold that StepsFor uses to drop the
                    // scan-wait step.
                    if (topic.Id == "msmpeng" && Regex.IsMatch(text, @"\b(?:stop|kill|end|close|disable|turn off)\b"))
                    {
                        stopAnswer = quiet
                            ? "**No, it cannot be ended**: MsMpEng.exe is the Defender engine and Windows restarts it straight away. "
                            + "It is idle right now (" + Fmt.Pct(hitCpu) + " CPU, " + Fmt.B(hits.Sum(x => x.MemoryBytes)) + " RAM is its resting size), so there is no scan to wait for and nothing to gain."
                            : "**No, it cannot be ended**: MsMpEng.exe is the Defender engine, Windows restarts it straight away, and it settles on its own once the scan finishes.";
                    }
                    // The idle clause is added only for the two Defender topics.
                    return (stopAnswer,
                        $"On this PC right now: {name} is running"
                        + (hits.Count > 1 ? $" as {hits.Count} processes" : "")
                        + $" at {Fmt.Pct(hitCpu)} CPU and {Fmt.B(hits.Sum(x => x.MemoryBytes))} RAM"
                        + (gpuLoad > 0 ? $", {Fmt.Pct(gpuLoad)} GPU" : "")
                        + (quiet && topic.Id is "msmpeng" or "defender-scans" ? ", which is idle: no scan is running" : "")
                        + ".", false);
                }
                break;

            case "cortana" or "widgets" or "xbox-game-bar" or "windowsapps" or "telemetry-privacy":
                FactDebloatCategory[]? debloat = f.Debloat?.Categories;
                if (debloat is not null)
                {
                    // Items from every debloat category are flattened. Each topic picks a
                    // substring that is searched in both name and description, with store as the
                    // fallback for windowsapps.
                    List<FactDebloatItem> items = debloat.SelectMany(c => c.Items ?? Array.Empty<FactDebloatItem>()).ToList();
                    string? key = topic.Id switch
                    {
                        "cortana" => "cortana",
                        "widgets" => "widget",
                        "xbox-game-bar" => "xbox",
                        "telemetry-privacy" => "telemetry",
                        _ => "store"
                    };
                    List<FactDebloatItem> hits = items.Where(i => i.Name.Contains(key, StringComparison.OrdinalIgnoreCase)
                        || i.Description.Contains(key, StringComparison.OrdinalIgnoreCase)).ToList();
                    // Up to three matching names are listed, with the applied count when any are
                    // applied; no match gives a null tie-in.
                    return (null, hits.Count > 0 ? "On this PC the Debloat catalog has " + Fmt.Count(hits.Count, "related item") + ": "
                        + string.Join(", ", hits.Take(3).Select(i => i.Name)) + (hits.Any(i => i.Applied) ? " (" + hits.Count(i => i.Applied) + " already applied)" : "") + "." : null, false);
                }
                break;

            case "gpu-selection":
                // The card with the most dedicated memory leads; an integrated Intel chip sorts after a
                // discrete one with the same amount.
                List<FactGpu> cards = (s?.Gpus ?? Array.Empty<FactGpu>())
                    .OrderByDescending(x => x.MemoryTotalBytes ?? 0)
                    .ThenBy(x => Regex.IsMatch(x.Name ?? "", @"intel|uhd|iris", RegexOptions.IgnoreCase) ? 1 : 0)
                    .ToList();
                // cards[0] is the card with the most dedicated memory, with ties going to
                // non-Intel names; discrete is simply the second card in that order, if there is
                // one.
                if (cards.Count == 0) break;

                FactGpu current = cards[0];
                FactGpu? discrete = cards.Skip(1).FirstOrDefault();
                // Only processes above 20 % GPU count as busy. The busiest one is named; otherwise
                // the line says nothing is running.
                List<FactProcess> graded = (f.Processes ?? Array.Empty<FactProcess>())
                    .Where(x => x.GpuPercent is > 20).ToList();
                FactProcess? busiest = graded.OrderByDescending(x => x.GpuPercent).FirstOrDefault();

                string line = $"On this PC right now: **{current.Name}** at " + (current.UsagePercent is double u ? Fmt.Pct(u) : "no counter")
                    + (discrete is not null ? $", {discrete.Name} (the desktop chip) at " + (discrete.UsagePercent is double v ? Fmt.Pct(v) : "no counter") : "")
                    + "; " + (busiest is null
                        ? "no game is running, so there is nothing to compare yet"
                        : $"{busiest.Name} is the busiest program on the GPU at " + Fmt.Pct(busiest.GpuPercent!.Value))
                    + "." + (s?.Power is { } snap ? $" Power plan {snap.Plan}" + (snap.OnBattery ? ", on battery: plug in, Windows holds the big card back on battery" : "") + "." : "");
                // Critical is true, so the GPU line carries the higher weight.
                return (null, line, true);

            case "wsl-docker":
                FactProcess[] processList = f.Processes ?? Array.Empty<FactProcess>();
                // vmmem processes are found by name prefix. Their memory is summed, but only the
                // first one's name is shown.
                List<FactProcess> vmmems = processList.Where(x => Regex.IsMatch(x.Name, @"^vmmem", RegexOptions.IgnoreCase)).ToList();
                string? memLine = vmmems.Count > 0
                    ? vmmems[0].Name + " holds **" + Fmt.B(vmmems.Sum(x => x.MemoryBytes)) + "** of memory right now"
                    : processList.Length > 0 ? "no vmmem process is running, so WSL and Docker are idle" : null;
                // A disk ask needs disk words and either no memory words or one of the specific
                // image words. Example: "WSL is eating my disk" matches both regexes but none of
                // the specific words, so it is treated as a memory ask.
                bool diskAsk = WslDiskAsk.IsMatch(text) && (!WslMemoryAsk.IsMatch(text) || Regex.IsMatch(text, @"\b(?:vhdx|ext4|disk image|virtual disk|shrink|compact|file size)\b", RegexOptions.IgnoreCase));
                FactWsl? wsl = f.Wsl;
                if (diskAsk)
                {
                    FactVirtualDisk[] vhds = wsl?.Disks ?? Array.Empty<FactVirtualDisk>();
                    // The extra sentence depends on whether the WSL facts report Docker as
                    // installed; with no WSL facts it is empty.
                    string dockerLine = wsl is null ? ""
                        : wsl.DockerInstalled
                            ? " Docker images and volumes live inside Docker's own disk image, and Jalvarex never touches them either; docker system prune is the tool for those."
                            : " I don't see Docker installed on this PC (no docker.exe), so there are no Docker images to worry about.";
                    if (vhds.Length > 0)
                    {
                        // The first virtual disk is the one named and used in the compact
                        // instructions; up to two more are listed by size and by path shortened to
                        // 60 characters.
                        FactVirtualDisk main = vhds[0];
                        string imageAnswer = $"**Your WSL disk image is {Fmt.B(main.Bytes)}**: {main.Path}"
                            + (vhds.Length > 1 ? " (plus " + SafetySkill.JoinAnd(vhds.Skip(1).Take(2).Select(x => Fmt.B(x.Bytes) + " at " + Fmt.Shorten(x.Path, 60))) + ")" : "")
                            + ". CydeLix does not shrink or delete it: it is your Linux file system, not junk." + dockerLine;
                        string give = $"To give the space back: run wsl --shutdown, then in an administrator PowerShell Optimize-VHD -Path \"{main.Path}\" -Mode Full (or diskpart: select vdisk file=\"{main.Path}\", compact vdisk)."
                            + " Free space inside Linux first (apt clean, docker system prune) or the compact has nothing to reclaim.";
                        // The image answer leads, and the compact steps become the critical
                        // tie-in.
                        return (imageAnswer, give, true);
                    }
                    // WSL facts without a disk image get a no-image lead with the memory line as
                    // the tie-in. With no WSL facts at all, a critical line points to a storage
                    // scan instead.
                    if (wsl is not null)
                        return ("**I don't see a WSL disk image on this PC**" + (wsl.WslInstalled ? " under the usual folders (%LOCALAPPDATA%\\wsl and the Store distro packages)" : ", and WSL does not look installed") + "." + dockerLine,
                            memLine is null ? null : "On the memory side: " + memLine + ".", false);
                    return (null, "I could not read the WSL folders just now; a storage scan of C: lists the ext4.vhdx with its size.", true);
                }
                // Memory-side asks get only the vmmem tie-in, which is null when there is no
                // process list.
                return (null, memLine is null ? null : "On this PC right now: " + memLine + ".", false);
        }

        // Any topic whose case broke, or that has no case here, continues in LiveContextWave.
        return LiveContextWave(req, topic);
    }

    /// <summary>
    /// The remaining blocks: the same rule as every other block here, a tie-in only about a state
    /// that was MEASURED on this PC. A thin fact set lands in the empty result and the guide answers alone.
    /// </summary>
    private static (string? Line, string? Tie, bool Critical) LiveContextWave(SkillRequest req, Topic topic)
    {
        // Returns the same shape as LiveContext, from four switches in a row: memory and hardware,
        // drivers, heat, and preferences. A case that breaks falls into the next switch and, when
        // nothing else matches, ends in the empty triple.
        CopilotFacts f = req.Facts;
        FactMemoryStatus? ms = f.MemStatus;
        FactPageFile? pf = f.MemPageFile;
        _ = req.Normalized();

        switch (topic.Id)
        {
            // Memory -------------------------------------------------------
            case "ram-how-windows-uses":
                if (ms is { TotalBytes: > 0 })
                {
                    // Only measured parts are listed, and compressed memory only when it is above
                    // zero; available and total close the line.
                    var split = new List<string> { Fmt.B(ms.InUseBytes) + " in use" };
                    if (ms.StandbyBytes is long sb) split.Add(Fmt.B(sb) + " standby");
                    if (ms.ModifiedBytes is long md) split.Add(Fmt.B(md) + " modified");
                    if (ms.CompressedBytes is long cp && cp > 0) split.Add(Fmt.B(cp) + " compressed");
                    if (ms.FreeBytes is long fr2) split.Add(Fmt.B(fr2) + " free");
                    return Wave2($"{string.Join(", ", split)}; **{Fmt.B(ms.AvailableBytes)} is available** of {Fmt.B(ms.TotalBytes)}.");
                }
                break;

            case "commit-charge":
                // This needs a positive commit limit. The free-RAM clause appears when more than a
                // fifth of RAM is available yet commit is above 70 %, for example 16 GB of RAM
                // with 5 GB available and 75 % commit.
                if (ms is { CommitLimitBytes: > 0 })
                    return Wave2(
                        $"commit is {Fmt.B(ms.CommitBytes)} of a {Fmt.B(ms.CommitLimitBytes)} limit ({Fmt.Pct(ms.CommitPercent)}), with a peak of {Fmt.B(ms.CommitPeakBytes)} since start"
                        + (ms.AvailableBytes > ms.TotalBytes / 5 && ms.CommitPercent > 70
                            ? $", while {Fmt.B(ms.AvailableBytes)} of RAM is free" : "") + ".");
                break;

            case "page-file-basics" or "page-file-sizing" or "page-file-disable":
                if (pf is not null)
                {
                    FactPageFileUse[] files = pf.PageFiles ?? Array.Empty<FactPageFileUse>();
                    // An empty page-file list is reported as having no page file, flagged
                    // critical.
                    if (files.Length == 0)
                        return (null, "On this PC right now: **there is no page file**, which is the one setting to put right.", true);
                    string line = $"the page file is {Fmt.B(pf.AllocatedBytes)}, {(pf.AutomaticManaged ? "system-managed" : "set by hand")}, with {Fmt.B(pf.UsedBytes)} in use and a peak of {Fmt.B(pf.PeakBytes)}";
                    if (topic.Id == "page-file-sizing" && ms is { CommitPeakBytes: > 0, TotalBytes: > 0 })
                    {
                        // Example: a commit peak of 20 GB with 16 GB of RAM gives over = 4 GB, and
                        // 4 × 1.25 = 5 GB is suggested. An overshoot under about 1.6 GB is raised
                        // to the 2 GiB floor (2L << 30).
                        long over = ms.CommitPeakBytes - ms.TotalBytes;
                        line += over > 0
                            ? $"; commit peaked {Fmt.B(over)} above your RAM, so about {Fmt.B(Math.Max(2L << 30, (long)(over * 1.25)))} is the least that would have covered it"
                            : "; commit never passed your RAM, so even a small file would have covered it, and the 2 GB floor still applies";
                    }
                    return Wave2(line + ".");
                }
                break;

            case "crash-dump-types":
                // The property pattern requires a crash-dump setting with a non-empty type. A page
                // file of zero bytes is reported as missing.
                if (pf is { CrashDump: { Type.Length: > 0 } dump })
                    return Wave2($"Windows is set to write a {dump.Type} dump"
                        + $", and the page file is {(pf.AllocatedBytes > 0 ? Fmt.B(pf.AllocatedBytes) : "missing, so no dump can be written")}.");
                break;

            case "kernel-pools":
                // This needs memory status and either a positive non-paged pool or available pool
                // data.
                if (ms is null || (ms.NonPagedPoolBytes <= 0 && f.MemPools is not { Available: true })) break;
                // Pool totals prefer the pool snapshot when it is available, and otherwise use the
                // memory status figures. Up to two leak-suspect tags are named.
                long nonPaged = f.MemPools is { Available: true } p1 ? p1.NonPagedTotalBytes : ms.NonPagedPoolBytes;
                long paged = f.MemPools is { Available: true } p2 ? p2.PagedTotalBytes : ms.PagedPoolBytes;
                var suspects = (f.MemPools?.Tags ?? Array.Empty<FactPoolTag>()).Where(t => t.LeakSuspect)
                    .Select(t => t.Tag.Trim()).Take(2).ToList();
                return Wave2(
                    $"non-paged pool is {Fmt.B(nonPaged)} ({MemoryAdvice.PoolVerdict(nonPaged)}), paged pool {Fmt.B(paged)}"
                    + (suspects.Count > 0 ? $"; tag {string.Join(" and ", suspects)} is growing steadily" : "") + ".");

            case "handle-leaks":
                FactMemProcess[]? handlePs = f.MemProcesses;
                if (handlePs is { Length: > 0 })
                {
                    // Protected processes are excluded, and the two with the most handles are
                    // joined with "and"; the grand total is prefixed only when memory status
                    // exists.
                    List<FactMemProcess> biggest = handlePs.Where(x => !x.IsProtected).OrderByDescending(x => x.HandleCount).Take(2).ToList();
                    return Wave2((ms is not null ? $"{Fmt.N(ms.HandleCount)} handles are open in total; " : "")
                        + $"the most in one program is {string.Join(" and ", biggest.Select(x => $"{x.Name} with {Fmt.N(x.HandleCount)}"))}.");
                }
                break;

            case "app-memory-leaks" or "working-set-trim" or "memory-priority":
                FactMemProcess[]? mps = f.MemProcesses;
                if (mps is { Length: > 0 })
                {
                    // A steadily growing process wins over the biggest holder. Suspects are
                    // ordered by growth rate, with a missing rate counted as 0.
                    FactMemProcess? leaker = mps.Where(x => x.LeakSuspect && !x.IsProtected).OrderByDescending(x => x.GrowthBytesPerMin ?? 0).FirstOrDefault();
                    FactMemProcess? biggest = mps.Where(x => !x.IsProtected).OrderByDescending(x => x.PrivateBytes).FirstOrDefault();
                    if (leaker is not null)
                        return Wave2($"**{leaker.Name} is growing steadily** and holds {Fmt.B(leaker.PrivateBytes)}.");
                    if (biggest is not null)
                        return Wave2($"no program is growing steadily; the biggest holder is {biggest.Name} with {Fmt.B(biggest.PrivateBytes)} (working set {Fmt.B(biggest.WorkingSetBytes)}).");
                    // When only protected processes exist, neither lookup finds one and the case
                    // ends with no tie-in.
                    break;
                }
                break;

            // Hardware -----------------------------------------------------
            case "ram-speed-xmp" or "ram-channels" or "ram-mixing":
                FactMemHardware? hw = f.MemHardware;
                // Only modules with a capacity are counted.
                if (hw is { Modules: { } mods } && mods.Any(m => m.CapacityBytes > 0))
                {
                    List<FactMemModule> sticks = mods.Where(m => m.CapacityBytes > 0).ToList();
                    // The slowest configured speed is compared with the slowest rated speed, where
                    // 0 means unknown. Example: 4800 against 6000 is below 95 % of the rating
                    // (5700), so the line says the memory runs below its rating.
                    double speed = sticks.Where(m => m.ConfiguredSpeedMTs is > 0).Select(m => m.ConfiguredSpeedMTs!.Value).DefaultIfEmpty(0).Min();
                    double rated = sticks.Where(m => m.RatedSpeedMTs is > 0).Select(m => m.RatedSpeedMTs!.Value).DefaultIfEmpty(0).Min();
                    string composition = $"{Fmt.Count(sticks.Count, "module")} ({string.Join(" + ", sticks.Select(m => Fmt.B(m.CapacityBytes)))})"
                        + (hw.SlotsTotal is int s2 && s2 > 0 ? $" in {hw.SlotsTotal} slots" : "");
                    string speedLine = speed > 0 && rated > 0
                        ? (speed < rated * 0.95
                            ? $"running at {speed:0} MT/s against a rating of {rated:0} MT/s" + (MemoryAdvice.CanHaveProfile(sticks) ? ", so a memory profile may be off or the CPU may limit it" : ", which the CPU or board may limit")
                            : $"running at {speed:0} MT/s, matching its {rated:0} MT/s rating")
                        : speed > 0 ? $"running at {speed:0} MT/s" : "";
                    // The channel hint is added with its trailing period trimmed and labelled as a
                    // guess.
                    return Wave2($"{composition}{(speedLine.Length > 0 ? ", " + speedLine : "")}{(string.IsNullOrWhiteSpace(hw.ChannelHint) ? "" : "; " + hw.ChannelHint.TrimEnd('.') + " (a guess from the slot layout)")}.");
                }
                break;

            case "hardware-reserved-memory":
                if (ms?.InstalledBytes is not > 0 && f.MemHardware?.InstalledBytes is not > 0)
                    break;
                // Installed memory prefers the memory status, and usable memory prefers the memory
                // status total; if either ends up missing, the case ends.
                long installed = ms?.InstalledBytes ?? f.MemHardware?.InstalledBytes ?? 0;
                long usable = ms is { TotalBytes: > 0 } ? ms.TotalBytes : f.MemHardware?.UsableBytes ?? 0;
                if (installed <= 0 || usable <= 0) break;
                long reserved = installed - usable;
                // Example: 16 GiB installed and 15.2 GiB usable leaves about 0.8 GiB reserved.
                // That is above the 256 MiB threshold and under a quarter of installed memory, so
                // it reads as normal.
                return Wave2($"{Fmt.B(installed)} installed, {Fmt.B(usable)} usable"
                    + (reserved > 256L << 20 ? $", {Fmt.B(reserved)} reserved by hardware ({(reserved > installed / 4 ? "a large gap worth checking" : "normal")})" : ", almost nothing reserved") + ".");

            case "memory-errors":
                FactMemDiagnostics? diag = f.MemDiagnostics;
                if (diag is not null)
                {
                    // Blue screens are counted only when they are flagged as memory-related.
                    int memBugs = (diag.BugChecks ?? Array.Empty<FactBugCheck>()).Count(b => b.MemoryRelated);
                    FactMemTest? test = diag.LastMemoryTest;
                    string testLine = test is null ? "the Windows memory test has never run"
                        : test.Passed ? "the last Windows memory test passed " + Fmt.Ago(test.Utc, f.NowUtc)
                        : "the last Windows memory test found errors " + Fmt.Ago(test.Utc, f.NowUtc);
                    return Wave2($"{Fmt.Count(diag.WheaMemoryErrors, "hardware memory error")} logged, {Fmt.Count(memBugs, "memory-related blue screen")} in 180 days, and {testLine}.");
                }
                break;

            case "memory-compression-sysmain":
                FactMemoryAgent? agent = f.MemAgent;
                if (agent is null) break;
                // Each setting is listed only when known, and page combining also needs Available.
                // When none is known, the case returns the empty triple directly.
                string sysMain = agent.SysMain?.Status ?? "unknown";
                var facts = new List<string>();
                if (agent.MemoryCompression is bool mc) facts.Add("memory compression is " + (mc ? "on" : "off"));
                if (agent.Available && agent.PageCombining is bool pcb) facts.Add("page combining is " + (pcb ? "on" : "off"));
                if (sysMain != "unknown") facts.Add("SysMain is " + sysMain);
                return facts.Count == 0 ? (null, null, false)
                    : Wave2(string.Join(", ", facts) + (agent.Available ? "." : "; Windows shows the rest only to administrators."));

            case "standby-purge":
                if (ms is null || ms.TotalBytes <= 0) break;
                long standby = ms.StandbyBytes ?? 0, free = ms.FreeBytes ?? 0;
                // Starved means standby holds more than a quarter of RAM while free is under 2 %.
                // Example: 32 GB of RAM with 10 GB standby and 400 MB free qualifies, since the
                // limits are 8 GB and 640 MB.
                bool starved = standby > ms.TotalBytes / 4 && free < ms.TotalBytes / 50;
                // The guard clause appears only when the standby guard is enabled.
                string purge = ms.StandbyGuard is { Enabled: true } g ? $"; the standby guard is on and has purged {Fmt.Count(g.Purges, "time")} (each purge empties the whole standby list)" : "";
                return Wave2($"standby holds {Fmt.B(standby)} and {Fmt.B(free)} is free, with {Fmt.B(ms.AvailableBytes)} available"
                    + (starved ? ", which is the starved pattern where a low-priority purge can help" : ", so there is no need to clear anything") + purge + ".");
        }

        // Drivers and diagnostics --------------------------------------------
        FactDriverHealth? drv = f.DriverHealth;
        switch (topic.Id)
        {
            case "device-manager-codes":
                if (f.Devices is { } devs)
                {
                    // Only present devices with status "problem" count, and up to three are named
                    // with their problem code.
                    var problems = devs.Where(x => x.Status == "problem" && x.IsPresent).ToList();
                    return Wave2(problems.Count == 0 ? "no device reports a problem."
                        : $"{Fmt.Count(problems.Count, "device reports", "devices report")} a problem: "
                          + string.Join("; ", problems.Take(3).Select(x => x.Name + (x.ProblemCode is int c ? $", code {c}" : ""))) + ".");
                }
                break;

            case "hidden-devices":
                if (drv is null && f.Devices is null) break;
                // Device facts win when present, counting entries that are not present; otherwise
                // the driver-health counter is used.
                int hidden = f.Devices is { } dv ? dv.Count(x => x.Status == "notPresent" || !x.IsPresent) : drv!.HiddenDevices;
                return Wave2(Fmt.Count(hidden, "old hidden device") + (hidden == 1 ? " is" : " are") + " still registered.");

            case "driver-backup-restore":
                if (drv is null) break;
                return Wave2($"the driver store holds {Fmt.Count(drv.ThirdPartyDrivers, "third-party driver package")}, which is what a backup would hold.");

            case "driver-store-cleanup":
                // Superseded packages in either source open this case.
                if ((drv is not null && (drv.SupersededPackages > 0 || drv.SupersededBytes > 0))
                    || (f.DriverStore is { SupersededBytes: > 0 }))
                {
                    // Package details, when present, give the count and bytes of superseded
                    // packages that are neither in use nor protected; otherwise the driver-health
                    // totals are used.
                    var bulk = f.DriverStore?.Packages?.Where(p => p.Superseded && !p.InUse && !p.Protected).ToList();
                    long bytes = bulk?.Sum(p => p.SizeBytes) ?? drv?.SupersededBytes ?? 0;
                    int count = bulk?.Count ?? drv?.SupersededPackages ?? 0;
                    return Wave2($"{Fmt.Count(count, "older driver package")} that no device uses {(count == 1 ? "takes" : "take")} {Fmt.B(bytes)}.");
                }
                break;

            case "driver-signatures" or "memory-integrity-hvci" or "vulnerable-driver-blocklist" or "driver-verifier":
                FactDriverSecurity? sec = drv?.Security;
                if (sec is null) break;
                // One security snapshot serves four topics; driver-verifier is whatever remains
                // after the three earlier checks.
                if (topic.Id == "driver-signatures")
                    return Wave2($"test signing is {(sec.TestSigning ? "on" : "off")}, Secure Boot is {sec.SecureBoot}, and Memory integrity is {sec.MemoryIntegrity}.");
                if (topic.Id == "memory-integrity-hvci")
                    return Wave2($"Memory integrity is {sec.MemoryIntegrity}" + (sec.MemoryIntegrity == "off" ? "; if it will not turn on, Windows Security names the driver in the way" : "") + ".");
                if (topic.Id == "vulnerable-driver-blocklist")
                {
                    // Loaded vulnerable drivers from both lists are merged without regard to case,
                    // and up to three are named.
                    var loaded = (sec.KnownVulnerableLoaded ?? Array.Empty<FactKnownVulnerable>()).Select(x => x.Name)
                        .Concat(drv!.VulnerableLoaded ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    return Wave2($"the blocklist is {sec.VulnerableDriverBlocklist}; "
                        + (loaded.Count == 0 ? "no known vulnerable driver is loaded"
                           : $"{string.Join(", ", loaded.Take(3))} {(loaded.Count == 1 ? "matches" : "match")} the list") + ".");
                }
                FactVerifier? ver = sec.Verifier;
                return Wave2(ver is null || !ver.Enabled ? "Driver Verifier is off."
                    : "**Driver Verifier is on**" + (ver.Drivers is { Length: > 0 } ? $" for {string.Join(", ", ver.Drivers.Take(3))}" : "") + "; if you did not set it up, reset it.");

            case "stop-codes":
                if (drv is not null || f.MemDiagnostics is not null)
                {
                    // Driver-health stop errors take precedence over the memory diagnostics list,
                    // and they are sorted newest first.
                    FactBugCheck[] stops = drv?.BugChecks ?? f.MemDiagnostics?.BugChecks ?? Array.Empty<FactBugCheck>();
                    List<FactBugCheck> newest = stops.OrderByDescending(b => b.Utc).ToList();
                    return Wave2(newest.Count == 0 ? "Windows has logged no stop error in the last 180 days."
                        : $"Windows logged {Fmt.Count(newest.Count, "stop error")} in the last 180 days; the latest was {newest[0].Label} {Fmt.Ago(newest[0].Utc, f.NowUtc)}.");
                }
                break;

            case "display-driver-tdr":
                // Without driver facts the empty triple is returned directly.
                return drv is null ? (null, null, false) : Wave2($"Windows recorded {Fmt.Count(drv.DisplayResets30d, "graphics driver reset")} in the last 30 days.");

            case "boot-driver-delays":
                FactBootImpact? boot = f.BootImpact;
                if (boot is { Available: true, Items.Length: > 0 })
                {
                    // The single slowest boot item is named, with its milliseconds shown as
                    // seconds: 2300 ms reads as 2.3.
                    FactBootImpactItem first = boot.Items.OrderByDescending(x => x.DelayMs).First();
                    return Wave2($"the slowest driver at startup was {first.Name}, adding {first.DelayMs / 1000d:0.#} seconds.");
                }
                break;

            case "gpu-driver-versions":
                // The first present Display-class device with a driver version is used; its driver
                // date becomes an age with the "ago" suffix removed.
                if (f.Devices is { } display
                    && display.FirstOrDefault(x => x.IsPresent && x.ClassName.Equals("Display", StringComparison.OrdinalIgnoreCase)
                        && x.DriverVersion is { Length: > 0 }) is { } card)
                    return Wave2($"{card.Name} uses driver version {card.DriverVersion}"
                        + (card.DriverDateUtc is DateTime d ? ", dated " + Fmt.Ago(d, f.NowUtc).Replace(" ago", "") + " old" : "") + ".");
                break;

            case "minifilter-drivers":
                FactMinifilters? mini = f.Minifilters;
                // The filter count comes from the list length, and unavailable data returns the
                // empty triple.
                return mini is { Available: true } ? Wave2(Fmt.Count((mini.Filters ?? Array.Empty<FactMinifilter>()).Length, "file system filter is", "file system filters are") + " loaded.") : (null, null, false);
        }

        // Heat ----------------------------------------------------------------
        FactThermalSnapshot? therm = f.Thermal;
        switch (topic.Id)
        {
            case "temperature-sensors":
                if (therm is not null)
                {
                    // Every reading is counted, along with the sources marked unavailable.
                    int sensors = therm.Readings.Count();
                    int missing = (therm.Sources ?? Array.Empty<FactThermalSource>()).Count(x => !x.Available);
                    return Wave2(Fmt.Count(sensors, "sensor reports", "sensors report") + " a temperature" + (missing > 0 ? $", and {Fmt.Count(missing, "source is", "sources are")} not available" : "") + ".");
                }
                break;

            case "battery-temperature" or "cpu-temperature" or "gpu-temperature" or "drive-temperature" or "cooling-advice" or "fan-speed":
                // cooling-advice and fan-speed have no group: they use the hottest reading of any
                // kind and return nothing when none exists. A grouped topic with no reading says
                // its temperature is unavailable, with CPU and GPU upper-cased and storage shown
                // as "drive".
                string? group = topic.Id switch { "cpu-temperature" => "cpu", "gpu-temperature" => "gpu", "drive-temperature" => "storage", "battery-temperature" => "battery", _ => null };
                List<ThermalSkill.Reading> readings = ThermalSkill.Readings(f);
                ThermalSkill.Reading? first = group is null
                    ? readings.OrderByDescending(r => r.Celsius).FirstOrDefault()
                    : readings.Where(r => r.Group == group).OrderByDescending(r => r.Celsius).FirstOrDefault();
                return first is null ? (group is null ? (null, null, false) : Wave2($"no {(group == "storage" ? "drive" : (group.ToUpperInvariant() is "CPU" or "GPU") ? group.ToUpperInvariant() : group)} temperature is available."))
                    : Wave2($"{first.Name} reads {Fmt.Temp(first.Celsius)}{(group is null ? ", the hottest sensor" : "")}.");

            case "thermal-alert-curve" or "thermal-cooldown-quiet":
                FactThermalSettings? th = f.ThermalSettings;
                // A missing preset is shown as custom.
                return th is null ? (null, null, false) : Wave2($"alerts are {(th.Enabled ? "on" : "off")}, the {th.Preset ?? "custom"} preset, a {th.CooldownMinutes}-minute cooldown, full-screen quiet {(th.QuietWhileFullscreen ? "on" : "off")}.");
        }

        // Preferences ---------------------------------------------------------
        switch (topic.Id)
        {
            case "ignore-list" or "ignore-kinds" or "ignore-undo":
                FactIgnoreEntry[]? entries = f.IgnoreEntries;
                // Entries with mode "protect" count as protected, and every other mode counts as
                // ignored.
                return entries is null ? (null, null, false) : Wave2(entries.Length == 0 ? "your ignore list is empty."
                    : $"your ignore list has {Fmt.Count(entries.Length, "entry", "entries")}: {entries.Count(e => e.Mode != "protect")} ignored and {entries.Count(e => e.Mode == "protect")} protected.");
            case "experience-levels":
                FactAppSettings? level = f.AppSettings;
                // A missing level reads as balanced, with its first letter upper-cased for
                // display.
                return level is null ? (null, null, false) : Wave2($"your experience level is {char.ToUpperInvariant((level.ExperienceLevel ?? "balanced")[0])}{(level.ExperienceLevel ?? "balanced")[1..]}.");
            case "efficiency-mode":
                // An unset efficiency mode reads as on.
                return f.AppSettings is { } ef ? Wave2("background efficiency mode is " + (ef.EfficiencyMode ?? true ? "on" : "off") + ".") : (null, null, false);
            case "automatic-updates":
                FactUpdateStatus? upd = f.UpdateStatus;
                return upd is null ? (null, null, false) : Wave2(AppStateSkill.UpdateSentence(upd, f.NowUtc));
        }

        // Reached when no switch matched, or when a matched case had too few facts.
        return (null, null, false);
    }

    /// <summary>Wraps a measured line as the tie-in every block in <see cref="LiveContextWave"/> returns when it has a fact to add.</summary>
    internal static (string? Line, string? Tie, bool Critical) Wave2(string text)
        => (null, text is null ? null : "On this PC right now: " + text, true);
}
