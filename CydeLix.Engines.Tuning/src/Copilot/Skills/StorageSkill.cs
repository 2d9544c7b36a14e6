/*
 * Turns storage questions into a Draft answer, using facts gathered earlier (drives, scan summary,
 * junk analysis, duplicates, free-space trend points, shader caches) and the entities parsed from
 * the question. AnswerAsync picks one private method per intent id. Each method reads those facts
 * and adds a lead, paragraphs ranked by priority, buttons with a risk tier, and follow-up
 * questions. The methods share a few helpers. OnlyMissingDrives hands the whole answer to
 * DriveSpace when every asked letter is absent. MissingDriveNote adds a must-keep note instead.
 * Headroom grades the free-space percentage, and IsRemovableCandidate decides which files may be
 * offered for quarantine. No state is kept between calls, so the methods can run in any order.
 */
using System.Text.RegularExpressions;
using CydeLix.Core;
using CydeLix.Engines.Tuning.Copilot.Knowledge;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>Space on disks, what fills a drive, large files, folder contents, old files, archiving advice, and starting a scan.</summary>
public sealed class StorageSkill : SkillBase
{
    /// <summary>
    /// Matches by ordinal prefix, so the check is case-sensitive: "storage.scan" is handled, but
    /// "Storage.scan" is not.
    /// </summary>
    public override bool Handles(string intentId) => intentId.StartsWith("storage.", StringComparison.Ordinal);

    /// <summary>
    /// Builds a new Draft on every call and returns an already completed task. All the work is
    /// synchronous, and the cancellation token is not consulted.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        switch (req.Ask.IntentId)
        {
            case "storage.driveSpace": DriveSpace(req, d); break;
            case "storage.whyFilling": WhyFilling(req, d); break;
            case "storage.biggestFiles": BiggestFiles(req, d); break;
            case "storage.folderContents": FolderContents(req, d); break;
            case "storage.freeAmount": FreeAmount(req, d); break;
            case "storage.oldFiles": OldFiles(req, d); break;
            case "storage.archiveAdvice": ArchiveAdvice(req, d); break;
            case "storage.scan": Scan(req, d); break;
            // Any other "storage." intent falls back to the general "why is it filling" answer, so
            // a new intent id still gets a sensible reply instead of an empty draft.
            default: WhyFilling(req, d); break;
        }
        return Task.FromResult(d);
    }

    /// <summary>
    /// Used whenever there are no drive facts, or no drive could be picked. It offers a scan and
    /// the Drives page instead of any numbers.
    /// </summary>
    private static void NoDrives(SkillRequest req, Draft d)
    {
        d.Lead("I could not read the drive list just now, so I can't quote free space yet.",
               "The drive list did not answer in time, so no numbers from me on this one.");
        d.P("The Drives page shows every volume with its free space, and a storage scan breaks a drive down by folder, file type and age.", priority: 50);
        // The root is the literal "C:" because without drive facts there is no system drive to
        // read a letter from.
        d.Action("Scan the system drive", "storage.scan", new { roots = new[] { "C:" } });
        d.Follow("What can I clean safely?", "Is my PC healthy?");
    }

    /// <summary>
    /// Works in three branches. First, the question names letters that do not exist and none of
    /// them could be picked. Second, a drive was picked and the question named a drive or used a
    /// pronoun. Third, a general overview of one or all drives. The clean actions at the end are
    /// shared by the last two branches.
    /// </summary>
    private void DriveSpace(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // A null or empty drive list lands here, so the code below can index f.Drives and sort it
        // without null checks.
        if (f.Drives is not { Length: > 0 })
        {
            NoDrives(req, d);
            return;
        }

        // Decides whether the question points at one drive, either by naming it or by a pronoun.
        // Without that, a picked drive still gives the overview branch.
        bool asked = req.E.Drives.Count > 0 || req.E.HasPronoun;
        FactDrive? picked = PickDrive(req);

        // The user names letters that are not here (C: and D: asked on a one-disk PC): say so first,
        // then show what there actually is, C: included when it exists.
        var missing = req.E.Drives.Where(x => x.Letter != null && f.DriveByLetter(x.Letter) == null).Select(x => x.Letter!).Distinct().ToList();
        // Volumes that report zero total bytes are dropped, then the rest are ordered with the
        // system drive first and the others by letter. For example, D:, C: (system), E: becomes
        // C:, D:, E:.
        var drives = f.Drives.Where(x => x.TotalBytes > 0).OrderByDescending(x => x.IsSystem).ThenBy(x => x.Letter).ToList();
        // Only taken when PickDrive found nothing. If the user asked "C: and D:" and C: exists,
        // the picked drive answers instead of the missing-letter message.
        if (missing.Count > 0 && picked is null)
        {
            string names = SafetySkill.JoinAnd(drives.Select(x => x.Letter + ":"));
            // Non-null exactly when one usable volume exists. The one-disk wording and the single
            // Headroom paragraph below depend on it.
            var only = drives.Count == 1 ? drives[0] : null;
            // A wrong-premise or contradiction ask that repeats the previous intent means the user
            // pushed back. In that case it explains why the letter cannot exist instead of
            // repeating the same denial.
            if (req.Ask.Mode is AskMode.WrongPremise or AskMode.Contradiction)
            {
                // The same wrong premise asked again: explain why Windows shows no such drive.
                if (req.Context?.LastIntentId == req.Ask.IntentId)
                {
                    // Names only the first missing letter, even when several were asked. The
                    // return at the end of this block skips the generic denial below.
                    d.Lead($"Because Windows sees {(only is not null ? "one disk with one partition here, and calls it C:" : $"{drives.Count} volumes here ({names}) and no other")}. A {missing[0]}: appears only when a disk is split into two partitions, when a second disk is fitted, or when a USB stick, external drive or DVD drive is attached; none of those is present right now.",
                        $"There is only one volume for Windows to name, so there is no {missing[0]}:.");
                    if (only is not null) d.P($"{DriveLabel(only)} holds everything: Windows, programs and your files, with {Fmt.B(only.FreeBytes)} free of {Fmt.B(only.TotalBytes)}.", priority: 60);
                    d.P("The Drives page lists whatever Windows can see; plug a drive in and it appears there within a few seconds.", priority: 40);
                    // Falls back to "C" only when the filtered drive list is empty.
                    d.Follow($"Why is {drives.FirstOrDefault()?.Letter ?? "C"}: filling up?", "What can I clean safely?", "Show me the biggest files");
                    return;
                }
            }
            // Both lead phrasings list every missing letter, joined with "and".
            d.Lead(
                $"**No, there is no {SafetySkill.JoinAnd(missing.Select(m => m + ":"))} drive on this PC**; {(only is not null ? $"**{DriveLabel(only)}** is the only drive, with **{Fmt.B(only.FreeBytes)} free** of {Fmt.B(only.TotalBytes)}" : "the drives here are " + names)}.",
                $"This PC has no {SafetySkill.JoinAnd(missing.Select(m => m + ":"))} drive; {(only is not null ? $"{DriveLabel(only)} is the only one, with {Fmt.B(only.FreeBytes)} free of {Fmt.B(only.TotalBytes)}" : "the drives here are " + names)}.");
            // Each line shows the percentage used, with a zero-total guard. On a single-drive PC
            // the Headroom grading is used instead.
            if (drives.Count > 1) d.List(drives.Select(x => $"**{DriveLabel(x)}** — {Fmt.B(x.FreeBytes)} free of {Fmt.B(x.TotalBytes)} ({Fmt.Pct(x.TotalBytes > 0 ? 100.0 * x.UsedBytes / x.TotalBytes : 0)} used, {x.Kind.ToUpperInvariant()}{(x.IsSystem ? ", system" : "")})"), priority: 80, maxItems: 2);
            else if (only is not null) Headroom(only, d);
            d.P($"If {missing[0]}: is an external or network drive, plug it in or map it and ask again; the Drives page lists whatever Windows can see.", priority: 40);
            // The letters that exist are recorded in ListItems, next to the text.
            d.ListItems.AddRange(drives.Select(x => x.Letter + ":"));
            // A resolved drive is set only when there is exactly one, because with several there
            // is no single drive the answer is about.
            if (only is not null) d.ResolvedDrive = only.Letter;
            d.Follow($"Why is {drives.FirstOrDefault()?.Letter ?? "C"}: filling up?", "What can I clean safely?", "Show me the biggest files");
            // Cleaning is offered only when the junk analysis found safe bytes. A zero result adds
            // no buttons.
            if (SafeJunk(f.Clean).bytes > 0) AddCleanActions(req, d);
            return;
        }

        // The user asked about this drive specifically. The answer stays on it and records it as
        // the resolved drive.
        if (picked is not null && asked)
        {
            var drive = picked;
            // The percentage used is guarded against a zero total. The same guard appears on every
            // percentage in this class.
            double u = drive.TotalBytes > 0 ? 100.0 * drive.UsedBytes / drive.TotalBytes : 0;
            d.ResolvedDrive = drive.Letter;
            // An extra sentence is added only on a one-volume PC, so the user does not look for
            // other drives.
            string beside = drives.Count == 1 ? " It is the only drive on this PC." : "";
            // Judgement or figure asks ("is 233 GB bad?", "how much space do I have?", "is that ok?"): answer with the
            // figure the question names, in plain words, not the system-drive health line.
            if ((req.Ask.Mode == AskMode.Judgement || Regex.IsMatch(req.Normalized(), @"\b(?:is that bad|is that a lot|is that ok|is that okay|is it bad|bad|altogether|in total|total|how much space do i have|what does .* mean)\b")) && drive.TotalBytes > 0)
            {
                double freePct = 100.0 * drive.FreeBytes / drive.TotalBytes;
                // Under 12 % free, the share is restated as "1 in N". For example, 5 % free gives
                // 100/5 = 20, so "about 1 in 20". The inner Max(1.0) caps N at 100 for nearly full
                // drives, and the outer Max keeps N at least 2.
                string oneIn = freePct < 12 ? $" That is about 1 in {Math.Max(2, (int)Math.Round(100 / Math.Max(1.0, freePct)))} free" : "";
                // The wording follows three tiers: under 10 % is low, under 20 % is enough for
                // now, and anything above is plenty.
                d.Lead($"**{DriveLabel(drive)} holds {Fmt.B(drive.TotalBytes)} in all, and {Fmt.B(drive.FreeBytes)} of it is still free** ({Fmt.PctFree(freePct)}).{oneIn}{(freePct < 10 ? ", which is on the low side: Windows likes at least 10 % free to update and to use as spare memory." : freePct < 20 ? ", which is enough for now." : ", which is plenty.")}{beside}",
                    $"In total: {Fmt.B(drive.TotalBytes)}; still free: {Fmt.B(drive.FreeBytes)} ({Fmt.PctFree(freePct)}){(freePct < 10 ? ", and under 10 % is where Windows starts to struggle" : "")}.{beside}");
                // A low-priority aside that explains the GB unit, for judgement questions from
                // people unsure what the figure means.
                d.P("GB (gigabyte) is the unit: one GB is roughly 250 photos, a film in HD is a few GB, and Windows itself takes about 30 GB.", priority: 35);
            }
            else
            {
                // The ordinary answer for a named drive: free, total and percentage used, in one
                // of two phrasings.
                d.Lead($"**{DriveLabel(drive)}** has **{Fmt.B(drive.FreeBytes)} free** of {Fmt.B(drive.TotalBytes)} ({Fmt.Pct(u)} used).{beside}",
                    $"{Fmt.B(drive.FreeBytes)} is free on **{DriveLabel(drive)}**, {Fmt.Pct(u)} of its {Fmt.B(drive.TotalBytes)} is used.{beside}");
            }
            // Adds the graded headroom paragraph after either lead, so the judgement and plain
            // answers both end with a verdict.
            Headroom(drive, d);
            // Health and temperature are optional readings. Health prints only when present, and
            // temperature only alongside it.
            if (drive.HealthPercent is { } hp)
            {
                d.P($"Reported health: {hp:0} %{(drive.TemperatureC is { } c ? ", " + Fmt.Temp(c) : "")}.", priority: 30);
            }
            d.Follow($"Why is {drive.Letter}: filling up?", "What can I clean safely?", "Show me the biggest files");
        }
        else
        {
            // No specific drive was asked about. A lone drive gets a full sentence; several drives
            // get a short list.
            if (drives.Count == 1)
            {
                // drives[0] is the same single volume that the missing-letter branch calls "only".
                var only = drives[0];
                d.ResolvedDrive = only.Letter;
                d.Lead($"**{DriveLabel(only)} is the only drive on this PC**, with **{Fmt.B(only.FreeBytes)} free** of {Fmt.B(only.TotalBytes)} ({Fmt.Pct(only.TotalBytes > 0 ? 100.0 * only.UsedBytes / only.TotalBytes : 0)} used, {only.Kind.ToUpperInvariant()}).",
                       $"One drive here, {DriveLabel(only)}: {Fmt.B(only.FreeBytes)} free of {Fmt.B(only.TotalBytes)}.");
                Headroom(only, d);
            }
            else
            {
                // The lead mentions the system drive only if the facts identify one. Otherwise it
                // uses a neutral opener.
                d.Lead($"You have **{drives.Count} drives**; {(f.SystemDrive is { } sys ? $"the system drive {DriveLabel(sys)} has **{Fmt.B(sys.FreeBytes)} free**" : "here is the free space on each")}.",
                       $"Free space across your {drives.Count} {Fmt.Plural(drives.Count, "drive", "drives")}:");
                // The list is the same as in the missing-letter branch: system drive first, then
                // by letter.
                d.List(drives.Select(x => $"**{DriveLabel(x)}** — {Fmt.B(x.FreeBytes)} free of {Fmt.B(x.TotalBytes)} ({Fmt.Pct(x.TotalBytes > 0 ? 100.0 * x.UsedBytes / x.TotalBytes : 0)} used, {x.Kind.ToUpperInvariant()}{(x.IsSystem ? ", system" : "")})"), priority: 80, maxItems: 2);
                // Which drives count as low is decided by Fmt.IsLowOnSpace. The paragraph wording
                // assumes the 10 % line.
                List<FactDrive> low = drives.Where(Fmt.IsLowOnSpace).ToList();
                // "is" or "are" follows the count of low drives, and the names are joined with
                // "and".
                if (low.Count > 0) d.P($"{string.Join(" and ", low.Select(DriveLabel))} {(low.Count == 1 ? "is" : "are")} under 10 % free, which is where Windows starts to struggle with updates and with the disk it uses as spare memory.", priority: 70);
                else d.P("All drives have comfortable headroom.", priority: 40);
            }
            // Every usable letter is recorded in ListItems.
            d.ListItems.AddRange(drives.Select(x => x.Letter + ":"));
            // Generic follow-ups, because no single drive was chosen.
            d.Follow("Why is my drive filling up?", "What can I clean safely?", "Show me the biggest files");
        }

        // The junk figures are system-wide. Cleaning is therefore offered only when the answer is
        // about the system drive or no particular drive, and not when a data drive was picked.
        if (SafeJunk(f.Clean).bytes > 0 && (picked is null || picked.IsSystem)) AddCleanActions(req, d);
    }

    /// <summary>
    /// Grades free space in four bands, each with its own priority. For example, 4 % free gives the
    /// critical paragraph at priority 80, and 15 % gives the "keep an eye on it" paragraph at 40. A
    /// zero total adds nothing.
    /// </summary>
    private static void Headroom(FactDrive drive, Draft d)
    {
        if (drive.TotalBytes <= 0) return;
        double free = 100.0 * drive.FreeBytes / drive.TotalBytes;
        if (free < 5) d.P("That is critically low: Windows needs room to update and to use as spare memory, and apps start failing to save. Freeing a few GB today matters more than anything else.", priority: 80);
        else if (free < 10) d.P($"That is {Fmt.PctFree(free)} free, under the 10 % line where Windows Update and games start to misbehave; a few GB of headroom fixes that.", priority: 75);
        else if (free < 20) d.P("Enough headroom for now, though anything under 20 % is worth keeping an eye on.", priority: 40);
        else d.P("Plenty of room; nothing to worry about here.", priority: 30);
    }

    /// <summary>All the asked drive letters are absent from this PC: say so, then show what does exist.</summary>
    private bool OnlyMissingDrives(SkillRequest req, Draft d)
    {
        // Works from the same facts and entities as DriveSpace, so both reach the same verdict on
        // which letters are missing.
        var f = req.Facts;
        // Without drive facts or asked letters there is nothing to contradict, so the caller
        // carries on normally.
        if (f.Drives is not { Length: > 0 } || req.E.Drives.Count == 0) return false;
        // Entries whose Raw is "context" are left out. Only letters named in this question can
        // trigger the takeover.
        var missing = req.E.Drives.Where(x => x.Letter != null && x.Raw != "context").Select(x => x.Letter!).Distinct().ToList();
        // Takes over only when every asked letter is absent. If even one exists, the caller
        // answers about it, and a partial miss is left to MissingDriveNote.
        if (missing.Count == 0 || missing.Any(l => f.DriveByLetter(l) is not null)) return false;
        // DriveSpace writes the whole answer into d. The true return tells the caller to stop
        // without adding its own lead.
        DriveSpace(req, d);
        return true;
    }

    /// <summary>Some asked drive letters are absent from this PC: say so and name the drive the answer is about.</summary>
    private static void MissingDriveNote(SkillRequest req, Draft d, FactDrive? picked)
    {
        // Adds nothing when drive facts are missing, so a lack of data is never mistaken for a
        // missing drive.
        var f = req.Facts;
        if (f.Drives is not { Length: > 0 }) return;
        // Letters carried over from context are ignored here too, matching OnlyMissingDrives.
        var missing = req.E.Drives.Where(x => x.Letter != null && x.Raw != "context" && f.DriveByLetter(x.Letter) is null)
                                 .Select(x => x.Letter!).Distinct().ToList();
        if (missing.Count == 0) return;
        // Uses the same filtering and ordering as DriveSpace, so drives[0] is the system drive
        // when one exists.
        var drives = f.Drives.Where(x => x.TotalBytes > 0).OrderByDescending(x => x.IsSystem).ThenBy(x => x.Letter).ToList();
        if (drives.Count == 0) return;
        // Names the drive the rest of the answer covers: the picked one, or else the first usable
        // drive.
        string looked = picked?.Letter ?? drives[0].Letter;
        // Priority 99 with mustKeep keeps the correction even when the draft is trimmed. It is
        // added as a paragraph, not a lead, so the caller's own lead stays in place.
        d.P($"**There is no {SafetySkill.JoinAnd(missing.Select(m => m + ":"))} drive on this PC**; {(drives.Count == 1 ? drives[0].Letter + ": is the only drive" : "the drives here are " + SafetySkill.JoinAnd(drives.Select(x => x.Letter + ":")))}, so this is about {looked}:.", priority: 99, mustKeep: true);
    }

    /// <summary>
    /// Explains why a drive fills up. It first handles a non-system drive that is not under
    /// pressure, then states the space and adds the 30-day trend, the scan breakdown, quick wins on
    /// the system drive, and notes for "why" and "slow" asks.
    /// </summary>
    private void WhyFilling(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // When every asked letter is absent, the drive-space answer replaces this one entirely.
        if (OnlyMissingDrives(req, d)) return;
        FactDrive? drive = PickDrive(req, system: true);
        // No drive could be chosen, so the no-drive answer is given and nothing below runs.
        if (drive is null) { NoDrives(req, d); return; }
        d.ResolvedDrive = drive.Letter;
        double usedPct = drive.TotalBytes > 0 ? 100.0 * drive.UsedBytes / drive.TotalBytes : 0;
        double freePct = drive.TotalBytes > 0 ? 100.0 * drive.FreeBytes / drive.TotalBytes : 0;
        var s = f.Summary;
        // A loaded scan counts for this drive only if one of its roots starts with the drive
        // letter, compared case-insensitively. The breakdown and the "why" note both depend on
        // this.
        bool covered = s?.Roots is { } scanRoots && scanRoots.Any(r => r.StartsWith(drive.Letter, StringComparison.OrdinalIgnoreCase));
        // Wrong-premise and contradiction asks are treated like detail asks, so they get longer
        // lists below.
        bool detail = req.Ask.Mode is AskMode.WrongPremise or AskMode.Contradiction || req.Ask.WantsDetail;

        // Honest when asked about a drive that is not tight: say so before describing what is on it.
        if (freePct >= 25 && !drive.IsSystem)
        {
            d.Lead($"**{DriveLabel(drive)} is not under pressure**: {Fmt.B(drive.FreeBytes)} of {Fmt.B(drive.TotalBytes)} is free ({Fmt.Pct(freePct)}), so there is nothing to free there.",
                   $"{DriveLabel(drive)} has {Fmt.B(drive.FreeBytes)} free ({Fmt.Pct(freePct)} of it), which is comfortable; the space problem, if there is one, is on the system drive.");
            FactDrive? sys = drive.IsSystem ? null : f.SystemDrive;
            // The system drive counts as tight below 15 % free. Above that, only the scan offer
            // and follow-ups are added.
            if (sys is not null && sys.Letter != drive.Letter && sys.TotalBytes > 0 && 100.0 * sys.FreeBytes / sys.TotalBytes < 15)
            {
                // Sums the two oldest age buckets of the loaded scan. This total is quoted only if
                // the scan covered the system drive, which the root check on the next line tests.
                long old = (f.Summary?.ByAge ?? Array.Empty<FactAge>()).Where(a => a.Bucket is "twoYears" or "older").Sum(a => a.Bytes);
                d.P($"{DriveLabel(sys)} is the tight one ({Fmt.B(sys.FreeBytes)} free). {(old > 0 && (f.Summary?.Roots ?? Array.Empty<string>()).Any(r => r.StartsWith(sys.Letter, StringComparison.OrdinalIgnoreCase)) ? $"Moving the **{Fmt.B(old)}** of files on {sys.Letter}: untouched for over two years to {drive.Letter}: would give it real breathing room; the Large & old files page does that with one Archive click."
                                                                                                                                                                : $"Moving big, rarely used files from {sys.Letter}: to {drive.Letter}: is the cheapest fix; a scan of {sys.Letter}: shows which ones.")}", priority: 80);
                // Takes at most ten old files that lie on the system drive, for a move button
                // aimed at an Archive folder on the roomy drive.
                var old2 = (f.OldFiles ?? Array.Empty<FactFile>()).Where(x => x.Path.StartsWith(sys.Letter, StringComparison.OrdinalIgnoreCase)).Take(10).ToList();
                if (old2.Count > 0)
                    d.Action($"Move {Fmt.Count(old2.Count, "old file")} ({Fmt.B(old2.Sum(x => x.SizeBytes))}) from {sys.Letter}: to {drive.Letter}:\\Archive", "storage.archive", new { paths = old2.Select(x => x.Path).ToArray(), destination = drive.Letter + ":\\Archive", mode = "move" }, RiskTier.Medium);
                d.P($"{RouteLink("Open Large & old files", "hunter")} to pick what moves to {drive.Letter}:.", priority: 35);
            }
            // A scan of this drive is offered only if no loaded scan covers it.
            if (s is null || !(s.Roots ?? Array.Empty<string>()).Any(r => r.StartsWith(drive.Letter, StringComparison.OrdinalIgnoreCase)))
                d.Action($"Scan {drive.Letter}: for a breakdown", "storage.scan", new { roots = new[] { Root(drive) } });
            d.Follow($"What is the biggest thing on {drive.Letter}:?", "Should I move old files to another drive?", "Why is my C: drive filling up?");
            return;
        }

        // Three phrasings of the same figures for the lead.
        d.Lead($"**{DriveLabel(drive)}** has **{Fmt.B(drive.FreeBytes)} free** of {Fmt.B(drive.TotalBytes)} ({Fmt.Pct(usedPct)} used).",
               $"{Fmt.Pct(usedPct)} of **{DriveLabel(drive)}** is used, with **{Fmt.B(drive.FreeBytes)}** left.",
               $"Free space on **{DriveLabel(drive)}** is down to **{Fmt.B(drive.FreeBytes)}** of {Fmt.B(drive.TotalBytes)}.");
        // Remembered for the end of the method, where slowness gets its own paragraph and a
        // checkup button.
        bool slowAsk = Regex.IsMatch(req.Normalized(), @"\b(?:slow|slowly|sluggish|laggy|lagging|freezing|takes forever|very slow|so slow)\b");
        var trends = f.Trends?.Points;
        // A trend needs at least two points.
        if (trends is { Length: >= 2 })
        {
            // Only points that carry a value for this drive count; the others would read as zero.
            var pts = trends.Where(p => p.FreeBytesByDrive is not null && p.FreeBytesByDrive.Keys.Any(k => k.StartsWith(drive.Letter, StringComparison.OrdinalIgnoreCase)))
                            .Select(p => (p.Utc, v: p.FreeBytesByDrive!.First(k => k.Key.StartsWith(drive.Letter, StringComparison.OrdinalIgnoreCase)).Value))
                            .OrderBy(p => p.Utc).Where(p => p.Utc >= f.NowUtc - TimeSpan.FromDays(30)).ToList();
            // At least two points must remain after the drive and 30-day filters before a rate can
            // be worked out.
            if (pts.Count >= 2)
            {
                var first = pts[0];
                var last = pts[^1];
                // The time span is floored at one day, so two readings taken minutes apart cannot
                // inflate the weekly rate.
                double days = Math.Max(1, (last.Utc - first.Utc).TotalDays);
                long delta = first.v - last.v; // positive: free space fell
                // Changes of 256 MiB or less are treated as noise and not mentioned.
                if (Math.Abs(delta) > 256L * 1024 * 1024)
                {
                    // Scales the change to a week. For example, 6 GiB lost over 12 days is 3.5 GiB
                    // a week, so 21 GiB free lasts 6 weeks. Anything over 52 weeks is shown as
                    // "over a year".
                    double perWeek = delta / days * 7;
                    if (delta > 0)
                    {
                        double weeks = perWeek > 0 ? (double)drive.FreeBytes / perWeek : double.PositiveInfinity;
                        // Priority 85 puts the "full in N weeks" estimate near the top.
                        d.P($"Free space dropped by **{Fmt.B(delta)}** over the last {(days < 1.5 ? "day" : $"{days:0} days")} (about {Fmt.B((long)perWeek)} a week). At that rate it is full in roughly **{(weeks > 52 ? "over a year" : $"{weeks:0.#} weeks")}**.", priority: 85);
                    }
                    else d.P($"Free space actually grew by {Fmt.B(-delta)} over the last {(days < 1.5 ? "day" : $"{days:0} days")}, so the pressure is easing.", priority: 60);
                }
            }
        }
        // The breakdown is given only from a scan that covers this drive. Otherwise the else
        // branch offers a scan of it.
        if (s is not null && covered)
        {
            var byCat = s.ByCategory ?? Array.Empty<FactCategoryBytes>();
            // Empty categories are dropped. The largest four are kept, or eight for detail asks.
            var catList = byCat.Where(c => c.Bytes > 0).OrderByDescending(c => c.Bytes).Take(detail ? 8 : 4).ToList();
            if (catList.Count > 0)
                d.List(catList.Select(c => $"**{Cat(c.Category)}** — {Fmt.B(c.Bytes)} ({Fmt.Pct(100.0 * c.Bytes / Math.Max(1, s.TotalBytes))}, {Fmt.Count(c.Count, "file")})"), priority: 80, heading: $"Where it went, from the scan ({Fmt.Ago(s.StartedUtc, f.NowUtc)}, {Fmt.N(s.FileCount)} files):");
            var age = s.ByAge ?? Array.Empty<FactAge>();
            // Only the "twoYears" and "older" buckets count as archive material.
            long old = age.Where(a => a.Bucket is "twoYears" or "older").Sum(a => a.Bytes);
            if (old > 0 && s.TotalBytes > 0)
                d.P($"{Fmt.B(old)} ({Fmt.Pct(100.0 * old / s.TotalBytes)}) has not been touched in over two years, a good archive candidate.", priority: 55);
            // Three largest files normally, ten on detail asks. Detail gives a full list with
            // paths; otherwise they appear in one line.
            var largest = (s.Largest ?? Array.Empty<FactFile>()).Take(detail ? 10 : 3).ToList();
            if (largest.Count > 0)
            {
                if (detail)
                    d.List(largest.Select(x => $"**{x.Name}** — {Fmt.B(x.SizeBytes)}, {Cat(x.Category).ToLowerInvariant()}, modified {Fmt.Ago(x.ModifiedUtc, f.NowUtc)} — {Fmt.Shorten(x.Path, 60)}"), priority: 70, maxItems: 3);
                else d.P($"Largest single files: {string.Join("; ", largest.Select(x => $"**{x.Name}** {Fmt.B(x.SizeBytes)}"))}.", priority: 50);
                // Paths go into ListItems in both layouts.
                d.ListItems.AddRange(largest.Select(x => x.Path));
            }
            // The largest category, because catList is sorted by bytes descending. It is null when
            // the scan has no non-empty category.
            FactCategoryBytes? top = catList.FirstOrDefault();
            // A removal or update ask: name the dominant category as a concrete thing to remove.
            if (top is not null && RemoveOrUpdate.IsMatch(req.Normalized()) && top.Category is "game" or "video" or "app")
            {
                // Looks for another drive with room for more than a quarter of the top category.
                // For example, 80 GB of videos needs over 20 GB free. The drive with the most free
                // space wins.
                var pool = (f.Drives ?? Array.Empty<FactDrive>()).Where(x => !x.IsSystem && x.TotalBytes > 0 && x.FreeBytes > top.Bytes / 4).OrderByDescending(x => x.FreeBytes).FirstOrDefault();
                // Must-keep advice that depends on the category. Video and games mention the other
                // drive only when one qualifies.
                d.P(top.Category switch
                {
                    "video" => $"**Videos are the big one ({Fmt.B(top.Bytes)}).** Move the ones you keep to {(pool is null ? "an external drive or the cloud" : DriveLabel(pool) + " (" + Fmt.B(pool.FreeBytes) + " free)")} and delete the rest; the Large & old files page lists them by size and age.",
                    "game" => $"**Games are the big one ({Fmt.B(top.Bytes)}).** Uninstall the ones nobody plays any more from Settings, Apps, Installed apps (or from the game's launcher: Steam, Epic, Xbox), and the space comes back in one go{(pool is null ? "" : $"; games still in use can be moved to {DriveLabel(pool)} ({Fmt.B(pool.FreeBytes)} free) from the same place")}.",
                    _ => $"**Apps are the big one ({Fmt.B(top.Bytes)}).** Uninstall what is no longer used from Settings, Apps, Installed apps; sort by size to see the heavy ones first.",
                }, priority: 90, mustKeep: true);
                // Any mention of "update" adds how much space Windows Update needs, since a failed
                // update is a common reason for this ask.
                if (Regex.IsMatch(req.Normalized(), @"\bupdate", RegexOptions.IgnoreCase))
                    d.P("Windows Update needs about **20 GB free** to install a feature update (a few GB for monthly ones); once the drive has that, retry from Settings, Windows Update.", priority: 85);
                // A link to the analyzer, worded with the category's display name.
                d.P($"{RouteLink("Open the space analyzer", "analyzer")} to see the {Cat(top.Category).ToLowerInvariant()} folder by folder.", priority: 35);
            }
        }
        else
        {
            // Says whether the loaded scan covers other roots or no scan exists. Both cases end
            // with the same scan button.
            d.P(s is not null ? $"The last scan covered {string.Join(", ", s.Roots ?? Array.Empty<string>())}, not {drive.Letter}:. Scanning {drive.Letter}: gives the folder-level breakdown." : "No storage scan is loaded yet, so I can only see totals. A scan shows exactly which folders and file types grew.", priority: 70);
            d.Action($"Scan {drive.Letter}: for a breakdown", "storage.scan", new { roots = new[] { Root(drive) } });
        }

        // Quick wins and cleanup apply only to the system drive. The junk analysis and duplicate
        // results are not tied to a data drive.
        if (drive.IsSystem)
        {
            long junk = SafeJunk(f.Clean).bytes;
            // Quick wins already measured, each with its size.
            var wins = new List<string>();
            // Quotes the full junk total next to its safe part. The two figures come from the same
            // analysis.
            if (f.Clean is { TotalBytes: > 0 })
                wins.Add($"**{Fmt.B(f.Clean.TotalBytes)} of junk** from the last analysis ({Fmt.Ago(f.Clean.CompletedUtc, f.NowUtc)}), {Fmt.B(junk)} of it safe to remove");
            if (f.Duplicates is { WastedBytes: > 0 })
                wins.Add($"**{Fmt.B(f.Duplicates.WastedBytes)} in duplicates** ({Fmt.Count(f.Duplicates.TotalGroups, "group")})");
            // maxItems is 1 for this list. The duplicate line follows the junk line when both
            // exist.
            if (wins.Count > 0) d.List(wins, priority: 75, maxItems: 1, heading: "Quick wins already measured:");
            // Adds at most one space recommendation that has not been dismissed. A null Dismissed
            // counts as not dismissed.
            foreach (var rec in (f.Recommendations ?? Array.Empty<FactRecommendation>()).Where(r => r.Category == "space" && r.Dismissed != true).Take(1))
                d.Add(rec.Action);
            AddCleanActions(req, d, true);
            // With no duplicate facts yet, a duplicate scan is offered so those figures can appear
            // next time.
            if (f.Duplicates is null) AddDuplicateScan(d);
        }

        // Asked why, but no loaded scan covers this drive: say what is missing for an exact answer.
        if (req.Ask.Mode == AskMode.Why && !covered)
        {
            // Must-keep at priority 92, so a "why" ask without a scan learns why the answer stays
            // vague. The clause about the 10 % line is added only when the drive is under it.
            d.P("Why I cannot say more: without a storage scan I only see totals, not which folder grew, so the cause is still a guess; the scan below reads every file once and then the answer is exact. " +
                (freePct < 10 ? $"What the numbers do say is that {drive.Letter}: is under the 10 % line, where Windows Update and games start to misbehave." : ""), priority: 92, mustKeep: true);
            d.Follow("What should I do when my disk is full?", "What can I clean safely?", "Show me the biggest files");
        }

        if (detail)
        {
            // Marks the draft as a detailed answer, alongside the longer lists chosen above.
            d.Detail = true;
            d.P("The space analyzer shows every folder as a map once a scan has run.", priority: 30);
        }

        // The asker said it is slow: name the other likeliest cause instead of only space.
        if (slowAsk)
        {
            // Memory counts only if the snapshot reports a positive total. Otherwise the
            // drive-based wording is used.
            var mem = f.Snapshot?.Memory is FactMemory m && m.TotalBytes > 0 ? m : null;
            DiagnosticStatus ms = mem is not null ? CheckupSkill.MemoryStatus(mem) : DiagnosticStatus.Info;
            // Either no memory reading or memory rated Good keeps the focus on the drive, worded
            // by whether free space is under 10 %. Any other status names memory as the likelier
            // cause, with its figures.
            string slowNote = mem is null || ms == DiagnosticStatus.Good
                ? (freePct < 10 ? "On the slowness: a drive this full slows Windows itself, so freeing space is the first fix; the checkup below looks at memory, startup and temperatures too." : "On the slowness: the drive is not the cause at this level; the checkup below looks at memory, startup programs and temperatures.")
                : $"On the slowness: memory is the likelier cause than the drive right now, {Fmt.B(mem.UsedBytes)} of {Fmt.B(mem.TotalBytes)} in use with only {Fmt.B(mem.AvailableBytes)} to spare; the checkup below ranks every cause.";
            d.P(slowNote, priority: 88, mustKeep: true);
            // Both slowness wordings point at this checkup button.
            d.Action("Run a full checkup", "copilot.checkup", new { });
        }
        // The "free 10 GB" follow-up names this drive's letter, so it leads into FreeAmount for
        // the same drive.
        d.Follow("What can I clean safely?", "Show me the biggest files", $"How do I free 10 GB on {drive.Letter}:?");
    }

    /// <summary>
    /// Maps scan category codes to display names. An unknown code gets its first letter
    /// capitalised, so "font" becomes "Font". Null or empty becomes "Other".
    /// </summary>
    private static string Cat(string category) => category switch
    {
        "audio" => "Music",
        "video" => "Videos",
        "image" => "Pictures",
        "document" => "Documents",
        "archive" => "Archives",
        "disk" => "Disk images",
        "installer" => "Installers",
        "app" => "Apps",
        "game" => "Games",
        "code" => "Code",
        "cache" => "Caches",
        "log" => "Logs",
        "system" => "System files",
        "temp" => "Temporary files",
        _ => string.IsNullOrEmpty(category) ? "Other" : char.ToUpperInvariant(category[0]) + category[1..],
    };

    /// <summary>
    /// Lists the largest scanned files, limited to the asked drives when there are any. It handles
    /// a scan of the wrong drive and a missing scan separately, then adds a quarantine suggestion
    /// and a game warning.
    /// </summary>
    private void BiggestFiles(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // The count asked for ("top 5") wins; otherwise ten files are listed.
        int max = req.E.Count ?? 10;

        // Asks about moving files to a USB stick or an external drive: say that works before the list.
        if (Regex.IsMatch(req.Normalized(), @"\b(?:memory stick|usb stick|usb drive|flash drive|thumb drive|pen drive|memory card|sd card|external drive|external)\b", RegexOptions.IgnoreCase))
            d.P("Moving files to a USB stick or an external drive is a fine way to make room; once the biggest files are listed you can pick the ones worth moving, and the Large & old files page has a Move button for exactly that.", priority: 78, mustKeep: true);

        // The large-file facts come first, then the scan's own largest list, then an empty list.
        var all = (f.LargeFiles ?? f.Summary?.Largest ?? Array.Empty<FactFile>()).ToList();
        // If every asked letter is missing, the drive-space answer replaces this one.
        if (OnlyMissingDrives(req, d)) return;
        // Keeps asked letters that exist on this PC. When the drive list is unknown, every asked
        // letter is kept.
        var letters = req.E.Drives.Where(x => x.Letter != null && (f.Drives is not { Length: > 0 } || f.DriveByLetter(x.Letter) is not null)).Select(x => x.Letter!).ToList();
        List<FactFile> scoped = all;
        // Limits the files by path prefix, compared case-insensitively.
        if (letters.Count > 0)
            scoped = all.Where(x => letters.Any(l => x.Path.StartsWith(l, StringComparison.OrdinalIgnoreCase))).ToList();
        // Files exist, but none on the asked drive. This branch stops other drives' paths from
        // being shown as the answer.
        if (scoped.Count == 0 && all.Count > 0 && letters.Count > 0 && f.Summary is { } s)
        {
            // The loaded scan covers other roots than the asked drive:
            // never hand over those paths as if they answered the question.
            string l = letters[0];
            // Removes trailing backslashes for display, so "D:\" reads "D:".
            string roots = string.Join(", ", (s.Roots ?? Array.Empty<string>()).Select(r => r.TrimEnd('\\')));
            d.ResolvedDrive = l;
            d.Lead($"The loaded scan covers **{roots}** ({Fmt.N(s.FileCount)} files, {Fmt.Ago(s.StartedUtc, f.NowUtc)}), not {l}:, so I can't rank {l}: yet.",
                   $"No scan of {l}: is loaded; the current one covers {roots} with {Fmt.N(s.FileCount)} files.");
            d.P($"Scanning {l}: takes a minute or two and answers this (and the treemap) for that drive.", priority: 55);
            var sd = f.DriveByLetter(l);
            // Uses the drive's own root when the drive is known; otherwise the letter plus a
            // colon.
            d.Action($"Scan {l}: now", "storage.scan", new { roots = new[] { sd is not null ? Root(sd) : l + ":" } });
            d.P($"On {roots} the largest file is **{all[0].Name}** at {Fmt.B(all[0].SizeBytes)}.", priority: 40);
            d.Follow($"Why is {l}: filling up?", "What can I clean safely?");
            return;
        }
        // Nothing at all is measured for the requested scope.
        if (scoped.Count == 0)
        {
            // Nothing measured: say so and give the one command that answers it.
            var unscanned = PickDrive(req, system: true);
            // Two phrasings of the same "no scan yet" lead.
            d.Lead("No storage scan is loaded, so I can't list files yet.", "I need a scan before I can rank files by size.");
            d.P("A scan indexes every file once; after that this question (and the treemap) answers instantly.", priority: 60);
            // Defaults to scanning C: when no drive could be picked.
            d.Action($"Scan {unscanned?.Letter ?? "C"}: now", "storage.scan", new { roots = new[] { unscanned is not null ? Root(unscanned) : "C:" } });
            d.Follow("Why is my drive filling up?", "What can I clean safely?");
            return;
        }
        // Sorts by size, then takes the requested count. The lead and list both describe this
        // subset.
        var top = scoped.OrderByDescending(x => x.SizeBytes).Take(max).ToList();
        int count = top.Count;
        // The scan's age appears in the lead only when a summary is loaded.
        d.Lead($"The **{count} largest files** from the last scan{(f.Summary is not null ? " (" + Fmt.Ago(f.Summary.StartedUtc, f.NowUtc) + ")" : "")} add up to **{Fmt.B(top.Sum(x => x.SizeBytes))}**.",
               $"Top {count} by size, **{Fmt.B(top.Sum(x => x.SizeBytes))}** together:");
        d.List(top.Select(x => $"**{x.Name}** — {Fmt.B(x.SizeBytes)}, {Cat(x.Category).ToLowerInvariant()}, modified {Fmt.Ago(x.ModifiedUtc, f.NowUtc)} — {Fmt.Shorten(x.Path, 60)}"), priority: 80);
        // Paths go into ListItems in the same order as the list.
        d.ListItems.AddRange(top.Select(x => x.Path));

        // Anything obviously removable that looks user-owned gets a short "why".
        var removable = top.FirstOrDefault(x => IsRemovableCandidate(x, f.NowUtc));
        if (removable is not null)
        {
            // The category label is lowercased and its trailing "s" removed, so "Installers" reads
            // "installer" and "Disk images" reads "disk image".
            d.P($"{removable.Name} looks like something you may no longer need (a {Cat(removable.Category).ToLowerInvariant().TrimEnd('s')} in {(removable.Path.Contains(@"\Downloads\", StringComparison.OrdinalIgnoreCase) ? "Downloads" : "a temp folder")}). Quarantining keeps it recoverable for 30 days.", priority: 55);
            // A medium-risk action. Quarantine rather than deletion matches the 30-day recovery
            // promise in the paragraph above.
            d.Action($"Quarantine {removable.Name} ({Fmt.B(removable.SizeBytes)})", "storage.delete", new { paths = new[] { removable.Path }, quarantine = true }, RiskTier.Medium);
        }
        // Detected by category or by a Games or steamapps path segment. The note warns against
        // deleting single game files.
        var game = top.FirstOrDefault(x => x.Category == "game" || x.Path.Contains(@"\Games\", StringComparison.OrdinalIgnoreCase) || x.Path.Contains(@"\steamapps\", StringComparison.OrdinalIgnoreCase));
        if (game is not null) d.P($"{game.Name} is part of an installed game; leave game files where they are and move or uninstall the whole game from its launcher (or Settings, Apps) instead.", priority: 45);
        d.Follow("How do I free 10 GB?", "Do I have duplicate files?", "Which files have I not touched in a year?");
    }

    /// <summary>A large file that plausibly never needs to stay where it is.</summary>
    private static bool IsRemovableCandidate(FactFile x, DateTime now)
    {
        // A game or app is not a candidate: never steer a deletion toward something you
        // are playing or using just because it is big and has /downloads/ in its path.
        if (x.Category is "game" or "app" or "system" or "code") return false;
        // Path checks work even when the category is wrong. "\Program Files" has no trailing
        // slash, so it also matches "Program Files (x86)".
        if (x.Path.Contains(@"\Games\", StringComparison.OrdinalIgnoreCase) || x.Path.Contains(@"\steamapps\", StringComparison.OrdinalIgnoreCase)
            || x.Path.Contains(@"\Program Files", StringComparison.OrdinalIgnoreCase) || x.Path.Contains(@"\Windows\", StringComparison.OrdinalIgnoreCase)) return false;
        // Files changed within the last 90 days are kept. A default timestamp (no date recorded)
        // skips this test.
        if (x.ModifiedUtc != default && now - x.ModifiedUtc < TimeSpan.FromDays(90)) return false;
        bool folder = x.Path.Contains(@"\Downloads\", StringComparison.OrdinalIgnoreCase) || x.Path.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase);
        // Installers, disk images and archives qualify anywhere. Other categories qualify only
        // inside Downloads or Temp, and never as documents or images. For example, a 200-day-old
        // video in Downloads qualifies, while a PDF there does not.
        return x.Category is "installer" or "disk" or "archive" || (folder && x.Category is not ("document" or "image"));
    }

    /// <summary>
    /// Describes a folder from the folder node in the facts. The folder name comes from the
    /// question, then the conversation context, then "Downloads".
    /// </summary>
    private void FolderContents(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        string folder = req.E.Folders.FirstOrDefault() ?? req.Context?.LastFolder ?? "Downloads";
        var node = f.Folder;
        // A node with zero size is treated like no data, which gives the scan prompt below.
        if (node is not null && node.SizeBytes > 0)
        {
            d.Lead($"**{folder}** holds **{Fmt.B(node.SizeBytes)}** in {Fmt.Count(node.FileCount, "file")}{(node.DirCount > 0 ? " and " + Fmt.Count(node.DirCount, "folder") : "")}.", $"{Fmt.B(node.SizeBytes)} sits in **{folder}** ({Fmt.Count(node.FileCount, "file")}).");
            // The six largest direct children.
            var kids = (node.Children ?? Array.Empty<FactNode>()).OrderByDescending(c => c.SizeBytes).Take(6).ToList();
            if (kids.Count > 0)
            {
                // Folders show a file count, and the modified time appears only when known.
                d.List(kids.Select(c => $"**{c.Name}** — {Fmt.B(c.SizeBytes)}{(c.Kind == "dir" ? ", " + Fmt.Count(c.FileCount, "file") : "")}{(c.ModifiedUtc is { } m ? ", modified " + Fmt.Ago(m, f.NowUtc) : "")}"), priority: 75, heading: "Biggest items inside:");
                d.ListItems.AddRange(kids.Select(c => c.Path));
            }
            // An exact, case-sensitive match, so only the default or an exact "Downloads" name
            // brings the installer suggestions.
            if (folder == "Downloads")
            {
                // Old installers are candidates only when they are inside Downloads; a games folder
                // is not Downloads, so always require the folder, never the category alone.
                var installers = (f.LargeFiles ?? f.Summary?.Largest ?? Array.Empty<FactFile>())
                    .Where(x => x.Path.Contains(@"\Downloads\", StringComparison.OrdinalIgnoreCase)
                        && x.Category is "installer" or "disk" or "archive")
                    .Take(3).ToList();
                // At most three, in the order the facts list them, each with its size.
                if (installers.Count > 0)
                {
                    d.P("Installers and disk images you probably do not need any more: " + string.Join(", ", installers.Select(x => x.Name + " (" + Fmt.B(x.SizeBytes) + ")")) + ".", priority: 60);
                    // One medium-risk quarantine button for all of the listed installers together.
                    d.Action($"Quarantine {Fmt.Count(installers.Count, "old installer")} ({Fmt.B(installers.Sum(x => x.SizeBytes))})", "storage.delete", new { paths = installers.Select(x => x.Path).ToArray(), quarantine = true }, RiskTier.Medium);
                }
            }
        }
        else
        {
            // Resolves the folder name to a path when possible. If that fails, the scan falls back
            // to the whole system drive.
            string? fullPath = FolderPath(folder);
            d.Lead($"I can't see inside **{folder}** until a scan that covers it is loaded.",
                   $"No loaded scan covers **{folder}** yet.");
            d.P($"A storage scan indexes the folder tree; afterwards I can list what is inside and what is old.", priority: 60);
            // Names the roots of the loaded scan, so the user sees why this folder is not covered.
            if (f.Summary is not null)
                d.P($"The last scan ({Fmt.Ago(f.Summary.StartedUtc, f.NowUtc)}) covered {string.Join(", ", f.Summary.Roots ?? Array.Empty<string>())}.", priority: 40);
            d.Action(fullPath is not null ? "Scan " + folder : "Scan the system drive", "storage.scan", new { roots = new[] { fullPath ?? "C:" } });
        }
        d.Follow("Show me the biggest files", "Which files have I not touched in a year?", "What can I clean safely?");
    }

    /// <summary>
    /// Builds a plan to free an amount of space. Steps are added from safest to riskiest until the
    /// target is met; with no target or "as much as possible", every measured step is added. The
    /// matching buttons follow.
    /// </summary>
    private void FreeAmount(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var drive = PickDrive(req, system: true);
        if (drive is not null) d.ResolvedDrive = drive.Letter;
        // Adds the note about missing letters, if any, before the plan.
        MissingDriveNote(req, d, drive);
        // "As much as possible" overrides any size the question also gave.
        bool max = req.E.WantsMax;
        bool hasTarget = req.E.Bytes is not null && !max;
        // Without a target, goal is long.MaxValue, so the reached flag never turns on and every
        // measured step is listed.
        long goal = max ? long.MaxValue : req.E.Bytes ?? long.MaxValue;

        // A data drive that already has the target free gets a "nothing to do" answer. Attention
        // moves to the system drive, and the method returns early.
        if (drive is not null && hasTarget && drive.FreeBytes >= goal && !drive.IsSystem)
        {
            d.Lead($"**{DriveLabel(drive)} already has {Fmt.B(drive.FreeBytes)} free**, far more than the {Fmt.B(goal)} you need, so there is nothing to free there.",
                   $"No plan needed for {DriveLabel(drive)}: {Fmt.B(drive.FreeBytes)} is free already, well over {Fmt.B(goal)}.");
            // The squeeze may be on the system drive instead: point at moving files from there to this drive.
            var sys = f.SystemDrive;
            if (sys is not null && sys.Letter != drive.Letter)
            {
                // The oldest age buckets, quoted only if the scan covered the system drive.
                long old = (f.Summary?.ByAge ?? Array.Empty<FactAge>()).Where(a => a.Bucket is "twoYears" or "older").Sum(a => a.Bytes);
                d.P(old > 0 && (f.Summary?.Roots ?? Array.Empty<string>()).Any(r => r.StartsWith(sys.Letter, StringComparison.OrdinalIgnoreCase))
                    ? $"If the squeeze is on {DriveLabel(sys)} ({Fmt.B(sys.FreeBytes)} free), the cheapest fix is to move files there: **{Fmt.B(old)}** on {sys.Letter}: has not been touched in over two years and could live on {drive.Letter}: instead."
                    : $"If the squeeze is on {DriveLabel(sys)} ({Fmt.B(sys.FreeBytes)} free), moving big, rarely used files from {sys.Letter}: to {drive.Letter}: is the cheapest fix; the plan for {sys.Letter}: still stands.", priority: 80);
                // Takes at most ten old files on the system drive for the move button.
                var old2 = (f.OldFiles ?? Array.Empty<FactFile>()).Where(x => x.Path.StartsWith(sys.Letter, StringComparison.OrdinalIgnoreCase)).Take(10).ToList();
                if (old2.Count > 0)
                    d.Action($"Move {Fmt.Count(old2.Count, "old file")} ({Fmt.B(old2.Sum(x => x.SizeBytes))}) from {sys.Letter}: to {drive.Letter}:\\Archive", "storage.archive", new { paths = old2.Select(x => x.Path).ToArray(), destination = drive.Letter + ":\\Archive", mode = "move" }, RiskTier.Medium);
                d.P(RouteLink("Open Large & old files", "hunter") + " to pick exactly what moves.", priority: 30);
            }
            d.Follow($"Why is {f.SystemDrive?.Letter ?? "C"}: filling up?", "Should I move old files to another drive?", "Show me the biggest files");
            return;
        }

        // Junk, risky items, duplicates and shader caches are counted only for the system drive or
        // when no drive is bound.
        bool onSystem = drive is null || drive.IsSystem;
        // Steps are assembled like a recommendation list: each entry carries its own size, the
        // running total shows where the goal is met, and Apply buttons continue the chain.
        var steps = new List<(string text, long bytes, bool safe, string? action)>();
        long running = 0, safeRunning = 0, moved = 0;
        bool reached = false;
        // Skips empty steps and anything after the target is reached. The step that crosses the
        // goal is still kept. For example, with a 10 GB goal: junk 4 GB (total 4), duplicates 3 GB
        // (7), shaders 5 GB (12, reached), and old files are then skipped.
        void Add(string text, long bytes, bool safe, string? action = null, bool move = false)
        {
            // Once reached is set, later Add calls do nothing. This is why the order of the calls
            // below sets the order of priority.
            if (reached || bytes <= 0) return;
            // running counts every step, safeRunning only safe ones, and moved only relocations.
            // The leads later subtract moved to get the removable bytes.
            running += bytes; if (safe) safeRunning += bytes; if (move) moved += bytes;
            steps.Add((text, bytes, safe, action));
            if (running >= goal) reached = true;
        }

        // Category ids the user asked to leave alone. They feed SafeJunk, the shader check and the
        // closing note.
        var exclude = req.E.Excluded;

        // Junk analyzer numbers (system-wide).
        bool shaderOff = exclude.Any(x => x.StartsWith("gaming.shadercache", StringComparison.OrdinalIgnoreCase));
        // Safe junk with the excluded categories taken out. Only the byte count of the tuple is
        // used.
        var (junk, _) = SafeJunk(f.Clean, exclude);
        long risky = RiskyJunk(f.Clean);
        // Only the safe junk step carries safe = true, so it raises safeRunning.
        if (onSystem && junk > 0) Add($"Clean {Fmt.B(junk)} of safe junk (caches, temp files; quarantined)", junk, true, "clean");
        // Medium-risk junk has no button of its own here. It points to the Cleaner page for
        // review.
        if (onSystem && risky > 0) Add($"Review {Fmt.B(risky)} of medium-risk items (old installers, uninstall leftovers) on the Cleaner page", risky, false);
        if (onSystem && f.Duplicates is { WastedBytes: > 0 } dup)
            Add($"Resolve duplicates: {Fmt.B(dup.WastedBytes)} wasted in {Fmt.Count(dup.TotalGroups, "group")} (one copy of each kept)", dup.WastedBytes, false, "dupes");

        // Games: shader caches regenerate, saves and installs must never be auto-deleted.
        long shaderCache = 0;
        // A "gaming.shadercache" exclusion skips shader caches entirely.
        if (onSystem && !shaderOff)
        {
            var shaders = f.ShaderCaches;
            if (shaders is { Length: > 0 })
            {
                shaderCache = shaders.Sum(x => x.Bytes);
                // Shader caches of 50 MiB or less are not worth a step.
                if (shaderCache > 50 * 1024 * 1024)
                    Add($"Clear shader caches ({Fmt.B(shaderCache)}; games rebuild them on the next launch, so the first start of each game is slower)", shaderCache, true, "shaders");
            }
        }

        // Installers and disk images under Downloads (or anywhere in the scan) that look user-owned.
        var outside = (f.LargeFiles ?? f.Summary?.Largest ?? Array.Empty<FactFile>())
                      .Where(x => drive is null || x.Path.StartsWith(drive.Letter, StringComparison.OrdinalIgnoreCase))
                      .Where(x => IsRemovableCandidate(x, f.NowUtc)).OrderByDescending(x => x.SizeBytes).Take(10).ToList();
        var filesToDelete = new List<FactFile>();
        // Picks candidate files greedily, largest first, stopping at the first file that brings
        // the total to the goal. For example, with 7 GB counted and a 10 GB goal, files of 2, 2
        // and 1 GB stop after the second: two files, 4 GB.
        if (outside.Count > 0 && !reached)
        {
            long plus = 0;
            foreach (var x in outside)
            {
                filesToDelete.Add(x);
                plus += x.SizeBytes;
                if (running + plus >= goal) break;
            }
            // Names at most three files; the rest are summed up as "and N more".
            Add($"Remove old installers and disk images you no longer need: " + string.Join(", ", filesToDelete.Take(3).Select(x => $"{x.Name} ({Fmt.B(x.SizeBytes)}, {Fmt.Ago(x.ModifiedUtc, f.NowUtc)})")) + (filesToDelete.Count > 3 ? $" and {filesToDelete.Count - 3} more" : "") + " (quarantined)", plus, false, "files");
            // The candidate paths go into ListItems next to the step.
            d.ListItems.AddRange(filesToDelete.Select(x => x.Path));
        }

        // Game bytes come from the scan categories, whichever drive the scan covered. boundScan
        // below checks that it is the right drive.
        var games = (f.Summary?.ByCategory ?? Array.Empty<FactCategoryBytes>()).Where(c => c.Category == "game").Sum(c => c.Bytes);
        // True only when the summary has roots and one of them starts with the bound drive's
        // letter, or any root at all when no drive is bound.
        bool boundScan = f.Summary is { Roots: { } r } && r.Any(x => drive is null || x.StartsWith(drive.Letter, StringComparison.OrdinalIgnoreCase));
        // The non-system drive with the most free space, other than the bound drive. Both the
        // game-move and old-file steps name it as the destination.
        var games2Drive = (f.Drives ?? Array.Empty<FactDrive>()).Where(x => drive is null || x.Letter != drive.Letter).Where(x => x.TotalBytes > 0 && !x.IsSystem).OrderByDescending(x => x.FreeBytes).FirstOrDefault();
        // Games count only when a matching scan shows more than 5 GiB of them.
        if (boundScan && games > 5L * 1024 * 1024 * 1024 && !reached)
        {
            // Counts only what is still missing. For example, with a 30 GB goal and 12 GB counted,
            // the step counts 18 GB. With no goal, the whole game total counts.
            var targetFree = goal == long.MaxValue ? games : Math.Max(0, goal - running);
            string line = games2Drive is null
                ? $"Uninstall games you no longer play from their launcher or Settings, Apps; games take {Fmt.B(games)} on {drive?.Letter ?? "C"}: and nothing else comes close"
                : $"Move a game or two to {DriveLabel(games2Drive)} ({Fmt.B(games2Drive.FreeBytes)} free) from the launcher or Settings, Apps; games take {Fmt.B(games)} on {drive?.Letter ?? "C"}:, and uninstalling ones you no longer play is the other lever";
            // Marked as a move, so the removable figures in the leads leave it out.
            Add(line, Math.Min(games, targetFree), false, null, move: true);
        }

        // Large and quiet: the scan's old files on this drive.
        var oldFiles = boundScan ? (f.Summary?.ByAge ?? Array.Empty<FactAge>()).Where(a => a.Bucket is "twoYears" or "older").Sum(a => a.Bytes) : 0;
        // Scan buckets of two years and older, counted only when the scan is bound to this drive.
        if (oldFiles > 0 && !reached) Add($"Move {Fmt.B(oldFiles)} of files untouched for 2+ years to {(games2Drive is not null ? DriveLabel(games2Drive) : "an external drive or the cloud")} (Large & old files, Archive)", oldFiles, false, null, move: true);

        // Shared suffix for the leads. It is empty when no drive is bound.
        string drivePart = drive is null ? "" : $" on {DriveLabel(drive)}, which has {Fmt.B(drive.FreeBytes)} free now";
        // Names each excluded category in plain words via ExcludedName.
        string excludedNote = exclude.Count > 0 ? $" Leaving {SafetySkill.JoinAnd(exclude.Select(ExcludedName))} alone, as you asked." : "";
        // No measurement produced a step. Instead of a plan, the user is asked to run the
        // analyses.
        if (steps.Count == 0)
        {
            d.Lead(!hasTarget
                       ? "I don't have measurements yet to plan with" + drivePart + "."
                       : $"I don't have measurements yet to plan **{Fmt.B(goal)}**" + drivePart + ".",
                   hasTarget ? "To plan " + Fmt.B(goal) + drivePart + " I need numbers first." : "To make a plan I need numbers first.");
            d.P("Start with a junk analysis and a storage scan; ask again afterwards and I will lay out exact steps with sizes.", priority: 70);
        }
        else if (!hasTarget)
        {
            // Moves are not removals. For example, 30 GB found with 12 GB of it movable gives 18
            // GB removable.
            long removable = running - moved;
            string where = moved > 0 ? $", plus **{Fmt.B(moved)}** that could move to another drive" : "";
            d.Lead(
                max
                    ? $"**{Fmt.B(removable)}** is the most I can find to remove{drivePart}, {Fmt.B(safeRunning)} of it without touching anything risky{where}."
                    : $"Here is everything measurable{drivePart}: **{Fmt.B(removable)}** removable, **{Fmt.B(safeRunning)}** of it safe to do right now{where}.",
                max
                    ? $"Everything removable adds up to **{Fmt.B(removable)}**{drivePart}; the safe part is {Fmt.B(safeRunning)}{where}."
                    : $"Measured so far{drivePart}: **{Fmt.B(removable)}** removable, {Fmt.B(safeRunning)} of it safe{where}. Tell me a target and I will stop there.");
            // A single step is shown as one sentence instead of a one-item list.
            if (steps.Count == 1)
                d.P("The one step: " + steps[0].text + ".", priority: 90, mustKeep: true);
            else
                d.Steps(steps.Select(s => $"{s.text} → {Fmt.B(s.bytes)}"), priority: 90, heading: "In order of safety:", mustKeep: true);
            // Offers target buttons for the same drive, so the next ask goes through the target
            // branch below. They are skipped on a "maximum" ask.
            if (!max)
                d.Quick("5 GB", "how do I free 5 GB on " + (drive?.Letter ?? "C") + ":?")
                .Quick("20 GB", "how do I free 20 GB on " + (drive?.Letter ?? "C") + ":?")
                .Quick("50 GB", "how do I free 50 GB on " + (drive?.Letter ?? "C") + ":?")
                .Quick("As much as possible", "free up as much space as possible on " + (drive?.Letter ?? "C") + ":");
        }
        else
        {
            long target = goal;
            // Because Add stops at the crossing step, safeRunning covers only the steps needed.
            // Reaching the target through safe steps alone gives the strongest answer.
            if (reached && safeRunning >= target)
            {
                d.Lead($"**{Fmt.B(target)}**{drivePart} is within reach without touching anything risky.{excludedNote}",
                       $"Yes: {Fmt.B(target)}{drivePart} comes from safe steps alone.{excludedNote}");
            }
            else if (reached)
            {
                d.Lead($"**{Fmt.B(target)}**{drivePart} is within reach: about **{Fmt.B(safeRunning)}** of it is safe to do right now, the rest needs a look first.{excludedNote}",
                       $"{Fmt.B(target)}{drivePart} is doable; {Fmt.B(safeRunning)} is the safe part and the rest wants a glance before it goes.{excludedNote}");
            }
            else
            {
                // With a single step, its action tag adds a short note of what the bytes are.
                string what = steps.Count == 1 ? steps[0].action switch { "shaders" => " (the game shader files)", "clean" => " (the safe junk)", "dupes" => " (duplicate files)", "files" => " (old installers and disk images)", _ => "" } : "";
                // The best the drive can offer: what is free now plus everything found. For
                // example, 8 GB free and 12 GB found make a 20 GB ceiling, so a 50 GB "will it
                // fit" ask gets a plain no.
                long ceiling2 = (drive?.FreeBytes ?? 0) + running;
                // The ask is whether the user's space fits at all on the drive: answer that plainly
                // ("about X of the Y") instead of a bullet list that never states the verdict.
                if (drive is not null && target > ceiling2 && Regex.IsMatch(req.Normalized(), @"\b(?:can (?:you|u|i|we)|is there|will it fit|enough|room for|space for|install|that much)\b"))
                    d.Lead($"**No, not {Fmt.B(target)}.** {DriveLabel(drive)} has {Fmt.B(drive.FreeBytes)} free, and everything I can see to remove adds {Fmt.B(running)}{what}, so about **{Fmt.B(ceiling2)}** is the ceiling without uninstalling programs or games of your own. Something that size needs a bigger uninstall{((f.Drives is { Length: > 1 }) ? " or another drive" : " or a second drive")}.{excludedNote}",
                           $"{Fmt.B(target)} is more than {DriveLabel(drive)} can give: {Fmt.B(drive.FreeBytes)} free plus {Fmt.B(running)} removable is about {Fmt.B(ceiling2)}, the rest would have to be your own programs or games.{excludedNote}");
                else d.Lead($"**I can see {Fmt.B(running)} of the {Fmt.B(target)} right now**{what}{(drive is not null ? " on " + DriveLabel(drive) : "")}.{excludedNote}",
                       $"Measured so far: **{Fmt.B(running)}** of the **{Fmt.B(target)}**{what}.{excludedNote}");
            }
            // A running total for the list that marks the step where the target is met. For
            // example, steps of 4, 3 and 5 GB against 10 GB show 4, 7, then 12 marked as reached.
            long run = 0;
            if (steps.Count == 1)
                d.P("The one step: " + steps[0].text + ".", priority: 90, mustKeep: true);
            else
                d.Steps(steps.Select(s => { run += s.bytes; return $"{s.text} → running total **{Fmt.B(run)}**{(run >= target ? " (target reached)" : "")}"; }), priority: 90, heading: "In order of safety:", mustKeep: true);
            // When the target is not reached, suggests the junk analysis (only if none was run)
            // and a scan. The extra clause about large and old files appears only when something
            // was excluded.
            if (!reached)
                d.P($"For the rest, {(f.Clean is null ? $"the junk analysis usually finds a few more GB (about a minute, removes nothing); after that " : "")}a scan of {(drive is not null ? drive.Letter + ":" : "the drive")} shows what else grew{(exclude.Count > 0 ? "; a scan for large and old files is the next step" : "")}.", priority: 50);
        }

        // Buttons come after the text, one for each action tag that appears in the steps.
        if (steps.Any(s => s.action == "clean")) AddCleanActions(req, d, excluded: exclude);
        // Quarantines exactly the files the greedy loop picked, matching the bytes in that step.
        if (steps.Any(s => s.action == "files") && filesToDelete.Count > 0)
            d.Action($"Quarantine {Fmt.Count(filesToDelete.Count, "old file")} ({Fmt.B(filesToDelete.Sum(x => x.SizeBytes))})", "storage.delete", new { paths = filesToDelete.Select(x => x.Path).ToArray(), quarantine = true }, RiskTier.Medium);
        // Clears every shader cache listed in the facts, by id. The label uses the total counted
        // above.
        if (steps.Any(s => s.action == "shaders") && f.ShaderCaches is { Length: > 0 } sc)
            d.Action($"Clear shader caches ({Fmt.B(shaderCache)})", "gaming.clearShaderCaches",
                     new { ids = sc.Select(x => x.Id).ToArray() }, RiskTier.Low);
        // Keeps the newest copy in each group and quarantines the rest.
        if (steps.Any(s => s.action == "dupes") && f.Duplicates is { TotalGroups: > 0 } dup2)
            d.Action($"Resolve duplicates, keep newest ({Fmt.B(dup2.WastedBytes)} quarantined)", "duplicates.resolve",
                     new { scanId = dup2.ScanId, keep = "newest", quarantine = true }, RiskTier.Medium);
        // With no junk analysis yet, one is offered, since the plan was missing those figures.
        if (onSystem && f.Clean is null) d.Action("Analyze junk with the cleaner", "cleaner.analyze", new { });
        // Offers a duplicate scan when there are no duplicate facts yet, as in WhyFilling.
        if (onSystem && f.Duplicates is null) AddDuplicateScan(d);
        // Only when no loaded scan covers the bound drive.
        if (!boundScan && drive is not null) d.Action($"Scan {drive.Letter}: for large and old files", "storage.scan", new { roots = new[] { Root(drive) } });
        // Generic follow-ups that stay within storage.
        d.Follow("Show me the biggest files", "What can I clean safely?", "Do I have duplicate files?");
    }

    /// <summary>
    /// Prefers the name from the category knowledge base, lowercased with "the" in front. "game"
    /// and "duplicates" have their own wording, and any other id is shown as it is.
    /// </summary>
    private static string ExcludedName(string id) => CategoryKnowledge.Find(id) is { } k
        ? "the " + k.Name.ToLowerInvariant()
        : id == "game" ? "your games" : id == "duplicates" ? "duplicates" : id;

    /// <summary>
    /// Lists files not modified within a time window. The window is taken from the question,
    /// defaulting to 365 days.
    /// </summary>
    private void OldFiles(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var window = req.E.Window ?? TimeSpan.FromDays(365);
        var cutoff = f.NowUtc - window;
        var pool = f.OldFiles ?? Array.Empty<FactFile>();
        // Biggest first, capped at the asked count or eight. Files modified exactly at the cutoff
        // count as old.
        var old = pool.Where(x => x.ModifiedUtc <= cutoff).OrderByDescending(x => x.SizeBytes).Take(req.E.Count ?? 8).ToList();
        // Falls back to the scan's largest list, with a fixed cap of eight.
        if (old.Count == 0 && f.Summary?.Largest is { Length: > 0 } all)
            old = all.Where(x => x.ModifiedUtc <= cutoff).OrderByDescending(x => x.SizeBytes).Take(8).ToList();
        // The window in words, used in every lead below.
        string windowLabel = EntityExtractor.Describe(window);

        // Without a summary, neither the age buckets nor a fair "nothing stands out" answer is
        // possible, so it asks for a scan.
        if (f.Summary is null)
        {
            var drive = PickDrive(req, system: true);
            d.Lead("I need a storage scan before I can find what you have not touched.", "Old-file hunting needs a scan first.");
            d.P("The scan records when every file was last modified, so afterwards I can list what is older than a year, two years, or any age you name.", priority: 60);
            d.Action("Scan " + (drive?.Letter ?? "C") + ": now", "storage.scan", new { roots = new[] { drive is not null ? Root(drive) : "C:" } });
            d.Follow("Show me the biggest files", "What can I clean safely?");
            return;
        }

        // Windows of 700 days or more sum only the two-year and older buckets. Shorter windows
        // also include "year". For example, 365 days counts three buckets and 730 days counts two.
        long oldBytes = (f.Summary.ByAge ?? Array.Empty<FactAge>()).Where(a => window.TotalDays >= 700
            ? a.Bucket is "twoYears" or "older" : a.Bucket is "year" or "twoYears" or "older").Sum(a => a.Bytes);

        // Bytes that old may exist while no single large file is listed; the lead says so when it
        // does.
        if (old.Count == 0)
        {
            d.Lead(oldBytes > 0 ? $"About **{Fmt.B(oldBytes)}** on the scanned drive is older than {windowLabel}, but nothing large enough stood out individually." : "Nothing older than " + windowLabel + " stands out in the last scan.",
                   "The scan shows " + (oldBytes > 0 ? "**" + Fmt.B(oldBytes) + "** older than " + windowLabel : "no notable files older than " + windowLabel) + ".");
            d.P("The Large & old files page lets you filter by age and size interactively.", priority: 40);
        }
        else
        {
            // Compares the listed files' total with the whole-scan figure, which appears only when
            // positive.
            d.Lead($"**{Fmt.Count(old.Count, "file")}** older than {windowLabel} stand out, **{Fmt.B(old.Sum(x => x.SizeBytes))}** together{(oldBytes > 0 ? " (about " + Fmt.B(oldBytes) + " in total is that old)" : "")}.",
                   $"Untouched for more than {windowLabel}: **{Fmt.B(old.Sum(x => x.SizeBytes))}** across {Fmt.Count(old.Count, "large file")}.");
            d.List(old.Select(x => $"**{x.Name}** — {Fmt.B(x.SizeBytes)}, last modified {Fmt.Ago(x.ModifiedUtc, f.NowUtc)} — {Fmt.Shorten(x.Path, 60)}"), priority: 80);
            d.ListItems.AddRange(old.Select(x => x.Path));
            d.P("Archiving moves them to another drive or a zip so they stay available; quarantining removes them with a 30-day safety net.", priority: 50);
            // A quarantine button for exactly the files listed above.
            d.Action($"Quarantine these {Fmt.Count(old.Count, "file")} ({Fmt.B(old.Sum(x => x.SizeBytes))})", "storage.delete", new { paths = old.Select(x => x.Path).ToArray(), quarantine = true }, RiskTier.Medium);
        }
        d.Follow("Should I move old files to an external drive?", "Show me the biggest files", "What can I clean safely?");
    }

    /// <summary>
    /// Advises moving cold files off the system drive. It names the emptiest other drive, quotes
    /// cold and media totals from the scan, and offers a move when both old files and a destination
    /// exist.
    /// </summary>
    private void ArchiveAdvice(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // Non-system drives, most free first. drives[0] is the destination named throughout.
        var drives = (f.Drives ?? Array.Empty<FactDrive>()).Where(x => !x.IsSystem && x.TotalBytes > 0).OrderByDescending(x => x.FreeBytes).ToList();
        var sys = f.SystemDrive;
        // Despite its name, this holds bytes from the two oldest age buckets, not a file count.
        long coldCount = (f.Summary?.ByAge ?? Array.Empty<FactAge>()).Where(a => a.Bucket is "twoYears" or "older").Sum(a => a.Bytes);
        long media = (f.Summary?.ByCategory ?? Array.Empty<FactCategoryBytes>()).Where(a => a.Category is "video" or "image" or "audio").Sum(a => a.Bytes);

        // A specific yes names both drives. Otherwise a general line is used, paired with a second
        // phrasing that quotes the cold total when there is one.
        d.Lead(drives.Count > 0 && sys is not null
                   ? $"Yes, moving cold files off **{DriveLabel(sys)}** to **{DriveLabel(drives[0])}** ({Fmt.B(drives[0].FreeBytes)} free) is the cheapest space win there is."
                   : "Archiving works when the files are cold: things you keep but rarely open.",
               coldCount > 0 ? $"You have **{Fmt.B(coldCount)}** untouched for over two years; that is the archive pile." : "Archive the cold files, keep the warm ones.");

        var advice = new List<string>
        {
            "Videos, photo libraries, finished projects and downloaded installers are the usual candidates; apps and games should stay where they are installed.",
            drives.Count > 0 ? "Move (not copy) to " + DriveLabel(drives[0]) + "; the Large & old files page can archive selected files to a folder or a zip." : "With one drive, a USB SSD or the cloud is the destination; zip archives save 10 to 40 % on documents but nothing on video.",
            "Keep a second copy of anything irreplaceable; a move is not a backup.",
        };
        // When the scan has music, pictures or video, the media total goes first in the list.
        if (media > 0) advice.Insert(0, $"Media alone is **{Fmt.B(media)}** on the scanned drive.");
        d.List(advice, priority: 70, maxItems: 2, heading: null);

        // Old files on the system drive, or any drive when the system drive is unknown, capped at
        // ten.
        var old = (f.OldFiles ?? Array.Empty<FactFile>()).Where(x => sys is null || x.Path.StartsWith(sys.Letter, StringComparison.OrdinalIgnoreCase)).Take(10).ToList();
        // No button on a one-drive PC, since there is nowhere on the machine to move to.
        if (old.Count > 0 && drives.Count > 0)
            d.Action($"Move {Fmt.Count(old.Count, "old file")} ({Fmt.B(old.Sum(x => x.SizeBytes))}) to {drives[0].Letter}:\\Archive", "storage.archive",
                     new { paths = old.Select(x => x.Path).ToArray(), destination = drives[0].Letter + ":\\Archive", mode = "move" }, RiskTier.Medium);
        // Without a summary the advice stays general, and a scan of the system drive is offered.
        if (f.Summary is null)
        {
            d.P("A storage scan tells me exactly which old files are worth moving.", priority: 50);
            d.Action("Scan the system drive", "storage.scan", new { roots = new[] { sys is not null ? Root(sys) : "C:" } });
        }
        d.Follow("Which files have I not touched in a year?", "Show me the biggest files", "How should I back up my files?");
    }

    /// <summary>
    /// Describes the loaded scan, if any, then offers to scan the picked drive plus up to two
    /// others.
    /// </summary>
    private void Scan(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // If every asked letter is missing, the drive-space answer replaces this one.
        if (OnlyMissingDrives(req, d)) return;
        var drive = PickDrive(req, system: true);
        var s = f.Summary;
        if (s is not null)
        {
            // How old counts as stale is decided by IsStale. The paragraph below follows its
            // verdict.
            bool stale = IsStale(s.StartedUtc, f.NowUtc);
            d.Lead($"The last scan ({string.Join(", ", s.Roots ?? Array.Empty<string>())}) ran **{Fmt.Ago(s.StartedUtc, f.NowUtc)}**: {Fmt.N(s.FileCount)} files, {Fmt.B(s.TotalBytes)}.",
                   $"A scan from {Fmt.Ago(s.StartedUtc, f.NowUtc)} is loaded: {Fmt.B(s.TotalBytes)} in {Fmt.N(s.FileCount)} files.");
            d.P(stale ? "That is old enough that the numbers may have moved; a fresh scan takes a minute or two on an SSD." : "That is recent enough to answer size questions from.", priority: 60);
        }
        else d.Lead("No scan is loaded yet.", "There is no storage scan to read from right now.");

        // Says the scan only reads files, before the button invites running it.
        d.P("A scan reads every file on the drive once (nothing is changed) and builds the treemap on the " + RouteLink("space analyzer", "analyzer") + ".", priority: 50);
        // The drive's root when one was picked, otherwise "C:". Trailing backslashes are removed
        // for the label only.
        string root = drive is not null ? Root(drive) : "C:";
        d.Action("Scan " + root.TrimEnd('\\') + " now", "storage.scan", new { roots = new[] { root } });
        // Adds at most two other drives, so the button list stays short.
        foreach (var other in (f.Drives ?? Array.Empty<FactDrive>()).Where(x => drive is null || x.Letter != drive.Letter).Take(2))
            d.Action("Scan " + other.Letter + ": instead", "storage.scan", new { roots = new[] { Root(other) } });
        // Follow-ups for after the scan, when these questions can be answered from data.
        d.Follow("Why is my drive filling up?", "Show me the biggest files", "What can I clean safely?");
    }

    // Asks about removing things, or about updates that fail for lack of space.
    private static readonly Regex RemoveOrUpdate = new Regex(
        @"\b(?:remove|uninstall|delete|get rid of|what to (?:remove|delete)|won'?t update|will not update|wont update|update(?:s)? (?:won'?t|will not|can'?t|cannot|fail|fails|failed|stuck)|windows update|need(?:s)? (?:space|room) (?:to|for) update)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
