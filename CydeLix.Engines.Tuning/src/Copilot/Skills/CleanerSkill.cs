/*
 * Answers cleaner questions by turning a request's intent id, extracted entities and machine facts
 * into a Draft reply made of lead sentences, paragraphs, lists, suggested actions and follow-up
 * questions. AnswerAsync dispatches on the intent id to one of six builders, and any cleaner
 * intent it does not list falls to the what-can-I-clean summary. Every builder reads the same
 * request facts: the last junk analysis, shader cache sizes, audit log, reports, undo entries and
 * vault contents. Named categories are looked up in CategoryKnowledge by key and matched to
 * analysis results by id prefix. IsSafeToDelete hands off to Run for commands and to FolderVerdict
 * for folders, and every execute action built here reuses the analysis id with quarantine set.
 */
using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot.Knowledge;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>Cleaner questions: what is safe, what a category holds, what is never touched, the user's last clean, and running a clean.</summary>
public sealed class CleanerSkill : SkillBase
{
    /// <summary>An answer that is only a confirmation or a change of subject (not the user's real ask): "just the caches", "only temp files", "actually, what about the logs".</summary>
    private static readonly Regex Statement = new(
        @"^\s*(?:no|nope|nah|actually|wait|hmm|ok|okay|just|only|i (?:only|just) (?:want|need|mean|meant)|i want|i need|i would like|please)\b(?!.*\b(?:will you|would you|do you|does it|will it|ever|is it|can i|should i|what|which|why|how)\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>A worry about harm or a fault count, about the LAST clean: "do I have 98 failures?", "did it break my files?".</summary>
    private static readonly Regex Worried = new(
        @"\b(?:failures?|failed|errors?|skipped|in red|red|warning|triangle|did i break|broke|broken|damage|damaged|my files (?:ok|okay|safe|still there)|files ok|intact|mess)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Claims every intent id that starts with "cleaner.", compared case-sensitively. Ids that
    /// AnswerAsync does not name explicitly still land here and get the general summary.
    /// </summary>
    public override bool Handles(string intentId) => intentId.StartsWith("cleaner.", StringComparison.Ordinal);

    /// <summary>
    /// All of the work is synchronous. The filled Draft is returned as an already-completed task,
    /// so callers can await it like any other skill.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        switch (req.Ask.IntentId)
        {
            case "cleaner.explainCategory":
                ExplainCategory(req, d);
                break;
            case "cleaner.isSafeToDelete":
                IsSafeToDelete(req, d);
                break;
            case "cleaner.scope":
                Scope(req, d);
                break;
            case "cleaner.lastClean":
                LastClean(req, d);
                break;
            case "cleaner.run":
                Run(req, d);
                break;
            // Any other "cleaner." id gets the general what-can-I-clean answer rather than an
            // empty draft.
            default:
                WhatCanIClean(req, d);
                break;
        }
        return Task.FromResult(d);
    }

    /// <summary>Risk tier as the user hears it (no code jargon).</summary>
    internal static string TierWord(string tier) => tier?.ToLowerInvariant() switch
    {
        "safe" => "safe",
        "low" => "low risk",
        "medium" => "medium risk",
        "high" => "high risk",
        _ => tier ?? "unrated"
    };

    /// <summary>
    /// Builds the general summary. With no analysis it explains the analysis and offers to run it,
    /// with a shader-cache teaser when those caches are large. With an analysis it totals the safe
    /// tiers, lists the biggest, and notes the Recycle Bin, shader caches and riskier leftovers.
    /// Duplicate, recommendation and clean actions are added in both cases.
    /// </summary>
    private void WhatCanIClean(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var r = f.Clean;
        // Sums every reported shader cache. A null list counts as 0 bytes, so the threshold checks
        // below simply stay false.
        var shaders = f.ShaderCaches?.Sum(x => x.Bytes) ?? 0L;
        // Low space can only be reported when a system drive is known. The flag changes only the
        // wording of the shader note at the end.
        bool lowSpace = f.SystemDrive is { } drive && Fmt.IsLowOnSpace(drive);
        // A result with no categories is treated the same as no analysis at all.
        if (r?.Categories is null || r.Categories.Length == 0)
        {
            // The shader teaser needs more than 104,857,600 bytes (100 × 1,048,576, i.e. 100 MiB).
            // Anything below that gets the plain no-analysis wording.
            if (shaders > 104_857_600L)
            {
                // Picks the largest fraction the shader total reaches of the drive's free space.
                // For example, with 20 GB free and 8 GB of shaders: 8 is not at least 10 but is at
                // least 6.67, so the clause says "a third". The clause is empty unless free space
                // is known and positive.
                var shaderShare = f.SystemDrive is { FreeBytes: > 0 } boot
                    ? $", {(shaders >= boot.FreeBytes / 2 ? "half" : shaders >= boot.FreeBytes / 3 ? "a third" : shaders >= boot.FreeBytes / 5 ? "a fifth" : "a slice")} of what is free on {boot.Letter}:"
                    : "";
                d.Lead($"I have not run the junk analysis yet (about a minute, removes nothing), but one thing I can already see: **game shader files take {Fmt.B(shaders)}**{shaderShare}, and they are safe to clear; games rebuild them, so the first start of each game is a little slower.",
                       $"No junk analysis yet, but **{Fmt.B(shaders)}** of shader caches (files games keep to start faster) is already measurable and safe to clear{shaderShare}.");
                d.P("The analysis itself looks at Windows temp folders, browser and app caches (a cache is a folder of temporary copies a program keeps so it opens faster next time), update leftovers, logs, crash reports and the Recycle Bin, and sorts them by risk. Press Analyze junk below and I will list exactly what is safe, with sizes.", 70);
            }
            else
            {
                d.Lead("I have not measured your junk yet: press **Analyze junk** below (about a minute, it only looks) and I will list exactly what is safe to remove, with sizes.",
                       "No junk analysis has run yet, so no exact numbers from me; the analysis takes about a minute and removes nothing.");
                d.P("It looks at Windows temp folders, browser and app caches (a cache is a folder of temporary copies a program keeps so it opens faster next time), update leftovers, logs, crash reports and the Recycle Bin. The safe tier is what programs rebuild on their own.", 70);
            }
            // Shared by both no-analysis wordings, so the vault and own-files promise appears
            // whether or not shaders were mentioned.
            d.P("Everything it removes goes to the vault first (where removed files wait 30 days before they are gone), so a wrong guess is reversible, and it never touches Documents, Pictures, Desktop or your own files.", 50);
            // Creates the analyze action and passes it straight to Promote. It is the one concrete
            // next step when nothing has been measured.
            d.Promote(d.Action("Analyze junk with the cleaner", "cleaner.analyze", new { }, RiskTier.Safe));
        }
        else
        {
            // The user's exclusions are passed into both SafeJunk and ShaderJunk, so anything the
            // user ruled out changes the totals that are quoted.
            var excluded = req.E.Excluded;
            var (safeBytes, safeCats) = SafeJunk(r, excluded);
            var inSafeSetShaders = ShaderJunk(r, excluded).Sum(x => x.Bytes);
            // Collects categories with bytes that are not in a safe tier, case-insensitively,
            // largest first. Each entry has Bytes above 0, so a positive looksLeft guarantees that
            // worthALook[0] exists when it is read below.
            var worthALook = r.Categories.Where(x => x.Bytes > 0 && !SafeTiers.Contains(x.RiskTier, StringComparer.OrdinalIgnoreCase)).OrderByDescending(x => x.Bytes).ToList();
            var looksLeft = worthALook.Sum(x => x.Bytes);

            // The Recycle Bin share counts only safe categories whose id starts with "recyclebin".
            // It is used only for the permanence warning.
            var bin = safeCats.Where(c => c.Id.StartsWith("recyclebin", StringComparison.OrdinalIgnoreCase)).Sum(c => c.Bytes);
            d.Lead(
                $"**{Fmt.B(safeBytes)}** is safe to clean right now, out of **{Fmt.B(r.TotalBytes)}** found {Fmt.Ago(r.CompletedUtc, f.NowUtc)}.",
                $"The analysis from {Fmt.Ago(r.CompletedUtc, f.NowUtc)} found **{Fmt.B(r.TotalBytes)}**; **{Fmt.B(safeBytes)}** of it is in the safe and low-risk tiers.",
                $"Safe to remove: **{Fmt.B(safeBytes)}** of the {Fmt.B(r.TotalBytes)} the cleaner found.");
            // At most six safe categories are shown, largest first. The same names are appended to
            // ListItems so the listed entries and the item list agree.
            var top = safeCats.OrderByDescending(x => x.Bytes).Take(6).ToList();
            // Each line adds "needs administrator" only when the category requires elevation and
            // the session is not elevated. A skip reason is appended whenever the analysis gave
            // one.
            d.List(top.Select(cat =>
                $"**{cat.Name}** — {Fmt.B(cat.Bytes)}, {Fmt.Count(cat.Count, "item")}, {TierWord(cat.RiskTier)}" +
                (cat.RequiresElevation && !req.IsElevated ? ", needs administrator" : "") +
                (cat.SkippedReason is { } why ? " — " + why : "")), 80, 3);
            d.ListItems.AddRange(top.Select(c => c.Name));

            // The bin is called out separately because emptying it cannot be routed through the
            // vault.
            if (bin > 0) d.P(Fmt.B(bin) + " of that is the Recycle Bin, which cannot go to the vault: emptying it is permanent, so glance through it first.", 70);
            // Reports the shader cache bytes that ShaderJunk finds in the analysis, after
            // exclusions, as their own paragraph with the rebuild cost spelled out.
            if (inSafeSetShaders > 0) d.P("Kept out of that total on purpose: **" + Fmt.B(inSafeSetShaders) + "** of shader caches (files games keep so they start faster). Clearing them is safe and they rebuild, at the cost of a slower, stuttery first launch per game; it has its own chip below.", 68);
            // Names up to three of the riskier categories, lowercased, and describes them with the
            // tier word of the largest one.
            if (looksLeft > 0) d.P($"Another **{Fmt.B(looksLeft)}** ({SafetySkill.JoinAnd(worthALook.Take(3).Select(x => x.Name.ToLowerInvariant()))}) is {TierWord(worthALook[0].RiskTier)}: worth a look by hand before cleaning, so it is not in the safe total.", 65);
            if (safeCats.Count > 0) d.P("Safe tiers are caches and temp files that apps rebuild; they go to the vault, not the bin, so nothing is lost if an app complains. Documents, Pictures, Desktop and your own files are never on the list.", 45);
        }

        // The duplicate total comes from separate duplicate facts, so it appears whether or not a
        // junk analysis exists.
        if (f.Duplicates is { WastedBytes: > 0 } dup)
            d.P($"Duplicates are another **{Fmt.B(dup.WastedBytes)}** ({Fmt.Count(dup.TotalGroups, "group")}); the duplicate finder keeps one copy of each.", 55);
        // Adds a shader note only when an analysis exists, shaders exceed the 100 MiB threshold,
        // and no analysed category id starts with "gaming.shadercache". The low-space clause only
        // changes the wording.
        if (r is not null && shaders > 104_857_600L && !(r.Categories ?? []).Any(c => c.Id.StartsWith("gaming.shadercache", StringComparison.OrdinalIgnoreCase)))
            d.P($"Shader caches take another {Fmt.B(shaders)} (files games keep so they start faster); clearing them is safe{(lowSpace ? " and worth it while space is tight" : "")}, but the first launch of each game afterwards is slower while they rebuild.", 35);

        // Adds the action of at most one recommendation in the "space" category. A Dismissed value
        // of null counts as not dismissed.
        foreach (var rec in (f.Recommendations ?? []).Where(x => x.Dismissed != true && x.Category == "space").Take(1))
            d.Add(rec.Action);
        // Clean actions honour the same exclusions that shaped the totals above.
        AddCleanActions(req, d, planFirst: true, excluded: req.E.Excluded);
        // The duplicate scan is offered only when there are no duplicate facts at all. A finished
        // scan with zero waste offers nothing.
        if (f.Duplicates is null) AddDuplicateScan(d, scanFirst: false);
        // The third follow-up depends on whether an analysis exists: a question about photos
        // before one, the last clean after.
        d.Follow("Why is my drive filling up?", "Do I have duplicate files?",
                 r is null ? "Does the cleaner touch my photos?" : "What did the last clean remove?");
    }

    /// <summary>
    /// Answers "does it touch X?" questions. A question about other user accounts is checked first,
    /// then developer folders or caches, then a general yes-or-no about the named folders and
    /// categories. Each of the first two returns early.
    /// </summary>
    private void Scope(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // Never-touched phrases come from the entity extractor and are used verbatim in the
        // wording below.
        var never = req.E.NeverTouched.ToList();
        // System folders are dropped from the user-folder list, so they never appear in the "never
        // touches" sentence or the plural and Downloads checks.
        var folders = req.E.Folders.Where(x => x is not ("AppData" or "WindowsApps" or "Program Files")).ToList();
        // Named category keys are mapped to knowledge entries. Unknown keys are dropped and
        // repeats removed, so every entry in cats is non-null and distinct.
        var cats = req.E.Categories.Select(CategoryKnowledge.Find).Where(x => x is not null).Distinct().ToList()!;
        var q = req.Normalized();
        // The developer branch is taken when a never-touched phrase mentions package or container
        // terms, or when the apps.dev.caches category was named.
        var developerZone = never.Any(n => n.Contains("node_modules") || n.Contains("NuGet") || n.Contains("source code") || n.Contains("virtual") || n.Contains("Docker"))
                            || cats.Any(c => c.Key == "apps.dev.caches");
        // Builds a readable folder list. Pictures is rendered as "photos (Pictures)" only when the
        // question itself says "photo". The value is null when no folder was named.
        var folderWords = folders.Count > 0
            ? SafetySkill.JoinAnd(folders.Select(x => x == "Pictures" && q.Contains("photo") ? "photos (Pictures)" : x))
            : null;

        // Catches questions about other accounts, for example "will it clean other users" matching
        // "other users". A literal C:\Users\ path also counts. This is checked before the
        // developer test, so it wins when both apply.
        if (Regex.IsMatch(q, @"(?:other|another|all|every|second|my (?:wife|husband|kids|son|daughter|partner|mom|dad|parents)) (?:user|users|account|accounts|profile|profiles|people|person|login|logins)|\buser accounts?\b|\ball accounts\b|\bc:\\users\\"))
        {
            d.Lead("**No, only the signed-in account plus machine-wide junk** (Windows temp, update leftovers, the Recycle Bin, shader caches). Other users' folders, including C:\\Users\\Public, are off limits: their caches and temp files are theirs, and cleaning them from here could pull files out from under a program they have open.",
                   "The cleaner stays inside the account that is signed in, plus the machine-wide junk every account shares; other users' folders are never touched.");
            d.P("If their junk matters, sign in as each of them once and run the cleaner there; it takes a minute per account, and everything it removes waits in that account's vault for 30 days.", 60);
            d.Follow("What can I clean safely?", "Is CydeLix safe to use?", "What is in the vault?");
            return;
        }

        // The developer answer is a firm no that lists the exact cache paths that can be removed.
        if (developerZone)
        {
            // Keeps only the developer-related never-touched phrases, so the lead names exactly
            // what the user asked about.
            var zone = never.Where(n => n.Contains("node_modules") || n.Contains("NuGet") || n.Contains("source code") || n.Contains("virtual") || n.Contains("Docker") || n.Contains("virtual disk")).ToList();
            // The null-forgiving operator means the knowledge base must contain an apps.dev.caches
            // entry. If it is missing, the lines that read dev fail.
            var dev = CategoryKnowledge.Find("apps.dev.caches")!;
            // The verb agrees with the zone list. It says "is" only for a single phrase with no "
            // and " that does not end in "s". For example, "Docker images" ends in "s" and gets
            // "are".
            d.Lead(
                $"**No.** {(zone.Count > 0 ? "Your " + SafetySkill.JoinAnd(zone) : "node_modules folders inside your projects and the NuGet global packages folder (~/.nuget/packages)")} {(zone.Count == 1 && !zone[0].Contains(" and ") && !zone[0].EndsWith("s") ? "is" : "are")} never touched. The only developer paths the cleaner can remove are download caches, and only when you tick the **{dev.Name}** category ({TierWord(dev.Risk)}; pre-selected only at the {dev.TierNote} safety tier).",
                $"No: {dev.NeverTouches}: none of that is on the list. What the cleaner can remove is the package download caches, as a {TierWord(dev.Risk)} category you tick yourself.");
            // Marked mustKeep so the exact path list is not dropped when the draft is trimmed.
            d.P($"Those paths, exactly: {string.Join(", ", dev.Paths)} ({dev.AgeNote}).", 85, mustKeep: true);
            if (f.Clean?.Categories is { } all)
            {
                // Measured bytes are summed over every analysed category whose id starts with the
                // developer prefix. Nothing is said when the sum is zero.
                var devCats = all.Where(c => c.Id.StartsWith(dev.IdPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
                if (devCats.Count > 0)
                {
                    if (devCats.Sum(c => c.Bytes) > 0)
                        d.P($"On this PC the last analysis measured **{Fmt.B(devCats.Sum(c => c.Bytes))}** across those caches ({Fmt.Count(devCats.Sum(c => c.Count), "file")}).", 70);
                }
            }
            // Any other categories named in the same question are confirmed as being on the list,
            // with their tier.
            if (cats.Any(c => c.Key != "apps.dev.caches"))
                d.P("Other categories you named: " + SafetySkill.JoinAnd(cats.Where(c => c.Key != "apps.dev.caches").Select(c => $"**{c.Name}** ({TierWord(c.Risk)}) is on the list")) + ".", 60);
            d.P("Everything the cleaner removes waits in the vault for 30 days first, so even a tick you regret can be undone.", 40);
            d.Source("Cleaner catalog");
            d.P(RouteLink("Open the Cleaner", "cleaner") + " to see every category with its paths and tick boxes.", 30);
            d.Follow("What can I clean safely?", "What is in the developer package caches category?", "How do I free 10 GB without touching the shader cache?");
            return;
        }

        // The short variant names the asked-about folders, or else the never-touched phrases, or
        // else falls back to "your own files".
        var natural = folderWords ?? (never.Count > 0 ? SafetySkill.JoinAnd(never) : "your own files");
        // These three keys are left out of the "on the list" paragraph even when they were named.
        var extra = cats.Where(c => c.Key is not ("browser.history" or "windows.prefetch" or "pagefile")).ToList();
        d.SuppressSources = true;
        // The standard user folders not already named are added, so the never-touches sentence
        // always covers all four.
        var others = new[] { "Documents", "Pictures", "Desktop", "Downloads" }.Where(x => !folders.Contains(x)).ToList();
        // Joins the named folders first, then the remaining standard folders, then never-touched
        // phrases only when no folder was named. Nulls are dropped. For example, Pictures named
        // with "photo" in the question gives "photos (Pictures), Documents, Desktop, Downloads".
        var otherText = string.Join(", ", new[] { folderWords }.Concat(others).Concat(never.Where(_ => folderWords is null)).Where(x => x is not null));
        // Decides between them/it and are/is. It is plural when the text joins several items,
        // starts with a plural noun such as "photos", or ends in "files".
        var plural = natural.Contains(" and ") || Regex.IsMatch(natural, @"^(?:photos|pictures|documents|files|downloads|saves|passwords|bookmarks|cookies|programs|games)\b", RegexOptions.IgnoreCase) || natural.EndsWith("files");
        // A "does it leave X alone" question gets "Yes", unless it also asks about deleting or
        // removing with a question mark. "Does it keep my photos safe?" gives "Yes, it leaves them
        // alone", while "does it delete my photos?" gives "No".
        var yesNo = Regex.IsMatch(q, @"\b(?:leave|leaves|keep|keeps|left)\b.*\b(?:alone|untouched|as they are|as it is|safe|in place)\b|\b(?:are|is) (?:they|it|those|my \w+) (?:safe|untouched|left alone)\b", RegexOptions.IgnoreCase)
                    && !Regex.IsMatch(q, @"\b(?:delete|deletes|remove|removes|erase|touch|touches|wipe|lose)\b.*\?", RegexOptions.IgnoreCase);
        var lead = yesNo
            ? "**Yes, it leaves " + (plural ? "them" : "it") + " alone.**"
            : "**No.**";
        d.Lead(lead + " The cleaner never touches " + otherText + " or anything you made yourself. It only removes temporary files that programs rebuild (caches, temp files, logs, leftover installers you already ran), and everything it removes waits in the vault for 30 days, so a wrong pick comes straight back.",
               $"{(yesNo ? "Yes" : "No")}: {natural} {(plural ? "are" : "is")} never on its list. It deals in temporary files programs rebuild, and the vault keeps even those for 30 days.");
        // Downloads gets its own caveat because the Leftover installers category can reach into
        // it.
        if (folders.Contains("Downloads"))
            d.P("The one nuance for Downloads: the **Leftover installers** category (medium risk, unticked by default) can list setup files there that are older than 30 days; nothing else in Downloads is ever touched.", 70);
        if (extra.Count > 0)
            d.P("What you named that is on the list: " + SafetySkill.JoinAnd(extra.Select(c => $"**{c.Name}** ({TierWord(c.Risk)}: {c.SafeAnswer.TrimEnd('.').ToLowerInvariant()})")) + ".", 65);
        // Only added when the question mentions pressing or clicking something.
        if (Regex.IsMatch(q, @"\b(?:button|press|click|hit|tap)\b"))
            d.P("Pressing Clean removes only the ticked categories after you confirm; Analyze and Scan only look.", 55);
        d.Source("Cleaner catalog");
        d.Follow("What can I clean safely?", "Is CydeLix safe to use?", "What is in the vault?");
    }

    /// <summary>
    /// Uppercases the first character with invariant culture. An empty string is returned unchanged
    /// instead of indexing s[0].
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Explains one category. It uses the named category or the one last discussed, shows its tier,
    /// measured size, paths and exclusions, and offers a clean or an analysis. With no known
    /// category it asks which one and lists a few choices.
    /// </summary>
    private void ExplainCategory(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // The first named category wins. Otherwise the conversation's last category is used, so
        // "what is in it?" can refer back.
        var named = req.E.Categories.FirstOrDefault() ?? req.Context?.LastCategory;
        var info = named is null ? null : CategoryKnowledge.Find(named);
        if (info is null)
        {
            d.Lead("Tell me which category you mean and I will explain what is in it.",
                   "Which category? I can explain any of them.");
            // Lists up to eight known categories with tier words. When none are known, a single
            // fixed sentence of examples takes their place.
            d.List((f.Categories ?? [])
                .Take(8)
                .Select(c => "**" + c.Name + "** — " + TierWord(c.RiskTier))
                .DefaultIfEmpty("browser caches, temp files, thumbnails, logs, crash dumps, update leftovers, installers, shader caches, the Recycle Bin"), maxChars: 60, maxItems: 2);
            d.Quick("Browser cache", "what is the browser cache category?").Quick("Temp files", "what are temporary files?").Quick("Windows.old", "what is Windows.old?").Quick("Shader cache", "what is the shader cache?");
            d.Follow("What can I clean safely?", "Is it safe to delete temp files?");
            return;
        }

        // Analysis results are matched to the knowledge entry by id prefix, so one entry can cover
        // several analysed sub-categories.
        var results = f.Clean?.Categories?.Where(c => c.Id.StartsWith(info.IdPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
        var bytes = results?.Sum(c => c.Bytes) ?? 0L;
        var live = f.Categories?.FirstOrDefault(c => c.Id.StartsWith(info.IdPrefix, StringComparison.OrdinalIgnoreCase));
        // The live description replaces the catalog text only when it is longer than 40 characters
        // and the catalog entry has no paths to show.
        var what = live?.Description is { Length: > 40 } d2 && info.Paths.Length == 0 ? d2 : info.What;
        d.Lead($"**{info.Name}**: " + what,
               what + " That is the **" + info.Name + "** category.");
        // The tier note sentence appears only when the entry names a tier at which it is
        // pre-selected.
        d.P($"Risk: **{TierWord(info.Risk)}**. {info.WhyRisk}" + (!string.IsNullOrEmpty(info.TierNote) ? " It is only pre-selected at the " + info.TierNote + " safety tier; at Balanced you tick it yourself." : ""), 80);
        // "Found nothing" is said only when an analysis exists. With no analysis the size is
        // simply not mentioned.
        if (bytes > 0) d.P($"On this PC the last analysis found **{Fmt.B(bytes)}** in it ({Fmt.Count(results!.Sum(c => c.Count), "item")}).", 85);
        else if (f.Clean is not null) d.P("The last analysis found nothing there right now.", 60);
        // Detects a request for locations, such as "which folders does it cover" or any question
        // containing "exactly" or "in it".
        var wantsPaths = Regex.IsMatch(req.Normalized(), @"\b(?:list|which|what|where|exactly)\b.*\b(?:folders?|paths?|directories|locations?|in it)\b|\bin it\b|\bexactly\b");
        // Paths are shown when asked for, and always for the developer caches. They are marked
        // mustKeep only when the user asked.
        if (info.Paths.Length > 0 && (wantsPaths || info.Key == "apps.dev.caches"))
            d.P("Folders it covers: " + string.Join(", ", info.Paths) + (info.AgeNote is { Length: > 0 } age ? " (" + age + ")" : "") + ".", 83, mustKeep: wantsPaths);
        if (info.NeverTouches is { Length: > 0 } never) d.P("Not touched, ever: " + never + ".", 78);
        if (info.WhatHappens.Length > 0) d.P(info.WhatHappens, 55);
        if (live?.RequiresElevation == true && !req.IsElevated) d.P("Cleaning it needs administrator rights.", 50);
        // A one-click clean is offered only for safe or low entries with measured bytes.
        // needsAdmin is passed as true or null rather than false. With no analysis, an analyze
        // action is offered instead.
        if (bytes > 0 && results is not null && f.Clean is not null && info.Risk is "safe" or "low")
            d.Action($"Clean {info.Name} ({Fmt.B(bytes)}, quarantined)", "cleaner.execute",
                     new { analysisId = f.Clean.AnalysisId, selection = new { categoryIds = results.Select(c => c.Id).ToArray() }, options = new { quarantine = true } },
                     RiskTier.Safe,
                     needsAdmin: live?.RequiresElevation == true && !req.IsElevated ? true : null);
        else if (f.Clean is null) d.Action("Analyze junk with the cleaner", "cleaner.analyze", new { }, RiskTier.Safe);
        // The Cleaner link is the fallback when no action was added, for example a medium-risk
        // category that has measured bytes.
        if (d.Actions.Count == 0) d.P(RouteLink("Open it in the Cleaner", "cleaner") + " to see each folder with its size and tick it yourself.", 45);
        d.Source("Cleaner catalog");
        d.Follow("Is it safe to delete " + info.Name.ToLowerInvariant() + "?", "What can I clean safely?", "What did the last clean remove?");
    }

    /// <summary>
    /// Gives a safety verdict. A known category gets a tiered yes or no with its size and a clean
    /// or analyze action. A bare folder goes to FolderVerdict. Otherwise it gives the general rule
    /// with the current safe total.
    /// </summary>
    private void IsSafeToDelete(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var named = req.E.Categories.FirstOrDefault() ?? (req.E.Folders.Count == 0 ? req.Context?.LastCategory : null);
        var folder = req.E.Folders.FirstOrDefault();
        var info = named is null ? null : CategoryKnowledge.Find(named);
        // A command about a known category that is not a yes/no question, such as "clear the
        // browser cache", is answered by Run instead.
        if (info is not null && req.Ask.IsImperative && !req.Ask.IsYesNo) { Run(req, d); return; }
        if (info is not null)
        {
            var results = f.Clean?.Categories?.Where(c => c.Id.StartsWith(info.IdPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
            var bytes = results?.Sum(c => c.Bytes) ?? 0L;
            // Treats a reply like "just the caches" as a narrowing of scope and acknowledges it
            // rather than giving a verdict. The regex refuses any text that also contains a
            // question word later on.
            if (!req.Ask.IsYesNo && Statement.IsMatch(req.Normalized()))
            {
                d.Lead($"Understood: only **{info.Name.ToLowerInvariant()}**{(bytes > 0 ? ", which is **" + Fmt.B(bytes) + "** on this PC right now" : "")}. {info.SafeAnswer}",
                       "Just " + info.Name.ToLowerInvariant() + ", then. " + info.SafeAnswer);
            }
            else
            {
                // Maps the catalog risk to a short verdict. Any unrecognised tier gets "It
                // depends."
                var lead = info.Risk switch
                {
                    "safe" => "**Yes, safe.**",
                    "low" => "**Yes, with a small caveat.**",
                    "medium" => "**Usually, but look first.**",
                    "high" => "**Only if you are sure.**",
                    _ => "**It depends.**"
                };
                // The second variant strips the asterisks from the verdict. For example, "**Yes,
                // safe.**" becomes "yes, safe." after the answer.
                d.Lead(lead + " " + info.SafeAnswer,
                       info.SafeAnswer + " In short: " + lead.Trim('*').ToLowerInvariant());
                if (bytes > 0)
                    d.P("On this PC that is **" + Fmt.B(bytes) + "** right now.", 80);
            }
            d.P(info.WhatHappens, 70);
            d.P("Whatever the cleaner removes goes to the vault first, so you get 30 days to change your mind.", 40);
            // Unlike ExplainCategory, medium risk may also get a clean action here, tagged Safe
            // only for safe entries and Low otherwise. When nothing is measured or no analysis
            // exists, an analyze action is offered instead, limited to the live category ids under
            // the prefix. High risk with bytes gets no action.
            if (bytes > 0 && results is not null && f.Clean is not null && info.Risk is "safe" or "low" or "medium")
                d.Promote(d.Action($"Clean {info.Name.ToLowerInvariant()} ({Fmt.B(bytes)}, quarantined)", "cleaner.execute",
                    new { analysisId = f.Clean.AnalysisId, selection = new { categoryIds = results.Select(c => c.Id).ToArray() }, options = new { quarantine = true } },
                    info.Risk == "safe" ? RiskTier.Safe : RiskTier.Low));
            else if (f.Clean is null || bytes == 0)
                d.Action(f.Clean is null ? "Analyze junk with the cleaner" : "Analyze " + info.Name.ToLowerInvariant() + " again", "cleaner.analyze",
                         new { categoryIds = f.Categories?.Where(c => c.Id.StartsWith(info.IdPrefix, StringComparison.OrdinalIgnoreCase)).Select(c => c.Id).ToArray() }, RiskTier.Safe);
            d.Source("Cleaner catalog");
            d.Follow("What can I clean safely?", "What is in the " + info.Name.ToLowerInvariant() + " category?", "Can I undo a clean?");
            return;
        }

        if (folder is not null)
        {
            FolderVerdict(req, d, folder);
            return;
        }

        // This general total is computed without the user's exclusions. It is only quoted when an
        // analysis exists.
        var (safeBytes, _) = SafeJunk(f.Clean);
        if (f.Clean is null)
            d.Lead("The rule of thumb is below, but the useful answer needs numbers: press **Analyze junk** (about a minute, it only looks) and I will list exactly what is safe on this PC, with sizes.",
                   "The short rule: caches and temp files yes, anything you made no. An analysis turns that into a list with sizes.");
        else
            d.Lead("The short rule: caches and temp files yes, anything you made no. On this PC the last analysis found **" + Fmt.B(safeBytes) + "** that is safe right now.",
                   "Caches and temp files go; your own files stay. The numbers are below.");
        // A fixed three-tier rule of thumb, shown whether or not numbers are available.
        d.List(new[]
        {
            "**Safe**: browser and app caches, temp files, thumbnails, logs, crash reports, the Recycle Bin. Programs rebuild them.",
            "**Look first**: old installers, leftovers of uninstalled programs, shader caches (files games keep to start faster; games rebuild them), a previous Windows installation (you lose the option to roll back).",
            "**Never**: anything in Documents, Pictures, Desktop or Downloads, installed programs, or Windows' own folders."
        }, maxChars: 80, maxItems: 3);
        d.P("Name the thing and I will give you a straight answer; everything the cleaner removes waits in the vault for 30 days anyway, so a wrong pick comes straight back.", 50);
        // Clean actions are added last, after the rule and the vault reassurance.
        AddCleanActions(req, d, planFirst: true);
        d.Quick("Temp files", "is it safe to delete temp files?").Quick("Windows.old", "is it safe to delete Windows.old?").Quick("Browser cache", "is it safe to clear the browser cache?").Quick("Downloads", "can I delete everything in Downloads?");
        d.Follow("Show me the biggest files", "Does the cleaner touch my photos?", "What is in the vault?");
    }

    /// <summary>"Can I delete my Downloads?": a verdict on the folder, naming the installers and disk images in it and offering to quarantine them.</summary>
    private void FolderVerdict(SkillRequest req, Draft d, string folder)
    {
        // Delivers the verdict for a named folder. Downloads with scan data gets a list of
        // installers and disk images and a quarantine action. Every other case gets a fixed
        // verdict per folder and, if the folder was not scanned, a scan action.
        var f = req.Facts;
        // The scanned folder node is used only when it has content and its path ends with the
        // asked-for folder name.
        var folderNode = f.Folder is { SizeBytes: > 0 } n && n.Path.EndsWith(folder, StringComparison.OrdinalIgnoreCase) ? n : null;
        // Collects large files under a path segment named after the folder that look like
        // installers, disk images or archives by category or extension. A plain .exe counts only
        // in Downloads.
        var installers = (f.LargeFiles ?? f.Summary?.Largest ?? [])
            .Where(x => x.Path.Contains("\\" + folder + "\\", StringComparison.OrdinalIgnoreCase)
                        && (x.Category is "installer" or "disk" or "archive" || x.Name.EndsWith(".iso", StringComparison.OrdinalIgnoreCase)
                            || x.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) || (x.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && folder == "Downloads")))
            .ToList();
        // Adds direct file children ending in .iso, .msi or .exe that are not already listed,
        // compared case-insensitively by path. An .iso is tagged "disk" and the rest "installer".
        // A missing modified time becomes DateTime.MinValue.
        foreach (var c in folderNode?.Children.Where(c => c.Kind == "file") ?? Array.Empty<FactNode>())
            if (c.Name.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) || c.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                || c.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                if (!installers.Any(r => r.Path.Equals(c.Path, StringComparison.OrdinalIgnoreCase)))
                    installers.Add(new FactFile(c.Path, c.Name, c.SizeBytes, c.ModifiedUtc ?? DateTime.MinValue,
                        c.Name.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) ? "disk" : "installer"));
        // Largest first, so the three files named in the lead are the biggest ones.
        installers = installers.OrderByDescending(x => x.SizeBytes).ToList();
        // The detailed Downloads answer needs either a scanned node or at least one installer.
        // Otherwise Downloads falls to the fixed verdict table below.
        if (folder == "Downloads" && (folderNode is not null || installers.Count > 0))
        {
            var inst = installers.Sum(x => x.SizeBytes);
            d.Lead(
                installers.Count > 0
                    ? $"**Not everything, but the installers and disk images can go**: {SafetySkill.JoinAnd(installers.Take(3).Select(x => $"{x.Name} ({Fmt.B(x.SizeBytes)}, {Fmt.Ago(x.ModifiedUtc, f.NowUtc)})"))} {(installers.Count == 1 ? "is" : "are")} setup files you already used. Documents, photos and anything you saved on purpose are yours to keep."
                    : "**Not everything.** Nothing in Downloads is junk by definition: installers you already ran and ISOs you already used are safe to remove, documents and photos you saved there are not" + (folderNode is not null ? $", and the scan shows {Fmt.B(folderNode.SizeBytes)} in {Fmt.Count(folderNode.FileCount, "file")} there" : "") + ".",
                installers.Count > 0
                    ? $"Keep what you saved on purpose; the {Fmt.Count(installers.Count, "old installer or disk image", "old installers and disk images")} ({Fmt.B(inst)}) can go."
                    : "Only the setup files you have already used; the rest is yours.");
            if (installers.Count > 0)
            {
                d.P("Quarantining keeps them recoverable for 30 days, so a wrong pick is fixable.", 50);
                // Quarantines exactly the listed paths through storage.delete at Medium tier, and
                // the same paths go into ListItems.
                d.Promote(d.Action($"Quarantine {Fmt.Count(installers.Count, "old installer", "old installers and disk images")} ({Fmt.B(inst)})", "storage.delete",
                    new { paths = installers.Select(x => x.Path).ToArray(), quarantine = true }, RiskTier.Medium));
                d.ListItems.AddRange(installers.Select(x => x.Path));
            }
            if (folderNode is not null) d.P(RouteLink("Open the space analyzer", "analyzer") + " to sort Downloads by size and date and decide file by file.", 35);
            d.Follow("Which files have I not touched in a year?", "Show me the biggest files", "What can I clean safely?");
            return;
        }
        // A fixed verdict and lead for each known folder. Any other folder name gets the "only
        // what you recognise" answer.
        var (verdict, lead) = folder switch
        {
            "Downloads" => ("Downloads is yours: installers you already ran and ISOs you already used are safe to remove, documents and photos you saved there are not. Sort by size and date and decide file by file.", "**It depends on what is inside.**"),
            "Desktop" => ("The Desktop is a normal folder: files there are yours, and deleting them is deleting your work. Shortcuts (.lnk) are safe to remove; the programs stay installed.", "**Only the shortcuts.**"),
            "AppData" => ("AppData holds settings, caches and saves for every app. Deleting it wholesale loses logins, game saves and preferences; the cleaner picks only the cache folders inside it.", "**No, not wholesale.**"),
            "Program Files" => ("Program Files is where apps live; deleting folders there breaks the apps without uninstalling them. Use Settings, Apps to remove software properly.", "**No.**"),
            "WindowsApps" => ("WindowsApps holds Store apps and is locked to TrustedInstaller; deleting inside it breaks the Store and the apps. Uninstall apps through Settings or the Debloat page instead.", "**No.**"),
            _ => (folder + " holds your own files; nothing in it is junk by definition, so only remove what you recognise.", "**Only what you recognise.**")
        };
        d.Lead(lead + " " + verdict);
        d.P("If you want, a storage scan lists the largest and oldest files in it so you can decide with numbers.", 50);
        // The scan action targets the folder's resolved path, or "C:" as the system drive when
        // FolderPath returns null. It is offered only when the folder has not been scanned yet.
        var path = FolderPath(folder);
        if (folderNode is null)
            d.Action(path is not null ? "Scan " + folder : "Scan the system drive", "storage.scan", new { roots = new[] { path ?? "C:" } }, RiskTier.Safe);
        d.Follow("What is taking space in my " + folder + " folder?", "Which files have I not touched in a year?", "What can I clean safely?");
    }

    /// <summary>
    /// Reports the most recent clean. It draws on audit entries, clean reports and undo records,
    /// takes a reassuring tone when the user sounds worried about failures or damage, and offers
    /// the vault and an undo.
    /// </summary>
    private void LastClean(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // Counts audit entries whose action starts with "cleaner.", plus profile runs whose
        // details mention "clean", newest first.
        var runs = (f.Audit ?? [])
            .Where(a => a.Action.StartsWith("cleaner.", StringComparison.OrdinalIgnoreCase) ||
                        (a.Action.StartsWith("profile", StringComparison.OrdinalIgnoreCase) && (a.Details?.Contains("clean", StringComparison.OrdinalIgnoreCase) ?? false)))
            .OrderByDescending(a => a.Utc).ToList();
        // Reports of kind "clean" or "profile" and undo entries of kind "clean" serve as fallback
        // evidence when the audit log has no execute entry.
        var lastReport = (f.Reports ?? []).Where(r => r.Kind is "clean" or "profile").OrderByDescending(r => r.CreatedUtc).FirstOrDefault();
        var lastUndo = (f.Undo ?? []).Where(u => u.Kind == "clean").OrderByDescending(u => u.CreatedUtc).FirstOrDefault();
        var lastRun = runs.FirstOrDefault(a => a.Action == "cleaner.execute");

        // A worried question changes the lead to a reassurance. It does not change which data is
        // reported.
        var stressed = Worried.IsMatch(req.Normalized());
        // With no run, report or undo at all, this sets the "nothing cleaned" lead. The identical
        // check below then adds the rest of that answer and returns.
        if (lastRun is null && lastReport is null && lastUndo is null)
            d.Lead(stressed
                       ? "Nothing to worry about: no clean has run on this PC from CydeLix yet, so nothing of yours was touched."
                       : "No clean has run yet on this PC, so there is nothing to report.",
                   "Nothing has been cleaned so far; the audit log is empty on that front.");
        if (lastRun is null && lastReport is null && lastUndo is null)
        {
            if (f.Clean is not null) d.P($"There is an analysis from {Fmt.Ago(f.Clean.CompletedUtc, f.NowUtc)} with **{Fmt.B(f.Clean.TotalBytes)}** waiting, if you want to run one.", 70);
            AddCleanActions(req, d, planFirst: true);
            d.Follow("What can I clean safely?", "Is my PC healthy?");
            return;
        }
        // The audit run takes precedence, then the report, then the undo entry. The null-forgiving
        // on lastUndo holds because the early return guarantees at least one of the three is
        // present.
        var when = lastRun?.Utc ?? lastReport?.CreatedUtc ?? lastUndo!.CreatedUtc;
        // Each value falls through to the next source only when the previous one is null, so a run
        // with 0 bytes still reports 0.
        var bytes = lastRun?.Bytes ?? lastReport?.BytesReclaimed ?? lastUndo?.Bytes ?? 0L;
        // Report and undo counts are preferred. Otherwise the count is parsed from the run's
        // details text.
        var items = lastReport?.ItemCount ?? lastUndo?.ItemCount ?? ItemsIn(lastRun?.Details);
        // Category names come from the run's target. With no target, the wording falls back to
        // "caches and temporary files".
        var names = lastRun?.Target is { Length: > 0 } t ? SafetySkill.CategoryNames(f, t) : [];
        var what = names.Count > 0 ? SafetySkill.JoinAnd(names) : "caches and temporary files";
        // The failure count is parsed from the run's details text, and is 0 when there are none.
        var failed = FailuresIn(lastRun?.Details);
        if (failed == 0)
        {
            // When the log shows no failures, a whole number from the question is used if a
            // failure word follows it within two words. For example, "why 12 items failed" yields
            // 12. Only whole numbers from 1 to 99,999 qualify.
            var whole = req.E.Numbers.FirstOrDefault(n => n is >= 1 and < 100000 && n == Math.Floor(n));
            if (whole > 0 && Regex.IsMatch(req.Normalized(), @"\b" + (int)whole + @"(?:\s+\w+){0,2}\s+(?:failures?|failed|errors?|skipped)\b", RegexOptions.IgnoreCase)) failed = (int)whole;
        }
        if (stressed)
        {
            d.Lead(
                $"**No, nothing is broken.** {(failed > 0 ? "The " + Fmt.Count(failed, "item") + " marked failed were files another program still had open, so the cleaner simply skipped them; " : "Anything the cleaner could not remove was simply skipped because a program still had it open; ")}nothing was damaged, and it only touched {what}, never your documents, photos or programs.",
                $"Your files are fine. A failure in the clean means a file was in use and was left alone, not that something was damaged; the clean {Fmt.Ago(when, f.NowUtc)} only touched {what}.");
            d.P($"The clean {Fmt.Ago(when, f.NowUtc)} moved **{Fmt.B(bytes)}**{(items > 0 ? " (" + Fmt.Count(items, "item") + ")" : "")} to the vault, where it waits 30 days; the skipped items stay exactly where they were and can be cleaned next time.", 80);
        }
        else
        {
            d.Lead(
                $"The last clean ran **{Fmt.Ago(when, f.NowUtc)}** and moved **{Fmt.B(bytes)}**{(items > 0 ? " across " + Fmt.Count(items, "item") : "")} to the vault: {what}.",
                $"**{Fmt.B(bytes)}** came back {Fmt.Ago(when, f.NowUtc)}{(items > 0 ? " (" + Fmt.Count(items, "item") + ")" : "")} in the last clean, all of it {what}, all quarantined.");
            if (failed > 0) d.P(Fmt.Count(failed, "item was", "items were") + " skipped because a program still had them open; nothing was damaged.", 65);
            // The audit details are shown unless they are only a bare count such as "1,204 items
            // quarantined.". Details over 160 characters are cut to their first sentence.
            if (lastRun?.Details is { Length: > 0 } det && !Regex.IsMatch(det, @"^\s*[\d,]+\s+items?(?: quarantined| removed| cleaned)?\.?\s*$", RegexOptions.IgnoreCase))
                d.P(det.Length > 160 ? Fmt.FirstSentence(det, 160) : det, 45);
        }
        // Looks at up to the five most recent execute runs. A total is shown only when there is
        // more than one.
        var cleanRuns = runs.Where(a => a.Action == "cleaner.execute").Take(5).ToList();
        if (cleanRuns.Count > 1) d.P(Fmt.Count(cleanRuns.Count, "clean") + " in the log; " + Fmt.B(cleanRuns.Sum(a => a.Bytes ?? 0)) + " in total.", 40);
        if (f.Quarantine is { Count: > 0 } q) d.P($"The vault currently holds **{Fmt.Count(q.Count, "item")} ({Fmt.B(q.TotalBytes)})**; anything from that clean can be restored from there.", 55);
        // The undo action is offered only for an entry that is reversible and has not already been
        // reverted.
        if (lastUndo is { Reversible: true, Reverted: false })
            d.Action("Undo: " + SafetySkill.UndoTitle(lastUndo), "safety.undo.apply", new { id = lastUndo.Id }, RiskTier.Low);
        d.P(RouteLink("Open the vault", "vault") + " to see every item by name.", 30);
        d.Follow("Can I undo that?", "What is in the vault?", "What can I clean safely?");
    }

    /// <summary>
    /// Returns the first number followed by "item" or "items" in the details text. For example,
    /// "1,204 items quarantined, 3 failed" gives 1204.
    /// </summary>
    private static int ItemsIn(string? details)
    {
        if (string.IsNullOrWhiteSpace(details)) return 0;
        // Commas are removed before parsing. A value too large for int fails TryParse and gives 0.
        var m = Regex.Match(details, @"(\d[\d,]*)\s+items?", RegexOptions.IgnoreCase);
        return m.Success && int.TryParse(m.Groups[1].Value.Replace(",", ""), out var n) ? n : 0;
    }

    /// <summary>
    /// Uses the same parsing approach with failure words. For "1,204 items quarantined, 3 failed"
    /// it returns 3.
    /// </summary>
    private static int FailuresIn(string? details)
    {
        if (string.IsNullOrWhiteSpace(details)) return 0;
        // Only the first match counts, so a text listing several failure figures yields the
        // earliest one.
        var m = Regex.Match(details, @"(\d[\d,]*)\s+(?:failed|failures|skipped|could not be removed)", RegexOptions.IgnoreCase);
        return m.Success && int.TryParse(m.Groups[1].Value.Replace(",", ""), out var n) ? n : 0;
    }

    /// <summary>
    /// Runs a clean. A named category gets its measured size and a targeted execute action, or an
    /// analysis limited to it first. Without a category, a fresh analysis offers the whole safe
    /// set. Otherwise it proposes an analysis and the daily profile.
    /// </summary>
    private void Run(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // The safe set respects the user's exclusions, and the same safeCats ids become the
        // execute selection below.
        var (safeBytes, safeCats) = SafeJunk(f.Clean, req.E.Excluded);

        var named = req.E.Categories.FirstOrDefault();
        var info = named is null ? null : CategoryKnowledge.Find(named);
        // A named known category takes priority over the general safe set.
        if (info is not null)
        {
            // Only categories with bytes are kept, so the selection never includes empty
            // categories.
            var results = (f.Clean?.Categories ?? [])
                .Where(c => c.Id.StartsWith(info.IdPrefix, StringComparison.OrdinalIgnoreCase) && c.Bytes > 0)
                .ToList();
            var bytes = results.Sum(c => c.Bytes);
            // Execute is offered only when the analysis measured something. Safe and low entries
            // are tagged Safe and others Low, and the admin flag is set only when some selected
            // category needs elevation while the session lacks it.
            if (bytes > 0 && f.Clean is not null)
            {
                d.Lead(
                    $"**{info.Name}: {Fmt.B(bytes)}** in {Fmt.Count(results.Sum(c => c.Count), "item")} from the analysis {Fmt.Ago(f.Clean.CompletedUtc, f.NowUtc)}; confirm below and it goes to the vault ({TierWord(info.Risk)}).",
                    $"Ready: {Fmt.B(bytes)} of {info.Name.ToLowerInvariant()} can go now, quarantined for 30 days.");
                d.List(results.OrderByDescending(c => c.Bytes).Take(4).Select(c => $"**{c.Name}** — {Fmt.B(c.Bytes)}, {Fmt.Count(c.Count, "item")}"), 65, 1);
                d.P(info.WhatHappens, 50);
                d.Promote(d.Action($"Clean {info.Name.ToLowerInvariant()} ({Fmt.B(bytes)}, quarantined)", "cleaner.execute",
                    new { analysisId = f.Clean.AnalysisId, selection = new { categoryIds = results.Select(c => c.Id).ToArray() }, options = new { quarantine = true } },
                    info.Risk is "safe" or "low" ? RiskTier.Safe : RiskTier.Low,
                    needsAdmin: results.Any(c => c.RequiresElevation) && !req.IsElevated ? true : null));
            }
            else
            {
                // When the category was not measured, an analysis limited to that category comes
                // first. The wording differs only by whether any analysis exists.
                d.Lead($"**{info.Name}** ({TierWord(info.Risk)}): {info.What} {(f.Clean is null ? "Nothing is measured yet, so the first step is an analysis of just that category; it takes under a minute and changes nothing." : "The last analysis did not measure it, so an analysis of just that category comes first; it takes under a minute and changes nothing.")}",
                       info.SafeAnswer + " First an analysis of " + info.Name.ToLowerInvariant() + " (read-only), then the clean itself with one confirmation.");
                d.P(info.WhatHappens, 50);
                d.Promote(d.Action("Analyze " + info.Name.ToLowerInvariant(), "cleaner.analyze",
                    new { categoryIds = f.Categories?.Where(c => c.Id.StartsWith(info.IdPrefix, StringComparison.OrdinalIgnoreCase)).Select(c => c.Id).ToArray() }, RiskTier.Safe));
            }
            d.Source("Cleaner catalog");
            d.Follow("What can I clean safely?", "What is in the " + info.Name.ToLowerInvariant() + " category?", "Can I undo a clean?");
            return;
        }

        // The whole safe set is cleaned only from an analysis under 12 hours old that found safe
        // bytes. Anything older, or empty, falls back to analyzing first.
        if (f.Clean is not null && safeBytes > 0 && f.NowUtc - f.Clean.CompletedUtc < TimeSpan.FromHours(12))
        {
            d.Lead(
                $"Ready: **{Fmt.B(safeBytes)}** of safe junk from the analysis {Fmt.Ago(f.Clean.CompletedUtc, f.NowUtc)} can go now.",
                "**" + Fmt.B(safeBytes) + "** is queued up from the last analysis; confirm below and it goes to the vault.");
            d.List(safeCats.OrderByDescending(c => c.Bytes).Take(4).Select(c => "**" + c.Name + "** — " + Fmt.B(c.Bytes)), 70, 2);
            d.P("It is quarantined, not deleted: 30 days to restore anything, and every run is in the audit log.", 50);
            // The execute action selects exactly the safe categories listed above, with quarantine
            // on.
            SuggestedAction safeAct = d.Action("Clean " + Fmt.B(safeBytes) + " of safe junk now (quarantined)", "cleaner.execute",
                new { analysisId = f.Clean.AnalysisId, selection = new { categoryIds = safeCats.Select(c => c.Id).ToArray() }, options = new { quarantine = true } },
                RiskTier.Safe, needsAdmin: safeCats.Any(c => c.RequiresElevation) && !req.IsElevated ? true : null);
            d.Promote(safeAct);
            // RiskyJunk's total is mentioned only as information. Nothing beyond the safe set is
            // added to the selection.
            var risky = RiskyJunk(f.Clean);
            if (risky > 0) d.P("Another " + Fmt.B(risky) + " in medium-risk categories stays untouched unless you pick it on the Cleaner page.", 40);
        }
        else
        {
            d.Lead("A clean starts with an analysis, which takes about a minute and changes nothing.",
                   "First an analysis (a minute, read-only), then the clean itself.");
            d.P("Once it finishes I will show what was found by risk tier, and the safe tiers go to the vault with one confirmation.", 60);
            var analyze = d.Action("Analyze junk now", "cleaner.analyze", new { }, RiskTier.Safe);
            d.Promote(analyze);
            // The daily profile is offered as a secondary action at Low tier, with dryRun set to
            // false.
            d.Action("Run the Daily clean profile (analyze and clean safe tiers)", "profiles.run", new { id = "daily-clean", dryRun = false }, RiskTier.Low);
        }
        d.Follow("What can I clean safely?", "Can I undo a clean?", "Is my PC healthy?");
    }
}
