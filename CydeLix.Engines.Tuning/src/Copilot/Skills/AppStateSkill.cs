/*
 * Answers assistant questions about the app's own state: the ignore list, the experience level,
 * background efficiency mode and updates. AnswerAsync picks one handler by intent id, and that
 * handler reads the request's Facts snapshot and fills a fresh Draft with a lead, paragraphs,
 * lists, optional actions, a source line and follow-up questions. The ignore handlers share one
 * matching path: NameWords pulls candidate names from the request text, minus the Stop words, and
 * EntriesNamed keeps the entries whose value, label or note contains any of them. IgnoreAdd
 * instead resolves a single Target through an ordered cascade of patterns and extracted entities,
 * then offers a protect and an ignore action. UpdateSentence turns an update status into one
 * sentence, which the updates handler uses in more than one place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Engines.Tuning.Copilot.Knowledge;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>
/// The app about itself: the ignore list, experience levels, background efficiency and updates.
/// Answers link to the page where each setting lives and to the support guide that explains it,
/// and offer an action where one applies.
/// </summary>
public sealed class AppStateSkill : SkillBase
{
    // Words that never name a folder, an extension or a program when we look for an item reference;
    // without this "what is on my ignore list" would invent one from its own letters.
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "what", "which", "show", "list", "see", "view", "the", "my", "ignore", "ignored", "protect",
        "protected", "exclude", "excluded", "from", "folder", "file", "program", "app", "path", "entry",
        "item", "items", "this", "that", "list", "stop", "ignoring", "protecting", "remove", "delete",
        "undo", "off", "unignore", "unprotect", "take", "clear", "how", "can", "does", "have", "with",
        "your", "jalvarex", "never", "touch", "clean", "scan", "please", "into", "onto", "everything",
        "inside", "under", "from", "when", "why", "not", "still", "hidden", "skipped", "skip", "files",
        "folders", "programs", "apps",
    };

    /// <summary>
    /// Keyed by the lower-case level id and matched case-insensitively. Name is the display name
    /// and Exposure finishes the sentence "every page lists …". Experience looks up both the
    /// current level and the asked-for level here, and shows any stored level outside these four
    /// keys as it stands.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string Exposure)> Levels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["casual"] = ("Casual", "only safe items, with system internals and expert tools hidden"),
        ["balanced"] = ("Balanced", "safe and low-risk items, which is the default"),
        ["power"] = ("Power", "up to medium risk, with the expert tools visible"),
        ["expert"] = ("Expert", "everything, including the riskiest items"),
    };

    /// <summary>
    /// Claims every intent id with the "ignore." or "app." prefix, compared ordinally and so
    /// case-sensitively. A claimed id that AnswerAsync does not list, such as "ignore.other", falls
    /// to the default branch.
    /// </summary>
    public override bool Handles(string intentId) =>
        intentId.StartsWith("ignore.", StringComparison.Ordinal) || intentId.StartsWith("app.", StringComparison.Ordinal);

    /// <summary>
    /// All the work is synchronous: the handler fills the draft in place and the completed task
    /// simply wraps it.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        var draft = new Draft();
        switch (req.Ask.IntentId)
        {
            case "ignore.list": IgnoreList(req, draft); break;
            case "ignore.add": IgnoreAdd(req, draft); break;
            case "ignore.remove": IgnoreRemove(req, draft); break;
            case "app.experience": Experience(req, draft); break;
            case "app.efficiency": Efficiency(req, draft); break;
            case "app.updates": Updates(req, draft); break;
            // Any unlisted id under the claimed prefixes is answered as a question about what is
            // on the list.
            default: IgnoreList(req, draft); break;
        }
        return Task.FromResult(draft);
    }

    /// <summary>
    /// Builds a link to the "ignore" route with the given label, so each handler points to the same
    /// page.
    /// </summary>
    private static string IgnoreLink(string label = "Ignore list") => RouteLink(label, "ignore");

    /// <summary>
    /// The text is lower-cased, then every run of three or more letters, digits or the characters _
    /// . * : \ / - is taken, and leading and trailing dots and slashes are trimmed. Length is
    /// checked again because trimming can shorten a word; stop words and duplicates are then
    /// dropped and the longest words come first. For example, "is C:\Games\ ignored?" yields only
    /// "c:\games": "is" is too short and "ignored" is a stop word.
    /// </summary>
    private static List<string> NameWords(string text) =>
        [.. Regex.Matches(text.ToLowerInvariant(), @"[a-z0-9_.*:\\/-]{3,}")
            .Select(m => m.Value.Trim('.', '\\', '/'))
            .Where(w => w.Length >= 3 && !Stop.Contains(w))
            .Distinct()
            .OrderByDescending(w => w.Length)];

    /// <summary>
    /// Case-insensitive substring test, so the word "obs" matches an entry whose value is
    /// "obs64.exe". A null label or note counts as no match rather than failing.
    /// </summary>
    private static bool Matches(FactIgnoreEntry e, string word) =>
        e.Value.Contains(word, StringComparison.OrdinalIgnoreCase)
        || (e.Label?.Contains(word, StringComparison.OrdinalIgnoreCase) ?? false)
        || (e.Note?.Contains(word, StringComparison.OrdinalIgnoreCase) ?? false);

    private static List<FactIgnoreEntry> EntriesNamed(CopilotFacts f, string text)
    {
        var words = NameWords(text);
        // A null entry array is treated as empty, so nothing matches. The result keeps the stored
        // order of the list, not the order of the words.
        return [.. (f.IgnoreEntries ?? Array.Empty<FactIgnoreEntry>()).Where(e => words.Any(w => Matches(e, w)))];
    }

    /// <summary>
    /// Turns the stored kind into words for the answer. "item" entries are refined by their
    /// Namespace, with an unknown namespace reading as "item", and any unknown kind is echoed as it
    /// stands.
    /// </summary>
    private static string KindWord(FactIgnoreEntry e) => e.Kind switch
    {
        "path" => "path",
        "pattern" => "pattern",
        "extension" => "file type",
        "category" => "cleaner category",
        "program" => "program",
        "item" => e.Namespace switch
        {
            "startup" => "startup item",
            "service" => "service",
            "task" => "task",
            "debloat" => "debloat item",
            "autobeast" => "AutoBeast item",
            "driverPackage" => "driver package",
            "device" => "device",
            "process" => "process",
            "recommendation" => "recommendation",
            "sensor" => "temperature sensor",
            _ => "item",
        },
        _ => e.Kind,
    };

    /// <summary>
    /// One line per entry: the display name shortened to 60 characters in bold, "protected" for
    /// mode "protect" and "ignored" for any other mode, the kind word, and the note's first
    /// sentence in quotes when there is a note.
    /// </summary>
    private static string Describe(FactIgnoreEntry e) =>
        $"**{Fmt.Shorten(e.Display, 60)}** — {(e.Mode == "protect" ? "protected" : "ignored")} {KindWord(e)}" +
        (string.IsNullOrWhiteSpace(e.Note) ? "" : ", “" + Fmt.FirstSentence(e.Note!, 60) + "”");

    // What is on the list, or whether something the person names is on it.
    private static void IgnoreList(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var entries = f.IgnoreEntries;
        // A null array means the facts could not be read, which is answered differently from an
        // empty list further down.
        if (entries is null)
        {
            d.Lead("I could not read the ignore list just now.");
            d.P("The " + IgnoreLink("Ignore list") + " page shows everything on it, with what each entry matches.", 50);
            d.Follow("What is the difference between ignore and protect?", "How do I ignore a folder?", "What can go on the ignore list?");
            return;
        }

        var named = EntriesNamed(f, req.Ask.Text);
        // Treats the question as a yes/no check on a named thing. It needs at least one name word,
        // an "is/are/am i/do i" phrase, and none of the listing words. "is obs64.exe ignored"
        // therefore checks, while "which apps are ignored" lists.
        bool checking = NameWords(req.Ask.Text).Count > 0
            && Regex.IsMatch(req.Normalized(), @"\b(?:is|are|am i|do i)\b")
            && !Regex.IsMatch(req.Normalized(), @"\b(?:what|which|show|list|how many)\b");

        if (checking)
        {
            if (named.Count > 0)
            {
                // The first match in stored list order leads the answer; its mode decides both the
                // verb and the explanation of what the app does with it.
                var first = named[0];
                d.Lead($"**Yes: {Fmt.Shorten(first.Display, 60)} is {(first.Mode == "protect" ? "protected" : "ignored")}** ({KindWord(first)}), so CydeLix {(first.Mode == "protect" ? "shows it but never changes it" : "does not scan, show or touch it")}.");
                // Up to three further matches follow, each rendered by Describe.
                if (named.Count > 1)
                    d.List(named.Skip(1).Take(3).Select(Describe), 55, 1, "Also matching:");
            }
            else
            {
                // Even on a miss the answer gives the total size of the list, so the person can
                // judge whether to browse it.
                d.Lead("**No entry on your ignore list matches that.** It has " + Fmt.Count(entries.Length, "entry", "entries") + " in all.");
            }
            var topic = Topics.Find("ignore-list");
            // The guide's direct text is added only when the list is empty, where it serves as the
            // introduction to the feature.
            if (topic is not null && entries.Length == 0) d.P(topic.Direct ?? "", 45);
            d.P("Manage entries on the " + IgnoreLink("Ignore list") + " page; changes apply at once.", 25);
            d.Source("Support guide: The ignore list: ignore or protect");
            d.Follow("How do I ignore a folder?", "What is the difference between ignore and protect?", "How do I undo an ignore?");
            return;
        }

        // From here on the request is a listing request: the whole list is summarised rather than
        // searched.
        if (entries.Length == 0)
        {
            d.Lead("**Your ignore list is empty:** CydeLix will scan and consider everything.");
            d.P("Add a folder, a program or a pattern when there is something you never want touched; the guide on the Ignore list page suggests entries from what is on this PC.", 60);
        }
        else
        {
            var protect = entries.Count(e => e.Mode == "protect");
            // Every entry whose mode is not "protect" is counted as ignored, so the two counts
            // always add up to the total.
            var ignore = entries.Length - protect;
            d.Lead($"**Your ignore list has {Fmt.Count(entries.Length, "entry", "entries")}: {ignore} ignored and {protect} protected.**",
                $"**{Fmt.Count(entries.Length, "entry", "entries")} on your ignore list**, {ignore} ignored and {protect} protected.");
            // Shows the six newest entries. An entry with no CreatedUtc sorts as DateTime.MinValue
            // and so comes last, and the heading appears only when some entries are left out.
            d.List(entries.OrderByDescending(e => e.CreatedUtc ?? DateTime.MinValue).Take(6).Select(Describe), 70, 2,
                entries.Length > 6 ? "The newest six:" : null);
            d.P("Ignored items are never scanned or shown; protected items are shown but never changed.", 50);
        }
        var guide = Topics.Find("ignore-list");
        // Same tail as the checking branch: the empty-list introduction, the page link, the source
        // and the follow-ups.
        if (guide is not null && entries.Length == 0) d.P(guide.Direct ?? "", 45);
        d.P("Manage entries on the " + IgnoreLink("Ignore list") + " page; changes apply at once.", 25);
        d.Source("Support guide: The ignore list: ignore or protect");
        d.Follow("How do I ignore a folder?", "What is the difference between ignore and protect?", "How do I undo an ignore?");
    }

    /// <summary>
    /// Kind and Value go unchanged into the ignore.add action payload, while Label is only what the
    /// answer and the action buttons show.
    /// </summary>
    private sealed record Target(string Kind, string Value, string Label);

    // The thing being ignored, named: a full path, a program, a filename pattern, a file type.
    private static Target? FindTarget(SkillRequest req)
    {
        // Each test below returns on its first success, so a drive path beats a program name,
        // which beats a pattern, an extension, node_modules and then the extracted entities.
        var text = req.Ask.Text;
        // A drive letter, a colon and a backslash, then characters that can appear in a path. The
        // last character may not be sentence punctuation, so "ignore D:\Projects\Old." captures
        // "D:\Projects\Old" without the period.
        var path = Regex.Match(text, @"[A-Za-z]:\\[^\s""'<>|?*]*[^\s""'<>|?*.,;:!]");
        // The trailing backslash is trimmed from the value so it compares with stored values
        // trimmed the same way in IgnoreAdd; the label keeps the text as typed.
        if (path.Success) return new Target("path", path.Value.TrimEnd('\\'), Fmt.Shorten(path.Value, 50));

        var exe = Regex.Match(text, @"\b[\w.-]+\.exe\b", RegexOptions.IgnoreCase);
        if (exe.Success) return new Target("program", exe.Value, exe.Value);

        // Either a leading * or ** with an optional slash and a name, or any token containing *.
        // The length check turns away fragments such as a lone "*".
        var pattern = Regex.Match(text, @"(?:\*\*?[\\/]?[\w.-]+|[\w.-]*\*[\w.*\\/-]*)");
        if (pattern.Success && pattern.Value.Length >= 3) return new Target("pattern", pattern.Value, pattern.Value);

        // Matches ".psd" at the start or after whitespace (group 1), or "psd files" / "psd file
        // type" / "psd extension" (group 2). The group that matched supplies the extension.
        var ext = Regex.Match(text, @"(?:^|\s)\.([a-z0-9]{2,5})\b|\b([a-z0-9]{2,5}) (?:files|file type|extension)\b", RegexOptions.IgnoreCase);
        if (ext.Success)
        {
            var e = (ext.Groups[1].Success ? ext.Groups[1].Value : ext.Groups[2].Value).ToLowerInvariant();
            // Stops ordinary words in phrases such as "all files" or "temp files" from being taken
            // as an extension.
            if (e is not ("my" or "the" or "all" or "any" or "big" or "old" or "log" or "temp")) return new Target("extension", e, "." + e + " files");
        }

        // Runs against the normalized text, so both "node_modules" and "nodemodules" give one
        // fixed recursive pattern.
        if (Regex.IsMatch(req.Normalized(), @"\bnode_?modules\b")) return new Target("pattern", @"**\node_modules", "node_modules folders");

        // Otherwise a program the request refers to, or a folder it names.
        var process = req.E.Processes.FirstOrDefault(p => p.Via != "game");
        if (process is not null && !Lexicon.IsCommonWord(process.Name.ToLowerInvariant()))
            return new Target("program", process.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? process.Name : process.Name + ".exe", process.Name);
        // As a last resort, the first extracted folder is resolved through FolderPath, and a null
        // or empty result is skipped.
        var folder = req.E.Folders.FirstOrDefault();
        if (folder is not null)
        {
            var p = FolderPath(folder);
            if (p is { Length: > 0 }) return new Target("path", p, folder);
        }
        return null;
    }

    // Offer to put something on the ignore list: never scan, show or touch it, or keep it shown but
    // untouched (protect). Both carry an action and the page that holds them.
    private static void IgnoreAdd(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var target = FindTarget(req);
        var topic = Topics.Find("ignore-list");
        // Looks for an exact, case-insensitive match of the stored value, with its trailing
        // backslash trimmed, against the target value. A substring is not enough here, unlike the
        // list and remove matching.
        var already = target is null ? null : (f.IgnoreEntries ?? Array.Empty<FactIgnoreEntry>())
            .FirstOrDefault(e => string.Equals(e.Value.TrimEnd('\\'), target.Value, StringComparison.OrdinalIgnoreCase));

        // This branch comes first and already is null whenever target is null, so target cannot be
        // null inside it.
        if (already is not null)
        {
            d.Lead($"**{target!.Label} is already on your ignore list**, as {(already.Mode == "protect" ? "protected" : "ignored")}.");
            d.P("Change it or take it off on the " + IgnoreLink("Ignore list") + " page.", 40);
        }
        else if (target is null)
        {
            // With no recognisable target, the answer explains what can be ignored and gives
            // manual steps instead of an action.
            d.Lead(
                "**You can ignore a folder, a file pattern, a program, a file type or one item of a utility;** tell me which and I will set it up.",
                "**Tell me what to leave alone** (a folder path, a program such as obs64.exe, a pattern such as *.psd) and I will offer the entry.");
            d.Steps([
                "Open the " + IgnoreLink("Ignore list") + " page and choose Add, or choose Ignore in the menu of a row in any utility.",
                "Pick what to add and whether to ignore or protect it.",
                "Check the preview of what it matches, then confirm.",
            ], 70, "To do it yourself:");
            d.P(topic?.Direct ?? "Ignore hides an item completely; protect keeps it visible but never changed.", 60);
        }
        else
        {
            // Describes what the entry will do by kind; paths and any other kind read as "left
            // alone with everything inside it".
            var never = target.Kind switch
            {
                "program" => "never suspended, ended, trimmed or disabled at startup",
                "pattern" => "skipped wherever it matches",
                "extension" => "skipped wherever they are",
                _ => "left alone with everything inside it",
            };
            d.Lead($"**I can put {target.Label} on your ignore list, and it will be {never}.** Choose how:");
            d.List(["**Protect**: still shown, so space numbers stay honest, but never cleaned, moved or changed.",
                    "**Ignore**: never scanned or shown anywhere."], 70, 2);
            // Two actions with the same payload except for mode, so the person chooses between
            // protect and ignore; both are marked as low risk.
            d.Action("Protect " + Fmt.Shorten(target.Label, 40) + " (shown, never changed)", "ignore.add",
                new { kind = target.Kind, value = target.Value, label = target.Label, mode = "protect", source = "copilot" }, RiskTier.Low);
            d.Action("Ignore " + Fmt.Shorten(target.Label, 40) + " (hidden everywhere)", "ignore.add",
                new { kind = target.Kind, value = target.Value, label = target.Label, mode = "ignore", source = "copilot" }, RiskTier.Low);
            d.P("Either one can be removed again on the Ignore list page.", 40);
        }
        // Every branch ends with the same page link, source and follow-ups.
        d.P("Manage the list on the " + IgnoreLink("Ignore list") + " page.", 25);
        d.Source("Support guide: The ignore list: ignore or protect");
        d.Follow("What is on my ignore list?", "What is the difference between ignore and protect?", "How do I undo an ignore?");
    }

    // Take an entry off the list by naming it.
    private static void IgnoreRemove(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var entries = f.IgnoreEntries;
        // Null means the list could not be read, so the person is sent to the page to remove the
        // entry by hand.
        if (entries is null)
        {
            d.Lead("I could not read the ignore list just now.");
            d.P("Open the " + IgnoreLink("Ignore list") + " page, select the entry and choose Remove; the change applies at once.", 55);
        }
        else if (entries.Length == 0)
        {
            d.Lead("**Your ignore list is empty,** so nothing is being skipped because of it.");
        }
        else
        {
            // Uses the same substring matching as the list question, so a partial name is enough
            // to find the entry.
            var matches = EntriesNamed(f, req.Ask.Text);
            if (matches.Count > 0)
            {
                var hit = matches[0];
                d.Lead($"**{Fmt.Shorten(hit.Display, 60)} is on your list as {(hit.Mode == "protect" ? "protected" : "ignored")}.** Removing it makes CydeLix treat it like anything else again.");
                // Only the first match gets a remove action, and its payload carries that entry's
                // id as a one-element array.
                d.Action("Remove " + Fmt.Shorten(hit.Display, 40) + " from the ignore list", "ignore.remove", new { ids = new[] { hit.Id } }, RiskTier.Low);
                if (matches.Count > 1)
                    d.List(matches.Skip(1).Take(3).Select(Describe), 55, 1, "Also matching:");
            }
            else
            {
                d.Lead($"**I could not tell which entry you mean,** and the list has {Fmt.Count(entries.Length, "entry", "entries")}.");
                // When nothing matches, the first five entries in stored order are shown so the
                // person can name one.
                d.List(entries.Take(5).Select(Describe), 70, 2, "The first few:");
                d.P("Name one of them and I will offer to remove it.", 50);
            }
        }
        // Said in every branch: removing an entry only brings items back at the next scan and
        // deletes nothing.
        d.P("Items return to the utilities the next time they scan; nothing is deleted when an entry goes.", 45);
        d.P("Manage the list on the " + IgnoreLink("Ignore list") + " page.", 25);
        d.Source("Support guide: Undoing an ignore or protect entry");
        d.Follow("What is on my ignore list?", "How do I ignore a folder?", "What is the difference between ignore and protect?");
    }

    // A level the request names; null when it names none.
    private static string? LevelAsked(string q)
    {
        // Tested in this order and the first hit wins, so "from basic to expert" resolves to
        // "casual".
        if (Regex.IsMatch(q, @"\b(?:casual|beginner|basic|simple|novice)\b")) return "casual";
        if (Regex.IsMatch(q, @"\bbalanced\b")) return "balanced";
        if (Regex.IsMatch(q, @"\b(?:power|advanced|intermediate)\b")) return "power";
        if (Regex.IsMatch(q, @"\bexpert\b")) return "expert";
        return null;
    }

    private static void Experience(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var q = req.Normalized();
        // Null only when the settings could not be read. Readable settings with no level stored
        // count as "balanced".
        string? current = f.AppSettings?.ExperienceLevel?.ToLowerInvariant() ?? (f.AppSettings is null ? null : "balanced");
        var asked = LevelAsked(q);
        // A change is asked for only when a level is named and a change verb appears; "switch to
        // expert" qualifies, but "what is expert" does not.
        bool change = asked is not null && Regex.IsMatch(q, @"\b(?:change|set|switch|raise|lower|pick|choose|select|use|go to|make|turn)\b");
        bool more = Regex.IsMatch(q, @"\b(?:show everything|show all|show more|see everything|see all|unhide|reveal|expert tools|hidden items|missing items|items missing|why are)\b");

        if (current is null)
            d.Lead("I could not read your settings just now, so I cannot say which experience level is set.");
        else if (Levels.TryGetValue(current, out var now))
            d.Lead($"**Your experience level is {now.Name}:** every page lists {now.Exposure}.", $"**Experience level: {now.Name}**, which lists {now.Exposure}.");
        else
            d.Lead("**Your experience level is " + current + ".**");

        // Names the current level in the toggle's wording, or Balanced when the level is unknown
        // or unlisted.
        if (more)
            d.P("On any page the line at the top, Showing what fits a " + (current is not null && Levels.TryGetValue(current, out var nw) ? nw.Name : "Balanced") +
                " user, has a Show everything toggle with the count of what it adds; nothing is out of reach.", 70);

        // The switch action is offered only when the asked-for level differs from the current one.
        // Asking to change to the level already set gets neither this action nor the list below.
        if (change && current is not null && !string.Equals(asked, current, StringComparison.OrdinalIgnoreCase))
        {
            d.P($"Switching to {Levels[asked!].Name} would list {Levels[asked!].Exposure}.", 65);
            d.Action("Switch to " + Levels[asked!].Name, "app.setSettings", new { experienceLevel = asked }, RiskTier.Low);
        }
        else if (!change && current is not null)
        {
            // With no change asked, every level is listed and the current one is marked "(yours)".
            d.List(Levels.Select(kv => $"**{kv.Value.Name}**{(kv.Key == current ? " (yours)" : "")} — {kv.Value.Exposure}"), 62, 4);
        }
        // The note on pre-selection is left out when the question was about showing more, since
        // that branch already explained the toggle.
        if (Topics.Find("experience-levels") is not null && !more)
            d.P("The level changes what is listed and pre-selected by default; selecting a risky item still asks you to confirm.", 40);
        d.P("Change it in " + RouteLink("Settings", "settings") + ".", 25);
        d.Source("Support guide: Experience levels");
        d.Follow("How do I ignore a folder?", "What is on my ignore list?", "What is background efficiency mode?");
    }

    private static void Efficiency(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var q = req.Normalized();
        // Null when the settings could not be read; readable settings with no stored value count
        // as on.
        bool? on = f.AppSettings is null ? null : f.AppSettings.EfficiencyMode ?? true;
        // "stop" and "start" count as off and on requests alongside the explicit phrases.
        bool turningOff = Regex.IsMatch(q, @"\b(?:turn off|disable|switch off|stop)\b");
        bool turningOn = Regex.IsMatch(q, @"\b(?:turn on|enable|switch on|start)\b");
        // CydeLix's own processes are found by name prefix, with or without a space. CPU and
        // memory are summed across all of them.
        var cpu = f.Processes?.Where(p => Regex.IsMatch(p.Name, @"^jalvarex\s?cleaner|^cydelix", RegexOptions.IgnoreCase)).ToList() ?? new List<FactProcess>();

        if (on is null)
            d.Lead("I could not read your settings just now, so I cannot say whether background efficiency mode is on.");
        else
            d.Lead(on == true
                ? "**Background efficiency mode is on:** while CydeLix is minimized or in the tray it runs at low priority, pauses live updates and trims its own memory."
                : "**Background efficiency mode is off:** CydeLix keeps its pages refreshing even while it is minimized or in the tray.");

        // Usage figures appear only when the app's own processes were found and the question
        // mentions resources; CPU percent and memory bytes are summed across those processes.
        if (cpu.Count > 0 && Regex.IsMatch(q, @"\b(?:cpu|ram|memory|power|battery|usage|using|use|heavy|slow|resources)\b"))
            d.P($"Right now CydeLix is using {Fmt.Pct(cpu.Sum(p => p.CpuPercent))} CPU and {Fmt.B(cpu.Sum(p => p.MemoryBytes))} of memory" + (cpu.Count > 1 ? $" across {cpu.Count} processes" : "") + ".", 75);

        // Turning off is offered only when the mode is on and an off request was made. When the
        // mode is off, turning on is offered unless the question asks to turn it off.
        if (on == true && turningOff)
            d.Action("Turn background efficiency mode off", "app.setSettings", new { efficiencyMode = false }, RiskTier.Low);
        else if (on == false && (turningOn || !turningOff))
            d.Action("Turn background efficiency mode on", "app.setSettings", new { efficiencyMode = true }, RiskTier.Low);

        // The guide's direct answer, or a one-line fallback when the topic is missing.
        d.P(Topics.Find("efficiency-mode")?.Direct ?? "It makes CydeLix lighter while hidden.", 45);
        // Explains what still runs while the mode is on, so the answer does not suggest everything
        // stops.
        if (on == true)
            d.P("Temperature alerts, when they are on, keep a slow background check running; nothing else stays active while the window is hidden.", 40);
        d.P("The switch is in " + RouteLink("Settings", "settings") + ".", 25);
        d.Source("Support guide: Background efficiency mode");
        d.Follow("What is my experience level?", "How do updates work?", "Is my data sent anywhere?");
    }

    // The update state rendered as one sentence.
    internal static string UpdateSentence(FactUpdateStatus u, DateTime now)
    {
        // Both fragments are built up front and begin with their own separator, so an empty
        // current version or a missing check time leaves no stray punctuation.
        var current = string.IsNullOrWhiteSpace(u.Current) ? "" : ", " + u.Current;
        var checkedSpan = u.LastCheckedUtc is { } t ? "; the last check was " + Fmt.Ago(t, now) : "";
        // Checked in order: disabled, available, up to date, checking, error, then unknown. A
        // status that sets several flags is described by the first one.
        if (u.IsDisabled) return "update checks are switched off on this PC, so I cannot say whether a newer version exists.";
        // An available update is either ready, or still in progress: "installed" when State is
        // "installing" (any case), "downloaded" for any other state.
        if (u.IsAvailable)
            return u.IsReady
                ? $"version {u.Latest} is ready to install{(string.IsNullOrWhiteSpace(u.Current) ? "" : ", and you are on " + u.Current)}."
                : $"version {u.Latest} was found and is being {(string.Equals(u.State, "installing", StringComparison.OrdinalIgnoreCase) ? "installed" : "downloaded")}{(string.IsNullOrWhiteSpace(u.Current) ? "" : "; you are on " + u.Current)}.";
        if (u.IsUpToDate) return "you are on the latest version" + current + checkedSpan + ".";
        if (u.IsChecking) return "a check for a new version is running right now.";
        if (u.IsError) return "the last check for a new version did not finish, so I cannot say whether one exists" + checkedSpan + ".";
        // The fallback also tells apart a status that has a past check time from one where no
        // check has finished yet.
        return u.LastCheckedUtc is { } when2
            ? $"no newer version is known{current}; the last check was {Fmt.Ago(when2, now)}."
            : "I do not know yet: no check for a new version has finished since CydeLix started" + current + ".";
    }

    private static void Updates(SkillRequest req, Draft d)
    {
        // May be null when the update status could not be read; each branch below checks for that.
        var u = req.Facts.UpdateStatus;
        // A question about privacy or network use gets the network statement first, followed by
        // the update state as it was read.
        if (Regex.IsMatch(req.Normalized(), @"\b(?:data|sent|send|upload|track|tracking|spy|spying|telemetry|private|privacy|internet|online|network|ping|pings|phone home|call home|connect|connects|offline|safe)\b"))
        {
            // The privacy branch leads with the fixed network statement whatever the status says.
            d.Lead("CydeLix makes one kind of network request: an update check against the CydeLix website (a small signed version file, no identifiers, no telemetry), and it downloads an update only when one exists. You can turn it off in Settings → Updates. Nothing about your PC is ever sent.");
            if (u is not null)
            {
                var s = UpdateSentence(u, req.Now);
                // UpdateSentence starts in lower case so it can follow other text; here its first
                // letter is capitalised to start a paragraph.
                d.P(char.ToUpperInvariant(s[0]) + s[1..], 60);
            }
            else
            {
                d.P("I cannot read the update status on this PC right now, so I cannot say when the last check ran.", 55);
            }
            if (u is not null && u.IsDisabled) d.P("Turn update checks back on in Settings under Updates if you want them.", 62);
            // The check action is offered in this branch only when an update is already known to
            // be available.
            if (u is not null && u.IsAvailable) d.Action("Check for updates now", "app.update.check", new { }, RiskTier.Safe);
            d.P("Update settings are in " + RouteLink("Settings", "settings") + ".", 25);
            d.Source("Support guide: Updates and network use");
            d.Follow("Is CydeLix safe?", "What is background efficiency mode?", "How do I turn off update checks?");
            return;
        }
        // The branches are tested in this order, so a status that is both available and disabled
        // is answered as available.
        if (u is null)
        {
            d.Lead("I cannot read the update status on this PC, so I cannot say whether a newer version exists.");
            d.P("The check runs from the updater when it is available; it may not be part of this build.", 55);
        }
        else if (u.IsAvailable)
        {
            // The lead wording depends on whether the update is ready or still on its way, and the
            // current version is added only when it is known.
            d.Lead(
                u.IsReady ? "**Version " + u.Latest + " is ready to install.**" + (string.IsNullOrWhiteSpace(u.Current) ? "" : " You are on " + u.Current + ".")
                          : "**A newer version is available: " + u.Latest + ".**" + (string.IsNullOrWhiteSpace(u.Current) ? "" : " You are on " + u.Current + "."),
                $"**Version {u.Latest} is on its way;** you have {(string.IsNullOrWhiteSpace(u.Current) ? "an older one" : u.Current)}.");
            d.Action("Check for updates now", "app.update.check", new { }, RiskTier.Safe);
        }
        else if (u.IsUpToDate)
        {
            d.Lead(
                "**You are on the latest version" + (string.IsNullOrWhiteSpace(u.Current) ? "" : ", " + u.Current) + ".**" +
                (u.LastCheckedUtc is { } t1 ? " The last check was " + Fmt.Ago(t1, req.Now) + "." : ""),
                "**No newer version was found" + (u.LastCheckedUtc is { } t2 ? " at the last check, " + Fmt.Ago(t2, req.Now) : "") + ".**");
            d.Action("Check for updates now", "app.update.check", new { }, RiskTier.Safe);
        }
        else if (u.IsDisabled)
        {
            d.Lead("**Update checks are switched off on this PC,** so I cannot say whether a newer version exists.");
        }
        else
        {
            // Checking, error and unknown states share UpdateSentence, capitalised and set in bold
            // as the lead.
            var sentence = UpdateSentence(u, req.Now);
            d.Lead($"**{char.ToUpperInvariant(sentence[0]) + sentence[1..]}**");
            // No check is offered while one is already running.
            if (!u.IsChecking) d.Action("Check for updates now", "app.update.check", new { }, RiskTier.Safe);
        }
        // These notes are added after any lead, for disabled checks and for an error that has a
        // message; the message is cut to its first sentence of at most 120 characters.
        if (u is not null && u.IsDisabled) d.P("CydeLix does not go online on its own while checks are off; turn them back on in Settings under Updates.", 60);
        if (u is not null && u.IsError && !string.IsNullOrEmpty(u.Error)) d.P("The last check ran into a problem: " + Fmt.FirstSentence(u.Error!, 120), 60);
        // The non-privacy path ends with the same network statement as the privacy lead, here as a
        // paragraph with an extra flag.
        d.P("CydeLix makes one kind of network request: an update check against the CydeLix website (a small signed version file, no identifiers, no telemetry), and it downloads an update only when one exists. You can turn it off in Settings → Updates. Nothing about your PC is ever sent.", 90, true);
        d.P("Update settings are in " + RouteLink("Settings", "settings") + ".", 25);
        d.Source("Support guide: Updates and network use");
        d.Follow("Is CydeLix safe?", "What is background efficiency mode?", "Is my data sent anywhere?");
    }
}
