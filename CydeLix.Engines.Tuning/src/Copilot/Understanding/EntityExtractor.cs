/*
 * Turns one already-corrected, lowercase user message into an Entities record by running a fixed
 * set of compiled regexes and phrase tables over it. Extract is the only instance entry point and
 * works in a fixed order: drives, a size, processes, a time window, a count, an ordinal, three
 * yes/no flags, then the table lookups (categories, folders, pages, profiles, tiers, resources,
 * services, games, impact) and every bare number. All process candidates go through one local Add,
 * which cleans each name and drops case-insensitive duplicates, so the earliest source to name a
 * process decides its recorded origin. All tables are static and read-only; the only per-instance
 * state is the lexicon used in the live-process pass. ExclusionId and Describe are static helpers
 * that callers can also use on their own.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>Pulls the grounded nouns out of CORRECTED, lowercase text — drives, numbers, sizes, processes, a time window and a few compound thresholds. Process names come from known aliases, noun-followed-by-.exe, "process called X" phrases and, when available, the live-process inventory of the lexicon.</summary>
public sealed class EntityExtractor
{
    /// <summary>
    /// Used only in the live-process pass, through LiveProcesses and NearestProcess. The phrase
    /// filter further down consults Lexicon.Default rather than this field.
    /// </summary>
    private readonly Lexicon _lexicon;

    /// <summary>
    /// Passing null, or nothing, makes the extractor use the shared Lexicon.Default.
    /// </summary>
    public EntityExtractor(Lexicon? lexicon = null) { _lexicon = lexicon ?? Lexicon.Default; }

    // ── Every pattern for this extractor, in one place, compiled. ────────────────────
    private static Regex Rx(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    // A drive NAMED: "c:", "drive c", "the c drive", "c:\" or "c drive". The lookbehind refuses "c:" inside a path or a time ("10:00:00").
    private static readonly Regex DriveLetterRx = Rx(@"(?<![\w\\/])([a-z]):(?![\\/\w])|\bdrive\s+([a-z])\b(?!:)|\b(?:the|my|on|of)\s+([a-z])\s+drive\b|\b([a-z]):\\|^([a-z])\s+drive\b|\b([a-z])\s+drive\b");
    /// <summary>
    /// Each alternative has its own capture group, and Extract maps the first group that succeeded
    /// to a role. For example, "the windows drive" captures "windows" in group 1, which becomes
    /// role "system". "my usb" captures "usb", which becomes "removable".
    /// </summary>
    private static readonly Regex DriveRoleRx = Rx(@"\b(system|windows|boot|main|primary|os)\s+(?:drive|disk|partition|volume)\b|\bmy\s+(ssd|hdd|nvme|hard\s+drive|hard\s+disk|external|usb)\b|\b(ssd|hdd|nvme)\s+drive\b|\b(external|usb|removable)\s+(?:drive|disk|stick)\b|\b(hard\s+drive|hard\s+disk)\b");
    /// <summary>
    /// Three shapes with separate groups: 1–2 for a number plus a unit ("2.5 gb"), 3–4 for half or
    /// quarter of a unit ("half a tb"), and 5–6 for "a"/"one" plus a unit ("a gig"). Extract reads
    /// only the first match.
    /// </summary>
    private static readonly Regex SizeRx = Rx(@"(\d+(?:[.,]\d+)?)\s*(tb|gb|mb|kb)\b|\b(half|quarter)\s+(?:a|of a)\s+(tb|gb|terabyte|gig|gigabyte)\b|\b(a|one)\s+(tb|gb|terabyte|gigabyte|gig)\b");
    /// <summary>
    /// The lazy name may contain dots and dashes, so "foo.bar.exe" captures "foo.bar". The name
    /// must start with a word character.
    /// </summary>
    private static readonly Regex ExeRx = Rx(@"\b([\w][\w.\-]*?)\.exe\b");
    /// <summary>
    /// "called"/"named" is optional, so "process called steam" and "app steam" both capture the
    /// next word. That word must start with a letter and be 2–41 characters long. Generic words
    /// such as "running" are also captured here and are filtered out later through NotProcessWords.
    /// </summary>
    private static readonly Regex ProcessPhraseRx = Rx(@"\b(?:process|task|program|app|service|application)\s+(?:called|named)?\s*([a-z][\w.\-]{1,40})\b");
    /// <summary>
    /// Three alternatives with one group each: "top 20", "10 biggest" and "first 5". At most three
    /// digits are read, and Extract accepts only 1–100.
    /// </summary>
    private static readonly Regex CountRx = Rx(@"\btop\s+(\d{1,3})\b|\b(\d{1,3})\s+(?:biggest|largest|big|large|oldest|worst|heaviest)\b|\bfirst\s+(\d{1,3})\b");
    // A reference back into the previous turn — a numbered list item ("the first one", "number 2", "#3").
    private static readonly Regex OrdinalRx = Rx(@"\b(?:the|that|this)\s+(first|second|third|fourth|fifth|1st|2nd|3rd|4th|5th|last|top|bottom)\s+(?:one|file|process|item|option|entry|folder|app|program|thing|step|point|bullet|line|row)?\b|\b(?:number|step|option|point|item|bullet|no\.?)\s*(one|two|three|four|five|1|2|3|4|5)\b|(?<![\w])#(1|2|3|4|5)\b");
    /// <summary>
    /// Only tested for presence. It sets HasPronoun and records no position or referent.
    /// </summary>
    private static readonly Regex PronounRx = Rx(@"\b(it|that|this|them|those|these|this one|that one|the same)\b");
    // A pronoun/determiner standing in for a folder just named in the prior turn — "in there", "from there", "that folder". Kept separate from PronounRx.
    private static readonly Regex FolderPronounRx = Rx(@"\b(?:in|from|inside|out of|of) (?:there|here|it|that folder|this folder|the folder|that one)\b|\b(?:that|this|the) folder\b|\beverything (?:in )?there\b");
    // "as much space as possible/you can/I can" — asking for the maximum.
    private static readonly Regex MaxRx = Rx(@"\bas much (?:space |room )?as (?:possible|i can|you can)\b|\beverything (?:you|that) can\b|\bthe maximum\b|\bmax(?:imum)? space\b");
    /// <summary>
    /// Marks text that reads like a shell command. The alias pass uses it to keep "system", "node",
    /// "python", "java" and "docker" from being taken as processes in that context.
    /// </summary>
    private static readonly Regex CommandContextRx = Rx(@"\b(?:docker|wsl|prune|--\w+|/[a-z]\b|powershell|cmd|terminal|command|shell)\b");
    // A bare number anywhere in the text — for the "to 150", "from 9", "set it to 200" follow-ups that carry no unit and no verb of their own.
    private static readonly Regex NumberRx = Rx(@"(?<![\w.])(\d+(?:[.,]\d+)?)(?![\w.])");

    // Process phrases.
    private static readonly Dictionary<string, string> ProcessAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["edge"]="msedge",["microsoft edge"]="msedge",["msedge"]="msedge",
        ["webview"]="msedgewebview2",["webview2"]="msedgewebview2",
        ["chrome"]="chrome",["google chrome"]="chrome",
        ["firefox"]="firefox",["brave"]="brave",["opera"]="opera",["vivaldi"]="vivaldi",
        ["vs code"]="Code",["vscode"]="Code",["visual studio code"]="Code",["visual studio"]="devenv",
        ["code"]="Code",
        ["defender"]="MsMpEng",["windows defender"]="MsMpEng",["antimalware"]="MsMpEng",
        ["antimalware service executable"]="MsMpEng",["msmpeng"]="MsMpEng",["microsoft defender"]="MsMpEng",
        ["search indexer"]="SearchIndexer",["indexer"]="SearchIndexer",["windows search"]="SearchIndexer",["searchindexer"]="SearchIndexer",
        ["search host"]="SearchHost",["searchhost"]="SearchHost",
        ["teams"]="ms-teams",["microsoft teams"]="ms-teams",["ms teams"]="ms-teams",
        ["onedrive"]="OneDrive",["one drive"]="OneDrive",["dropbox"]="Dropbox",
        ["google drive"]="GoogleDriveFS",
        ["steam"]="steam",["steam webhelper"]="steamwebhelper",["steamwebhelper"]="steamwebhelper",
        ["discord"]="Discord",["spotify"]="Spotify",["slack"]="slack",["zoom"]="Zoom",["skype"]="Skype",
        ["outlook"]="OUTLOOK",["word"]="WINWORD",["excel"]="EXCEL",["powerpoint"]="POWERPNT",
        ["photoshop"]="Photoshop",["premiere"]="Adobe Premiere Pro",["creative cloud"]="Creative Cloud",
        ["adobe"]="Adobe Desktop Service",
        ["obs"]="obs64",
        ["wsl"]="vmmemWSL",["vmmem"]="vmmem",["vmmemwsl"]="vmmem",["vmmem wsl"]="vmmem",["vmmemwsl.exe"]="vmmem",["wsl memory"]="vmmem",
        ["docker"]="Docker Desktop",["docker desktop"]="Docker Desktop",
        ["epic"]="EpicGamesLauncher",["epic games"]="EpicGamesLauncher",["epic games launcher"]="EpicGamesLauncher",
        ["battle.net"]="Battle.net",["battlenet"]="Battle.net",
        ["nvidia container"]="nvcontainer",["nvcontainer"]="nvcontainer",["geforce experience"]="NVIDIA Share",["nvidia share"]="NVIDIA Share",
        ["nvidia overlay"]="NVIDIA Share",
        ["explorer"]="explorer",["file explorer"]="explorer",["windows explorer"]="explorer",
        ["task manager"]="Taskmgr",["taskmgr"]="Taskmgr",
        ["system"]="System",["system process"]="System",["registry"]="Registry",
        ["memory compression"]="Memory Compression",["system idle"]="System Idle Process",
        ["runtime broker"]="RuntimeBroker",["runtimebroker"]="RuntimeBroker",
        ["wmi provider host"]="WmiPrvSE",["wmiprvse"]="WmiPrvSE",["wmi"]="WmiPrvSE",
        ["desktop window manager"]="dwm",["dwm"]="dwm",
        ["service host"]="svchost",["svchost"]="svchost",["csrss"]="csrss",["lsass"]="lsass",["winlogon"]="winlogon",["wininit"]="wininit",
        ["cortana"]="Cortana",["widgets"]="Widgets",["phone link"]="PhoneExperienceHost",["your phone"]="PhoneExperienceHost",
        ["xbox game bar"]="GameBar",["game bar"]="GameBar",["xbox"]="XboxPcApp",
        ["tiworker"]="TiWorker",["trusted installer"]="TrustedInstaller",["trustedinstaller"]="TrustedInstaller",
        ["compattelrunner"]="CompatTelRunner",["compatibility telemetry"]="CompatTelRunner",
        ["audiodg"]="audiodg",["audio device graph"]="audiodg",["ctfmon"]="ctfmon",["sihost"]="sihost",
        ["taskhostw"]="taskhostw",
        ["dllhost"]="dllhost",["com surrogate"]="dllhost",["conhost"]="conhost",
        ["spooler"]="spoolsv",["print spooler"]="spoolsv",["spoolsv"]="spoolsv",
        ["werfault"]="WerFault",["error reporting"]="WerFault",
        ["wallpaper engine"]="wallpaper64",["java"]="javaw",["python"]="python",["node"]="node",
        ["cydelix"]="CydeLix", ["cydelix"]="CydeLix",
        // Things people actually play, so "stop Minecraft" does something.
        ["minecraft"]="javaw",["valorant"]="VALORANT-Win64-Shipping",["fortnite"]="FortniteClient-Win64-Shipping",
        ["roblox"]="RobloxPlayerBeta",["league"]="League of Legends",["league of legends"]="League of Legends",
        // Gaming utilities and vendor background agents.
        ["logitech"]="lghub",["g hub"]="lghub",
        ["razer synapse"]="RazerCentralService",
        ["icue"]="iCUE",["corsair"]="iCUE",
        ["msi afterburner"]="MSIAfterburner",["afterburner"]="MSIAfterburner",
        ["armoury crate"]="ArmouryCrate",
    };

    // Words that are never a process name, even when they follow "process"/"app"/"service" or show up in the live-process scan.
    private static readonly HashSet<string> NotProcessWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "my","the","this","that","it","pc","computer","windows","drive","disk","cpu","gpu","memory","ram","space","storage",
        "what","why","there","everything","something","anything","a","an","so","much","still","here","always","now",
        "safe","game","games","using","running","taking","eating","hogging",
        // The words a *command* is built from.
        "process","processes","program","programs","app","apps","service","services","task","tasks","background","startup","junk","cache","temp","files","file","folder","cleaner","copilot","jalvarex","vault","quarantine","checkup","scan","analysis","tier","tiers","restore","boost","profile","shader","shaders","undo","journal","log","logs","bin","manager","monitor",
    };

    // ── Word vocabularies ─────────────────────────────────────────────────────────────

    private static readonly string[] GameWords =
        { "valorant","fortnite","minecraft","warzone","apex","csgo","cs2","overwatch","roblox","league of legends","gta","elden ring","cyberpunk","rust","dota","pubg","destiny","starfield","baldur","helldivers","tarkov","rocket league","call of duty","cod" };

    /// <summary>
    /// Pairs a list of phrases with the id reported when any of them appears. Used by
    /// NeverTouchedWords, FolderWords, PageWords and ResourceWords.
    /// </summary>
    private readonly record struct LexSet(string[] All, string Id);
    /// <summary>
    /// The ids here are readable phrases rather than short keys, and every matching entry lands in
    /// NeverTouched. Some phrases also appear in CategoryWords (for example "cookies"), so one
    /// message can produce both a category and a never-touched id.
    /// </summary>
    private static readonly LexSet[] NeverTouchedWords = new[]
    {
        new LexSet(new[]{"node_modules","node modules","node_modules folders","node_modules directories"}, "node_modules folders inside your projects"),
        new LexSet(new[]{"nuget packages","nuget global packages",".nuget/packages",".nuget\\packages","nuget packages folder","global packages folder"}, "the NuGet global packages folder (~/.nuget/packages)"),
        new LexSet(new[]{".git","git repos","git repositories","source code","my code","my projects","project folders","my project"}, "source code or project folders"),
        new LexSet(new[]{"venv","virtualenv","virtual environments",".venv","conda environments","conda envs"}, "Python virtual environments"),
        new LexSet(new[]{"docker images","docker volumes","containers","docker containers","images and volumes"}, "Docker images, containers and volumes"),
        new LexSet(new[]{"vhdx","ext4.vhdx","wsl disk","wsl image","virtual disk","virtual disks","vm disks","vmdk"}, "virtual disk images (WSL, Docker, VMs)"),
        new LexSet(new[]{"save games","game saves","saved games","my saves"}, "game saves"),
        new LexSet(new[]{"passwords","saved passwords","logins","bookmarks","favourites","favorites","cookies","browsing history","browser history"}, "passwords, bookmarks, cookies and history"),
        new LexSet(new[]{"emails","email","my mail","outlook data","pst files"}, "email and mail data"),
        new LexSet(new[]{"personal files","my files","my own files","my stuff","school stuff","school work","schoolwork","homework","my work","work files","my documents","my photos","my pictures","family photos","letters","my letters","my videos","my music","important files","my data"}, "your own files"),
        new LexSet(new[]{"installed programs","my programs","my apps","installed apps","programs i use","games i play","installed games","my games","kids games","kids games","the games"}, "installed programs and games"),
    };

    /// <summary>
    /// Holds Id before Words, the opposite order from LexSet and Category. That is why MatchWords
    /// takes selector functions instead of assuming a position.
    /// </summary>
    private readonly record struct Profile(string Id, string[] Words);

    /// <summary>Canonicalise a free-form "what to leave alone" noun ("temp files", "Downloads", "shaders") onto an exclusion id: a cleanup category, a user folder or one of a few fixed ids. Matching is exact after trimming and ToLowerInvariant, with simple plural and " folder" variants; anything unrecognised maps to null.</summary>
    public static string? ExclusionId(string what)
    {
        // A null argument throws here. Comparisons below are exact string equality on this
        // trimmed, lowercase form.
        var w = what.Trim().ToLowerInvariant();
        // Categories are checked before folders, so "temp folder" resolves to windows.temp. Plural
        // forms match both ways: "icon caches" equals "icon cache" + "s", which gives
        // windows.iconcache. "temps" has every trailing 's' trimmed to "temp", which gives
        // windows.temp.
        foreach (var (words, id) in CategoryWords) if (words.Any(x => x == w || x + "s" == w || x == w.TrimEnd('s'))) return id;
        // Matches with or without a " folder" suffix. For example, "program files folder" with the
        // suffix removed is "program files", which gives "Program Files".
        foreach (var (words, id) in FolderWords)   if (words.Any(x => x == w || x + " folder" == w || x == w.Replace(" folder", ""))) return id;
        // A few fixed ids that are not in either table. Any other input returns null. "shaders"
        // and "shader" normally resolve earlier through CategoryWords.
        return w switch
        {
            "shaders" or "shader" => "gaming.shadercache",
            "games" or "game"     => "game",
            "duplicates"      => "duplicates",
            "discord" or "voice chat" or "teamspeak" => "discord",
            "obs"             => "obs",
            _ => null,
        };
    }

    // Yields the id of every table entry with at least one word found in the text, each id once, in table order.
    private static IEnumerable<string> MatchWords<T>(string q, T[] table, Func<T,string[]> words, Func<T,string> id)
    {
        // Table entries are tried in order and stop at their first matching word. The set also
        // keeps two entries that share an id from yielding that id twice.
        var seen = new HashSet<string>();
        // Table order, not position in the text, decides the result order. The page, profile and
        // tier lookups keep only the first result. A phrase must not touch a word character, dot
        // or dash on its left, or a word character or dash on its right, so "logs." at the end of
        // a sentence still matches "logs".
        foreach (var profile in table)
            foreach (var w in words(profile))
                if (Regex.IsMatch(q, @"(?<![\w.\-])"+Regex.Escape(w)+@"(?![\w\-])") && seen.Add(id(profile))) { yield return id(profile); break; }
    }

    /// <summary>
    /// A bare "competitive" is enough for the first profile, while the others need a qualifier such
    /// as "profile", "boost" or "mode". When several match, the earlier entry wins.
    /// </summary>
    private static readonly Profile[] ProfileWords = new[]
    {
        new Profile("competitive",["competitive","competitive profile","competitive boost"]),
        new Profile("streaming",["streaming profile","streaming boost","streaming mode"]),
        new Profile("balanced",["balanced profile","balanced boost"]),
        new Profile("daily-clean",["daily clean","daily profile"]),
        new Profile("deep-clean",["deep clean","deep profile"]),
        new Profile("gaming-boost",["gaming boost profile","gaming boost"]),
        new Profile("creator-mode",["creator mode","creator profile"]),
        new Profile("minimal-footprint",["minimal footprint"]),
    };

    /// <summary>
    /// Same shape as Profile, kept as a separate type for the tier table.
    /// </summary>
    private readonly record struct Tier(string Id, string[] Words);
    /// <summary>
    /// A bare "balanced" counts as a tier, so "balanced profile" sets both Profile and Tier to
    /// "balanced". "conservative or aggressive" yields "conservative" because it is listed first.
    /// </summary>
    private static readonly Tier[] TierWords = new[]
    {
        new Tier("conservative",["conservative","conservative tier","cautious"]),
        new Tier("balanced",["balanced tier","balanced mode","balanced setting","balanced"]),
        new Tier("aggressive",["aggressive","aggressive tier"]),
        new Tier("safe",["safe tier","safe risk","safe items"]),
        new Tier("low",["low risk","low tier"]),
        new Tier("medium",["medium risk","medium tier"]),
        new Tier("high",["high risk","high tier"]),
    };

    /// <summary>
    /// Words come before Id. This table is shared by Extract and ExclusionId.
    /// </summary>
    private readonly record struct Category(string[] Words, string Id);
    /// <summary>
    /// Short bare words such as "temp", "bin", "log" and "npm" count as categories here. Every
    /// matching entry is kept, in table order.
    /// </summary>
    private static readonly Category[] CategoryWords = new[]
    {
        new Category(new[]{"browser cache","browser caches","chrome cache","edge cache","firefox cache","web cache","internet cache"}, "browsers"),
        new Category(new[]{"temp files","temporary files","temp folder","temp","tmp"}, "windows.temp"),
        new Category(new[]{"recycle bin","recycling bin","trash","bin"}, "recyclebin"),
        new Category(new[]{"thumbnail","thumbnails","thumbnail cache","thumbcache"}, "windows.thumbcache"),
        new Category(new[]{"icon cache"}, "windows.iconcache"),
        new Category(new[]{"windows update","update cache","update downloads","update leftovers","windows update files"}, "windows.update.cache"),
        new Category(new[]{"delivery optimization"}, "windows.deliveryoptimization"),
        new Category(new[]{"windows.old","windows old","old windows","previous windows","previous installation"}, "windows.old"),
        new Category(new[]{"log files","logs","log"}, "logs"),
        new Category(new[]{"crash dumps","memory dumps","minidump","minidumps","dump files","dumps"}, "windows.crashdumps"),
        new Category(new[]{"error reports","error reporting","wer"}, "windows.wer"),
        new Category(new[]{"shader cache","shader caches","shaders","dxcache","nvidia cache"}, "gaming.shadercache"),
        new Category(new[]{"installers","old installers","leftover installers","setup files","msi files"}, "installers.leftover"),
        new Category(new[]{"orphaned","orphans","leftovers","uninstall leftovers","program leftovers","remnants"}, "leftovers"),
        new Category(new[]{"prefetch"}, "windows.prefetch"),
        new Category(new[]{"component store","winsxs","sxs"}, "windows.componentstore"),
        new Category(new[]{"discord cache"}, "apps.discord.cache"),
        new Category(new[]{"spotify cache"}, "apps.spotify.cache"),
        new Category(new[]{"teams cache"}, "apps.teams.cache"),
        new Category(new[]{"dev caches","developer caches","developer package caches","package caches","npm cache","npm","yarn cache","pip cache","pip","nuget cache","nuget http cache","cargo cache","gradle cache","go build cache","maven cache"}, "apps.dev.caches"),
        new Category(new[]{"cookies","browsing history","browser history"}, "browser.history"),
        new Category(new[]{"pagefile","page file","pagefile.sys","swap file","swapfile"}, "pagefile"),
        new Category(new[]{"hiberfil","hiberfil.sys","hibernation file"}, "hiberfil"),
    };

    /// <summary>
    /// Ids are the folder names as written, with capitals. Also read by ExclusionId after the
    /// categories.
    /// </summary>
    private static readonly LexSet[] FolderWords = new[]
    {
        new LexSet(new[]{"downloads","download folder","downloads folder"}, "Downloads"),
        new LexSet(new[]{"desktop folder","on my desktop","my desktop","the desktop"}, "Desktop"),
        new LexSet(new[]{"pictures","photos","images","pictures folder","photo library"}, "Pictures"),
        new LexSet(new[]{"documents","my documents","docs folder"}, "Documents"),
        new LexSet(new[]{"videos","video folder","movies","recordings"}, "Videos"),
        new LexSet(new[]{"music","music folder","songs"}, "Music"),
        new LexSet(new[]{"appdata","app data","roaming","local appdata"}, "AppData"),
        new LexSet(new[]{"program files"}, "Program Files"),
        new LexSet(new[]{"windowsapps"}, "WindowsApps"),
        new LexSet(new[]{"onedrive folder"}, "OneDrive"),    // "the OneDrive folder" is a location, not the OneDrive cloud APP
    };
    /// <summary>
    /// Only the first matching page in table order is kept. For example, "dashboard or settings"
    /// gives "dashboard".
    /// </summary>
    private static readonly LexSet[] PageWords = new[]
    {
        new LexSet(new[]{"dashboard","home page","overview page"}, "dashboard"), new LexSet(new[]{"processes page","process page","process list","task list"}, "processes"),
        new LexSet(new[]{"drives page","drive page","drives"}, "drives"), new LexSet(new[]{"analyzer","space analyzer","treemap","sunburst","storage map"}, "analyzer"),
        new LexSet(new[]{"cleaner page","the cleaner","cleaner"}, "cleaner"), new LexSet(new[]{"duplicates page","duplicate finder","duplicate page"}, "duplicates"),
        new LexSet(new[]{"large and old","large & old","hunter","large files page","old files page"}, "hunter"), new LexSet(new[]{"startup page","startup list"}, "startup"),
        new LexSet(new[]{"services page","services & tasks","services and tasks","scheduled tasks page"}, "services"), new LexSet(new[]{"debloat page","debloat"}, "debloat"),
        new LexSet(new[]{"gaming page","game mode page"}, "gaming"), new LexSet(new[]{"optimize page","ssd page","ssd & hdd","ssd and hdd","hdd page"}, "optimize"),
        new LexSet(new[]{"profiles page","profiles"}, "profiles"), new LexSet(new[]{"reports page","reports","trends page","dna page"}, "reports"),
        new LexSet(new[]{"vault page","vault","undo page","audit page","quarantine page","safety page"}, "vault"), new LexSet(new[]{"copilot page","chat page"}, "copilot"),
        new LexSet(new[]{"settings page","settings","options","preferences"}, "settings"),
    };
    /// <summary>
    /// Every matching resource is kept. A plain "disk" is not listed, so "my disk is full" adds no
    /// disk resource, while "disk usage" does.
    /// </summary>
    private static readonly LexSet[] ResourceWords = new[]
    {
        new LexSet(new[]{"cpu","processor","cpu usage","processor usage","cycles"}, "cpu"),
        new LexSet(new[]{"memory","ram","memory usage"}, "memory"),
        new LexSet(new[]{"disk usage","disk activity","disk at 100","disk 100","io","i/o","disk busy","hard drive activity","disk active"}, "disk"),
        new LexSet(new[]{"gpu","graphics card","video card","vram","gpu usage"}, "gpu"),
        new LexSet(new[]{"network","bandwidth","wifi","internet"}, "network"),
    };

    // Service names a person actually asks about, mapped to the real Windows service name.
    private static readonly Dictionary<string,string> ServiceAliases = new(StringComparer.OrdinalIgnoreCase){
        ["sysmain"]="SysMain",["superfetch"]="SysMain",
        ["wuauserv"]="wuauserv",["windows update service"]="wuauserv",
        ["diagtrack"]="DiagTrack",["connected user experiences"]="DiagTrack",
        ["wsearch"]="WSearch",["windows search service"]="WSearch",
        ["spooler"]="Spooler",["print spooler"]="Spooler",
        ["bits"]="BITS",["background intelligent transfer"]="BITS",
        ["xbox services"]="XblAuthManager",["xblauthmanager"]="XblAuthManager",
        ["xboxgipsvc"]="XboxGipSvc",["remote registry"]="RemoteRegistry",["remoteregistry"]="RemoteRegistry",
        ["fax"]="Fax",["telephony"]="TapiSrv",["windows insider"]="wisvc",["wisvc"]="wisvc",
        ["dmwappushservice"]="dmwappushservice",["wmi service"]="Winmgmt",["winmgmt"]="Winmgmt",
        ["themes"]="Themes",["windows time"]="W32Time",["w32time"]="W32Time",
        ["delivery optimization service"]="DoSvc",["dosvc"]="DoSvc",
        ["windows defender service"]="WinDefend",["windefend"]="WinDefend",
        ["audio service"]="Audiosrv",["audiosrv"]="Audiosrv",["bluetooth service"]="bthserv",["bthserv"]="bthserv",
        ["nvidia display container"]="NVDisplay.ContainerLocalSystem",
    };

    // Time windows → TimeSpan, ordered most-specific first; the first pattern that matches wins.
    private static readonly (Regex Rx, Func<Match,TimeSpan> Span, string Describe)[] TimePatterns = new (Regex, Func<Match,TimeSpan>, string)[]
    {
        (Rx(@"\b(?:last|past|previous)\s+(\d{1,3})\s+(minute|hour|day|week|month|year)s?\b"), m => Unit(m.Groups[2].Value, int.Parse(m.Groups[1].Value)), "in the last {0}"),
        (Rx(@"\b(\d{1,3})\s+(minute|hour|day|week|month|year)s?\s+ago\b"), m => Unit(m.Groups[2].Value, int.Parse(m.Groups[1].Value)), "{0} ago"),
        (Rx(@"\b(?:older|more)\s+than\s+(?:a|an|one)\s+(day|week|month|year)s?\b|\b(?:older|more)\s+than\s+(\d{1,3})\s+(day|week|month|year)s?\b"), m => m.Groups[2].Success ? Unit(m.Groups[3].Value, int.Parse(m.Groups[2].Value)) : Unit(m.Groups[1].Value, 1), "older than {0}"),
        (Rx(@"\b(?:not|have not|haven't|never)\s+(?:touched|opened|used|modified|changed)\b.*?\b(?:in|for)\s+(?:(?:a|an|one)|(\d{1,3}))\s+(day|week|month|year)s?\b"), m => Unit(m.Groups[2].Value, m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 1), "untouched for {0}"),
        (Rx(@"\b(?:a|an|one)\s+(week|month|year)\s+(?:old|ago)\b"), m => Unit(m.Groups[1].Value, 1), "{0} ago"),
        (Rx(@"\b(\d{1,3})\s+(day|week|month|year)s?\s+old\b"), m => Unit(m.Groups[2].Value, int.Parse(m.Groups[1].Value)), "{0} old"),
        (Rx(@"\btoday\b"), _ => TimeSpan.FromDays(1), "today"),
        (Rx(@"\byesterday\b"), _ => TimeSpan.FromDays(2), "yesterday"),
        (Rx(@"\b(?:this|last|past)\s+week\b"), _ => TimeSpan.FromDays(7), "this week"),
        (Rx(@"\b(?:this|last|past)\s+month\b"), _ => TimeSpan.FromDays(30), "this month"),
        (Rx(@"\b(?:this|last|past)\s+year\b"), _ => TimeSpan.FromDays(365), "this year"),
        (Rx(@"\b(?:last|past)\s+(hour|night)\b"), m => m.Groups[1].Value.Equals("hour", StringComparison.OrdinalIgnoreCase) ? TimeSpan.FromHours(1) : TimeSpan.FromHours(16), "in the last hour"),
        (Rx(@"\b(?:recent(?:ly)?|lately|just now|earlier|latest)\b"), _ => TimeSpan.FromDays(3), "recently"),
        (Rx(@"\b(?:ages|years|forever|a long time)\b"), _ => TimeSpan.FromDays(730), "a long time"),
    };

    // ── the extractor itself ─────────────────────────────────────────────────────────

    public Entities Extract(string corrected)
    {
        // Null or empty input returns a default Entities without running any pattern.
        if (string.IsNullOrEmpty(corrected)) return new Entities();
        // The text is used as given. The compiled patterns ignore case, but the ad-hoc checks
        // further down do not, so they rely on lowercase input.
        var q = corrected;
        // ── drives ──
        var drives = new List<DriveRef>();
        // Each of the six alternatives owns exactly one capture group, so at most one group
        // carries the letter.
        foreach (Match m in DriveLetterRx.Matches(q))
        {
            var letter = m.Groups.Cast<Group>().Skip(1).FirstOrDefault(x => x.Success)?.Value; // capture group, not the whole match — "c drive" needs the "c", not "c drive"
            if (letter is null) continue;
            letter = letter.ToUpperInvariant();
            // "a" and "i" are ordinary English words; they only count as drives when written with a colon.
            if (letter is "A" or "I" && !m.Value.Contains(':')) continue;
            // Each letter is kept once, with the phrasing it first appeared in. For example, "c:
            // or the c drive" gives one C with raw text "c:".
            if (letter.Length == 1 && letter[0] >= 'A' && letter[0] <= 'Z' && !drives.Any(d => d.Letter == letter))
                drives.Add(new DriveRef(letter, null, m.Value.Trim()));
        }
        // Role mentions produce drive entries with no letter, at most one per role.
        foreach (Match m in DriveRoleRx.Matches(q))
        {
            // Text the switch does not list maps to null and is skipped. For example, "nvme" and
            // "ssd" both become "ssd", while "hard  drive" with two spaces falls to the default.
            var role = (m.Groups.Cast<Group>().Skip(1).FirstOrDefault(x => x.Success)?.Value ?? "").ToLowerInvariant() switch
            {
                "system" or "windows" or "primary" or "boot" or "main" or "os" => "system",
                "nvme" or "ssd"                => "ssd",
                "hdd" or "hard drive" or "hard disk" => "hdd",
                "usb" or "removable" or "external"   => "removable",
                _ => null
            };
            if (role is not null && !drives.Any(d => d.Role == role)) drives.Add(new DriveRef(null, role, m.Value.Trim()));
        }

        // ── size ──
        long? bytes = null;
        // Only the leftmost size phrase is converted. Later sizes in the same message still show
        // up in Numbers.
        var sm = SizeRx.Match(q);
        // Binary multipliers are used, and the cast truncates. For example, "1,5 gb" becomes 1.5 ×
        // 2^30 = 1610612736, and "half a tb" becomes 0.5 × 2^40 = 549755813888.
        if (sm.Success)
        {
            // A comma is read as a decimal point, and parsing uses the invariant culture so the
            // machine's locale does not change the result.
            if (sm.Groups[1].Success && double.TryParse(sm.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var num)) bytes = (long)(num * Mult(sm.Groups[2].Value));
            else if (sm.Groups[3].Success) bytes = (long)((sm.Groups[3].Value=="half"?0.5:0.25) * Mult(sm.Groups[4].Value));
            else if (sm.Groups[5].Success) bytes = Mult(sm.Groups[6].Value);
        }

        // ── processes ──
        var procs = new List<ProcessRef>();
        // Every process source funnels through here, in source order: exe names, aliases, phrases,
        // then live names.
        void Add(string name, string raw, string via)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            // Strips surrounding quotes and punctuation that the phrase and exe patterns can carry
            // along.
            var n = name.Trim().Trim('"', '\'', '.', ',', '?', '!');
            // Removing ".exe" lets "svchost.exe" and "svchost" count as the same process.
            if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n[..^4];
            if (n.Length < 2) return;
            // The first source to add a name keeps it. For example, if the alias pass added
            // "steam", a later "process called steam" does not add it again, and its origin stays
            // "alias".
            if (procs.Any(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase))) return;
            procs.Add(new ProcessRef(n, raw, via));
        }
        // An exe name that is exactly an alias key is swapped for its target. For example,
        // "vmmemwsl.exe" captures "vmmemwsl", which becomes "vmmem" with origin "exe".
        foreach (Match m in ExeRx.Matches(q))
            Add(ProcessAliases.TryGetValue(m.Groups[1].Value, out var mapped) ? mapped : m.Groups[1].Value, m.Value, "exe");

        // Longest alias first so "msedgewebview2" wins over "msedge" and "steam webhelper" over "steam".
        var claimed = new List<(int Start, int End)>();
        // Each match of a key marks its span as claimed. A shorter key is ignored where it falls
        // wholly inside a claimed span.
        foreach (var key in ProcessAliases.Keys.OrderByDescending(k => k.Length))
        {
            if (key.Length < 3) continue;                       // never latch onto a 2-letter word like "it" — real Windows process names are 3+ characters
            // These keys are everyday words. They count only when the word itself appears and the
            // text also has a process cue.
            if (key is "code" or "word" or "system" or "registry" or "node" or "python" or "java" or "xbox" or "wmi" or "docker")
            {
                // Both tests are case-sensitive. For example, "why is python eating cpu" passes
                // through the word "eating", while "write some code" has no cue and skips "code".
                if (!Regex.IsMatch(q, @"\b" + Regex.Escape(key) + @"\b") || !Regex.IsMatch(q, @"\b(process|running|kill|close|end|using|eating|hogging|safe|what is|explain|why is|is .* (safe|virus|malware|needed)|\.exe)\b")) continue;
                // For example, "is the python process safe in powershell" passes the cue test but
                // hits CommandContextRx, so "python" is not added.
                if ((key is "system" or "node" or "python" or "java" or "docker") && CommandContextRx.IsMatch(q)) continue;
            }
            // Task Manager named as a source of information, as in "task manager says" or "in task
            // manager", is not treated as the process being asked about.
            if (key is "task manager" or "taskmgr" && Regex.IsMatch(q, @"\btask manager (?:says|said|shows|showed|show|reports|reported|tells|told|lists|listed|displays|has|had|gives|gave|thinks|claims)\b|\b(?:in|on|per|according to|from) (?:the )?task manager\b|\btask manager column\b")) continue;
            // The lookbehind and lookahead reject neighbouring dots and dashes, so "msedge" does
            // not match inside "msedgewebview2.exe". Only the alias keys in GameWords are tagged
            // as games.
            // Text already taken by a longer alias is not matched again by a shorter one inside it.
            var hits = Regex.Matches(q, @"(?<![\w.\-])" + Regex.Escape(key) + @"(?![\w.\-])").Cast<Match>()
                .Where(x => !claimed.Any(c => x.Index >= c.Start && x.Index + x.Length <= c.End)).ToList();
            // Every hit of this key is claimed before the single Add, so repeated mentions all
            // block shorter keys.
            if (hits.Count > 0)
            {
                foreach (var h in hits) claimed.Add((h.Index, h.Index + h.Length));
                // The recorded raw text is the key, not the matched span. For example, "league of
                // legends" is tagged "game", while a bare "league" is tagged "alias" because only
                // the full title is in GameWords.
                Add(ProcessAliases[key], key, GameWords.Contains(key) ? "game" : "alias");
            }
        }
        // Runs after the alias pass, so an alias already added keeps its "alias" origin.
        foreach (Match m in ProcessPhraseRx.Matches(q))
        {
            var name = m.Groups[1].Value;
            // The captured word is dropped if NotProcessWords lists it or if either Lexicon check
            // accepts it.
            if (!NotProcessWords.Contains(name) && !Lexicon.Default.Contains(name) && !Lexicon.IsCommonWord(name)) Add(name, m.Value, "phrase");
        }
        // Live process names, matched exactly or fuzzily, only when the lexicon knows the running processes.
        if (_lexicon.LiveProcesses.Count > 0)
        {
            // Splits on anything other than word characters, dots and dashes, so names like
            // "foo-bar.exe" stay in one token.
            foreach (var tok in Regex.Split(q, @"[^\w.\-]+"))
            {
                // Trims edge dots and dashes, for example "end." becomes "end", before the length
                // test.
                var t = tok.Trim('.', '-');
                // Tokens shorter than 4 characters, stopwords and anything Normalizer.IsNumber
                // accepts are not looked up.
                if (t.Length < 4 || NotProcessWords.Contains(t) || Normalizer.IsNumber(t)) continue;
                var near = _lexicon.NearestProcess(t);
                // A result equal to the token, ignoring case, is tagged "live". Any other result
                // is tagged "live-fuzzy".
                if (near is not null) Add(near, t, t.Equals(near, StringComparison.OrdinalIgnoreCase) ? "live" : "live-fuzzy");
            }
        }

        // ── time window ──
        var (window, timeWord) = ExtractTime(q);
        // ── count ("top 20", "biggest 10") ──
        int? count = null;
        // The leftmost count phrase wins, read from whichever alternative matched.
        var cm = CountRx.Match(q);
        // Values outside 1–100 leave Count null. For example, "top 250" and "top 0" set no count.
        // "the first 10 files" sets Count 10 and, through OrdinalRx, Ordinal 1.
        if (cm.Success && int.TryParse(cm.Groups.Cast<Group>().Skip(1).First(g=>g.Success).Value, out var n) && n > 0 && n <= 100) count = n;

        // ── ordinal reference into the prior turn, and a raw N or two for "to 150" / "bump that to 2 GB" ──
        int? ordinal = null;
        // Only the leftmost ordinal phrase is read. Each alternative fills its own group: 1 for
        // words, 2 for "number 2", 3 for "#3".
        var om = OrdinalRx.Match(q);
        if (om.Success)
        {
            // "last" and "bottom" map to -1, meaning the end of the prior list. "top" counts as 1.
            ordinal = (om.Groups[1].Success ? om.Groups[1].Value : om.Groups[2].Success ? om.Groups[2].Value : om.Groups[3].Value).ToLowerInvariant() switch
            {
                "first" or "1st" or "top" or "one" or "1" => 1,
                "second" or "2nd" or "two" or "2" => 2,
                "third" or "3rd" or "three" or "3" => 3,
                "fourth" or "4th" or "four" or "4" => 4,
                "fifth" or "5th" or "five" or "5" => 5,
                "bottom" or "last" => -1,
                _ => (int?)null,
            };
        }
        // The three flags record only presence. The caller resolves what they refer to from the
        // prior turn.
        var hasPronoun = PronounRx.IsMatch(q);
        var hasFolderPronoun = FolderPronounRx.IsMatch(q);
        var wantsMax = MaxRx.IsMatch(q);

        // ── categories, folders, pages, services, games ──
        var categories = MatchWords(q, CategoryWords, x=>x.Words, x=>x.Id).ToList();
        // Every never-touched entry found in the text, in table order.
        var never      = MatchWords(q, NeverTouchedWords, x=>x.All, x=>x.Id).ToList();
        var folders    = MatchWords(q, FolderWords,   x=>x.All, x=>x.Id).ToList();
        // Single-valued lookups take the first entry in table order.
        var page       = MatchWords(q, PageWords,     x=>x.All, x=>x.Id).FirstOrDefault();
        var profile    = MatchWords(q, ProfileWords,  x=>x.Words, x=>x.Id).FirstOrDefault();
        var tier       = MatchWords(q, TierWords,     x=>x.Words, x=>x.Id).FirstOrDefault();
        var resources  = MatchWords(q, ResourceWords, x=>x.All, x=>x.Id).ToList();
        // The longest service key that appears as a whole word is chosen. For example, "windows
        // update service" beats shorter keys and maps to wuauserv.
        var serviceKey = ServiceAliases.Keys.OrderByDescending(k => k.Length).FirstOrDefault(k => Regex.IsMatch(q, @"\b" + Regex.Escape(k) + @"\b"));
        // Picks the first game in GameWords order, not in the text. For example, "minecraft and
        // valorant" yields "valorant". The game word itself is returned, not a process name.
        var game       = GameWords.FirstOrDefault(g => Regex.IsMatch(q, @"\b" + Regex.Escape(g) + @"\b"));
        // Accepts a space or dash between level and "impact", so "high-impact" and "low impact"
        // both match.
        var impactM    = Regex.Match(q, @"\b(high|medium|low)[\s-]+impact\b", RegexOptions.IgnoreCase);
        string? impact = impactM.Success ? impactM.Groups[1].Value.ToLowerInvariant() : null;
        var numbers = new List<double>();
        // Collects every bare number, reading commas as decimal points. "2 gb" yields 2, "2gb"
        // yields none because a letter follows, and "1,5" yields 1.5.
        foreach (Match nm in NumberRx.Matches(q)) if (double.TryParse(nm.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var dv)) numbers.Add(dv);

        // Numbers is collected on its own and may repeat values already read into Bytes or Count.
        // Service holds the canonical service name, not the key that matched.
        return new Entities
        {
            Drives = drives, Bytes = bytes, Processes = procs,
            Window = window, TimeWord = timeWord,
            Count = count, Categories = categories, Folders = folders, Page = page, Profile = profile, Tier = tier, Resources = resources, Ordinal = ordinal,
            HasPronoun = hasPronoun, HasFolderPronoun = hasFolderPronoun, WantsMax = wantsMax, Numbers = numbers,
            Service = serviceKey is null ? null : ServiceAliases[serviceKey], Game = game, Impact = impact, NeverTouched = never,
        };
    }

    /// <summary>
    /// Only the first letter of the unit matters: "tb" or "terabyte" gives 2^40, "gb", "gig" or
    /// "gigabyte" gives 2^30, "mb" gives 2^20, and anything else gives 2^10.
    /// </summary>
    private static long Mult(string unit) => unit.ToLowerInvariant() switch { var u when u.StartsWith("t") => 1L << 40, var u when u.StartsWith("g") => 1L << 30, var u when u.StartsWith("m") => 1L << 20, _ => 1L << 10 };
    /// <summary>
    /// A month counts as 30 days, and a year, like any unit not listed, as 365. For example, "week"
    /// with n = 3 gives 21 days.
    /// </summary>
    private static TimeSpan Unit(string unit, int n) => unit.ToLowerInvariant() switch { "minute" => TimeSpan.FromMinutes(n), "hour" => TimeSpan.FromHours(n), "day" => TimeSpan.FromDays(n), "week" => TimeSpan.FromDays(7 * n), "month" => TimeSpan.FromDays(30 * n), _ => TimeSpan.FromDays(365 * n) };

    /// <summary>
    /// Pattern order in TimePatterns decides the winner, not position in the text. Returns a null
    /// pair when nothing matches.
    /// </summary>
    private static (TimeSpan? Span, string? Describe) ExtractTime(string q)
    {
        foreach (var (rx, span, describe) in TimePatterns)
        {
            var m = rx.Match(q);
            if (!m.Success) continue;
            // For example, "older than 2 months" fails the first two patterns and matches the
            // third, with groups "2" and "month", giving 60 days.
            var s = span(m);
            // Fills the template with Describe, so 60 days becomes "older than 2 months".
            // Templates without {0}, such as "yesterday", keep their fixed wording.
            return (s, string.Format(describe, Describe(s)));
        }
        return (null, null);
    }

    /// <summary>
    /// Uses the largest unit that reaches at least 1 and rounds to a whole count, with a count of 1
    /// or less written in the singular. For example, 10 days is 1.43 weeks, which becomes "a week".
    /// 16 hours stays below a day and becomes "16 hours".
    /// </summary>
    public static string Describe(TimeSpan ts)
    {
        // Math.Round rounds halves to even. For example, 45 days is 1.5 months, which becomes "2
        // months", and 364 days becomes "12 months".
        if (ts.TotalDays >= 365) { var v = Math.Round(ts.TotalDays / 365); return v <= 1 ? "a year" : $"{v:0} years"; }
        if (ts.TotalDays >= 30)  { var v = Math.Round(ts.TotalDays / 30);  return v <= 1 ? "a month" : $"{v:0} months"; }
        if (ts.TotalDays >= 7)   { var v = Math.Round(ts.TotalDays / 7);   return v <= 1 ? "a week" : $"{v:0} weeks"; }
        if (ts.TotalDays >= 1)   { var v = Math.Round(ts.TotalDays);       return v <= 1 ? "a day" : $"{v:0} days"; }
        if (ts.TotalHours >= 1)  { var v = Math.Round(ts.TotalHours);      return v <= 1 ? "an hour" : $"{v:0} hours"; }
        // Spans under an hour give whole minutes, never fewer than 1.
        return $"{Math.Max(1, Math.Round(ts.TotalMinutes)):0} minutes";
    }

}
