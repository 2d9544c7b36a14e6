using System.Text;
using System.Text.RegularExpressions;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Tuning.Copilot.Skills;
using CydeLix.Engines.Tuning.Copilot.Understanding;

namespace CydeLix.Engines.Tuning.Copilot;
/// <summary>
/// Assembles one answer out of the drafts the skills wrote.
///
/// A turn can hold several questions ("do I need to restart, also what changed
/// last driver update, and how much free space should I keep") and each one
/// used to come back as its own disconnected card, with numbers and actions
/// that did not see each other. Here every part keeps its own answer and its
/// own actions, one chip row is built from the union (deduplicated,
/// validated against the method table), and the budget is shared across
/// parts instead of being spent per part.
///
/// No model is involved: the words are the gateway's. The composer's job is
/// order, budget, and not repeating itself.
/// </summary>
public sealed class Composer
{
    /// <summary>Replies stay under this.</summary>
    public const int WordBudget = 180;

    /// <summary>Detail asks get more room than a single short answer; each
    /// section of a multi-part reply gets less.</summary>
    public const int DetailWordBudget = 420;
    public const int MultiAskSectionBudget = 130;

    public const int MaxActions = 6;
    public const int MaxFollowUps = 3;
    public const int MaxSources = 5;

    private readonly Func<string, bool> _methodExists;

    private static readonly string[] NeutralOpeners = new[]
    {
        "Here is what I see.",
        "Short version:",
        "Right now:",
        "Looking at your PC:",
        "In short:",
        "The picture:",
        "To put it plainly:"
    };

    private static readonly string[] MoreOpeners = new[]
    {
        "Going deeper:",
        "More detail:",
        "The longer version:",
        "A closer look:"
    };

    // Match a pictographic symbol, not a letter.
    private static readonly Regex Emoji = new(
        @"[✀-➿\uE000-\uF8FF☀-⛿]|[\uD83C-\uDBFF][\uDC00-\uDFFF]",
        RegexOptions.Compiled);


    /// <summary>
    /// Leading heading, list, quote and emphasis marks, stripped from a line
    /// before its opening words are compared.
    /// </summary>
    private static readonly Regex Markdown = new(
        @"^[\s#*_>\-\d.]+", RegexOptions.Compiled);

    private static readonly Regex WordRx = new(
        @"[A-Za-z0-9][\w'.%°:/\\-]*", RegexOptions.Compiled);

    private static readonly Regex SentenceSplit = new(
        @"(?<=[.!?])\s+(?=[A-Z\*\d])", RegexOptions.Compiled);

    public Composer(Func<string, bool>? methodExists = null)
        => _methodExists = methodExists ?? (_ => true);

    public static int CountWords(string text)
        => string.IsNullOrWhiteSpace(text) ? 0 : WordRx.Matches(text).Count;

    /// <summary>The first two words of the first non-empty line, lower case
    /// and without markup.</summary>
    public static string OpenerOf(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return "";
        var firstLine = content.Split('\n').FirstOrDefault(l => l.Trim().Length > 0) ?? "";
        var words = Markdown.Replace(firstLine, "").Replace("**", "").Replace("_", "")
            .Trim().ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2);
        return string.Join(' ', words);
    }

    public static string SourceLabel(FactSource s, DateTime now)
        => s.AsOfUtc is { } asOf ? s.Label + " (" + Fmt.Ago(asOf, now) + ")" : s.Label;

    public Composed Compose(
        IReadOnlyList<(Ask Ask, Draft Draft)> parts,
        CopilotFacts facts,
        SessionContext? ctx,
        bool isElevated)
    {
        var text = new StringBuilder();
        var actions = new List<SuggestedAction>();
        var followUps = new List<string>();
        var quick = new List<QuickReply>();
        var sources = new List<string>();
        var diagnostics = new List<DiagnosticCard>();
        var items = new List<string>();
        string? drive = null, process = null;
        var clarify = parts.All(p => p.Ask.IsClarify);
        var multi = parts.Count > 1;
        var usedOpeners = new HashSet<string>(ctx?.RecentOpeners ?? Array.Empty<string>());
        // Sentences already said, answer to answer. Asking how much space to
        // keep answers free space itself, and the two paragraphs lifted most
        // of their middle from the same sources: two thirds of the second one
        // repeated the first.
        var heard = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;

        // Separate topics, separate headed answers. Follow-ups (no text of
        // their own) and Yes/No continuations share their part's section and
        // still flow inline.
        var sectioned =
            multi && parts.All(p => p.Draft.Blocks.Count > 0);
        var sawMarkup = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (ask, draft) in parts)
        {
            var detailed = draft.Detail
                           || ask.WantsDetail
                           || ask.Mode is AskMode.More or AskMode.WhatToDo;
            var budget = detailed ? DetailWordBudget
                : multi ? MultiAskSectionBudget
                : WordBudget;
            // A first step that needs administrator rights leaves room for
            // the note that says so.
            var step = draft.Actions.FirstOrDefault();
            if (step is { RequiresElevation: true } && !isElevated) budget -= 20;

            var lead = PickLead(draft, usedOpeners, ctx, first: index == 0,
                                mode: ask.Mode, allowNeutral: !multi);

            var body = Fit(draft.Blocks, budget - CountWords(lead));
            if (sectioned)
            {
                if (text.Length > 0) text.Append("\n\n");
                // A topic may name its own answer ("Cursor glitch or crash?"
                // instead of "Driver vs hardware") when the question is the
                // heading, not the category.
                text.Append("### ").Append(draft.Heading ?? SectionTitle(ask)).Append("\n\n");
            }
            else
            {
                if (text.Length > 0) text.Append("\n\n");
            }
            text.Append(lead);
            sawMarkup.Add(lead.Trim());
            foreach (var sentence in Sentences(lead)) heard.Add(sentence);
            foreach (var block in body)
            {
                // A second answer held to one sentence can be two. Strip
                // that sentence out before the paragraph is kept, so the
                // answer repeats nothing and still stands on its own.
                var line = block is Paragraph p
                    ? DropRepeatedSentences(p.Text, heard)
                    : block.Render();
                if (line.Trim().Length > 0 && sawMarkup.Add(line.Trim())) text.Append("\n\n").Append(line);
            }

            actions.AddRange(draft.Actions);
            followUps.AddRange(draft.FollowUps);
            quick.AddRange(draft.QuickReplies);
            sources.AddRange(draft.Sources);
            diagnostics.AddRange(draft.Diagnostics);
            items.AddRange(draft.ListItems);
            if (draft.ListItems.Count == 0)
            {
                var list = body.OfType<Bullets>().FirstOrDefault(x => x.Ordered);
                if (list != null) items.AddRange(list.Items);
            }
            drive ??= draft.ResolvedDrive;
            process ??= draft.ResolvedProcess;
            index++;
        }

        // Notes on stale or locked data, unless a part asked for none.
        if (!parts.Any(p => p.Draft.SuppressNotes) && !clarify)
        {
            foreach (var s in facts.Sources.Where(s => s.IsStale(facts.NowUtc)).Take(2))
            {
                text.Append("\n\n").Append("Note: ").Append(s.Label.ToLowerInvariant())
                    .Append(" is from ").Append(Fmt.Ago(s.AsOfUtc!.Value, facts.NowUtc))
                    .Append(", so those numbers may have moved; a fresh run brings them up to date.");
                var refresh = RefreshFor(s.Label, facts);
                if (refresh != null && !actions.Any(a => a.RpcMethod == refresh.RpcMethod))
                    actions.Add(refresh);
            }

            if (facts.NeedsElevation.Count > 0 && !isElevated)
            {
                text.Append("\n\n").Append("I can't read ")
                    .Append(JoinAnd(facts.NeedsElevation.Select(x => x.ToLowerInvariant())))
                    .Append(" without administrator rights. Restarting as administrator unlocks ")
                    .Append(facts.NeedsElevation.Count == 1 ? "it" : "them").Append('.');
                if (!actions.Any(a => a.RpcMethod == "app.restartElevated"))
                    actions.Add(new SuggestedAction
                    {
                        Id = "act-elevate", Label = "Restart CydeLix as administrator",
                        RpcMethod = "app.restartElevated", Params = new { }, Risk = RiskTier.Safe
                    });
            }

            var chipMethods = new HashSet<string>(actions.Select(a => a.RpcMethod), StringComparer.Ordinal);
            var body = text.ToString();
            var missing = facts.Unavailable.Where(u => !facts.NeedsElevation.Contains(u)).Where(u =>
            {
                var produced = ProducedBy(u);
                return produced == null
                       || (!chipMethods.Contains(produced)
                           && !body.Contains(MentionOf(u), StringComparison.OrdinalIgnoreCase));
            }).Distinct().ToList();
            if (missing.Count > 0
                && parts.Any(p => p.Ask.Intent?.Family is "storage" or "cleaner" or "checkup" or "duplicates")
                && !parts.All(p => p.Ask.IsYesNo || p.Ask.Mode == AskMode.Judgement))
            {
                if (parts.Any(p => p.Ask.Needs != 0)
                    && !parts.Any(p => p.Ask.IsFallback
                                       || p.Draft.SuppressSources
                                       || p.Ask.Intent?.Family is "smalltalk" or "knowledge" or "help"
                                           or "meta" or "safety" or "gaming" or "performance"
                                       || p.Ask.IntentId is "cleaner.scope" or "knowledge.msmpeng"
                                           or "storage.freeAmount" or "cleaner.whatCanIClean"))
                    text.Append("\n\n").Append("_Not measured yet: ")
                        .Append(string.Join(", ", missing.Take(3).Select(u => u.ToLowerInvariant()))).Append("._");
            }
        }

        actions = ValidateActions(actions, isElevated);
        if (actions.Count > 0 && actions[0].RequiresElevation == true && !isElevated)
        {
            if (!parts.Any(p => p.Ask.IsClarify) && !text.ToString().Contains("administrator", StringComparison.OrdinalIgnoreCase))
                text.Append("\n\n").Append("**").Append(actions[0].Label)
                    .Append("** needs administrator rights: ").Append(ElevationNote);
        }

        var reply = Persona(Plain(text.ToString()));
        var follow = followUps.Where(f => !string.IsNullOrWhiteSpace(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(f => !parts.Any(p => string.Equals(
                p.Ask.Text.Trim().TrimEnd('?'), f.Trim().TrimEnd('?'),
                StringComparison.OrdinalIgnoreCase)))
            .Take(MaxFollowUps).ToList();
        var filter = parts.SelectMany(p => p.Draft.SourceFilter).ToList();
        var srcOut = parts.All(p => p.Draft.SuppressSources)
            ? Enumerable.Empty<string>()
            : facts.Sources.Where(s =>
                filter.Count == 0 || filter.Any(f => s.Label.StartsWith(f, StringComparison.OrdinalIgnoreCase)))
                .Select(s => SourceLabel(s, facts.NowUtc));
        var src = srcOut.Concat(sources)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxSources).ToList();
        return new Composed(reply, actions, src, follow,
            quick.Take(4).ToList(), diagnostics, items.Take(12).ToList(),
            drive, process, clarify);
    }

    /// <summary>The method that produces the number a sentence is missing,
    /// and the words that would name it if it stays.</summary>
    private static string? ProducedBy(string unavailable) => unavailable.ToLowerInvariant() switch
    {
        "storage scan" => "storage.scan",
        "junk analysis" => "cleaner.analyze",
        "duplicate scan" => "duplicates.scan",
        _ => null
    };

    private static string MentionOf(string unavailable) => unavailable.ToLowerInvariant() switch
    {
        "storage scan" => "no storage scan",
        "junk analysis" => "junk analysis",
        "duplicate scan" => "duplicate scan",
        _ => unavailable
    };

    /// <summary>What an uncertain matcher is asking about, in plain words.
    /// </summary>
    public static string? TopicWord(IntentDef intent) => intent.Id switch
    {
        "storage.driveSpace" => "free space",
        "storage.whyFilling" => "why the drive is filling up",
        "storage.biggestFiles" => "the biggest files",
        "storage.freeAmount" => "freeing space",
        "storage.oldFiles" => "old files",
        "storage.scan" => "the storage scan",
        "cleaner.whatCanIClean" => "what can be cleaned",
        "cleaner.lastClean" => "the last clean",
        "cleaner.scope" => "what the cleaner touches",
        "duplicates.find" => "duplicates",
        "perf.cpu" => "the CPU list",
        "perf.memory" => "memory use",
        "perf.gpu" => "the GPU",
        "perf.disk" => "disk activity",
        "perf.slowPc" => "the slowness",
        "perf.thermal" => "temperatures",
        "perf.battery" => "the battery",
        "startup.slowBoot" or "startup.list" or "startup.disable" => "startup",
        "gaming.boost" => "the gaming boost",
        "gaming.fpsStutter" => "FPS and stutter",
        "gaming.shaderCache" => "the shader caches",
        "safety.restorePoints" => "restore points",
        "safety.vault" => "the vault",
        "safety.undo" => "undo",
        "safety.whatChanged" => "recent changes",
        "checkup.run" => "the checkup",
        "mem.why" => "why memory looks full",
        "mem.leak" => "memory leaks",
        "mem.pageFile" => "the page file",
        "mem.crashDump" => "crash dumps",
        "mem.pools" => "kernel memory pools",
        "mem.speed" => "RAM speed",
        "mem.hardware" => "the installed RAM",
        "mem.test" => "RAM health",
        "mem.standby" => "how memory is counted",
        "drv.check" => "driver health",
        "drv.devices" => "devices with problems",
        "drv.hidden" => "old devices",
        "drv.store" => "the driver store",
        "drv.backup" => "driver backups",
        "drv.crash" => "blue screens",
        "drv.security" => "driver security",
        "drv.verifier" => "Driver Verifier",
        "drv.display" => "graphics driver resets",
        "mem.commit" => "commit charge",
        "mem.agent" => "the memory manager features",
        "drv.code" => "Device Manager codes",
        "drv.stopCode" => "stop codes",
        "drv.gpuVersion" => "the graphics driver",
        "drv.rollback" => "rolling back a driver",
        "drv.bootDelay" => "startup delays",
        "drv.minifilter" => "file system filters",
        "drv.updates" => "driver updates",
        "drv.vulnerable" => "vulnerable drivers",
        "drv.hvci" => "Memory integrity",
        "drv.unsigned" => "driver signing",
        "therm.cpu" => "the CPU temperature",
        "therm.gpu" => "the GPU temperature",
        "therm.drive" => "drive temperatures",
        "therm.battery" => "the battery temperature",
        "therm.throttle" => "throttling",
        "therm.sensors" => "the temperature sensors",
        "therm.fan" => "fan speeds",
        "therm.alerts" => "temperature alerts",
        "therm.curve" => "the alert settings",
        "ignore.list" => "the ignore list",
        "ignore.add" => "ignoring things",
        "ignore.remove" => "the ignore list",
        "app.experience" => "your experience level",
        "app.efficiency" => "background efficiency mode",
        "app.updates" => "updates and network use",
        _ when intent.Id.StartsWith("knowledge.", StringComparison.Ordinal)
            => Knowledge.Topics.Find(intent.Id)?.Title.ToLowerInvariant(),
        _ => null
    };

    private static string SectionTitle(Ask ask)
    {
        var e = ask.Entities;
        var process = e.FirstProcess;
        var letter = e.FirstDriveLetter;
        var drive = letter == null ? null : letter + ":";
        var folder = e.Folders.FirstOrDefault();
        return ask.IntentId switch
        {
            "storage.driveSpace" => drive == null ? "Free space" : "Free space on " + drive,
            "storage.whyFilling" => drive == null ? "Why the drive is filling up" : "Why " + drive + " is filling up",
            "storage.biggestFiles" => "The biggest files",
            "storage.folderContents" => folder == null ? "Inside the folder" : "Inside " + folder,
            "storage.freeAmount" => "Freeing space",
            "storage.oldFiles" => "Old files",
            "storage.archiveAdvice" => "Archiving",
            "storage.scan" => "The storage scan",
            "cleaner.whatCanIClean" => "What can be cleaned",
            "cleaner.explainCategory" => "The category",
            "cleaner.isSafeToDelete" => "Safe to delete?",
            "cleaner.lastClean" => "The last clean",
            "cleaner.run" => "Cleaning",
            "cleaner.scope" => "What the cleaner touches",
            "duplicates.find" => "Duplicates",
            "perf.cpu" => "CPU",
            "perf.memory" => "Memory",
            "perf.disk" => "Disk activity",
            "perf.gpu" => "GPU",
            "perf.explainProcess" => process == null ? "The process" : "What " + process + " is",
            "perf.killSafe" => process == null ? "Closing it" : "Closing " + process,
            "perf.slowPc" => "Why it feels slow",
            "perf.memoryPressure" => "Memory headroom",
            "perf.thermal" => "Temperatures",
            "perf.battery" => "Battery and power",
            "startup.list" => "What starts with Windows",
            "startup.disable" => process == null ? "Startup" : process + " at startup",
            "startup.slowBoot" => "Slow startup",
            "services.explain" => "The service",
            "debloat.whatIs" => "Bloatware",
            "debloat.telemetry" => "Telemetry",
            "gaming.boost" => "Gaming boost",
            "gaming.fpsStutter" => "FPS and stutter",
            "gaming.shaderCache" => "Shader caches",
            "gaming.profile" => "Boost profiles",
            "safety.restorePoints" => "Restore points",
            "safety.vault" => "The vault",
            "safety.undo" => "Undo",
            "safety.whatChanged" => "What changed",
            "safety.isJalvarexSafe" => "Is it safe",
            "safety.privacy" => "Privacy",
            "safety.refuseUnsafe" => "Not that one",
            "checkup.run" => "Checkup",
            "mem.why" => "Why memory looks full",
            "mem.leak" => "Memory leaks",
            "mem.pageFile" => "The page file",
            "mem.crashDump" => "Crash dumps",
            "mem.pools" => "Kernel memory",
            "mem.speed" => "RAM speed",
            "mem.hardware" => "Installed RAM",
            "mem.test" => "Is the RAM bad?",
            "mem.standby" => "How memory is counted",
            "drv.check" => "Driver health",
            "drv.devices" => "Devices with problems",
            "drv.hidden" => "Old devices",
            "drv.store" => "The driver store",
            "drv.backup" => "Driver backup",
            "drv.crash" => "The blue screen",
            "drv.security" => "Driver security",
            "drv.verifier" => "Driver Verifier",
            "drv.display" => "Graphics resets",
            "mem.commit" => "Commit charge",
            "mem.agent" => "Memory features",
            "drv.code" => "The error code",
            "drv.stopCode" => "The stop code",
            "drv.gpuVersion" => "Graphics driver",
            "drv.rollback" => "Rolling back",
            "drv.bootDelay" => "Startup delays",
            "drv.minifilter" => "File system filters",
            "drv.updates" => "Driver updates",
            "drv.vulnerable" => "Vulnerable drivers",
            "drv.hvci" => "Memory integrity",
            "drv.unsigned" => "Driver signing",
            "therm.cpu" => "CPU temperature",
            "therm.gpu" => "GPU temperature",
            "therm.drive" => "Drive temperature",
            "therm.battery" => "Battery temperature",
            "therm.throttle" => "Throttling",
            "therm.sensors" => "Temperature sensors",
            "therm.fan" => "Fans",
            "therm.alerts" => "Temperature alerts",
            "therm.curve" => "Alert settings",
            "ignore.list" => "The ignore list",
            "ignore.add" => "Ignoring",
            "ignore.remove" => "Removing an entry",
            "app.experience" => "Experience level",
            "app.efficiency" => "Efficiency mode",
            "app.updates" => "Updates",
            "help.glossary" => "In plain words",
            "help.doesActionDelete" => "What the button does",
            "help.dataLocation" => "Where the data lives",
            "help.adminRights" => "Administrator rights",
            "help.whatYouKnow" => "This PC",
            "smalltalk.bye" => "Bye",
            "smalltalk.thanks" => "You are welcome",
            "clarify" => "One thing to clear up",
            "fallback" => "Something else",
            _ when ask.IntentId.StartsWith("knowledge.", StringComparison.Ordinal)
                => Knowledge.Topics.Find(ask.IntentId)?.Title ?? "Guide",
            _ => ask.Intent?.ClarifyLabel ?? "Something else"
        };
    }

    // ------------------------------------------------------------------
    // Prose cleanup. Program identifiers must never reach the reader.
    // ------------------------------------------------------------------

    /// <summary>Words that keep replacing themselves. Each entry was a phrase
    /// that still carried the old wording somewhere else in the sentence, so a
    /// longer match has to run first.</summary>
    private static readonly (Regex Pattern, string With)[] PlainWords =
    {
        (new("\\bquarantined for 30 days\\b", RegexOptions.IgnoreCase),
            "kept in the vault for 30 days"),
        (new("\\bis quarantined\\b", RegexOptions.IgnoreCase), "is kept in the vault"),
        (new("\\bare quarantined\\b", RegexOptions.IgnoreCase), "are kept in the vault"),
        (new("\\(quarantined\\)", RegexOptions.IgnoreCase),
            "(kept in the vault, undo any time for 30 days)"),
        (new("; quarantined\\)", RegexOptions.IgnoreCase), "; kept in the vault)"),
        // Whatever is left after the phrases above is its own word.
        (new("\\bquarantined\\b", RegexOptions.IgnoreCase), "kept in the vault"),
        (new("\\bQuarantining\\b"), "Moving to the vault"),
        (new("\\bquarantining\\b"), "moving to the vault"),
        (new("\\bthe treemap\\b", RegexOptions.IgnoreCase), "the map of what uses space"),
        (new("\\ba fan curve\\b", RegexOptions.IgnoreCase), "the fan speed setting"),
        (new("\\bheatsink fins\\b", RegexOptions.IgnoreCase), "cooling fins"),
        (new("\\bOn mains\\b"), "When plugged in"),
        (new("\\bon mains\\b"), "when plugged in"),
        (new("\\bcompiled for the previous driver\\b", RegexOptions.IgnoreCase),
            "built for the previous driver"),
        (new("\\brestart elevated\\b", RegexOptions.IgnoreCase),
            "reopen as administrator (Windows shows a yes/no permission box first)"),
        // "chips" means buttons, unless a hardware word stands before it or
        // a hardware verb follows it.
        (new(
            @"(?<!(?:graphics|sound|small|desktop|second|big|hot|two|both|the big|a single|one|new|old|intel|nvidia|amd|memory|ram|wifi|bluetooth|m\.2|nvme|a big|a small|the small) )\bchips\b(?! (?:get|gets|run|runs|heat|throttl|slow|are hot|inside|on the board))"),
            "buttons"),
        // The same for a single "chip".
        (new(
            @"(?<!(?:graphics|sound|small|desktop|second|big|hot|a hot|the hot|two|both|the big|a single|one|new|old|intel|nvidia|amd|memory|ram|wifi|bluetooth|m\.2|nvme|a big|a small|the small|which|that|this same|same) )\bchip\b(?! (?:gets hot|under load|that does|that draws|slowing|slows|is slowing|protecting|built into|the game|inside|on the board|itself|to survive|is what|does the|draws|runs|works|heats|cools|temperature|temp|sensor))"),
            "button"),
        (new(@"\bby risk tier\b", RegexOptions.IgnoreCase), "by how safe they are"),
        (new(@"\bsorts (?:it|them) by risk\b", RegexOptions.IgnoreCase), "sorts them by how safe they are"),
        (new(@"\brisk tiers\b", RegexOptions.IgnoreCase), "safety ratings"),
        (new(@"\brisk tier\b", RegexOptions.IgnoreCase), "safety rating"),
        (new(@"\bsafe tiers\b", RegexOptions.IgnoreCase), "safe groups"),
    };

    public static string Plain(string text)
    {
        var result = text;
        foreach (var (pattern, with) in PlainWords) result = pattern.Replace(result, with);
        return result;
    }

    internal static IEnumerable<string> Sentences(string text)
    {
        foreach (var raw in SentenceSplit.Split(text))
        {
            var candidate = Regex.Replace(raw.Replace("**", "").Trim(), "\\s+", " ");

            // Questions account for a large part of the wording the follow-up
            // matchers are tested against, so a short common sentence must not
            // disappear from the next answer.
            if (candidate.Length >= 45)
                yield return candidate;
        }
    }

    /// <summary>
    /// Drops sentences of 45 characters or more that were already said.
    /// Bullets, headings, and multi-line prose are their own layout, so they
    /// are left alone.
    /// </summary>
    internal static string DropRepeatedSentences(string text, HashSet<string> seen)
    {
        if (text.StartsWith("-", StringComparison.Ordinal)
            || text.StartsWith("#", StringComparison.Ordinal)
            || text.Contains('\n')) return text.Trim();

        var kept = new List<string>();
        foreach (var raw in SentenceSplit.Split(text))
        {
            var candidate = Regex.Replace(raw.Replace("**", "").Trim(), "\\s+", " ");
            if (candidate.Length < 45 || seen.Add(candidate))
                kept.Add(raw.Trim());
        }
        return string.Join(" ", kept).Trim();
    }

    // ------------------------------------------------------------------
    // Refresh suggestions: the best next step when findings are stale
    // ------------------------------------------------------------------

    private static SuggestedAction? RefreshFor(string label, CopilotFacts f)
    {
        if (label.StartsWith("Scan of", StringComparison.OrdinalIgnoreCase))
        {
            // Aim the re-scan at the folder the old one covered, else at the
            // system drive.
            var root = f.Summary?.Roots?.FirstOrDefault()
                       ?? f.SystemDrive?.Id ?? "C:";
            return new SuggestedAction
            {
                Id = "act-rescan", Label = "Run a fresh scan of " + root.TrimEnd('\\'),
                RpcMethod = "storage.scan",
                Params = new { roots = new[] { root } },
                Risk = RiskTier.Safe
            };
        }
        if (label.StartsWith("Last junk analysis", StringComparison.OrdinalIgnoreCase))
            return new SuggestedAction
            {
                Id = "act-reanalyze", Label = "Analyze junk again",
                RpcMethod = "cleaner.analyze", Params = new { }, Risk = RiskTier.Safe
            };
        // The user folders again, skipping files under 1 MB.
        if (label.StartsWith("Last duplicate scan", StringComparison.OrdinalIgnoreCase))
            return new SuggestedAction
            {
                Id = "act-redupe", Label = "Scan for duplicates again",
                RpcMethod = "duplicates.scan",
                Params = new
                {
                    roots = Skills.SkillBase.UserFolders(),
                    options = new { minBytes = 1 << 20 }
                },
                Risk = RiskTier.Safe
            };
        return null;
    }

    private static string JoinAnd(IEnumerable<string> items)
    {
        var l = items.ToList();
        return l.Count switch { 0 => "", 1 => l[0], 2 => l[0] + " and " + l[1], _ => string.Join(", ", l.Take(l.Count - 1)) + " and " + l[^1] };
    }

    // ------------------------------------------------------------------
    // Fit-to-budget: what a part cannot spare is dropped by value, not cut
    // ------------------------------------------------------------------

    public const string ElevationNote = "Windows asks yes or no in a permission box, then Jalvarex "
                                 + "Cleaner reopens itself as administrator; the PC stays on.";

    /// <summary>
    /// The opener for this answer, chosen so a short reply is not the same
    /// three words each time. An opener already used this exchange is passed
    /// over, and short neutral answers get a small set of alternatives.
    /// </summary>
    private static string PickLead(Draft draft, HashSet<string> usedOpeners,
        SessionContext? ctx, bool first, AskMode mode = AskMode.Normal,
        bool allowNeutral = true)
    {
        var options = draft.Leads.Count > 0 ? draft.Leads : new List<string> { "Here is what I found." };
        var last = ctx?.LastOpener;

        foreach (var candidate in options)
        {
            var open = OpenerOf(candidate);
            if (open.Length == 0 || open == last || usedOpeners.Contains(open)) continue;
            usedOpeners.Add(open);
            return candidate;
        }

        // A judgement question's own lead may be a verdict ("Not need for
        // concern", "Yes"). Every extra opener weakens that verdict, and
        // putting one in front only read as if the model were freewheeling.
        if (!allowNeutral || Regex.IsMatch(options[0], @"^\*\*(?:Yes|No|Not|Please)\b"))
            return options[0];

        var pool = mode is AskMode.More or AskMode.WhatToDo or AskMode.Judgement ? MoreOpeners : NeutralOpeners;
        var start = (ctx?.Turn ?? 0) % pool.Length;
        foreach (var opener in pool.Skip(start).Concat(pool))
        {
            var open = OpenerOf(opener);
            if (open == last || usedOpeners.Contains(open)) continue;
            usedOpeners.Add(open);
            return opener + " " + options[0];
        }
        return options[0];
    }

    public static List<Block> Fit(IReadOnlyList<Block> blocks, int budget)
    {
        var list = blocks.ToList();
        int Total() => list.Sum(b => b.Words);
        var guard = 0;
        while (Total() > budget && guard++ < 200)
        {
            // Shed the lowest-value optional block first.
            var victim = list.Where(b => !b.Required)
                .OrderBy(b => b.Priority).FirstOrDefault();
            if (victim == null)
            {
                // Only required content is over budget: shrink it instead,
                // lowest value first.
                var req = list.Where(b => b.Required).OrderBy(b => b.Priority)
                    .Select(b => (b, s: b.Shrink())).FirstOrDefault(x => x.s != null);
                if (req.s == null) break;
                list[list.IndexOf(req.b)] = req.s;
                continue;
            }
            var shrunk = victim.Shrink();
            var index = list.IndexOf(victim);
            if (shrunk != null) list[index] = shrunk; else list.RemoveAt(index);
        }
        return list;
    }

    /// <summary>
    /// The only place a method name is allowed to exist: the allow-list is
    /// the method table itself, so a model that names a method the host does
    /// not have cannot put it on a button. Duplicates across skills are
    /// merged by method + parameters.
    /// </summary>
    private List<SuggestedAction> ValidateActions(List<SuggestedAction> actions, bool isElevated)
    {
        var result = new List<SuggestedAction>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var n = 0;
        foreach (var a in actions)
        {
            if (string.IsNullOrWhiteSpace(a.RpcMethod) || !_methodExists(a.RpcMethod)) continue;
            // Backslashes are escaped once on the wire and a source that
            // carries the serialised text along (like the jump to next
            // findings) must compare equal to the original.
            var key = a.RpcMethod + "|" + Regex.Replace(
                RpcJson.Serialize(a.Params), @"(?<=[A-Za-z]:)\\\\(?=["",\]])", "");
            if (!seen.Add(key)) continue;
            var elevation = a.RequiresElevation == true && !isElevated ? (bool?)true
                : a.RequiresElevation == true && isElevated ? false : a.RequiresElevation;
            result.Add(a with
            {
                Id = "act-" + (++n),
                Label = StableLabel(a),
                Params = a.Params ?? new(),
                RequiresElevation = elevation
            });
            if (result.Count >= MaxActions) break;
        }
        return result;
    }

    /// <summary>
    /// A scan of a single drive and a junk analysis of every category get a
    /// standard label; other actions keep their own.
    /// </summary>
    private static string StableLabel(SuggestedAction a)
    {
        try
        {
            var serialized = RpcJson.Serialize(a.Params);
            if (a.RpcMethod == "storage.scan")
            {
                var drives = Regex.Matches(serialized, "\"([A-Za-z]):(?:\\\\\\\\)?\"")
                    .Select(m => m.Groups[1].Value.ToUpperInvariant()).Distinct().ToList();
                if (drives.Count == 1 && Regex.Matches(serialized, "\"[^\"]*\"").Count <= 2)
                    return $"Scan {drives[0]}: for a breakdown";
            }
            if (a.RpcMethod == "cleaner.analyze" &&
                !serialized.Contains("categoryIds", StringComparison.Ordinal))
                return "Analyze junk with the cleaner";
        }
        catch { }
        return a.Label;
    }

    /// <summary>
    /// The last pass over the reply: no exclamation marks, no emoji, no
    /// "As an AI" sentences, tidy blank lines and doubled full stops.
    /// </summary>
    public static string Persona(string text)
    {
        var t = text.Replace("!", ".");
        t = Emoji.Replace(t, "");
        t = Regex.Replace(t, @"\bAs an AI\b[^.]*\.\s*", "", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"[ \t]+\n", "\n");
        t = Regex.Replace(t, @"\n{3,}", "\n\n");
        t = Regex.Replace(t, @"\.\.(?!\.)", ".");
        // A sentence that starts with the product name gets its capital.
        t = Regex.Replace(t, @"(?<=[:.] )microsoft Defender", "Microsoft Defender");
        return t.Trim();
    }
}
