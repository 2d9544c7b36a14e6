/*
 * Turns a startup, service, debloat or telemetry question into a Draft answer, built from the
 * cached facts on the request (startup entries, the service scan, the debloat catalog, the
 * snapshot and volumes), the extracted entities and the previous turn's context. AnswerAsync picks
 * one builder per intent id. Each builder writes lead text, paragraphs, lists, follow-up questions
 * and action buttons into the same Draft. Each button names a command ("startup.setEnabled",
 * "startup.setServiceStartType" or "debloat.apply") and carries an anonymous payload with ids and
 * flags. The class keeps no per-request state; only the compiled verb regex is shared. Within
 * Disable, the order of the branches decides which reading of a sentence wins.
 */
using System.Text.RegularExpressions;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>
/// Answers startup, services and debloat questions from the cached startup list, the service
/// scan and the debloat catalog. Toggles, start-type changes and removals are offered as
/// reversible actions.
/// </summary>
public sealed class StartupSkill : SkillBase
{
    /// <summary>
    /// Plain ordinal prefix test, so it is case-sensitive: "startup.list" and "debloat.whatIs" are
    /// handled, but "Startup.list" is not. AnswerAsync relies on this filter, because its default
    /// branch sends every handled id it does not name explicitly to List.
    /// </summary>
    public override bool Handles(string intentId) =>
        intentId.StartsWith("startup.", StringComparison.Ordinal)
        || intentId.StartsWith("services.", StringComparison.Ordinal)
        || intentId.StartsWith("debloat.", StringComparison.Ordinal);

    /// <summary>
    /// Verbs that mean "take it out of the automatic startup", however colloquial: kill, disable,
    /// turn off, stop, remove, block. Used to spot an imperative about a single named startup
    /// item, which must disable that item rather than flood the list of candidates.
    /// </summary>
    private static readonly Regex StartupVerbs = new(
        @"\b(?:kill|disable|turn off|switch off|stop|remove|get rid of|block|delay|nuke|yeet|deactivate)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// True when a user word belongs to <paramref name="i"/>'s name: any meaningful word of the
    /// item's name found as a whole word in the text, so "the creative cloud part" reaches
    /// "Adobe Creative Cloud" and both Adobe items go on one "all".
    /// Descriptor words (update, helper, service...) are not name evidence on their own.
    /// </summary>
    private static bool NamesItem(FactStartupItem i, string text) =>
        i.Name.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 3 && !Regex.IsMatch(
                w, @"^(?:the|and|for|app|apps|helper|service|update|updates|automatic|server|startup|maintenance|client|launcher)$", RegexOptions.IgnoreCase))
            .Any(w => Regex.IsMatch(text, @"\b" + Regex.Escape(w.ToLowerInvariant()) + @"\b"));

    /// <summary>
    /// Builds the whole answer synchronously and wraps it in a completed task. The switch compares
    /// exact intent ids, so any other id that passed Handles gets the startup list answer.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var d = new Draft();
        switch (req.Ask.IntentId)
        {
            case "startup.disable":
                Disable(req, d);
                break;
            case "startup.slowBoot":
                SlowBoot(req, d);
                break;
            case "services.explain":
                Service(req, d);
                break;
            case "debloat.whatIs":
                Debloat(req, d);
                break;
            case "debloat.telemetry":
                Telemetry(req, d);
                break;
            default:
                // startup.list, and the generic startup/services/debloat intents.
                List(req, d);
                break;
        }
        return Task.FromResult(d);
    }

    /// <summary>
    /// Lets updater entries be left out of the automatic disable buttons that List and SlowBoot
    /// offer, so those buttons favour heavier programs. Disable does not apply this filter.
    /// </summary>
    private static bool IsUpdater(string name) => UpdaterNames.IsUpdater(name);

    /// <summary>
    /// Shared by List and Disable when the startup facts are null, meaning the scan gave no answer.
    /// This is a different case from an empty array, which those methods treat as a real, empty
    /// list. Lead receives two wordings of the same opening.
    /// </summary>
    private static void NoStartup(Draft d)
    {
        d.Lead(
            "The startup list did not answer within the time budget, so I can't count entries right now.",
            "No startup data came back this time.");
        d.P("The " + RouteLink("Startup page", "startup") + " shows every autostart entry with its measured impact and a one-click toggle.", 60);
        d.Follow("Is my PC healthy?", "What is using my CPU?");
    }

    /// <summary>
    /// Describes what starts with Windows. It has two shapes: a "why are these here" explanation in
    /// Why mode, or a ranked listing with a few safe disable buttons otherwise. Every count here is
    /// taken over enabled entries only; disabled ones appear only in the "already disabled" figure.
    /// </summary>
    private void List(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var all = f.Startup;
        if (all is null) { NoStartup(d); return; }
        // Impact is compared as the exact lowercase strings "high" and "medium". A differently
        // cased value would drop out of both groups here, although it is still counted as enabled.
        var enabled = all.Where(i => i.Enabled).ToList();
        var high = enabled.Where(i => i.Impact == "high").ToList();
        var medium = enabled.Where(i => i.Impact == "medium").ToList();

        // Why mode returns early. It explains how entries got there and why they hurt sign-in,
        // instead of listing them.
        if (req.Ask.Mode == AskMode.Why)
        {
            d.Lead(
                "**Most programs add themselves at install time** so they open faster or can check for updates in the background; you were rarely asked. It matters because at sign-in they all load at once and queue for the disk and CPU, so " + (high.Count > 0 ? $"the {Fmt.Count(high.Count, "high-impact one")} ({string.Join(", ", high.Take(3).Select(i => i.Name))}) {Fmt.Plural(high.Count, "is", "are")} what makes the first minute feel slow" : "even a few medium ones add up to a slower first minute") + ".",
                $"They put themselves there when they were installed, to start faster or check for updates; {enabled.Count} of them now compete for the disk at every sign-in.");
            d.P("Impact is measured from each program's disk and CPU cost at that moment, not from how useful it is. Disabling one only stops the automatic start: the program still opens normally when you use it, nothing is uninstalled, and the toggle is reversible.", 70);
            // Offers at most two buttons. An entry qualifies only if it is high impact, toggleable
            // and not an updater. An entry with no suggestion at all also qualifies: a null Action
            // is not equal to "keep".
            foreach (var i in high.Where(i => i.CanToggle && i.Suggestion?.Action != "keep" && !IsUpdater(i.Name)).Take(2))
                d.Action("Disable " + i.Name + " at startup", "startup.setEnabled", new { id = i.Id, enabled = false },
                         RiskTier.Low, needsAdmin: NeedsAdmin(i, req));
            // Records every enabled name, highest score first, not only the high-impact ones. This
            // keeps the on-screen order that later pronoun and "why" follow-ups resolve against.
            d.ListItems.AddRange(enabled.OrderByDescending(i => i.ImpactScore).Select(i => i.Name));
            d.Detail = true;
            d.Follow("Which startup items should I disable?", "Why does my PC take so long to start?", "What is using my CPU?");
            return;
        }

        // The disabled count is the difference of the two totals. For example, 10 entries with 7
        // enabled gives "7 programs start with Windows (3 already disabled)".
        d.Lead(
            $"**{enabled.Count} {Fmt.Plural(enabled.Count, "program starts", "programs start")} with Windows** ({all.Length - enabled.Count} already disabled): {high.Count} high-impact, {medium.Count} medium.",
            $"{enabled.Count} autostart entries are on, {high.Count} of them high-impact.");

        // Any wording of "all", a More-mode follow-up or an explicit detail request switches from
        // the top six to the full list.
        var mentionsAll = Regex.IsMatch(SkillRequestExtensions.Normalized(req), @"\b(?:all|every|everything|full list|the whole list|each one|complete list)\b")
                          || req.Ask.Mode == AskMode.More || req.Ask.WantsDetail;
        // For example, 15 enabled entries with no "all" shows the 6 highest-scoring ones, and the
        // paragraph below reports the other 9.
        var shown = mentionsAll ? enabled.Count : 6;
        var shownItems = enabled.OrderByDescending(i => i.ImpactScore).Take(shown).ToList();
        if (shownItems.Count > 0)
        {
            // The list is capped at 3 visible lines unless the user asked for everything. The
            // publisher is appended only when present, and a suggestion only when it is not
            // "keep".
            d.List(shownItems.Select(i =>
                $"**{i.Name}**{(string.IsNullOrEmpty(i.Publisher) ? "" : " (" + i.Publisher + ")")} — {i.Impact} impact"
                + (i.Suggestion is not null && i.Suggestion.Action != "keep" ? ", suggestion: " + i.Suggestion.Action : "")), maxChars: 80, maxItems: mentionsAll ? shownItems.Count : 3);
            // ListItems gets every shown name, even those beyond the 3 visible lines, so
            // follow-ups can refer to any of them.
            d.ListItems.AddRange(shownItems.Select(i => i.Name));
            if (enabled.Count > shownItems.Count)
                d.P($"And {Fmt.Count(enabled.Count - shownItems.Count, "more low-impact item")} on the {RouteLink("Startup page", "startup")}; say \"show all\" and I will list every one.", 60);
            if (mentionsAll) d.Detail = true;
        }

        // Only entries already shown can get a button. They must also be toggleable, suggested
        // "disable" or "delay", and not an updater. A missing suggestion gives a null Action,
        // which matches neither word. At most two buttons are offered.
        var safe = shownItems.Where(i => i.CanToggle && i.Suggestion?.Action is "disable" or "delay" && !IsUpdater(i.Name)).Take(2).ToList();
        if (safe.Count > 0)
        {
            d.P("Disabling does not uninstall anything: the app waits until you open it, and each toggle is reversible from the Vault & undo page.", 50);
            foreach (var i in safe)
                d.Action("Disable " + i.Name + " at startup", "startup.setEnabled", new { id = i.Id, enabled = false },
                         RiskTier.Low, needsAdmin: NeedsAdmin(i, req));
        }
        // Shown only when uptime is known and under ten minutes (600,000 ms). A zero uptime counts
        // as unknown and skips the note.
        if (f.Snapshot is { UptimeMs: > 0 and < 600_000 })
            d.P("You just booted, so some of these are still settling; CPU and disk normally calm down within a few minutes.", 40);
        d.Follow("Which startup items should I disable?", "Why does my PC take so long to start?", "What is using my CPU?");
    }

    /// <summary>
    /// Handles "disable X" in four stages, and the first stage that applies returns. First, a
    /// question about what delay or disable means. Second, an imperative naming one or more
    /// entries. Third, a single target resolved by name, process entity or pronoun. Last, a generic
    /// pick of flagged candidates, optionally filtered by impact. Reordering the stages changes
    /// which one a sentence reaches.
    /// </summary>
    private void Disable(SkillRequest req, Draft d)
    {
        var items = req.Facts.Startup;
        if (items is null) { NoStartup(d); return; }
        var enabled = items.Where(i => i.Enabled).ToList();
        // Normalized text is used for every regex here; the patterns are written in lowercase.
        var q0 = SkillRequestExtensions.Normalized(req);

        // Delay vs disable: two words for two different shapes of fix. Delay = the program is
        // useful but heavy at sign-in, so it should start a minute later; disable = it only
        // checks for updates or exists to keep something warm. Neither uninstalls anything.
        if ((Regex.IsMatch(q0, @"\bwhy\b.*\b(?:delay|disable|keep|suggest|suggestion|say|says)\b|\b(?:delay|disable) (?:vs|versus|or|and|but) (?:delay|disable)\b|\bwhat (?:does|is) (?:delay|disable) mean\b|\bdifference between (?:delay|disable)\b")
                || req.Ask.Mode == AskMode.Why) && enabled.Count > 0)
        {
            // Ties entries to the question by the first word of their name as a whole word, at
            // most four. For example, "why delay steam" picks an entry named "Steam Client".
            var carded = enabled.Where(i => Regex.IsMatch(q0, @"\b" + Regex.Escape(i.Name.Split(' ')[0].ToLowerInvariant()) + @"\b")).Take(4).ToList();
            // When no name is in the question, the names shown last turn are mapped back to
            // enabled entries, ignoring case. Names with no enabled match become null and are
            // filtered out. At most three are kept.
            if (carded.Count == 0) // "why did you say delay" after a list: use what was on screen
                carded = (req.Context?.LastListItems ?? Array.Empty<string>()).Select(n => enabled.FirstOrDefault(i => i.Name.Equals(n, StringComparison.OrdinalIgnoreCase))!).Where(i => i is not null).Take(3).ToList();
            d.Lead(
                "**Delay** means the program is useful but heavy at sign-in, so it should start a minute later instead of fighting for the disk; **disable** means it only checks for updates or keeps a launcher warm, so it does not need to start by itself at all. Neither uninstalls anything, and both are reversible.",
                "Delay is for heavy-but-useful programs (start them later); disable is for updaters and launchers that add nothing at sign-in. Nothing is uninstalled either way.");
            // Only the first card is shown visibly. It includes the suggestion's reason when that
            // reason is non-empty.
            if (carded.Count > 0)
                d.List(carded.Select(i => $"**{i.Name}** — {i.Impact} impact, {i.Suggestion?.Action ?? "keep"}" + (i.Suggestion?.Reason is { Length: > 0 } r ? $": {r}" : "")), maxChars: 85, maxItems: 1);
            // Buttons appear only for carded entries that can still be toggled and are not marked
            // keep. A null suggestion does not block them.
            foreach (var i in carded.Where(i => i.Enabled && i.CanToggle && i.Suggestion?.Action != "keep").Take(3))
                d.Action("Disable " + i.Name + " at startup", "startup.setEnabled", new { id = i.Id, enabled = false },
                         RiskTier.Low, needsAdmin: NeedsAdmin(i, req));
            // Clarifies that the only switch applied is disable, even for entries suggested for
            // delay.
            d.P("Disabling is the only switch CydeLix flips (Windows has no delay toggle for these entries); for a delay item that means it starts when you open the app instead, which is usually what people want anyway.", 50);
            d.Follow("Which startup items should I disable?", "What starts with Windows?", "Why does my PC take so long to start?");
            return;
        }

        // Name arguments: "keep the creative cloud part" must not match "cloud", "XboxGameBarPlugin
        // process" reaches its Xbox item, and "all the spy ones but leave the useless warnings" is
        // really "disable everything except those". Only the part outside an exception clause is
        // searched for names.
        var ask = SkillRequestExtensions.Normalized(req);
        // Captures an exception clause such as "keep", "leave", "except" or "not", with optional
        // "the" or "my". The captured name is 2 to 41 characters, taken lazily up to punctuation,
        // a joining word or the end. For "disable acme but keep the acme photo part", the match
        // starts at "but" and captures "acme photo part".
        var m = Regex.Match(ask, @"\b(?:but |and )?(?:keep|leave|not|except|spare|dont touch|do not touch|not the|except for|apart from) (?:the |my )?(?<keep>[a-z0-9][a-z0-9 .-]{1,40}?)(?=[,.;]| but | and | i | because | since | as | it| please|$)");
        // Words under three letters are dropped, so "the" and short fragments never count as names
        // to spare.
        var keepWords = m.Success ? m.Groups["keep"].Value.Split([' ', ',', '.'], StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 3).ToList() : new List<string>();
        // The clause itself is an exception, not a disable request: take it out of the text the
        // matcher sees, so "keep the creative cloud part" cannot disable the Creative Cloud item
        // named inside the clause.
        var rest = m.Success ? ask.Remove(m.Index, m.Length) : ask;
        // An entry counts as named when the request, outside the exception clause, names it and
        // the spared words do not. For example, with entries "Acme Sync" and "Acme Photo Tool" and
        // the sentence above, the remaining text "disable acme " names both. The spared words name
        // "Acme Photo Tool", so only "Acme Sync" is kept.
        var named = enabled.Where(i => NamesItem(i, rest)
            && (keepWords.Count == 0 || !NamesItem(i, string.Join(" ", keepWords)))).ToList();
        // Entries the user asked to spare. These feed the "stays as it is" sentence and are
        // removed from the generic candidate list further down.
        var keptByName = keepWords.Count > 0 ? enabled.Where(i => NamesItem(i, string.Join(" ", keepWords))).ToList() : new List<FactStartupItem>();
        // Only affects the generic candidate path at the end, where it raises the number of
        // buttons from 3 to 6.
        var wantsAll = Regex.IsMatch(ask, @"\b(?:all|everything|every one|each one|all of them|the lot|all the useless|all the unnecessary)\b");
        if (named.Count > 1 && (StartupVerbs.IsMatch(ask) || req.Ask.IsImperative || req.Ask.IsYesNo
            || Regex.IsMatch(ask, @"\bi want the (?:chips|buttons)\b|\bthe \d (?:office|adobe)\b"))
            || named.Count == 1 && (StartupVerbs.IsMatch(ask) || req.Ask.IsImperative) && !req.Ask.IsYesNo)
        {
            // One-click answer for the whole matching set, highest impact first.
            var withButton = named.Where(i => i.CanToggle).OrderByDescending(i => i.ImpactScore).ToList();
            // Empty when nothing was spared, so the leads below end without an extra clause. Verb
            // and pronoun agree with the spared count.
            var spared = keptByName.Count > 0 ? $" {SafetySkill.JoinAnd(keptByName.Select(i => "**" + i.Name + "**"))} {(keptByName.Count == 1 ? "stays" : "stay")} as {(keptByName.Count == 1 ? "it is" : "they are")}, as you asked." : "";
            // A single toggleable entry gets its own heading; anything else uses the generic
            // "Startup" heading.
            d.Heading = withButton.Count == 1 ? withButton[0].Name + " at startup" : "Startup";
            d.Lead(withButton.Count > 0
                ? $"**{Fmt.Count(withButton.Count, "entry", "entries")} to disable: {SafetySkill.JoinAnd(withButton.Select(i => i.Name))}.** One button each below; each one is reversible and nothing is uninstalled.{spared}"
                : $"{SafetySkill.JoinAnd(named.Select(i => "**" + i.Name + "**"))} cannot be toggled from here (machine-wide or protected entries); the Startup page explains where {(named.Count == 1 ? "it comes" : "they come")} from.{spared}",
                "Buttons below for " + SafetySkill.JoinAnd(withButton.Select(i => i.Name)) + "; disabling only stops the automatic start." + spared);
            // Shows one to three visible lines, whatever the count. With no toggleable entry, the
            // list and buttons stay empty and only the "cannot be toggled" lead remains.
            d.List(withButton.Select(i => $"**{i.Name}** — {i.Impact} impact" + (i.Suggestion?.Reason is { Length: > 0 } r ? ", " + r : "")), maxChars: 75, maxItems: Math.Min(3, Math.Max(1, withButton.Count)));
            d.ListItems.AddRange(withButton.Select(i => i.Name));
            // Up to six buttons, highest impact first, each disabling only its own entry.
            foreach (var i in withButton.Take(6))
                d.Action("Disable " + i.Name + " at startup", "startup.setEnabled",
                         new { id = i.Id, enabled = false }, RiskTier.Low, needsAdmin: NeedsAdmin(i, req));
            d.Follow("What starts with Windows?", "Can I undo that?", "Why does my PC take so long to start?");
            return;
        }

        // A single named entry becomes the target. With none named, the first extracted process
        // not found via "game" is used, then the last process if the user used a pronoun. With
        // several named entries but no verb, the target stays null and the generic path below
        // handles the request.
        string? target = named.Count == 1 ? named[0].Name
            : (named.Count == 0 ? req.E.Processes.FirstOrDefault(p => p.Via != "game")?.Name ?? (req.E.HasPronoun ? req.Context?.LastProcess : null)
                                : null);
        // A raw word the normalizer turned into nonsense ("ns") still has the user's own letters
        // in it; try those before giving up.
        var rawWord = req.E.Processes.FirstOrDefault()?.Raw;
        // Resolve by the normalized name first (name or command line of an enabled entry, then
        // any entry's name), and only then by the user's own word ("ns" against the item's path).
        if (target is not null)
        {
            // Find searches enabled entries by name or command line, ignoring case. It then falls
            // back to any entry's name, which is how an already disabled entry is still found and
            // reported.
            var key = Engines.Tuning.Gaming.ProcessGuard.Normalize(target);
            FactStartupItem? Find(string k) =>
                enabled.FirstOrDefault(i => i.Name.Contains(k, StringComparison.OrdinalIgnoreCase)
                                            || (i.Command?.Contains(k, StringComparison.OrdinalIgnoreCase) ?? false))
                ?? items.FirstOrDefault(i => i.Name.Contains(k, StringComparison.OrdinalIgnoreCase));
            // Tries the normalized key first, then the user's raw word if it has three or more
            // letters. Last, it tries the names shown last turn that contain the raw word, mapped
            // back to entries.
            var match = Find(key)
                        ?? (rawWord is { Length: >= 3 } ? Find(rawWord) : null)
                        // A pronoun names the item on screen when neither word matches it.
                        ?? (req.Context?.LastListItems ?? Array.Empty<string>()).Where(n => rawWord is { Length: >= 3 } && n.Contains(rawWord, StringComparison.OrdinalIgnoreCase))
                            .Select(n => items.FirstOrDefault(i => i.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                            .FirstOrDefault(i => i is not null);

            // Nothing in the startup list matches, so the answer points to other ways the program
            // can start and offers no button.
            if (match is null)
            {
                d.Lead(
                    "**" + target + "** is not in the startup list, so there is nothing to disable there.",
                    "I do not see **" + target + "** among the autostart entries.");
                d.P("It may start from inside another app, from a scheduled task, or only when you open it. The Services & tasks page covers scheduled tasks.", 60);
                d.Follow("What starts with Windows?", "What is " + ExeName(target) + "?");
                return;
            }

            // Records which entry the answer is about, so a later pronoun follow-up can refer to
            // it.
            d.ResolvedProcess = match.Name;
            d.Heading = match.Name + " at startup";
            // A keep suggestion wins over the default "yes" answer, but only for enabled entries.
            // A disabled entry reports "already disabled" whatever its suggestion.
            var keep0 = match.Suggestion?.Action == "keep";
            // Three mutually exclusive leads: already off, worth keeping, or safe to turn off. The
            // last one quotes the impact and, when a suggestion exists, its reason.
            if (!match.Enabled)
                d.Lead($"**{match.Name}** is already disabled at startup.", $"Good news: **{match.Name}** does not start with Windows any more.");
            else if (keep0)
                d.Lead(
                    $"**{match.Name}** is one to keep: {match.Suggestion?.Reason ?? "it is needed at sign-in"}.",
                    $"I would leave **{match.Name}** on ({match.Suggestion?.Reason ?? "needed at sign-in"}).");
            else
                d.Lead(
                    $"**Yes, {match.Name} can be disabled** at startup ({match.Impact} impact){(match.Suggestion is null ? "" : ": " + match.Suggestion.Reason)}. It only stops it launching itself at sign-in{(match.Name.Contains("Creative Cloud", StringComparison.OrdinalIgnoreCase) ? "; Photoshop and the other Adobe apps still open normally and start Creative Cloud themselves when they need it" : "; the program still opens normally when you use it")}, and nothing is uninstalled.",
                    $"**{match.Name}** ({match.Impact} impact) does not need to start with Windows{(match.Suggestion is null ? "" : ": " + match.Suggestion.Reason)}. Turning it off at startup changes nothing about the program itself.");
            // Detail requests get the full "what changes" paragraph. Otherwise the short
            // reassurance is added only when the first lead lacks the word "uninstalled". Of the
            // three leads above, only the "Yes, ... can be disabled" one contains it, so that case
            // skips the duplicate.
            if (req.Ask.Mode == AskMode.More || req.Ask.WantsDetail)
            {
                d.P("What changes: at sign-in, " + match.Name + " no longer launches itself, so the disk and CPU are free for what you open first. The program, its settings and its updates are untouched; it simply starts the first time you (or an app that needs it) open it. The toggle lives on the Startup page and in Vault & undo, so it can be switched back on in one click.", 75);
                d.Detail = true;
            }
            else if (!d.Leads[0].Contains("uninstalled", StringComparison.Ordinal))
                d.P("Disabling does not uninstall it; it simply waits until you open it, and the toggle is reversible.", 50);
            // The button is promoted only when the entry is on and toggleable. An enabled entry
            // that cannot be toggled gets an explanation instead, and a disabled one gets neither.
            if (match.Enabled && match.CanToggle)
                d.Promote(d.Action("Disable " + match.Name + " at startup", "startup.setEnabled",
                                   new { id = match.Id, enabled = false }, RiskTier.Low, needsAdmin: NeedsAdmin(match, req)));
            else if (match.Enabled && !match.CanToggle)
                d.P("This entry cannot be toggled from here (it is a machine-wide or protected entry); the Startup page explains where it comes from.", 55);
            d.Follow("Which other startup items should I disable?", "What starts with Windows?", "Why does my PC take so long to start?");
            return;
        }

        // Impact is an optional filter. Filtering compares it ignoring case, while List compares
        // impact strings exactly.
        var impact = req.E.Impact; // "high"/"medium"/"low" when named, e.g. "disable the high impact item"
        // Candidates are enabled, toggleable entries suggested "disable" or "delay", in the asked
        // impact group if any, and not spared by name. They are ordered by score so that the first
        // one leads the answer.
        var candidates = enabled.Where(i => i.CanToggle && i.Suggestion?.Action is "disable" or "delay")
                                .Where(i => impact is null || i.Impact.Equals(impact, StringComparison.OrdinalIgnoreCase))
                                .Where(i => keptByName.Count == 0 || !keptByName.Contains(i))
                                .OrderByDescending(i => i.ImpactScore).ToList();
        // When a named impact group yields nothing, the answer separates two cases: no entry has
        // that impact at all, or entries do but are marked keep or cannot be toggled.
        if (impact is not null && candidates.Count == 0)
        {
            // Counts all enabled entries of that impact, whether or not they are toggleable. This
            // is the group the lead quotes when every member was filtered out.
            var inGroup = enabled.Where(i => i.Impact.Equals(impact, StringComparison.OrdinalIgnoreCase)).ToList();
            d.Lead(
                inGroup.Count == 0
                    ? $"Nothing that starts with Windows is rated **{impact} impact**, so there is nothing to disable in that group."
                    : $"The {Fmt.Count(inGroup.Count, impact + "-impact entry", impact + "-impact entries")} ({string.Join(", ", inGroup.Take(3).Select(i => i.Name))}) {(inGroup.Count == 1 ? "is" : "are")} flagged to keep or cannot be toggled from here.",
                $"No {impact}-impact startup entry is safe to disable automatically.");
            d.Follow("What starts with Windows?", "Which startup items should I disable?");
            return;
        }
        // No flagged candidates and no impact filter: either nothing is enabled, or everything
        // left is keep or unknown.
        if (candidates.Count == 0)
        {
            d.Lead(
                enabled.Count != 0
                    ? $"Of the {enabled.Count} startup entries, none is flagged as safe to disable automatically."
                    : "Nothing starts with Windows beyond the essentials; there is nothing to disable.",
                "The startup list is already lean.");
            // Manual review is suggested only when there is something left to review.
            if (enabled.Count > 0)
                d.P("Review the rest yourself on the " + RouteLink("Startup page", "startup") + "; keep security, audio and input software, and anything you use every day.", 55);
            d.Follow("What starts with Windows?", "Is my PC healthy?");
            return;
        }
        // Without a filter, the lead names the top candidate. With a filter, it names every
        // candidate in the group.
        d.Lead(
            impact is null
                ? $"**{candidates.Count} {Fmt.Plural(candidates.Count, "entry is", "entries are")} safe to disable**, starting with **{candidates[0].Name}** ({candidates[0].Impact} impact)."
                : $"**{Fmt.Count(candidates.Count, impact + "-impact entry", impact + "-impact entries")}** can go: {SafetySkill.JoinAnd(candidates.Select(i => "**" + i.Name + "**"))}; one chip each below, and each toggle is reversible.",
            impact is null
                ? $"Start with **{candidates[0].Name}**; {candidates.Count} entries in total are flagged as safe to turn off."
                : $"Only the {impact}-impact ones: {SafetySkill.JoinAnd(candidates.Select(i => i.Name))}.");

        // Five candidates go into the list, three of them visibly. For example, 8 candidates give
        // "And 3 more" for the ones beyond the first five.
        var show = candidates.Take(5).ToList();
        d.List(show.Select(i => $"**{i.Name}** — {i.Impact} impact" + (i.Suggestion is null ? "" : ", " + i.Suggestion.Reason)), maxChars: 80, maxItems: 3);
        if (candidates.Count > show.Count)
            d.P($"And {Fmt.Count(candidates.Count - show.Count, "more")} on the {RouteLink("Startup page", "startup")}.", 55);
        // Every candidate name is recorded for follow-ups, not only the five listed.
        d.ListItems.AddRange(candidates.Select(i => i.Name));
        d.P("Keep: security software, audio and input drivers, cloud sync you rely on. Disabling is reversible and nothing is uninstalled.", 50);
        // Buttons follow score order: the top 3, or the top 6 when the user asked for all.
        foreach (var i in candidates.Take(wantsAll ? 6 : 3))
            d.Action("Disable " + i.Name + " at startup", "startup.setEnabled", new { id = i.Id, enabled = false },
                     RiskTier.Low, needsAdmin: NeedsAdmin(i, req));
        // Reports how many candidates are left without a button once the six-button cap is
        // reached.
        if (wantsAll && candidates.Count > 6)
            d.P($"The remaining {candidates.Count - 6} are one toggle each on the {RouteLink("Startup page", "startup")}.", 50);
        d.Follow("Why does my PC take so long to start?", "What starts with Windows?", "Can I undo that?");
    }

    /// <summary>
    /// Explains slow boots from up to four causes, checked in a fixed order: high-impact startup
    /// entries, a hard disk system drive, a nearly full system drive, and CPU still busy shortly
    /// after boot. The first cause found leads the answer and the rest become a short list. A "how
    /// long should it take" question gets normal timings first.
    /// </summary>
    private void SlowBoot(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        // A null startup list is treated as empty, so every count is zero. The null case is still
        // detected later to point at the Startup page.
        var all = f.Startup ?? Array.Empty<FactStartupItem>();
        var enabled = all.Where(i => i.Enabled).ToList();
        var high = enabled.Where(i => i.Impact == "high").OrderByDescending(i => i.ImpactScore).ToList();
        // The drive counts as a hard disk in either of two ways. The volume whose letter matches
        // the system drive (or "C" when unknown) is an Hdd, or the system drive's own kind string
        // equals "hdd" in any case.
        var hdd = f.Volumes?.FirstOrDefault(v => v.Letter.Equals(f.SystemDrive?.Letter ?? "C", StringComparison.OrdinalIgnoreCase))?.Kind == DriveKind.Hdd
                  || f.SystemDrive?.Kind.Equals("hdd", StringComparison.OrdinalIgnoreCase) == true;

        var causes = new List<string>();
        // One high-impact entry is named, with its suggestion reason lowercased and stripped of
        // its final period. Several are summarised by count with up to three names.
        if (high.Count == 1) causes.Add("**" + high[0].Name + "**, a high-impact startup program, competes for the disk at sign-in" + (high[0].Suggestion is not { Reason.Length: > 0 } hr ? "" : $" ({hr.Reason.TrimEnd('.').ToLowerInvariant()})"));
        else if (high.Count > 1) causes.Add($"**{high.Count} high-impact startup programs** ({string.Join(", ", high.Take(3).Select(i => i.Name))}) compete for the disk at sign-in");
        if (hdd) causes.Add("the system drive is a **hard disk**, which is the single biggest boot-time factor; an SSD cuts it to seconds");
        // Triggers below 10 percent free. For example, 40 GB free out of 500 GB is 8 percent, so
        // this cause is added and shows how full the drive is. A zero total skips the check and
        // avoids dividing by zero.
        if (f.SystemDrive is { TotalBytes: > 0 } sd && 100.0 * sd.FreeBytes / sd.TotalBytes < 10)
            causes.Add($"**{DriveLabel(sd)} is {Fmt.Pct(100.0 * sd.UsedBytes / sd.TotalBytes)} full**, which slows paging and updates at boot");
        // Counts only within the first 15 minutes (900,000 ms) of uptime and above 60 percent
        // total CPU.
        if (f.Snapshot is { UptimeMs: > 0 and < 900_000 } s && s.Cpu is { TotalPercent: > 60 })
            causes.Add("CPU is still at " + Fmt.Pct(f.Snapshot.Cpu.TotalPercent) + " minutes after boot: indexing, updates or a sync client are catching up");

        // Spots questions about duration or normality, such as "how long should it take" or "is
        // this normal".
        var timeQ = Regex.IsMatch(SkillRequestExtensions.Normalized(req), @"\bhow long\b|\bnormal\b|\bshould (?:it|the|my|a)\b");
        // Time questions get typical durations first; the hard disk figure appears only when a
        // hard disk was detected. The first cause is appended, and later causes form a one-line
        // list.
        if (timeQ)
        {
            d.Lead(
                $"**Under a minute** from sign-in to a usable desktop on an SSD{(hdd ? ", two to three minutes on a hard disk like this one" : "")}; give it three minutes before judging, because indexing and updates settle after that." + (causes.Count > 0 ? " On this PC the likely delay is " + causes[0] + "." : ""),
                "About a minute on an SSD, up to three on a hard disk." + (causes.Count > 0 ? " Here the slow part is " + causes[0] + "." : ""));
            if (causes.Count > 1)
                d.List(causes.Skip(1), maxChars: 75, maxItems: 1);
        }
        else if (causes.Count == 0)
            d.Lead(
                (f.Startup is null ? "I could not read the startup list, so here is the usual checklist." : $"Nothing dramatic stands out: {enabled.Count} startup entries and no high-impact ones{(hdd ? "" : ", on an SSD")}."),
                "The startup side looks lean; if boot still drags, it is usually pending updates or a driver.");
        else if (causes.Count == 1)
            d.Lead($"**The one clear cause:** {causes[0]}.", $"Only one thing stands out: {causes[0]}.");
        else
            d.Lead($"Most likely: {causes[0]}.", $"The boot time has {causes.Count} clear {Fmt.Plural(causes.Count, "cause", "causes")}, starting with {causes[0]}.");
        // Outside time questions, causes after the first are listed the same way the time branch
        // lists them.
        if (!timeQ && causes.Count > 1)
            d.List(causes.Skip(1), maxChars: 75, maxItems: 1);

        // Time questions already state the typical durations in their lead, so this paragraph
        // would repeat them.
        if (!timeQ)
            d.P("A sign-in to a usable desktop should take under a minute on an SSD; give it three minutes before judging, because indexing and updates settle after that.", 45);
        // Why mode adds a kept explanation of why sign-in load adds up.
        if (req.Ask.Mode == AskMode.Why)
        {
            d.P("Why it matters: at sign-in every autostart program loads at the same moment, so they queue for the disk and the CPU; a high-impact one reads hundreds of MB and keeps a background process afterwards. High impact is measured from its disk and CPU cost at that moment, not from how useful the program is.", 88, mustKeep: true);
            d.Detail = true;
        }
        else if (req.Ask.Mode == AskMode.More || req.Ask.WantsDetail)
        {
            // More or detail mode lists every enabled entry by score. ListItems is cleared first,
            // so only this full list is recorded and the fallback below does not run.
            var names = enabled.OrderByDescending(i => i.ImpactScore).ToList();
            if (names.Count > 0)
            {
                d.List(names.Select(i => $"**{i.Name}**" + (string.IsNullOrEmpty(i.Publisher) ? "" : " (" + i.Publisher + ")")
                                             + $" — {i.Impact} impact" + (i.Suggestion is null || i.Suggestion.Action == "keep" ? "" : ", suggestion: " + i.Suggestion.Action)), maxChars: 88, maxItems: Math.Min(names.Count, 6),
                       heading: $"Everything that starts with Windows ({names.Count} {Fmt.Plural(names.Count, "item", "items")}, {all.Length - enabled.Count} already disabled):", mustKeep: true);
                d.ListItems.Clear();
                d.ListItems.AddRange(names.Select(i => i.Name));
            }
            d.P("High impact means the program reads a lot from the disk and keeps running afterwards; medium is a launcher or updater that wakes up at sign-in; low is a small helper. Disabling stops the automatic start only; nothing is uninstalled and the toggle is reversible.", 70);
            d.Detail = true;
        }
        // Only when the startup facts were missing entirely, pointing to where the list can be
        // seen.
        if (f.Startup is null)
            d.P("The " + RouteLink("Startup page", "startup") + " lists everything that runs at sign-in with a measured impact score.", 50);
        // Up to three buttons, using the same filter as List's Why mode: high impact, toggleable,
        // not keep, not an updater.
        foreach (var i in high.Where(i => i.CanToggle && i.Suggestion?.Action != "keep" && !IsUpdater(i.Name)).Take(3))
            d.Action("Disable " + i.Name + " at startup", "startup.setEnabled", new { id = i.Id, enabled = false },
                     RiskTier.Low, needsAdmin: NeedsAdmin(i, req));
        // Without a full listing, the high-impact names become the on-screen items for follow-ups.
        if (d.ListItems.Count == 0)
            d.ListItems.AddRange(high.Select(i => i.Name));
        d.Follow("Which startup items should I disable?", "What starts with Windows?", "Is my PC healthy?");
    }

    /// <summary>
    /// Explains a Windows service, or changes its start type. The name comes from the service
    /// entity, else the first process. It is looked up in the scanned services (exact name or
    /// display name first, then substring) and in the built-in service notes. Either source alone
    /// is enough to answer.
    /// </summary>
    private void Service(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var name = req.E.Service ?? req.E.FirstProcess;
        var services = f.Services ?? Array.Empty<FactService>();
        FactService? svc = name is null ? null
            : services.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || s.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase))
              ?? services.FirstOrDefault(s => name is not null && (s.Name.Contains(name, StringComparison.OrdinalIgnoreCase) || s.DisplayName.Contains(name, StringComparison.OrdinalIgnoreCase)));
        // The notes are looked up separately, so a service missing from the scan can still be
        // explained from them.
        var kb = name is null ? null : ServiceKnowledge.Find(name);

        // Neither source knows the service. Without a name, the answer suggests services that
        // carry a safe recommendation. With a name, it says the service is unknown.
        if (svc is null && kb is null)
        {
            if (name is null)
            {
                // Only services with a recommendation and a "safe" or "low" rating are picked, up
                // to five in scan order.
                var picks = services.Where(s => s.Recommendation is not null && s.SafeToDisable is "safe" or "low").Take(5).ToList();
                d.Lead(
                    picks.Count == 0
                        ? "Name the service and I will explain it; the Services & tasks page has the full list with recommendations."
                        : $"**{Fmt.Count(picks.Count, "service")}** {(picks.Count == 1 ? "has" : "have")} a safe recommendation on this PC; one chip each below, all reversible.",
                    "Which service? SysMain, Windows Search, Print Spooler and Xbox services are the common questions.");
                if (picks.Count > 0)
                {
                    // Each line shows display name, internal name, recommended start type and its
                    // reason. Two are visible.
                    d.List(picks.Select(s => $"**{s.DisplayName}** ({s.Name}) — set to {s.Recommendation!.StartType}: {s.Recommendation.Reason}"), maxChars: 70, maxItems: 2);
                    d.ListItems.AddRange(picks.Select(s => s.Name));
                    // At most four buttons. The disable flag is set only when the recommendation
                    // is "disabled". Admin is requested whenever the process is not elevated.
                    foreach (var s in picks.Take(4))
                        d.Action("Set " + s.DisplayName + " to " + s.Recommendation!.StartType, "startup.setServiceStartType",
                                 new { name = s.Name, startType = s.Recommendation.StartType, disable = s.Recommendation.StartType == "disabled" }, RiskTier.Low, needsAdmin: !req.IsElevated);
                }
                else d.Quick("SysMain", "what is the SysMain service?").Quick("Windows Search", "what is the Windows Search service?").Quick("Print Spooler", "can I disable the Print Spooler service?");
            }
            else
            {
                d.Lead(
                    "I do not have notes on a service called **" + name + "**, and it is not in the cached service list.",
                    "**" + name + "** is not one I recognise as a Windows service.");
                d.P("The " + RouteLink("Services & tasks page", "services") + " shows every service with its publisher, category and a safe-to-disable rating; Microsoft services in the core category should stay on automatic.", 60);
            }
            d.Follow("What starts with Windows?", "What is bloatware?", "Is my PC healthy?");
            return;
        }

        // The display name comes from the scan, then the notes, then the user's own word. The last
        // is non-null here because a known service implies a name was given.
        var display = svc?.DisplayName ?? kb?.DisplayName ?? name!;
        // The description prefers the notes over the scanned description.
        var what = kb?.What ?? svc?.Description ?? "a Windows service";

        // "Disable it" / "can I turn it off": answer the change itself, with the verdict first.
        if (Regex.IsMatch(SkillRequestExtensions.Normalized(req), @"(?:disable|turn off|switch off|stop|kill|remove|get rid of|shut off|deactivate|set to manual|manual)")
            && (req.Ask.IsImperative || req.Ask.IsFollowUp || req.Ask.IsYesNo))
        {
            // Uses the scanned recommendation when there is one; otherwise the start type is
            // "manual", whether or not the notes mark it safe.
            var startType = svc?.Recommendation?.StartType ?? (kb?.SafeManual == true ? "manual" : null) ?? "manual";
            // The rating comes from the scan, else "low" when the notes mark manual as safe, else
            // "high". So a service known only from notes without that mark is treated as core.
            var rating = svc?.SafeToDisable ?? (kb?.SafeManual == true ? "low" : "high");
            // Compares the current start type with "disabled", ignoring case, to report that
            // nothing needs changing.
            var alreadyOff = svc is not null && svc.StartType.Equals("disabled", StringComparison.OrdinalIgnoreCase);
            // Turns the description's first sentence into a mid-sentence clause by dropping its
            // final period and lowercasing its first letter. The length check guards against an
            // empty description.
            var gist = Fmt.FirstSentence(what, 140).TrimEnd('.');
            if (gist.Length > 0)
                gist = char.ToLowerInvariant(gist[0]) + gist[1..];
            // Four verdicts: already off, fine to change (safe or low), keep but allowed (medium),
            // or refused (anything else, including "high").
            if (alreadyOff)
                d.Lead($"**{display}** is already disabled.", $"{display} is off already; nothing to change.");
            else if (rating is "safe" or "low")
                d.Lead(
                    $"**Yes, {display} can go to {startType}**{(svc?.Recommendation is { } rec0 ? ": " + rec0.Reason.TrimEnd('.') : "")}. Windows starts it on demand if something needs it, and the change has an Undo.",
                    $"Fine to set {display} to {startType}; it is rated {rating} and reversible.");
            else if (rating == "medium")
                d.Lead(
                    $"**I would leave {display} on** (rated medium: {gist}), but it is your call: **manual** is the reversible way to turn it off, Windows starts it on demand, and the chip below does that with an Undo.",
                    display + " is rated medium, so I would keep it; if you still want it off, manual is the safe setting and it is reversible.");
            else
                d.Lead(
                    $"**I would not disable {display}**: {gist}, and it is part of what keeps Windows working, so nothing in the app offers that switch.",
                    display + " stays on; it is core to Windows.");
            // Current status, start type and memory, the memory only when above zero. These appear
            // only when the service was found in the scan.
            if (svc is not null)
                d.P($"Right now it is **{svc.Status}** with start type **{svc.StartType}**{(svc.MemoryBytes is > 0 and var b0 ? ", using " + Fmt.B(b0) : "")}.", 60);
            // A button needs a scanned service that is not already off and a rating other than
            // high. Medium always targets manual at medium risk, and its disable flag stays false.
            // Safe or low uses the recommended type, with disable set only when that type is
            // "disabled".
            if (svc is not null && !alreadyOff && (rating is "safe" or "low" || rating == "medium"))
            {
                var newType = rating == "medium" ? "manual" : startType;
                d.Promote(d.Action("Set " + display + " to " + newType, "startup.setServiceStartType",
                                   new { name = svc.Name, startType = newType, disable = rating != "medium" && startType == "disabled" },
                                   rating == "medium" ? RiskTier.Medium : RiskTier.Low, needsAdmin: !req.IsElevated));
            }
            // Both service answers cite the same support guide.
            d.Source("Support guide: Windows services");
            d.Follow("Which services can I safely disable?", "What starts with Windows?", "Can I undo that?");
            return;
        }

        // The explanation path: display name, internal name when scanned, then the description.
        d.Lead(
            $"**{display}**{(svc is null ? "" : " (" + svc.Name + ")")}: {what}",
            what + " That is the **" + display + "** service.");

        // Status, start type, memory and rating, plus any recommendation, are shown only for
        // scanned services.
        if (svc is not null)
        {
            d.P($"Right now it is **{svc.Status}** with start type **{svc.StartType}**{(svc.MemoryBytes is > 0 and var b ? ", using " + Fmt.B(b) : "")}; safe-to-disable rating: **{svc.SafeToDisable}**.", 80);
            if (svc.Recommendation is { } rec)
                d.P("Recommendation: set it to **" + rec.StartType + "** — " + rec.Reason, 70);
        }
        // The notes' advice wins. Otherwise, safe or low ratings suggest manual and anything else
        // says to leave it.
        var advice = kb?.Advice ?? (svc?.SafeToDisable is "safe" or "low" ? "Setting it to manual is safe: Windows starts it on demand if something needs it." : "Leave it on its default start type; it is part of what keeps Windows working.");
        d.P(advice, 60);

        // The target start type is the recommendation, else manual when the notes mark it safe,
        // else none.
        var target = svc?.Recommendation?.StartType ?? (kb?.SafeManual == true ? "manual" : null);
        // Whole-word version of the change verbs, used only to decide on the manual fallback or
        // the refusal below.
        var disableQ = Regex.IsMatch(SkillRequestExtensions.Normalized(req), @"\b(?:disable|turn off|switch off|stop|kill|remove|get rid of|shut off|deactivate|set to manual|manual)\b");
        // A button is offered when a target exists and differs from the current start type,
        // ignoring case. Otherwise a change request gets manual for non-high ratings (medium at
        // medium risk), or an explicit refusal for high.
        if (svc is not null && target is not null && !svc.StartType.Equals(target, StringComparison.OrdinalIgnoreCase))
        {
            d.Action("Set " + display + " to " + target, "startup.setServiceStartType",
                     new { name = svc.Name, startType = target, disable = target == "disabled" }, RiskTier.Low, needsAdmin: !req.IsElevated);
        }
        else if (svc is not null && disableQ && !svc.StartType.Equals("disabled", StringComparison.OrdinalIgnoreCase) && svc.SafeToDisable is not "high")
        {
            d.P("If you still want it off, **manual** is the safe way to do it: Windows starts it on demand and the change has an Undo.", 55);
            d.Action("Set " + display + " to manual", "startup.setServiceStartType",
                     new { name = svc.Name, startType = "manual", disable = false }, svc.SafeToDisable == "medium" ? RiskTier.Medium : RiskTier.Low, needsAdmin: !req.IsElevated);
        }
        else if (svc is not null && disableQ)
            d.P("I would not disable it: it is part of what keeps Windows working, and nothing in the app will offer that switch.", 55);
        // Cited even when no change was offered.
        d.Source("Support guide: Windows services");
        d.Follow("Which services can I safely disable?", "What starts with Windows?", "How do I turn off Windows telemetry?");
    }

    /// <summary>
    /// Answers "what is bloatware" from the debloat catalog, which is flattened across categories.
    /// "Found" means installed and not yet applied. An uninstall question about a named app is
    /// answered first and returns, because most such apps are regular programs the catalog does not
    /// cover.
    /// </summary>
    private void Debloat(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var cat = f.Debloat;
        var allItems = (cat?.Categories ?? Array.Empty<FactDebloatCategory>()).SelectMany(c => c.Items ?? Array.Empty<FactDebloatItem>()).ToList();
        var found = allItems.Where(i => i.Installed && !i.Applied).ToList();

        // A named app is usually an UNINSTALL question ("can I uninstall Adobe Creative Cloud"),
        // and the catalog only covers Windows' own built-in software, so check the named app
        // first. Remove, delete and get rid of count as uninstall verbs here.
        var uninstallQ = Regex.IsMatch(SkillRequestExtensions.Normalized(req), @"\b(?:uninstall|remove|get rid of|delete)\b");
        // The named app is the first process entity. On a pronoun it is the first name shown last
        // turn, then the last process.
        var named = req.E.FirstProcess ?? (req.E.HasPronoun ? req.Context?.LastListItems.FirstOrDefault() ?? req.Context?.LastProcess : null);
        // The user's raw word, which may keep letters that normalization changed.
        var namedRaw = req.E.Processes.FirstOrDefault()?.Raw;
        if (named is not null && uninstallQ)
        {
            // Prefers the raw word when it has three or more letters, so a mangled normalized name
            // still finds the catalog entry.
            var key = namedRaw is { Length: >= 3 } ? namedRaw : named;
            // Matches a catalog item by name against either word, or by id against the key,
            // ignoring case.
            var item = allItems.FirstOrDefault(i => i.Name.Contains(key, StringComparison.OrdinalIgnoreCase) || i.Name.Contains(named, StringComparison.OrdinalIgnoreCase)
                                                   || i.Id.Contains(key, StringComparison.OrdinalIgnoreCase));
            // Not in the catalog: the answer points to the system's uninstall screen. When a
            // toggleable enabled startup entry shares the name, it offers that entry's startup
            // toggle instead.
            if (item is null)
            {
                // Quotes the on-screen name that contains the key, when there is one, so the reply
                // echoes what the user saw.
                var asked = req.Context?.LastListItems.FirstOrDefault(n => n.Contains(key, StringComparison.OrdinalIgnoreCase)) ?? named;
                d.Lead(
                    $"**{asked} is not in the debloat catalog**, and I don't uninstall regular programs: the catalog only covers Windows' own built-in apps, telemetry switches and services. Uninstall it from Settings, Apps, Installed apps{(asked.Contains("Adobe", StringComparison.OrdinalIgnoreCase) ? " (or the Creative Cloud app's own uninstaller)" : "")}; that asks you once and removes it properly.",
                    "That one is a regular program, so it is not something I uninstall; Settings, Apps, Installed apps is the right place for " + asked + ".");
                d.P("If the goal is only that it stops starting with Windows, the startup toggle does that without uninstalling anything.", 55);
                var st = (req.Facts.Startup ?? Array.Empty<FactStartupItem>()).FirstOrDefault(i => i.Enabled && i.CanToggle && i.Name.Contains(key, StringComparison.OrdinalIgnoreCase));
                if (st is not null)
                    d.Action("Disable " + st.Name + " at startup", "startup.setEnabled", new { id = st.Id, enabled = false },
                             RiskTier.Low, needsAdmin: NeedsAdmin(st, req));
                // This path cites no support guide.
                d.SuppressSources = true;
                d.Follow("What is bloatware?", "What starts with Windows?", "Is my PC healthy?");
            }
            else
            {
                // A button is offered only if the item is installed, not yet applied and
                // reversible. An applied item gets the revert note instead.
                var canRun = item.Installed && !item.Applied && item.Reversible;
                d.Lead(
                    $"**{item.Name}** is in the debloat catalog ({item.Tier} tier): {item.Description}. It can be removed reversibly{(item.Kind == "appx" ? " (Store apps reinstall from the Store)" : "")}.",
                    $"Yes, {item.Name} is on the debloat list and the change is journaled.");
                // Store apps (kind "appx") skip the restore point. needsAdmin is true or null and
                // never false, so the elevation decision is left to the action.
                if (canRun)
                    d.Action("Remove " + item.Name + " (reversible)", "debloat.apply",
                             new { ids = new[] { item.Id }, withRestorePoint = item.Kind != "appx" }, RiskTier.Medium,
                             needsAdmin: item.RequiresElevation && !req.IsElevated ? true : null);
                else if (item.Applied)
                    d.P("It is already applied; revert it from the Debloat page if you want it back.", 55);
                d.Source("Support guide: Bloatware");
                d.Follow("What is bloatware?", "How do I turn off Windows telemetry?", "Can I undo that?");
            }
            return;
        }
        // Store-app items among the found ones are counted separately, with their total size when
        // any size is known.
        var safe = found.Where(i => i.Kind == "appx").ToList();

        // The lead separates three cases: a clean catalog, no catalog at all (a generic
        // definition) and a count of removable items.
        d.Lead(
            found.Count == 0
                ? (cat is not null ? "Bloatware is software you did not ask for: preinstalled Store apps, trial software, telemetry tasks and OEM helpers. This PC looks clean; the catalog finds nothing left to remove." : "Bloatware is software you did not ask for: preinstalled Store apps, trial software, telemetry tasks and OEM helpers that cost startup time, memory and privacy.")
                : $"Bloatware is software you did not ask for: on this PC the catalog finds **{found.Count} removable {Fmt.Plural(found.Count, "item", "items")}**, {safe.Count} of them Store apps{(safe.Sum(a => a.SizeBytes ?? 0) > 0 ? " (" + Fmt.B(safe.Sum(a => a.SizeBytes ?? 0)) + ")" : "")}.",
            found.Count == 0 ? "Bloatware means preinstalled apps and services you never chose; the Debloat page removes them reversibly." : $"The Debloat catalog lists **{found.Count} items** on this PC that can go, all reversible.");

        // The null-forgiving operator is sound here: found can be non-empty only when the catalog
        // exists, since a null catalog yields no items.
        if (found.Count > 0)
        {
            // The top five categories by count of removable items, empty ones dropped. Two are
            // visible.
            var byCategory = (cat!.Categories ?? Array.Empty<FactDebloatCategory>())
                .Select(c => new { c.Name, Count = (c.Items ?? Array.Empty<FactDebloatItem>()).Count(i => i.Installed && !i.Applied) })
                .Where(x => x.Count > 0).OrderByDescending(x => x.Count).Take(5).ToList();
            d.List(byCategory.Select(x => $"**{x.Name}** — {x.Count} {Fmt.Plural(x.Count, "item", "items")}"), maxChars: 75, maxItems: 2);

            // Picks the four largest conservative or balanced items. Items without a size count as
            // zero.
            var picks = found.Where(i => i.Tier is "conservative" or "balanced").OrderByDescending(i => i.SizeBytes ?? 0).Take(4).ToList();
            if (picks.Count > 0)
            {
                d.P("Safe picks at the Balanced tier: " + string.Join(", ", picks.Select(i => "**" + i.Name + "**")) + ".", 65);
                d.ListItems.AddRange(picks.Select(i => i.Name));
            }
            // Counts applied items across the whole catalog, to mention that they can be reverted.
            var alreadyApplied = (cat?.Categories ?? Array.Empty<FactDebloatCategory>()).Sum(c => (c.Items ?? Array.Empty<FactDebloatItem>()).Count(i => i.Applied));
            if (alreadyApplied > 0)
                d.P($"{alreadyApplied} {Fmt.Plural(alreadyApplied, "item is", "items are")} already applied and can be reverted from the same page.", 40);
        }
        d.P("Every debloat change is journaled: apps can be reinstalled from the Store, services and tasks are restored with one click, and a restore point is offered first.", 50);
        // The bulk button applies conservative-tier items that are reversible and not yet applied.
        // Elevation is asked if any found item, of any tier, requires it.
        var conservative = found.Where(i => i.Tier == "conservative" && i.Reversible).Select(i => i.Id).ToArray();
        if (conservative.Length > 0)
            d.Action($"Apply the {conservative.Length} conservative-tier items (with a restore point)", "debloat.apply",
                     new { ids = conservative, withRestorePoint = true }, RiskTier.Medium, needsAdmin: found.Any(i => i.RequiresElevation) && !req.IsElevated ? true : null);
        d.P("Pick items yourself on the " + RouteLink("Debloat page", "debloat") + ".", 30);
        d.Source("Support guide: Bloatware");
        d.Follow("How do I turn off Windows telemetry?", "What starts with Windows?", "Is it safe to remove the Xbox app?");
    }

    /// <summary>
    /// Answers telemetry and privacy questions. An item counts as privacy when its category id
    /// contains "privacy" or "telemetry", or its own name or description contains "telemetry".
    /// Items still installed and unapplied are "left"; applied ones are "done". Spying questions
    /// get a reassuring lead; other questions get the switch count.
    /// </summary>
    private void Telemetry(SkillRequest req, Draft d)
    {
        var cat = req.Facts.Debloat;
        var privacy = (cat?.Categories ?? Array.Empty<FactDebloatCategory>())
            .SelectMany(c => (c.Items ?? Array.Empty<FactDebloatItem>()).Select(i => new { Category = c, Item = i }))
            .Where(x => x.Category.Id.Contains("privacy", StringComparison.OrdinalIgnoreCase) || x.Category.Id.Contains("telemetry", StringComparison.OrdinalIgnoreCase)
                        || x.Item.Name.Contains("telemetry", StringComparison.OrdinalIgnoreCase) || x.Item.Description.Contains("telemetry", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Item).ToList();
        // "Left" means installed and not yet applied. "Done" counts applied switches whatever
        // their installed flag.
        var left = privacy.Where(i => i.Installed && !i.Applied).ToList();
        var done = privacy.Count(i => i.Applied);

        // "Can they spy on me / what does it collect" wants the reassuring answer FIRST: Windows
        // sends crash and diagnostic data, never your files, and that can be cut to required-only.
        var spyQ = Regex.IsMatch(SkillRequestExtensions.Normalized(req), @"\b(?:spy|spying|spies|watching|watch|tracking|track|collect|collecting|collects|what does windows send|what data)\b");
        // Spying questions lead with what is and is not sent, then how many switches are still on.
        if (spyQ)
            d.Lead(
                "**Windows sends diagnostic data, not your files**: crash reports, device details and, at the optional level, which apps you use and how. Passwords, documents and photos are never part of it. It can be cut to the required level with a few reversible switches" + (left.Count > 0 ? $"; **{left.Count} {Fmt.Plural(left.Count, "is", "are")} still on** here{(done > 0 ? $", {done} already off" : "")}." : "."),
                "Not spying in the camera-and-keystrokes sense: Windows reports diagnostics and app usage to Microsoft, and every switch for that is reversible" + (left.Count > 0 ? $"; {left.Count} still on here" : "") + ".");
        else
            d.Lead(
                (cat is null ? "Windows telemetry can be cut to the minimum with a handful of reversible switches." : left.Count == 0 ? (done > 0 ? $"Telemetry is already trimmed on this PC: **{done} {Fmt.Plural(done, "switch is", "switches are")} off**." : "Windows telemetry can be cut to the minimum with a handful of reversible switches.")
                    : $"Windows telemetry can be cut to the minimum in a few reversible switches: **{left.Count} {Fmt.Plural(left.Count, "is", "are")} still on** here{(done > 0 ? $", {done} already off" : "")}."),
                left.Count == 0 ? "The privacy switches CydeLix knows about are covered on the Debloat page." : $"**{left.Count} telemetry switches** are still on; each one is reversible.");

        // Up to five remaining switches with the first sentence of each description; two are
        // visible.
        if (left.Count > 0)
        {
            d.List(left.Take(5).Select(i => $"**{i.Name}** — {Fmt.FirstSentence(i.Description, 110).TrimEnd('.')}"), maxChars: 75, maxItems: 2);
            d.ListItems.AddRange(left.Select(i => i.Name));
        }
        // Manual steps are always given, whether or not the catalog is available.
        d.Steps([
            "Settings, Privacy & security, Diagnostics & feedback: set Required only and turn off tailored experiences.",
            "Settings, Privacy & security, General: turn off the advertising ID and suggested content.",
            "Debloat page, Privacy category: disable the DiagTrack and dmwappushservice services and the Compatibility Telemetry tasks (reversible).",
        ], 60);
        // States the limits of turning telemetry off and what network requests the app itself
        // makes.
        d.P("Windows Home cannot switch telemetry off entirely (only Enterprise can), and blocking Microsoft in the hosts file breaks updates, so this is as far as it goes safely. CydeLix makes one kind of network request: an update check against the CydeLix website (a small signed version file, no identifiers, no telemetry), and it downloads an update only when one exists. You can turn it off in Settings → Updates. Nothing about your PC is ever sent.", 45);
        // Only reversible remaining switches go into the single bulk button, which always asks for
        // a restore point.
        var toApply = left.Where(i => i.Reversible).Select(i => i.Id).ToArray();
        if (toApply.Length > 0)
            d.Action($"Apply {toApply.Length} privacy {Fmt.Plural(toApply.Length, "switch", "switches")} (with a restore point)", "debloat.apply",
                     new { ids = toApply, withRestorePoint = true }, RiskTier.Medium, needsAdmin: left.Any(i => i.RequiresElevation) && !req.IsElevated ? true : null);
        // Cites the telemetry support guide on every path through this method.
        d.Source("Support guide: Telemetry and privacy switches");
        d.Follow("What is bloatware?", "Are you sending my data anywhere?", "What starts with Windows?");
    }
}
