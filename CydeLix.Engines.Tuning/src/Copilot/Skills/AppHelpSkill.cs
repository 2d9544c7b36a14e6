/*
 * Answers the copilot's "help." intents with fixed, local text built into a Draft. AnswerAsync
 * sends each intent id to one private builder. Each builder reads the question, and sometimes the
 * collected PC facts or the page context, then adds a lead, paragraphs, lists, action chips and
 * follow-up questions to the shared Draft. Three static regex tables (how-to pointers,
 * out-of-scope topics and glossary terms) are scanned in order and the first match wins, so the
 * order of the entries settles overlaps. Where facts such as the system drive, memory or vault
 * contents exist, the glossary and hardware answers add this PC's own numbers.
 */
using System.Text.RegularExpressions;

namespace CydeLix.Engines.Tuning.Copilot.Skills;

/// <summary>
/// How-to, glossary and product questions: "how do I change the theme", "can you
/// run things for me", "is it safe": short local pointers into the app.
/// </summary>
public sealed class AppHelpSkill : SkillBase
{
    /// <summary>How-to topics: pattern, what to say, page to route to.</summary>
    private static readonly (Regex Re, string Lead, string? Route)[] HowTo =
    [
        (new Regex("schedul|automat|every (day|week|night)|daily|weekly|nightly|recurring", RegexOptions.IgnoreCase),
            "Schedules live on the Profiles page: open a profile (Daily clean is the usual " +
            "one), click Schedule, pick daily, weekly, at logon or when idle, and save. It " +
            "runs in the background and writes a report each time.", "profiles"),
        (new Regex("export|save (the|a|my) (report|audit|log)|download (the|a|my) (report|audit|log)|print", RegexOptions.IgnoreCase),
            "Reports export from the Reports page (open one, Export, JSON or HTML); the " +
            "audit log exports from the Vault & undo page (Audit tab, Export, JSON, CSV or HTML).", "reports"),
        (new Regex("letters? (?:a bit |a little |much )?bigger|text (?:a bit |a little |much )?bigger|" +
            "bigger (?:text|letters|font|writing)|larger (?:text|letters|font|writing)|" +
            "font size|text size|too small|hard to read|my eyes|zoom|magnif|" +
            "writing on the screen|writing is (?:too )?small", RegexOptions.IgnoreCase),
            "Yes: in Settings, Appearance, move the **Font scale** slider up (125 % or 150 % is " +
            "a comfortable step) and everything in CydeLix grows at once. To make Windows " +
            "itself bigger too, open Windows Settings, Accessibility, Text size and drag that " +
            "slider; it applies to every program.", "settings"),
        (new Regex("theme|dark mode|light mode|accent|colou?r|density|font|motion|animation|high contrast|colou?r ?blind", RegexOptions.IgnoreCase),
            "Appearance is under Settings: theme (system, dark, light, OLED, high contrast), " +
            "accent colour, density, motion, font scale and colour-blind modes.", "settings"),
        (new Regex("context menu|right.?click|explorer integration", RegexOptions.IgnoreCase),
            "Settings, Integration: Context menu adds \"Scan with CydeLix\" to Explorer's " +
            "right-click menu; it is off by default and reversible.", "settings"),
        (new Regex("tray|minimi[sz]e|start with windows|start minimi[sz]ed|autostart jalvarex|run at startup", RegexOptions.IgnoreCase),
            "Settings, Integration: Start with Windows, Start minimized and Minimize to tray are " +
            "separate toggles; the startup entry is a Run value CydeLix writes and removes itself.", "settings"),
        (new Regex("exclu|whitelist|ignore|skip (a|the|this) folder|never (clean|touch|scan)", RegexOptions.IgnoreCase),
            "Exclusions are set per job: the storage scan takes exclude paths in its options, and " +
            "the cleaner lets you uncheck categories and individual items before executing. " +
            "There is no global ignore list yet.", "cleaner"),
        (new Regex("retention|30 days|how long .* vault|keep .* vault|vault .* days", RegexOptions.IgnoreCase),
            "Settings, Safety: Quarantine retention (days) controls how long the vault keeps " +
            "removed files; 30 is the default.", "settings"),
        (new Regex("safety tier|conservative|aggressive|balanced tier|quarantine by default|restore point (before|automatically)|auto.?restore", RegexOptions.IgnoreCase),
            "Settings, Safety: the safety tier (conservative, balanced, aggressive) sets which " +
            "cleaner categories are pre-selected, and Quarantine by default and Automatic restore " +
            "point are separate toggles.", "settings"),
        (new Regex("language|translat", RegexOptions.IgnoreCase),
            "Settings, General has the language list; the app restarts to apply it.", "settings"),
        (new Regex("local (model|llm)|ollama|lm studio|endpoint|use (a|the|my) model", RegexOptions.IgnoreCase),
            "Open the settings drawer on this Copilot page: it detects Ollama and LM Studio on " +
            "this machine, and one click sets the endpoint and model. Only loopback or private " +
            "addresses are accepted.", "copilot"),
        (new Regex("clear (all )?(the )?chats|delete (all )?(the )?(chats|conversations|history)|forget", RegexOptions.IgnoreCase),
            "The settings drawer on this page has Clear all chats; sessions are stored only in " +
            "your local data folder.", "copilot"),
        (new Regex("power plan|high performance|ultimate", RegexOptions.IgnoreCase),
            "Power plans switch as part of a gaming boost (Gaming page); outside a boost, " +
            "Windows Settings, System, Power owns them.", "gaming"),
        (new Regex("treemap|sunburst|map (of|my)|visuali[sz]", RegexOptions.IgnoreCase),
            "The Space analyzer page draws the treemap and sunburst of the loaded scan; click a " +
            "block to drill in, right-click for actions.", "analyzer"),
        (new Regex("restore point", RegexOptions.IgnoreCase),
            "Vault & undo, Restore points tab: create one with a description; it needs " +
            "administrator rights and System Protection turned on.", "vault"),
        (new Regex("update jalvarex|new version|check for updates|upgrade jalvarex", RegexOptions.IgnoreCase),
            "CydeLix does not update itself or check online; install the new version over " +
            "the old one and your data folder is kept.", null),
        (new Regex("uninstall jalvarex|remove jalvarex|get rid of jalvarex", RegexOptions.IgnoreCase),
            "Uninstall from Windows Settings, Apps. Restore anything you want from the vault " +
            "first; the data folder (vault, reports, chats) is removed with it.", "vault"),
        (new Regex("command line|cli|argument|switch|headless|script", RegexOptions.IgnoreCase),
            "CydeLix is a desktop app; scheduling through Profiles is the supported automation. " +
            "There is no command-line mode.", "profiles"),
    ];

    /// <summary>Things outside what the app can see or do: a shutdown, a Wi-Fi or
    /// network problem, a printer, email: name the limit, then give the one or two
    /// real steps.</summary>
    private static readonly (Regex Re, string Lead, string Steps)[] Outside =
    [
        (new Regex(@"\b(?:turn(?:ing)? (?:off|the .{0,12} off)|shut ?down|shutting down|power (?:off|down)|switch(?:ing)? off)\b", RegexOptions.IgnoreCase),
            "I can't shut the PC down myself; nothing in CydeLix turns the machine off.",
            "Start, then the Power button, then Shut down does it (or hold the physical power button for a forced stop if Windows is frozen)."),
        (new Regex(@"\b(?:restart|reboot)\b", RegexOptions.IgnoreCase),
            "I can't restart the PC myself; CydeLix never restarts the machine on its own.",
            "Start, Power, Restart does it; if something is frozen, holding the power button for ten seconds forces it off."),
        (new Regex(@"\b(?:log ?off|log ?out|sign ?out|lock)\b", RegexOptions.IgnoreCase),
            "Signing out or locking is Windows' job, not mine.", "Win+L locks the PC; Start, your account picture, Sign out signs out."),
        (new Regex(@"\b(?:write|compose|draft|type up|type|make|create|help me write|help me with) (?:me |up )?(?:a |an |the |my |this |that |some |quick |short |nice |good |polite )?(?:email|e mail|mail|letter|message|text|essay|poem|story|cover letter|resume|cv|note|reply|response|apology|excuse|speech|post|tweet|caption|report|homework|paper)\b|\bemail to my\b", RegexOptions.IgnoreCase),
            "I only help with this PC, so I cannot write emails, letters or messages for you.",
            "A mail app's own compose window (or any word processor) is the place for that; for the PC itself, ask me anything below."),
        (new Regex(@"\b(?:ping|latency|packet loss|lag spikes|rubber banding)\b", RegexOptions.IgnoreCase),
            "Ping is network latency, the round trip to the game's server, and it is outside " +
            "what I can see or change: a gaming boost pauses background apps and raises the " +
            "game's priority, but it does not touch the connection.",
            "The levers that do help: a wired Ethernet cable instead of Wi-Fi, a router " +
            "restart, closing downloads and cloud sync while you play (a boost pauses sync " +
            "clients, which helps only if they were uploading), and picking the nearest game " +
            "server. If every device is laggy, it is the connection, not this PC."),
        (new Regex(@"\b(?:wifi|wi fi|wi-fi|internet|network|ethernet|router|modem|connection|hotspot|vpn|dns|bluetooth|download speed|upload speed)\b", RegexOptions.IgnoreCase),
            "Wi-Fi and the network are outside what I can see: I read this PC's drives, " +
            "processes, memory and temperatures, not the connection.",
            "Settings, Network & internet, Advanced network settings, Network troubleshooter " +
            "is the first stop; restarting the router fixes more than it should. If every " +
            "device is slow, it is the connection, not this PC."),
        (new Regex(@"\b(?:printer|printers|print job|printing|scanner|fax|copier)\b", RegexOptions.IgnoreCase),
            "Printers are outside what I can see; I have no view of the print queue or the driver.",
            "Settings, Bluetooth & devices, Printers & scanners, pick the printer, Run the " +
            "troubleshooter; turning the printer off and on clears most stuck queues."),
        (new Regex(@"\b(?:email|emails|e mail|gmail|inbox|outlook account|calendar|contacts)\b", RegexOptions.IgnoreCase),
            "Email accounts are outside what I can see; I do not read mail apps or their settings.",
            "The mail app's own account settings (or the provider's website) is where a " +
            "sign-in or sync problem lives."),
        (new Regex(@"\b(?:password|passwords|microsoft account|windows hello|pin|fingerprint|activation|product key|licen[cs]e)\b", RegexOptions.IgnoreCase),
            "Passwords, PINs and activation are outside what I can see or change.",
            "Settings, Accounts, Sign-in options covers PIN and Windows Hello; " +
            "account.microsoft.com handles a Microsoft account password."),
        (new Regex(@"\b(?:speakers?|sound|audio|microphone|mic|headset|headphones|webcam|camera)\b", RegexOptions.IgnoreCase),
            "Sound and camera hardware are outside what I can see.",
            "Settings, System, Sound (or Bluetooth & devices, Cameras) and the troubleshooter " +
            "under Settings, System, Troubleshoot are the places to look; a wrong default device " +
            "explains most silent PCs."),
        (new Regex(@"\b(?:mouse|keyboard|touchpad|trackpad|controller|gamepad|usb port|usb stick|sd card|second monitor|external monitor|hdmi|displayport|projector)\b", RegexOptions.IgnoreCase),
            "Devices and displays are outside what I can see.",
            "Settings, Bluetooth & devices lists them; Device Manager shows a yellow mark on " +
            "anything with a driver problem."),
        (new Regex(@"\b(?:install|download|buy|purchase|activate)\b", RegexOptions.IgnoreCase),
            "Installing software is not something I do; I only remove junk and change settings you confirm.",
            "The Microsoft Store or the maker's own website is the safe source; avoid download " +
            "portals that bundle extras."),
        (new Regex(@"\b(?:website|web page|webpage|netflix|youtube|facebook|instagram|whatsapp|tiktok|banking)\b", RegexOptions.IgnoreCase),
            "Websites and online services are outside what I can see.",
            "If a site misbehaves in one browser, try another; if it misbehaves everywhere, " +
            "it is the site or the connection."),
    ];

    /// <summary>The app's own vocabulary: pattern, key, plain-language definition.</summary>
    private static readonly (Regex Re, string Key, string Full)[] GlossaryTerms =
    [
        (new Regex(@"\b(?:10 ?% (?:line|free|mark|rule|threshold)|the 10 ?%|ten percent|low space line|under 10)\b", RegexOptions.IgnoreCase), "10 % line",
            "The 10 % line is the point where a drive has less than a tenth of its space free. Below it " +
            "Windows Update can fail for lack of room (a feature update wants about 20 GB), the drive " +
            "slows down as it hunts for free blocks, and Windows has less spare disk to use as overflow " +
            "memory when RAM runs short; games and browsers start failing in odd ways too."),
        (new Regex(@"\b(?:cache|caches|cached)\b", RegexOptions.IgnoreCase), "cache",
            "A cache is a folder of temporary copies a program keeps so it opens faster next time (web " +
            "pages, thumbnails, game files). Deleting one is safe because the program simply makes it " +
            "again; the only cost is that first open being a touch slower."),
        (new Regex(@"\bshader", RegexOptions.IgnoreCase), "shader cache",
            "A shader cache is a set of files a game saves so it starts faster the second time (the " +
            "graphics card's compiled instructions). Games rebuild it on their own, so clearing it is " +
            "safe; the first launch afterwards is a little slower."),
        (new Regex(@"\b(?:process|processes)\b", RegexOptions.IgnoreCase), "process",
            "A process is one running program, or one part of it (a browser runs one per tab). Task " +
            "Manager and the Processes page list them with what each one costs. Ending a process closes " +
            "it; anything unsaved in it is lost, so save first."),
        (new Regex(@"\brestore point", RegexOptions.IgnoreCase), "restore point",
            "A restore point is a snapshot of Windows itself (system files, drivers, settings, installed " +
            "programs) that Windows can be rolled back to after a bad update or driver. It does not " +
            "include your own files, and it is not a backup."),
        (new Regex(@"\b(?:ram|memory)\b", RegexOptions.IgnoreCase), "RAM",
            "RAM (memory) is the fast working space programs use while they run; it empties when the PC " +
            "turns off. It is not disk space: a full drive and full memory are different problems. When " +
            "memory runs short, Windows slows down because it starts using the disk as spare memory."),
        (new Regex(@"\bstartup (?:item|items|program|programs|app|apps|entry|entries)\b|\bautostart\b", RegexOptions.IgnoreCase), "startup item",
            "A startup item is a program that launches itself when you sign in to Windows. Each one costs " +
            "a little time at sign-in and some memory afterwards. Turning one off does not uninstall it; " +
            "the program just waits until you open it."),
        (new Regex(@"\bvault\b|\bquarantin", RegexOptions.IgnoreCase), "vault",
            "The vault is where CydeLix puts everything it removes, for 30 days, so any file can be " +
            "put back with one click. It is the app's own safety net; the Recycle Bin is Windows' one for " +
            "things you delete yourself."),
        (new Regex(@"\bjunk\b", RegexOptions.IgnoreCase), "junk",
            "Junk is temporary files, caches and leftovers that programs no longer need: things they " +
            "created while working and forgot to tidy up. It never means your own documents, photos or " +
            "programs."),
        (new Regex(@"\b(?:storage )?scan\b", RegexOptions.IgnoreCase), "scan",
            "A scan reads every file on the drive once and remembers the sizes, so the app can show what " +
            "takes the space. It changes nothing and deletes nothing."),
        (new Regex(@"\b(?:junk )?analysis\b|\banalyze\b|\banalyse\b", RegexOptions.IgnoreCase), "analysis",
            "The junk analysis looks through the temp folders, caches and leftovers, counts what is there " +
            "and sorts it by risk. It only looks; nothing is removed until you press Clean and confirm."),
        (new Regex(@"\b(?:gb|gigabyte|gigabytes|gigs|mb|tb)\b", RegexOptions.IgnoreCase), "GB",
            "GB (gigabyte) is a unit of space: one GB holds roughly 250 photos, a film in HD is a few GB, " +
            "and Windows itself takes about 30 GB."),
        (new Regex(@"\bpercent|percentage|%\b", RegexOptions.IgnoreCase), "percent",
            "A percentage is a share of the whole: 87 % of memory in use means 87 of every 100 parts are " +
            "taken and 13 are free. For memory, above about 85 % is where the PC starts to feel slow; for " +
            "a drive, under 10 % free is where Windows struggles."),
        (new Regex(@"\b(?:cpu|processor)\b", RegexOptions.IgnoreCase), "CPU",
            "The CPU (processor) is the chip that does the thinking. 100 % means it cannot keep up and " +
            "everything waits its turn; a busy CPU is also why fans get loud."),
        (new Regex(@"\bgpu\b|graphics card", RegexOptions.IgnoreCase), "GPU",
            "The GPU (graphics card) is the chip that draws what you see; games lean on it most. A laptop " +
            "often has two: a small one built into the processor for the desktop and a big one for games."),
        (new Regex(@"\bssd\b", RegexOptions.IgnoreCase), "SSD",
            "An SSD is a drive with no moving parts; it is what makes a PC start in seconds. A hard disk " +
            "(HDD) spins a platter and is slower; TRIM is the SSD's weekly tidy-up that keeps it fast."),
        (new Regex(@"\bhdd\b|hard disk|hard drive", RegexOptions.IgnoreCase), "hard disk",
            "A hard disk (HDD) stores files on a spinning platter; it is slower than an SSD, and it is " +
            "the one kind of drive that benefits from defragmenting."),
        (new Regex(@"\bdrivers?\b", RegexOptions.IgnoreCase), "driver",
            "A driver is the small program Windows uses to talk to a piece of hardware (the graphics " +
            "card, the sound chip, the Wi-Fi). An old or broken driver is behind most stutter and " +
            "blue-screen problems."),
        (new Regex(@"\btemp(?:orary)? files\b|\btemp\b", RegexOptions.IgnoreCase), "temp files",
            "Temp files are scratch files programs create while working (an installer unpacking, a " +
            "document being edited) and forget to delete. Ones older than a day are leftovers, and the " +
            "cleaner only touches those."),
        (new Regex(@"\bundo (?:journal|list)\b|\bjournal\b", RegexOptions.IgnoreCase), "undo list",
            "The undo list is where every change CydeLix makes is written down with its exact " +
            "reverse, so one click on the Vault & undo page puts it back."),
        (new Regex(@"\baudit log\b|\bchange log\b|\baudit\b", RegexOptions.IgnoreCase), "change log",
            "The change log is a record of every action the app took: what it touched, when, and how it " +
            "went. It stays on this PC and can be saved as a file."),
        (new Regex(@"\btreemap\b|\bsunburst\b", RegexOptions.IgnoreCase), "treemap",
            "The treemap is a map of what uses space: every folder is a box, and bigger boxes are bigger " +
            "folders, so the space hogs stand out at a glance."),
        (new Regex(@"\bpaging\b|\bpage ?file\b|\bswap\b", RegexOptions.IgnoreCase), "paging",
            "Paging is Windows using part of the disk as spare memory when RAM runs short. It keeps things " +
            "running, but the disk is far slower than memory, so the PC feels sluggish while it happens."),
        (new Regex(@"\bthumbnail", RegexOptions.IgnoreCase), "thumbnail cache",
            "The thumbnail cache is the folder of small preview pictures Explorer keeps so folders full of " +
            "photos open quickly. It is rebuilt as you browse, so clearing it is safe."),
        (new Regex(@"\bboot(?:ing)?\b", RegexOptions.IgnoreCase), "boot",
            "Boot (or startup) is the PC starting up, from the power button until the desktop is usable. " +
            "Under a minute is normal on an SSD."),
        (new Regex(@"\belevat|administrator|admin rights", RegexOptions.IgnoreCase), "administrator rights",
            "Administrator rights are Windows' permission for system-wide changes. When an action needs " +
            "them, Windows asks yes or no in a permission box and CydeLix reopens itself as " +
            "administrator; the PC stays on."),
        (new Regex(@"\b(?:risk|safety) tier|\btiers?\b", RegexOptions.IgnoreCase), "risk tier",
            "A risk tier is the label on every cleaner item: safe (rebuilt automatically, never your " +
            "data), low (harmless with a small side effect), medium (usually junk, worth a glance) and " +
            "high (only if you are sure). Only safe and low are ticked by default."),
        (new Regex(@"\bdebloat|bloatware\b", RegexOptions.IgnoreCase), "bloatware",
            "Bloatware is software you did not ask for: preinstalled apps, trial software and helpers " +
            "that cost startup time and memory. Debloating removes it reversibly."),
        (new Regex(@"\btelemetry\b", RegexOptions.IgnoreCase), "telemetry",
            "Telemetry is the diagnostic data Windows sends to Microsoft about crashes and app usage; " +
            "never your files. It can be cut to the minimum with a few reversible switches."),
        (new Regex(@"\bcheckup\b", RegexOptions.IgnoreCase), "checkup",
            "The checkup is a one-minute read of everything at once: space, junk, startup, memory, CPU, " +
            "temperatures, restore points. It only reads; every fix it suggests is a chip you confirm."),
        (new Regex(@"\buptime\b", RegexOptions.IgnoreCase), "uptime",
            "Uptime is how long the PC has been on since its last restart. A restart clears leaked memory " +
            "and finishes updates, which is why one a week helps."),
        (new Regex(@"\bthrottl", RegexOptions.IgnoreCase), "throttling",
            "Throttling is a chip slowing itself down to stay cool once it passes about 90 °C; it feels " +
            "like sudden stutter or a slow PC under load. Dust and blocked vents are the usual causes."),
        (new Regex(@"\bfps\b|frame rate", RegexOptions.IgnoreCase), "FPS",
            "FPS (frames per second) is how many pictures a game draws each second; 60 is smooth, under " +
            "30 feels choppy. Stutter is frames arriving unevenly even when the average is fine."),
    ];

    /// <summary>
    /// Claims every intent whose id begins with "help.". The comparison is ordinal and therefore
    /// case-sensitive: "help.glossary" is handled, but "Help.glossary" is not. A help id that
    /// AnswerAsync does not name still lands here and gets the capabilities answer.
    /// </summary>
    public override bool Handles(string intentId) => intentId.StartsWith("help.", StringComparison.Ordinal);

    /// <summary>
    /// Builds the whole answer synchronously and returns it as an already completed task, so
    /// nothing here awaits and the Draft is ready when the call returns.
    /// </summary>
    public override Task<Draft> AnswerAsync(SkillRequest req, CancellationToken ct)
    {
        // A fresh Draft for each call, so no answer carries text over from a previous request.
        var d = new Draft();
        // Each known intent id goes to exactly one builder, and that builder alone fills the
        // Draft.
        switch (req.Ask.IntentId)
        {
            case "help.tiers": Tiers(req, d); break;
            case "help.shortcuts": Shortcuts(d); break;
            case "help.navigate": Navigate(req, d); break;
            case "help.howDoI": HowDoI(req, d); break;
            case "help.outOfScope": OutOfScope(req, d); break;
            case "help.adminRights": AdminRights(req, d); break;
            case "help.whatYouKnow": WhatYouKnow(req, d); break;
            case "help.glossary": Glossary(req, d); break;
            case "help.doesActionDelete": DoesActionDelete(req, d); break;
            case "help.dataLocation": DataLocation(req, d); break;
            // Any other help.* id falls through to the capabilities overview, so an unrecognised
            // help intent still gets a populated Draft.
            default: Capabilities(req, d); break;
        }
        return Task.FromResult(d);
    }

    /// <summary>"How do I schedule a clean?", "export my audit log": the matching
    /// pointer.</summary>
    private void HowDoI(SkillRequest req, Draft d)
    {
        // Every regex in this method runs against the normalized form of the question, not the raw
        // text.
        var q = req.Ask.Normalized;
        // Sources are hidden for a how-to pointer; the branches that answer label the text with
        // Source("App help") instead.
        d.SuppressSources = true;

        // Export (audit questions have their own pointer; the rest share one).
        if (Regex.IsMatch(q, @"\b(?:export|download|save|print)\b") &&
            Regex.IsMatch(q, @"\b(?:audit|log|logs|history|changes|activity|audit trail)\b"))
        {
            d.Lead("The audit log exports to CSV, JSON or HTML: confirm the chip below and CydeLix asks where to save the file, or use Export on the Audit tab of the Vault & undo page.",
                   "One click: the export chip below writes the audit log to a file you pick (CSV, JSON or HTML).");
            d.P("Every action, target, outcome and size is in it, oldest to newest.", 40);
            // Only the CSV chip is promoted and the JSON chip is added as a plain action. Both
            // call safety.exportAudit and differ only in the format argument.
            d.Promote(d.Action("Export the audit log (CSV)", "safety.exportAudit", new { format = "csv" }));
            d.Action("Export the audit log (JSON)", "safety.exportAudit", new { format = "json" });
            d.P(RouteLink("Open Vault & undo", "vault") + ".", 30);
            d.Source("App help");
            d.Follow("What did you change recently?", "Can I undo the last change?", "What is in the vault?");
            return;
        }
        // Second export case: an export verb plus a report word, as in "download the analysis
        // results". Because "log" is tested in the audit branch first, "save the report log" gets
        // the audit answer, not this one.
        if (Regex.IsMatch(q, @"\b(?:export|download|save|print)\b") &&
            Regex.IsMatch(q, @"\b(?:report|reports|results|analysis)\b"))
        {
            d.Lead("Reports export from the Reports page: open the report, click Export, and pick JSON or HTML; the file lands wherever you choose.",
                   "Each report has an Export button (JSON or HTML) on the Reports page.");
            // Unlike the audit case, this answer offers no action chip, only the pointer and a
            // link to the Reports page.
            d.P(RouteLink("Open Reports", "reports") + ".", 40);
            d.Source("App help");
            d.Follow("What did you change recently?", "What can you do?", "What is in the vault?");
            return;
        }
        // Scans the HowTo table in declaration order and takes the first pattern that matches, so
        // order settles overlaps. "Make the font size bigger" hits the font-size entry before the
        // broader theme entry, whose pattern also contains "font". "Restore point automatically"
        // hits the safety-tier entry before the plain restore-point entry. When nothing matches,
        // FirstOrDefault yields the default tuple.
        var hit = HowTo.FirstOrDefault(h => h.Re.IsMatch(q));
        // Every table entry has a non-null Lead, so a null Lead can only mean the empty default
        // tuple, that is, no match.
        if (hit.Lead is not null)
        {
            // A matched how-to uses only the table's lead text and route; it never adds action
            // chips.
            d.Lead(hit.Lead);
            // Route can be null (the update entry has none), and then no link paragraph is added.
            if (hit.Route is not null) d.P(RouteLink("Open it", hit.Route) + ".", 40);
            d.Source("App help");
            d.Follow("What can you do?", "What keyboard shortcuts are there?", "What does the Balanced tier mean?");
            return;
        }
        // Fallback when no how-to matched: ask for more detail and list the main settings pages.
        // Each of the four quick prompts is worded to hit a HowTo entry on the next turn
        // (schedule, theme, "how long … vault", local model).
        d.Lead("I can point you to the right page; tell me a little more about what you want " +
               "to set up.", "Most settings are two clicks away; which one are you after?");
        d.List([
            RouteLink("Settings", "settings") + " — appearance, safety tier, vault retention, integration (context menu, tray, start with Windows).",
            RouteLink("Profiles", "profiles") + " — one-click routines and schedules.",
            RouteLink("Vault & undo", "vault") + " — restore removed files, undo changes, read or export the audit log.",
            "This page's settings drawer — local model, streaming, remember chats.",
        ], 70, 2);
        // The Quick calls chain, adding the four prompts in the order written.
        d.Quick("Schedule a clean", "how do I schedule a daily clean?")
         .Quick("Change the theme", "how do I change the theme?")
         .Quick("Vault retention", "how long does the vault keep files?")
         .Quick("Local model", "how do I use a local model?");
        d.Follow("What can you do?", "What keyboard shortcuts are there?");
    }

    /// <summary>"My PC smells" and the like: say what the app cannot do, then the
    /// nearest real thing it can.</summary>
    private void OutOfScope(SkillRequest req, Draft d)
    {
        var q = req.Ask.Normalized;
        // Example questions for the current page. Every branch of Examples returns three items,
        // and the ex[0] and ex[1] follow-ups below depend on that.
        var ex = Examples(req.PageName);
        // The first matching Outside entry wins, so specific topics sit ahead of broad ones. "My
        // ping is high on wifi" gets the ping answer rather than the network one, and "write an
        // email to my boss" gets the writing answer before the email-account entry. With no match
        // the tuple is the default, with null Lead and Steps.
        var hit = Outside.FirstOrDefault(o => o.Re.IsMatch(q));
        d.SuppressSources = true;
        // The ?? supplies the generic out-of-range lead when nothing matched, for example "my PC
        // smells"; the second text is passed unchanged in either case.
        d.Lead(hit.Lead ?? "That is outside what I can see: I read this PC's drives, processes, " +
               "memory, startup and temperatures, not the rest of the world.",
               "Not one I can help with directly, but here is the pointer and what I can do about the PC itself.");
        // Only a matched entry has Steps, so the generic case goes straight to what the app can
        // do.
        if (hit.Steps is not null) d.P(hit.Steps, 80);
        d.P("For the PC itself I can help with these:", 60);
        // The page's examples are bolded and listed, and the checkup chip is always offered as the
        // nearest thing the app can do.
        d.List(Array.ConvertAll(ex, e => "**" + e + "**"), 60, 3);
        d.Action("Run a checkup", "copilot.checkup", new { });
        d.Follow(ex[0], ex[1], "Run a checkup");
    }

    /// <summary>"What is a cache?": the plain-language definition, grounded in this
    /// PC's own numbers where the facts allow it.</summary>
    private void Glossary(SkillRequest req, Draft d)
    {
        var q = req.Ask.Normalized;
        d.SuppressSources = true;
        // Glossary lookup is first match in table order, so when a question names two terms the
        // earlier entry wins. For example, "is RAM the same as the page file" gets the RAM
        // definition because RAM is listed before paging.
        var hit = GlossaryTerms.FirstOrDefault(g => g.Re.IsMatch(q));
        // Key is null only in the default tuple, meaning no term matched. The reply then names
        // words it can explain and offers four quick prompts.
        if (hit.Key is null)
        {
            d.Lead("Tell me the word and I will explain it in plain language: cache, process, " +
                   "RAM, restore point, vault, junk, scan, GB, startup item, driver, SSD, and so on.",
                   "Which word? I can explain any of the terms the app uses.");
            d.Quick("Cache", "what is a cache?").Quick("RAM", "what is RAM?")
             .Quick("Restore point", "what is a restore point?").Quick("The vault", "what is the vault?");
            d.Follow("What can you do?", "Is my PC healthy?");
            return;
        }
        // The definition is always the lead, and the switch below may add one paragraph of this
        // PC's figures. Each case that is entered clears SuppressSources. When a case's when-guard
        // fails, for instance because there is no drive or memory reading, the answer is the
        // definition alone and sources stay hidden.
        d.Lead(hit.Full);
        var f = req.Facts;
        switch (hit.Key)
        {
            // Needs a system drive with a positive total, which also keeps the divisions below
            // from dividing by zero.
            case "10 % line" when f.SystemDrive is { TotalBytes: > 0 } sd:
            {
                var pct = 100.0 * sd.FreeBytes / sd.TotalBytes;
                // Example: with 500 GB total and 30 GB free, pct is 6 and extra = 50 GB − 30 GB =
                // 20 GB, the amount that lifts free space back to a tenth. extra is clamped at
                // zero before it is shown.
                var extra = (long)(sd.TotalBytes * 0.1) - sd.FreeBytes;
                // Below 10 % the paragraph names the shortfall; at or above 10 % it only confirms
                // the drive is past the line.
                d.P(pct < 10
                    ? $"On this PC: {DriveLabel(sd)} has {Fmt.B(sd.FreeBytes)} free ({Fmt.PctFree(pct)}), " +
                      $"so about **{Fmt.B(Math.Max(extra, 0L))} more** would put it back above the line; " +
                      "a few GB beyond that gives comfortable headroom."
                    : $"On this PC: {DriveLabel(sd)} has {Fmt.B(sd.FreeBytes)} free ({Fmt.PctFree(pct)}), " +
                      "which is above the line.", 85);
                // Clears the suppression set at the top, because this paragraph now rests on
                // measured drive facts.
                d.SuppressSources = false;
                break;
            }
            // Same positive-total guard as the 10 % case, here applied to the GB term so the unit
            // is shown on this machine's system drive.
            case "GB" when f.SystemDrive is { TotalBytes: > 0 } gbDrive:
            {
                var pct = 100.0 * gbDrive.FreeBytes / gbDrive.TotalBytes;
                // "About 1 in N" is 100 divided by pct and rounded, with pct floored at 1 and N
                // floored at 2. So 25 % free reads "1 in 4", 0.5 % reads "1 in 100", and 80 %
                // (1.25, which rounds to 1) still reads "1 in 2". The closing phrase bands free
                // space at under 10 %, under 20 % and the rest.
                d.P($"On this PC: {DriveLabel(gbDrive)} holds {Fmt.B(gbDrive.TotalBytes)} in all and {Fmt.B(gbDrive.FreeBytes)} " +
                    $"is still free, about 1 in {Math.Max(2, (int)Math.Round(100d / Math.Max(1d, pct)))}" +
                    (pct < 10 ? ", which is on the low side" : pct < 20 ? ", which is enough for now" : ", which is plenty") + ".", 80);
                d.SuppressSources = false;
                break;
            }
            // Needs a live memory snapshot with a positive total; the in-use share is used bytes
            // divided by total bytes.
            case "RAM" when f.Snapshot?.Memory is { TotalBytes: > 0 } m:
            {
                d.P($"On this PC: {Fmt.B(m.TotalBytes)} of RAM, {Fmt.B(m.UsedBytes)} in use right now ({Fmt.Pct(100d * m.UsedBytes / m.TotalBytes)}), {Fmt.B(m.AvailableBytes)} to spare.", 80);
                d.SuppressSources = false;
                break;
            }
            // Takes the first number in the question between 1 and 100. When there is none,
            // FirstOrDefault gives 0, which fails the > 0 test; the case also needs a live memory
            // total. Example: "what does 87 % mean" on 16 GB gives about 13.9 GB in use and 2.1 GB
            // left, and since 87 ≥ 85 the high-use sentence is chosen.
            case "percent" when req.E.Numbers.FirstOrDefault(n => n >= 1 && n <= 100) is > 0 and var pn
                                && f.Snapshot?.Memory is { TotalBytes: > 0 } pm:
            {
                d.P($"{pn:0} % of memory means {pn:0} of every 100 parts in use: on this PC that is " +
                    $"{Fmt.B(pm.TotalBytes * pn / 100d)} of {Fmt.B(pm.TotalBytes)}, leaving " +
                    $"{Fmt.B(pm.TotalBytes - pm.TotalBytes * pn / 100d)}. " +
                    (pn >= 85 ? "That is on the high side: switching between programs gets sluggish, and closing the biggest one helps straight away."
                              : "That is fine; Windows uses spare memory as a cache and hands it back when a program needs it."), 80);
                d.SuppressSources = false;
                break;
            }
            // Sums the byte counts of every shader cache in the facts; the case is skipped when
            // the list is null or empty.
            case "shader cache" when f.ShaderCaches is { Length: > 0 } sc:
            {
                d.P("On this PC they take " + Fmt.B(sc.Sum(x => x.Bytes)) + ", and clearing them is safe.", 75);
                d.SuppressSources = false;
                break;
            }
            case "cache" when f.Clean?.Categories is { Length: > 0 } cl:
            {
                // Counts as cache any analysed category whose Id contains "cache" (in any case) or
                // whose Group is "browsers".
                var cache = cl.Where(c => c.Id.Contains("cache", StringComparison.OrdinalIgnoreCase)
                                          || c.Group.Equals("browsers", StringComparison.OrdinalIgnoreCase)).Sum(c => c.Bytes);
                // With a zero total no paragraph is added, but the case still turns sources back
                // on.
                if (cache > 0)
                    d.P("On this PC the last analysis found " + Fmt.B(cache) + " of caches, all of it safe to clear.", 75);
                d.SuppressSources = false;
                break;
            }
            // Any quarantine summary, even an empty one, enters this case; a count of zero or less
            // reads as an empty vault.
            case "vault" when f.Quarantine is { } vault:
            {
                d.P(vault.Count <= 0 ? "Right now it is empty: nothing has been removed yet." : $"Right now it holds {Fmt.Count(vault.Count, "item")} ({Fmt.B(vault.TotalBytes)}).", 70);
                d.SuppressSources = false;
                break;
            }
        }
        // The first follow-up depends on the matched term, and terms not listed get a general
        // health question. The other two follow-ups are the same for every term.
        d.Follow(hit.Key switch
        {
            "cache" => "What can I clean safely?",
            "shader cache" => "Should I clear the shader cache?",
            "process" => "What is using my CPU right now?",
            "restore point" => "Do I need a restore point before cleaning?",
            "RAM" => "What is eating my RAM?",
            "startup item" => "What starts with Windows?",
            "vault" => "What is in the vault?",
            "junk" => "What can I clean safely?",
            "scan" or "analysis" => "Does the Analyze junk button delete anything?",
            "percent" or "GB" => "How much space do I have left?",
            "CPU" => "What is using my CPU right now?",
            "GPU" => "What is using my GPU?",
            "driver" => "Where do I get safe driver updates?",
            "administrator rights" => "Which actions need administrator rights?",
            _ => "Is my PC healthy?",
        }, "What can you do?", "Run a checkup");
    }

    /// <summary>
    /// Answers "does this delete anything?" for the action under discussion. It first works out
    /// which action is meant. For a read-only action asked about in safety terms it gives a
    /// yes-it-is-safe answer; otherwise it gives a per-action answer saying what, if anything, gets
    /// removed.
    /// </summary>
    private void DoesActionDelete(SkillRequest req, Draft d)
    {
        var q = req.Ask.Normalized;
        var f = req.Facts;
        d.SuppressSources = true;
        // The page context's primary action, if there is one, is the fallback subject when the
        // question names no action itself.
        var primary = req.Context?.PrimaryAction;
        // Words in the question take priority over the on-screen action and are checked in a fixed
        // order. "Does the analysis scan anything" counts as analyze because that test comes
        // first. Otherwise the primary action's RpcMethod picks the subject; a missing context or
        // action gives a null method, which the discard arm maps to "generic" like any unlisted
        // method.
        var about = Regex.IsMatch(q, @"\banaly[sz]") ? "analyze"
            : Regex.IsMatch(q, @"\bcheckup|check up\b") ? "checkup"
            : Regex.IsMatch(q, @"\bscan") ? "scan"
            : Regex.IsMatch(q, @"\bclean") ? "clean"
            : Regex.IsMatch(q, @"\bboost") ? "boost"
            : primary?.RpcMethod switch
            {
                "cleaner.analyze" => "analyze",
                "storage.scan" => "scan",
                "copilot.checkup" => "checkup",
                "cleaner.execute" => "clean",
                "duplicates.scan" => "scan",
                "gaming.boost" => "boost",
                "duplicates.resolve" => "resolve",
                "startup.setEnabled" => "startup",
                "debloat.apply" => "debloat",
                "safety.createRestorePoint" => "restorepoint",
                "gaming.clearShaderCaches" => "shaders",
                "monitor.processAction" => "process",
                _ => "generic",
            };
        // Flags worries about personal files, which adds a reassurance paragraph to the answer.
        var personal = Regex.IsMatch(q, @"\b(?:photos|pictures|documents|my files|personal|school|homework|my stuff)\b");
        // Only the bytes part of SafeJunk's result is used, and only in the clean answer, which
        // mentions it when it is above zero.
        var cleanable = SafeJunk(f.Clean).bytes;
        // Safety words, including "dangerous" and "risky", mark a yes/no safety question. For
        // read-only subjects this leads to the yes-first answer below.
        var amSure = Regex.IsMatch(q, @"\b(?:safe|ok|okay|fine|harmless|dangerous|risky)\b");
        // Detects a "does it delete" wording such as "will it delete" or "does the scan touch". It
        // adds ": it deletes nothing" to the yes-first lead.
        var askedDoes = Regex.IsMatch(q, @"\b(?:does|do|will|would|is|it|and|or) (?:it |that |this |the \w+ |anything )?(?:delete|deletes|remove|removes|erase|erases|wipe|lose|touch|touches|change|changes|get deleted|deleted)\b");
        // True when the question refers to a "not measured" note, or when the last reply in the
        // context contained "Not measured yet". A null context or null last content counts as
        // false. Only the analyze answers use this flag.
        var notMeasured = Regex.IsMatch(q, @"\b(?:not (?:available|measured)|says? .*not|the note|that note)\b")
                          || (req.Context?.LastContent?.Contains("Not measured yet", StringComparison.OrdinalIgnoreCase) ?? false);

        // "Is it safe to ..." about a read-only action is the yes/no question:
        // answer yes first, then explain.
        if (amSure && about is "analyze" or "scan" or "checkup")
        {
            // Reached only when amSure holds and the subject is analyze, scan or checkup; the
            // or-pattern binds to about, not to the &&. saysNo holds the shared read-only
            // explanation, and its discard arm is the checkup text.
            var saysNo = about switch
            {
                "analyze" => "Analyze only looks and counts: it walks through the temp folders and " +
                             "caches, adds up what is there and sorts it by how safe it is. Nothing is " +
                             "removed until you press **Clean** and confirm, and even then everything " +
                             "goes to the vault for 30 days first.",
                "scan" => "A scan only reads: it goes through every file once, remembers the sizes " +
                          "and draws the map of what uses space. Nothing is deleted, moved or changed.",
                _ => "The checkup only reads: space, junk, startup, memory, CPU, temperatures and " +
                     "restore points, in one pass. Every fix it suggests is a separate button that " +
                     "waits for your confirmation.",
            };
            // The short form names the action in words; "checkup" falls through to the last branch
            // of the nested conditional.
            d.Lead("**Yes, it is safe" + (askedDoes ? ": it deletes nothing" : "") + ".** " + saysNo,
                   "Yes: " + (about == "analyze" ? "Analyze" : about == "scan" ? "a scan" : "the checkup") + " is read-only; it looks and changes nothing.");
            // The "not measured yet" explanation concerns Analyze alone, so the scan and checkup
            // answers ignore notMeasured.
            if (notMeasured && about == "analyze")
                d.P("The \"not measured yet\" note simply means the analysis has not run in this session; the button runs it, about a minute.", 60);
            if (personal)
                d.P("Your photos, documents and other files are never on the cleaner's list either; it only ever removes temporary files programs rebuild.", 70);
            // Offers the matching read-only action. The scan roots at the system drive's root when
            // the facts know it, and at "C:" otherwise.
            if (about == "analyze") d.Action("Analyze junk with the cleaner", "cleaner.analyze", new { });
            else if (about == "scan") d.Action("Scan C: now", "storage.scan", new { roots = new[] { req.Facts.SystemDrive is { } sd ? Root(sd) : "C:" } });
            else d.Action("Run a checkup", "copilot.checkup", new { });
            d.Follow("What can I clean safely?", "Is CydeLix safe to use?", "What is in the vault?");
            // Returns early so the per-action switch and the personal-files paragraph after it are
            // not added again; this path has already added its own.
            return;
        }

        // Plain "does X delete" answers, one for each subject. The read-only subjects open with No
        // and offer their own action chip.
        switch (about)
        {
            case "analyze":
                d.Lead("**No.** Analyze is read-only: it walks through the temp folders and " +
                       "caches, adds up what is there and sorts it by how safe it is. Nothing is " +
                       "removed until you press **Clean** and confirm, and even then everything " +
                       "goes to the vault for 30 days first.",
                       "No: Analyze is read-only. Only Clean removes anything, after a confirmation, and into the vault.");
                if (notMeasured)
                    d.P("The \"not measured yet\" note simply means the analysis has not run in " +
                        "this session; the button runs it, about a minute.", 60);
                d.Action("Analyze junk with the cleaner", "cleaner.analyze", new { });
                break;
            case "scan":
                d.Lead("**No.** A scan only reads: it goes through every file once, remembers " +
                       "the sizes and draws the map of what uses space. Nothing is deleted, moved " +
                       "or changed.",
                       "No: a scan is read-only; it measures and changes nothing.");
                // Uses the same root choice as the yes-first scan chip: the system drive's root if
                // known, otherwise "C:".
                d.Action("Scan C: now", "storage.scan", new { roots = new[] { req.Facts.SystemDrive is { } sd ? Root(sd) : "C:" } });
                break;
            case "checkup":
                d.Lead("**No.** The checkup only reads: space, junk, startup, memory, CPU, " +
                       "temperatures and restore points, in one pass. Every fix it suggests is a " +
                       "separate chip that waits for your confirmation.",
                       "No: the checkup is read-only; it reports, and the chips under it ask before doing anything.");
                d.Action("Run a checkup", "copilot.checkup", new { });
                break;
            // Clean is the one subject answered with a yes. The answer limits removal to ticked
            // categories after a confirmation and into the vault, and names the Recycle Bin as the
            // exception. The cleanable total is added only when it is above zero.
            case "clean":
                d.Lead("**Yes, that one does remove files, but only the ticked junk categories, " +
                       "only after you confirm, and everything goes to the vault for 30 days " +
                       "first** (the Recycle Bin is the one exception, because those files were " +
                       "already deleted by you)." + (cleanable > 0 ? " Right now that is " + Fmt.B(cleanable) + " of caches and temp files." : "") +
                       " Documents, Pictures, Desktop and your own files are never on the list.",
                       "Clean removes the ticked junk after a confirmation, into the vault; your own files are never part of it.");
                break;
            case "boost":
                // The boost, shaders, startup, process, debloat, restore-point and resolve answers
                // carry no action chip; they only explain.
                d.Lead("**No, it deletes nothing.** A gaming boost pauses background apps, switches " +
                       "the power plan and raises the game's priority; End boost (or closing the " +
                       "game) puts everything back.",
                       "No: a boost changes settings for a while and reverses itself; it removes nothing.");
                break;
            case "shaders":
                d.Lead("**It removes only the shader caches** (files games keep so they start " +
                       "faster); games rebuild them, so nothing is lost except a slower first " +
                       "launch per game.", "Only the shader files, which games rebuild.");
                break;
            case "startup":
                d.Lead("**No.** A startup toggle only stops a program launching itself at sign-in; " +
                       "nothing is uninstalled, and the toggle is reversible from the Startup page.",
                       "No: it changes when the program starts, not whether it exists.");
                break;
            case "process":
                // When a primary action exists, its label is bolded after any existing ** is
                // stripped, so the markers do not nest. Without one, the sentence starts directly
                // with the explanation.
                d.Lead("**It closes that program, nothing more.** " +
                       (primary is not null ? "**" + primary.Label.Replace("**", "") + "** " : "") +
                       "Ending a program force-stops it, so anything unsaved inside it is lost; " +
                       "pausing just freezes it until you resume. No files are deleted either way.",
                       "It stops a program; no files are touched. Save first if the program has work open.");
                break;
            case "debloat":
                d.Lead("**It removes the listed built-in apps and switches, reversibly.** Store " +
                       "apps come back from the Store, services and tasks are switched back with " +
                       "one click, and a restore point is offered first. Your own files are never " +
                       "part of it.",
                       "It removes Windows extras reversibly; your files are not involved.");
                break;
            case "restorepoint":
                d.Lead("**No, it removes nothing.** Creating a restore point saves a snapshot of " +
                       "Windows itself so a bad driver or update can be rolled back; it needs " +
                       "administrator rights, so Windows asks yes or no first.",
                       "No: it only saves a snapshot of Windows.");
                break;
            case "resolve":
                d.Lead("**It removes the extra copies of duplicate files, keeping one of each**, " +
                       "after a confirmation and into the vault for 30 days.",
                       "It keeps one copy of each duplicate and puts the rest in the vault.");
                break;
            default:
                // Covers "generic" and every subject without its own case. With a primary action,
                // the label is followed by MetaSkill.TierNote for that action and the current
                // elevation. With none, the answer gives a general description of how chips
                // behave.
                d.Lead(primary is not null ? "**" + primary.Label.Replace("**", "") + "**: " + MetaSkill.TierNote(primary, req.IsElevated) : "Every chip says what it does before it runs: read-only ones (scan, analyze, checkup) just look, and anything that removes files puts them in the vault for 30 days first.",
                       "Nothing runs until you confirm it, and read-only chips change nothing at all.");
                break;
        }
        // Added after any per-action answer when personal files were mentioned; the early-return
        // path above handled its own version.
        if (personal)
            d.P("Your photos, documents and personal files are never on any of these lists; " +
                "the cleaner deals in temporary files programs rebuild.", 70);
        d.Follow("What can I clean safely?", "Is CydeLix safe to use?", "What is in the vault?");
    }

    /// <summary>"Where is my data?": the one local data folder, plus how to see it
    /// and what wiping it involves.</summary>
    private void DataLocation(SkillRequest req, Draft d)
    {
        var q = req.Ask.Normalized;
        d.SuppressSources = true;
        string folder;
        // The folder is the local application-data path joined with CydeLix. If resolving it
        // throws, the reply falls back to the %LOCALAPPDATA% form so the answer still names a
        // location.
        try { folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeLix"); }
        catch { folder = @"%LOCALAPPDATA%\CydeLix"; }
        var wiping = Regex.IsMatch(q, @"\b(?:wipe|delete|remove|erase|clear|hand|handing|sell|selling|give|giving)\b");
        // Both lead texts include the resolved folder path, so the answer names this machine's
        // actual location.
        d.Lead("Everything CydeLix keeps lives in one folder on this PC: **" + folder + "**, with subfolders for chats (copilot), reports, the change log (journal), the vault (quarantine), logs and scans. Nothing is stored anywhere else.",
               "One folder: " + folder + ". Chats, reports, the change log, the vault, logs and scans are subfolders of it.");
        // With wipe intent the paragraph walks through clearing chats, purging the vault,
        // uninstalling and deleting the folder; otherwise it gives a short pointer to the same
        // tools.
        if (wiping)
            d.P("To wipe it before handing the PC over: use **Clear all chats** in this page's " +
                "settings drawer for the conversations, purge the vault from the Vault & undo " +
                "page if anything is in it, then uninstall CydeLix from Settings, Apps and " +
                "delete that folder if it is still there. That removes every trace.", 80);
        else
            d.P("The settings drawer on this page has Clear all chats; the Vault & undo page shows the " +
                "change log and lets you save it as a file.", 55);
        // The Vault & undo link is added in both cases.
        d.P(RouteLink("Open Vault & undo", "vault") + ".", 30);
        d.Follow("Are you sending my data anywhere?", "What did you change recently?", "What is in the vault?");
    }

    /// <summary>"Do I need to be an administrator?": which actions need it, and how
    /// the elevation prompt works.</summary>
    private void AdminRights(SkillRequest req, Draft d)
    {
        d.SuppressSources = true;
        var q = req.Ask.Normalized;
        // askedWhen catches fear or consequence questions (turning off, restarting, losing things,
        // what it means) but not questions asking which actions need rights. So "will my PC turn
        // off" gets reassurance, while "which actions need admin, will it restart" gets the full
        // list.
        var askedWhen = Regex.IsMatch(q, @"\b(?:turn off|turns off|shut down|shuts down|restart|reboot|close|scared|worried|nervous|afraid|what (?:does|do) .*mean|mean|means|lose|happen|happens)\b")
                        && !Regex.IsMatch(q, @"\bwhich (?:actions|features|things)\b");
        if (askedWhen)
        {
            // Reassurance comes first: the lead says the PC stays on and only the app relaunches,
            // and one paragraph then names the few admin-gated jobs.
            d.Lead("**Your computer stays on.** Windows asks yes or no in a permission box, then " +
                   "CydeLix reopens itself as administrator; the PC stays on. Nothing is " +
                   "lost and nothing else changes; you can even say no in that box and the action " +
                   "simply does not run.",
                   "Nothing turns off: only the CydeLix window closes and reopens with " +
                   "administrator rights, after Windows asks you yes or no.");
            d.P("It is needed for a handful of things (a restore point, TRIM, some debloat items, the " +
                "Windows Update downloads category); everything else, including cleaning junk, " +
                "runs without it.", 60);
            d.Follow("Which actions need administrator rights?", "Is CydeLix safe to use?", "What is a restore point?");
            // Returns before the detailed list, so a worried question gets only the short answer.
            return;
        }
        // The lead depends on whether the app already runs elevated; both versions introduce the
        // same list below.
        d.Lead(req.IsElevated
               ? "CydeLix is running as administrator right now, so every action is " +
                 "available. On a standard account, these are the ones that would need it:"
               : "Most of what I offer works on a standard account; a handful of actions need " +
                 "administrator rights. When one does, Windows asks yes or no in a permission " +
                 "box, then CydeLix reopens itself as administrator; the PC stays on. It " +
                 "never happens silently:",
               "The short list of admin-gated actions; for each one Windows asks yes or no in a permission " +
               "box, then CydeLix reopens itself as administrator; the PC stays on.");
        // The admin-gated list is fixed text, shown whether or not the app is elevated.
        d.List([
            "**Restore points** (creating one, and the automatic point before risky jobs).",
            "**TRIM and defragmentation** on the SSD & HDD page, including measuring fragmentation.",
            "**Debloat** items that touch services, scheduled tasks or machine-wide policies.",
            "**Component store cleanup** (DISM) and the **Windows Update downloads** category in the cleaner.",
            "**Temperature sensors** on some PCs (the live monitor says so when it cannot read them).",
        ], 85, 4);
        d.P("Everything else runs as a standard user: junk cleaning, browser and app caches, " +
            "duplicates, startup toggles for the current account, gaming boosts, scans and the " +
            "vault. A chip that needs it carries a small \"Admin\" tag, the confirmation box says " +
            "so again, and on a standard account Windows asks for an administrator's password in " +
            "that box.", 60);
        // The relaunch chip appears only when the app is not elevated and the question was phrased
        // as a command.
        if (!req.IsElevated && req.Ask.IsImperative)
            d.Action("Restart CydeLix as administrator", "app.restartElevated", new { });
        d.Source("App help");
        d.Follow("Is CydeLix safe to use?", "What can I clean safely?", "What can you do?");
    }

    /// <summary>"What do you know about my PC?": name the sources and show the live
    /// headline; a question about one part ("which GPU") gets just that part.</summary>
    private void WhatYouKnow(SkillRequest req, Draft d)
    {
        var f = req.Facts;
        var hw = f.Hardware;
        var snap = f.Snapshot;
        // bits collects the one-line summary of OS, CPU, RAM and top GPU, in that order. Each part
        // is added only when its reading exists and has a name or a size.
        var bits = new List<string>();
        if (hw?.Os is { Name.Length: > 0 } os) bits.Add("**" + os.Name + "**" + (os.Version.Length > 0 ? " " + os.Version : ""));
        // The core count appears only when it is positive, so a reading without cores shows just
        // the name.
        if (hw?.Cpu is { Name.Length: > 0 } cpu)
            bits.Add("**" + cpu.Name.Trim() + "**" + (cpu.Cores > 0 ? $" ({cpu.Cores} cores)" : ""));
        if (hw?.Memory is { TotalBytes: > 0 } mem) bits.Add("**" + Fmt.B(mem.TotalBytes) + " RAM**" + (mem.SlotsText() is { Length: > 0 } sl ? $" ({sl})" : ""));
        // GPUs sort by VRAM descending, with an unknown amount counted as 0. Among ties, names
        // containing intel, uhd or iris move after the rest. For example, with two cards lacking
        // VRAM figures, an Intel UHD and another card, the other card comes first and is treated
        // as gpus[0], the main card.
        var gpus = (hw?.Gpus ?? [])
            .OrderByDescending(g => g.VramBytes ?? 0).ThenBy(g => Regex.IsMatch(g.Name ?? "", "intel|uhd|iris", RegexOptions.IgnoreCase) ? 1 : 0)
            .ToList();
        // Only the first GPU goes into the summary; the second is mentioned only in the
        // single-part GPU answer.
        foreach (var gpu in gpus.Take(1))
            bits.Add("**" + gpu.Name + "**" + (gpu.VramBytes is { } vram ? " (" + Fmt.B(vram) + " VRAM)" : ""));
        // Drives with no size are dropped and the system drive sorts first (true before false), so
        // drives[0] is the system drive whenever it is listed.
        var drives = (f.Drives ?? []).Where(x => x.TotalBytes > 0).OrderByDescending(x => x.IsSystem).ToList();

        var asked = req.Ask.Normalized;
        var part = Regex.Match(asked, @"\b(?:what|which) (?<part>gpu|graphics card|video card|graphics|cpu|processor|ram|memory|windows version|version of windows|os|drive|ssd|hard drive|disk)\b");
        if (part.Success && !Regex.IsMatch(asked, @"\b(?:everything|all|know about|specs|specifications|summary|overview)\b"))
        {
            var which = part.Groups["part"].Value;
            var isGpu = which is "gpu" or "graphics card" or "video card" or "graphics";
            // Each arm has a when-guard on its data. An arm whose data is missing, or a part with
            // no arm, leaves answer null and falls through to the full summary. The CPU arm adds
            // threads only when logical processors outnumber cores. The RAM arm suggests a second
            // stick when SingleChannel is set. The drive arm pairs drives[0] with the first disk
            // model.
            string? answer = which switch
            {
                "gpu" or "graphics card" or "video card" or "graphics" when gpus.Count > 0 =>
                    "**" + gpus[0].Name + "**" +
                    (gpus[0].VramBytes is { } gv ? " with " + Fmt.B(gv) + " of VRAM" : "") +
                    (gpus.Count > 1 ? ", plus " + gpus[1].Name + ", the small chip that drives the desktop" : "") + ".",
                "cpu" or "processor" when hw?.Cpu is { Name.Length: > 0 } cpuPart =>
                    "**" + cpuPart.Name.Trim() + "**" +
                    (cpuPart.Cores > 0 ? $" ({cpuPart.Cores} cores{(cpuPart.Logical > cpuPart.Cores ? $", {cpuPart.Logical} threads" : "")})" : "") + ".",
                "ram" or "memory" when hw?.Memory is { TotalBytes: > 0 } memPart =>
                    "**" + Fmt.B(memPart.TotalBytes) + " of RAM**" +
                    (memPart.SlotsText() is { Length: > 0 } slots ? " (" + slots + ")" : "") +
                    (memPart.SingleChannel ? "; a matching second stick would enable dual channel" : "") + ".",
                "windows version" or "version of windows" or "os" when hw?.Os is { Name.Length: > 0 } osPart =>
                    "**" + osPart.Name + "** " + osPart.Version +
                    (osPart.Build.Length > 0 ? " (build " + osPart.Build + ")" : "") + ".",
                "ssd" or "hard drive" or "drive" or "disk" when drives.Count > 0 =>
                    "**" + DriveLabel(drives[0]) + "**: " + Fmt.B(drives[0].TotalBytes) + " " + drives[0].Kind.ToUpperInvariant() +
                    (hw?.Disks is { Length: > 0 } disks && disks[0].Model.Length > 0 ? " (" + disks[0].Model + ")" : "") +
                    ", " + Fmt.B(drives[0].FreeBytes) + " free.",
                _ => null,
            };
            if (answer is not null)
            {
                // The second text adds where the answer came from.
                d.Lead(answer, answer + " That is from the hardware summary.");
                // For GPU questions only, a live load line comes from the snapshot GPU with the
                // most memory, and only when that GPU reports a usage percentage. The temperature
                // is appended if present.
                if (isGpu && snap?.Gpus is { Length: > 0 } live &&
                    live.OrderByDescending(x => x.MemoryTotalBytes ?? 0).First() is { UsagePercent: { } busy } top)
                    d.P("Right now it is " + Fmt.Pct(busy) + " busy" + (top.TemperatureC is { } tc ? " at " + Fmt.Temp(tc) : "") + ".", 70);
                d.Follow("What do you know about my PC?", "What is using my GPU?", "Is my PC healthy?");
                return;
            }
        }

        // The full summary joins bits and adds a drive count. When no hardware reading came back,
        // the lead instead describes what the engines report.
        d.Lead(bits.Count > 0
               ? "From the app's own readings: " + string.Join(", ", bits) + (drives.Count > 0 ? ", " + Fmt.Count(drives.Count, "drive") : "") + "."
               : "I know what CydeLix's engines report: drives, processes, memory, " +
                 "temperatures, startup entries, scans and the app's own history; the live monitor did not " +
                 "answer just now.", "Here is the PC as I see it:");
        // One line per drive, system drive first; health appears only when a percentage is known.
        if (drives.Count > 0)
            d.List(drives.Select(x => "**" + DriveLabel(x) + "** — " + Fmt.B(x.FreeBytes) + " free of " + Fmt.B(x.TotalBytes) +
                                      ", " + x.Kind.ToUpperInvariant() + (x.IsSystem ? ", system drive" : "") +
                                      (x.HealthPercent is { } hp ? $", health {hp:0} %" : "")).ToList(), 75, 1);
        // now gathers the live figures; the "Right now" paragraph is skipped when none are
        // available.
        var now = new List<string>();
        if (snap?.Cpu is { } cp) now.Add("CPU " + Fmt.Pct(cp.TotalPercent));
        // Memory use is computed here as used divided by total, guarded by the positive-total
        // pattern.
        if (snap?.Memory is { TotalBytes: > 0 } m2) now.Add("memory " + Fmt.Pct(100.0 * m2.UsedBytes / m2.TotalBytes) + " used");
        // Only the hottest sensor is reported, chosen by sorting on Celsius descending.
        if (snap?.Temps is { Length: > 0 } ts) { var hot = ts.OrderByDescending(t => t.Celsius).First(); now.Add(hot.Sensor + " at " + Fmt.Temp(hot.Celsius)); }
        // Uptime arrives in milliseconds and is shown only when positive.
        if (snap is { UptimeMs: > 0 }) now.Add("up for " + Fmt.Duration(TimeSpan.FromMilliseconds(snap.UptimeMs)));
        if (now.Count > 0) d.P("Right now: " + string.Join(", ", now) + ".", 70);
        d.P("Beyond that I read the storage scans, the junk analysis, the startup and service lists, " +
            "the vault and the audit log when a question needs them; nothing comes from outside this " +
            "PC and nothing is guessed.", 45);
        // The checkup chip follows every full summary; single-part answers return before reaching
        // it.
        d.Action("Run a checkup", "copilot.checkup", new { });
        d.Follow("Is my PC healthy?", "Why is my C: drive filling up?", "What is using my CPU right now?");
    }

    /// <summary>"What do Balanced and high risk mean?": the page's own tier model.</summary>
    private void Tiers(SkillRequest req, Draft d)
    {
        // The tier comes from the extracted entities. Only the three safety tiers get a
        // tier-specific lead; any other value, including none, gets the two-kinds explanation.
        var tier = req.E.Tier;
        d.SuppressSources = true;
        if (tier is "conservative" or "balanced" or "aggressive")
        {
            // The discard arm is Balanced, and only "balanced" reaches it because the if above
            // already limits tier to three values.
            var (said, meaning) = tier switch
            {
                "conservative" => ("**Conservative** pre-selects only the safe tier: caches, temp files and logs that apps rebuild.",
                                   "Nothing that needs a second look is ticked; you add categories by hand."),
                "aggressive" => ("**Aggressive** pre-selects safe, low and medium: it adds old installers, uninstall leftovers and developer caches.",
                                 "High-risk categories (a previous Windows installation, prefetch) stay unticked even here."),
                _ => ("**Balanced** pre-selects the safe and low tiers: caches, temp files, logs, update leftovers and shader caches.",
                      "Medium and high-risk categories are shown but unticked, so you decide about installers and leftovers yourself."),
            };
            // The second text is the same sentence with its bold markers removed, followed by the
            // tier's name.
            d.Lead(said, said.Replace("**", "") + " That is the " + tier + " safety tier.");
            d.P(meaning, 70);
        }
        else
            d.Lead("Tiers are two things: a **safety tier** you choose (conservative, balanced, " +
                   "aggressive) and a **risk tier** on every item (safe, low, medium, high).",
                   "Every cleaner item carries a risk badge; your safety tier decides which badges are ticked by default.");
        // The risk-tier list appears in every case, after whichever lead was chosen.
        d.List([
            "**Safe** — rebuilt automatically, never contains your data (caches, temp files, thumbnails).",
            "**Low** — harmless but with a small side effect (update downloads, shader caches, app caches that re-download).",
            "**Medium** — usually junk, worth a glance (old installers, uninstall leftovers, developer caches).",
            "**High** — only if you are sure (a previous Windows installation; prefetch is never selected).",
        ], 65, 3);
        d.P("Whatever the tier, everything goes to the vault first, and the safety tier is changed under " +
            "Settings, Safety.", 45);
        d.Source("App help");
        d.Follow("What can I clean safely?", "Is it safe to delete Windows.old?", "How do I change the safety tier?");
    }

    /// <summary>The keyboard reference.</summary>
    private static void Shortcuts(Draft d)
    {
        // Needs nothing from the request, which is why the method is static: a fixed key table
        // plus one paragraph on list keys.
        d.SuppressSources = true;
        d.Lead("The keyboard covers the whole app; **Ctrl+K** opens the command palette, " +
               "which is the fastest way anywhere.", "Ctrl+K is the one to remember: the palette finds pages, actions and questions.");
        // Each row pairs a key combination in code spans with its effect; the table is identical
        // on every call.
        d.Tbl(["Keys", "What it does"], [
            ["`Ctrl+K`", "Command palette (pages, actions, \"Ask Jalvarex: …\")"],
            ["`Ctrl+1` … `Ctrl+9`", "Jump to the first nine pages in the sidebar"],
            ["`Ctrl+,`", "Settings"],
            ["`Enter` / `Shift+Enter`", "Send / new line in this chat"],
            ["`Up`", "Recall the last question in the composer"],
            ["`Esc`", "Stop a streaming answer, close dialogs"],
            ["`F5`", "Refresh the current page's data"],
            ["`Alt+Left`", "Back to the previous page"],
        ], 70);
        d.P("On any list, `Space` toggles selection and `Ctrl+A` selects all.", 35);
        d.Source("App help");
        d.Follow("What can you do?", "How do I schedule a daily clean?", "Open the cleaner page");
    }

    /// <summary>"Take me to the processes page": a real route action.</summary>
    private void Navigate(SkillRequest req, Draft d)
    {
        // The page comes from the extracted entities and defaults to the dashboard when none was
        // found.
        var page = req.E.Page ?? "dashboard";
        d.SuppressSources = true;
        // Maps the page id to a display name and a one-line description. An unknown id gets the
        // Dashboard name, while the link built below still uses the id as given.
        var (name, what) = page switch
        {
            "dashboard" => ("Dashboard", "a live view of what your PC is doing right now"),
            "processes" => ("Processes", "every running program, what it costs, and why"),
            "drives" => ("Drives", "your drives, how full they are, and where to start"),
            "analyzer" => ("Space analyzer", "every byte on a drive, mapped so the big things stand out"),
            "cleaner" => ("Cleaner", "temporary files, caches and leftovers you can safely remove"),
            "duplicates" => ("Duplicates", "files that exist more than once, including near-identical photos"),
            "hunter" => ("Large & old files", "the biggest and most forgotten files, ready to archive or remove"),
            "startup" => ("Startup", "what launches when you sign in, and what it costs you"),
            "services" => ("Services & tasks", "background services and scheduled tasks, with safe recommendations"),
            "debloat" => ("Debloat", "reversible removal of built-in apps, telemetry and clutter"),
            "gaming" => ("Gaming", "boost profiles that free up your PC while you play"),
            "optimize" => ("SSD & HDD", "TRIM for SSDs, defragmentation for HDDs, and drive health"),
            "profiles" => ("Profiles", "one-click routines: Daily clean, Deep clean, Gaming boost and your own"),
            "reports" => ("Reports", "what CydeLix did, what changed, and how your PC evolves"),
            "vault" => ("Vault & undo", "everything removed recently, restorable with one click"),
            "copilot" => ("Copilot", "this page"),
            "settings" => ("Settings", "appearance, safety defaults, integration and accessibility"),
            _ => ("Dashboard", "the overview"),
        };
        // The lead is itself a route link; the second text repeats the description and puts the
        // link at the end.
        d.Lead(RouteLink("Open " + name, page) + ": " + what + ".",
               $"That is the **{name}** page ({what}): {RouteLink("open it", page)}.");
        d.P("You can also press Ctrl+K and type the page name.", 30);
        d.Follow("What can you do?", "What keyboard shortcuts are there?");
    }

    /// <summary>
    /// Default answer for help intents: what the copilot does, tuned to the current page through
    /// Examples.
    /// </summary>
    private void Capabilities(SkillRequest req, Draft d)
    {
        var page = req.PageName;
        var q = req.Ask.Normalized;
        d.SuppressSources = true;
        var ex = Examples(page);
        // An action verb followed anywhere later by an object such as "things", "for me" or
        // "yourself" counts as asking whether the copilot runs jobs itself. "Can you run things
        // for me" matches, but "what can you do" does not, because nothing follows "do".
        if (Regex.IsMatch(q, @"\b(?:run|do|start|launch|execute|perform)\b.*\b(?:things|stuff|jobs|tasks|actions|it|that|anything|something|for me|yourself|on your own|by yourself)\b"))
        {
            d.Lead("**Yes, through chips you confirm.** Every fix I suggest is a button under the " +
                   "answer: click it, read the confirmation, and the app runs the job (you can " +
                   "watch it and cancel it). I never start anything on my own.",
                   "Yes: I hand you one-click actions, you confirm, the app does the work. Nothing runs unless you click.");
            // This paragraph appears only in the run-things branch. It separates read-only jobs,
            // which start on a yes, from changes, which always show the confirmation first.
            d.P("Read-only things (a scan, an analysis, the checkup) start straight away when you " +
                "say yes; anything that changes the PC always shows the confirmation first, and " +
                "removals go to the vault.", 60);
        }
        else
        {
            d.Lead("I answer questions about this PC from CydeLix's own scans and live " +
                   "monitor, and every suggestion is a button you confirm.", "Think of me as the support " +
                   "desk for this PC: I read the live monitor, the scans and the history, explain what " +
                   "I see, and offer actions you confirm.",
                   "I can explain what is going on with this PC, plan clean-ups with exact numbers, " +
                   "and hand you one-click actions; the risky ones are always quarantined or reversible.");
        }
        // Both branches list the page's three examples in bold, and the first two become
        // follow-ups next to the checkup.
        d.List(Array.ConvertAll(ex, e => "**" + e + "**"), 80, 3);
        d.P("I also know the usual Windows trouble spots (slow PC, 100 % disk, blue screens, " +
            "Windows Update, overheating) and can run a full checkup.", 50);
        d.Action("Run a checkup", "copilot.checkup", new { });
        d.Follow(ex[0], ex[1], "Run a checkup");
    }

    /// <summary>Page-specific example questions.</summary>
    public static string[] Examples(string page) => page switch
    {
        "cleaner" => ["What can I clean safely?", "Is it safe to delete Windows.old?", "What did the last clean remove?"],
        "processes" or "dashboard" => ["What is using my CPU right now?", "What is svchost.exe?", "Is my PC overheating?"],
        "drives" or "hunter" or "analyzer" => ["Why is my C: drive filling up?", "Show me the biggest files", "How do I free 10 GB?"],
        "duplicates" => ["Do I have duplicate files?", "Which duplicate copy should I keep?", "Find photos that look almost the same"],
        "startup" or "services" => ["Which startup items should I disable?", "Why does my PC take so long to start?", "What is the SysMain service?"],
        "debloat" => ["What is bloatware?", "How do I turn off Windows telemetry?", "Can I remove the Xbox app?"],
        "gaming" => ["Why do my games stutter?", "Boost my PC for gaming", "Should I clear the shader cache?"],
        "optimize" => ["Is TRIM enabled on my SSD?", "Should I defragment my hard drive?", "How do I check if my drive is failing?"],
        "reports" or "vault" => ["What did you change recently?", "What is in the vault?", "Can I undo the last change?"],
        "settings" => ["What does the Balanced tier mean?", "Are you sending my data anywhere?", "How do I schedule a daily clean?"],
        "memory" => ["Why is my RAM full?", "How big should my page file be?", "Do I have a memory leak?"],
        "drivers" => ["Check my drivers", "What does code 43 mean?", "What caused my blue screen?"],
        "temperatures" => ["Why is my PC hot?", "Is my PC thermal throttling?", "How do temperature alerts work?"],
        "ignore" => ["What is on my ignore list?", "What is the difference between ignore and protect?", "How do I ignore a folder?"],
        _ => ["Why is my C: drive filling up?", "What is using my CPU right now?", "What can I clean safely?"],
    };
}
