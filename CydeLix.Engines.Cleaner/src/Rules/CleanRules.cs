/*
 * Declares the shipped cleanup rules as data: a static list built once when the class is first
 * used, plus a lookup by id. Two private helpers expand an install root into the same set of
 * cache-directory globs. Browser and chat-app entries join those expansions for each install
 * variant, so one rule covers Stable, Beta, Canary and similar builds. Each entry pairs path globs
 * containing %VAR% tokens with a risk tier, an optional elevation flag, a minimum safety tier,
 * locking process names and age or pattern filters. Entries without Locations depend on their
 * Granularity instead: Registry, RecycleBin, Command or Informational.
 */
using CydeLix.Core.Settings;

namespace CydeLix.Engines.Cleaner.Rules;

// The shipped rule catalog. Every entry is a pure declaration — the executor interprets them —
// so the whole catalog can be reviewed, tested and reasoned about without executing any of it.
//
// Conventions:
//   - One task per entry. Users toggle whole locations, and a RunReport only names a location
//     when all of its items succeeded, so mixing unrelated paths under one name would make the
//     health score lie after a partial cleanup.
//   - Risk is about what is LOST, never about how hard the program is to run (SPEC.md §9.3).
//   - Each entry states the program usually affected in Description: in-use files are then
//     explained ("close Chrome and it is gone") instead of silently skipped.
public static class CleanRules
{
    /// <summary>
    /// Build runs once, during static initialization, and the property keeps that single list, so
    /// every caller and every Find sees the same CleanRule instances in the same order. The order
    /// in which Build writes its entries is the order callers enumerate. Build reads no static
    /// field, only the two helper methods, so initialization order within the class does not affect
    /// the result. Renaming or reordering entries here changes what every consumer of Catalog shows
    /// or runs.
    /// </summary>
    public static IReadOnlyList<CleanRule> Catalog { get; } = Build();

    /// <summary>
    /// This is a linear scan using ordinal, case-insensitive comparison, so "Windows.Temp.User"
    /// finds the "windows.temp.user" entry. FirstOrDefault returns the earliest matching entry, so
    /// if two entries ever shared an id, the later one could never be found by this method. Every
    /// entry in Build sets Id to a non-null literal, so a null or unknown id matches nothing, and
    /// the method returns null instead of throwing. Callers must handle that null.
    /// </summary>
    public static CleanRule? Find(string id) =>
        Catalog.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every profile folder under a Chromium/Electron user-data root (<c>Default</c>,
    /// <c>Profile 1</c>, …). The folder globs match cache DIRECTORIES, so cookies, history,
    /// bookmarks and passwords — always sibling files, never matched — cannot be selected.</summary>
    private static CleanLocation[] ChromiumProfileCaches(string userData) =>
    [
        new(userData + @"\*\Cache", Recurse: true),
        new(userData + @"\*\Code Cache", Recurse: true),
        new(userData + @"\*\GPUCache", Recurse: true),
        new(userData + @"\*\DawnCache", Recurse: true),
        new(userData + @"\*\DawnGraphiteCache", Recurse: true),
        new(userData + @"\*\DawnWebGPUCache", Recurse: true),
        new(userData + @"\*\Service Worker\CacheStorage", Recurse: true),
        new(userData + @"\*\Service Worker\ScriptCache", Recurse: true),

        // Profile-independent browser-wide caches.
        new(userData + @"\ShaderCache", Recurse: true),
        new(userData + @"\GrShaderCache", Recurse: true),
        new(userData + @"\GraphiteDawnCache", Recurse: true),
    ];

    /// <summary>An Electron-style application folder (<c>%APPDATA%\Slack</c>, a Discord
    /// branch, …) — the same cache directories a Chromium profile has, directly under the
    /// application root.</summary>
    private static CleanLocation[] ElectronCaches(string appRoot) =>
    [
        new(appRoot + @"\Cache", Recurse: true),
        new(appRoot + @"\Code Cache", Recurse: true),
        new(appRoot + @"\GPUCache", Recurse: true),
        new(appRoot + @"\DawnCache", Recurse: true),
        new(appRoot + @"\DawnGraphiteCache", Recurse: true),
        new(appRoot + @"\DawnWebGPUCache", Recurse: true),
        new(appRoot + @"\Service Worker\CacheStorage", Recurse: true),
        new(appRoot + @"\Service Worker\ScriptCache", Recurse: true),
    ];

    /// <summary>
    /// The entries are grouped by section comments, and the list order is the catalog order. The
    /// helper-built entries grow quickly. ChromiumProfileCaches yields 11 globs, so the four Chrome
    /// roots give 44 locations, Edge gives 44, Brave 22 and Vivaldi 11. ElectronCaches yields 8
    /// globs, so Opera's three roots give 24, Discord's three give 24 and Slack's two give 16.
    /// Teams gives 25: 8 + 1 (tmp) + 8 + 8. The installer rule sets MinAgeDays 7 for the whole rule
    /// and 30 on each Downloads pattern, which matches the two ages its Description states.
    /// leftovers.registry, recyclebin, windows.componentstore and windows.prefetch have no
    /// Locations.
    /// </summary>
    private static List<CleanRule> Build() =>
    [
        /* ---------------------------------------------------------------- Windows */

        new()
        {
            // Recurse over %TEMP%, together with MinAgeDays = 1, carries the "not touched in the
            // last 24 hours" promise made in the Description. A file written an hour ago is
            // therefore left alone even though it sits in the folder. This entry is in the User
            // group and does not set RequiresElevation, unlike windows.temp.system, which targets
            // %WINDIR%\Temp. It sets no MinSafetyTier, unlike the Balanced and Aggressive entries
            // further down. A .msi or .exe in %TEMP% that is older than 7 days also matches the
            // installers.leftover rule, so such a file can appear under both entries.
            Id = "windows.temp.user", Name = "User temporary files", Group = CleanGroup.User,
            RiskTier = RiskTier.Safe, Icon = "file-clock", BaseConfidence = 80, ItemNoun = "Temp file",
            Description = "Files in your %TEMP% folder that were not touched in the last 24 hours. " +
                          "Programs are supposed to delete these themselves; the ones left behind are " +
                          "scraps of installers, downloads and updates.",
            Locations = [new CleanLocation(@"%TEMP%", Recurse: true)],
            Filters = new RuleFilters { MinAgeDays = 1 },
        },

        new()
        {
            Id = "windows.temp.system", Name = "Windows temporary files", Group = CleanGroup.System,
            RiskTier = RiskTier.Safe, RequiresElevation = true, Icon = "file-clock", BaseConfidence = 75,
            ItemNoun = "System temp file",
            Description = "Files in C:\\Windows\\Temp older than 24 hours, left by installers, " +
                          "Windows Update and system services. Needs administrator rights.",
            Locations = [new CleanLocation(@"%WINDIR%\Temp", Recurse: true)],
            Filters = new RuleFilters { MinAgeDays = 1 },
        },

        new()
        {
            Id = "windows.thumbcache", Name = "Thumbnail cache", Group = CleanGroup.System,
            RiskTier = RiskTier.Safe, Icon = "image", BaseConfidence = 70, ItemNoun = "Thumbnail cache",
            ExpectHidden = true, LockingProcesses = ["explorer"],
            Description = "Explorer's thumbnail database. Windows rebuilds it as you browse folders, " +
                          "so the only cost is a moment of blank thumbnails. Files that File Explorer " +
                          "currently holds open are skipped.",
            Locations = [new CleanLocation(@"%LOCALAPPDATA%\Microsoft\Windows\Explorer\thumbcache_*.db")],
        },

        new()
        {
            Id = "windows.iconcache", Name = "Icon cache", Group = CleanGroup.System,
            RiskTier = RiskTier.Safe, Icon = "layout-grid", BaseConfidence = 70, ItemNoun = "Icon cache",
            ExpectHidden = true, LockingProcesses = ["explorer"],
            Description = "Cached icons used by the desktop and File Explorer. Rebuilt automatically; " +
                          "clearing it also fixes wrong or stale icons.",
            Locations =
            [
                new CleanLocation(@"%LOCALAPPDATA%\IconCache.db"),
                new CleanLocation(@"%LOCALAPPDATA%\Microsoft\Windows\Explorer\iconcache_*.db"),
            ],
        },

        new()
        {
            Id = "windows.wer.user", Name = "Error reports (your account)", Group = CleanGroup.User,
            RiskTier = RiskTier.Safe, Icon = "bug", BaseConfidence = 85, ItemNoun = "Error report",
            Description = "Windows Error Reporting archives and queued reports for your account. They " +
                          "only matter if you plan to send them to Microsoft.",
            Locations =
            [
                new CleanLocation(@"%LOCALAPPDATA%\Microsoft\Windows\WER\ReportArchive", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\Microsoft\Windows\WER\ReportQueue", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\Microsoft\Windows\WER\Temp", Recurse: true),
            ],
        },

        new()
        {
            Id = "windows.wer.system", Name = "Error reports (all users)", Group = CleanGroup.System,
            RiskTier = RiskTier.Safe, RequiresElevation = true, Icon = "bug", BaseConfidence = 85,
            ItemNoun = "Error report",
            Description = "System-wide Windows Error Reporting archives under ProgramData. Needs " +
                          "administrator rights.",
            Locations =
            [
                new CleanLocation(@"%PROGRAMDATA%\Microsoft\Windows\WER\ReportArchive", Recurse: true),
                new CleanLocation(@"%PROGRAMDATA%\Microsoft\Windows\WER\ReportQueue", Recurse: true),
                new CleanLocation(@"%PROGRAMDATA%\Microsoft\Windows\WER\Temp", Recurse: true),
            ],
        },

        new()
        {
            Id = "windows.crashdumps.user", Name = "Application crash dumps", Group = CleanGroup.User,
            RiskTier = RiskTier.Safe, Icon = "skull", BaseConfidence = 85, ItemNoun = "Crash dump",
            Description = "Memory dumps written when an application crashed. Useful to developers for a " +
                          "day or two, then dead weight — they are often hundreds of megabytes each.",
            Locations = [new CleanLocation(@"%LOCALAPPDATA%\CrashDumps")],
        },

        new()
        {
            Id = "windows.minidump", Name = "System memory dumps", Group = CleanGroup.System,
            RiskTier = RiskTier.Safe, RequiresElevation = true, Icon = "skull", BaseConfidence = 85,
            ItemNoun = "Memory dump",
            Description = "Kernel crash dumps (Minidump, MEMORY.DMP, live kernel reports) written after " +
                          "blue screens. Keep them only if you are still investigating a crash. Needs " +
                          "administrator rights.",
            Locations =
            [
                new CleanLocation(@"%WINDIR%\Minidump"),
                new CleanLocation(@"%WINDIR%\MEMORY.DMP"),
                new CleanLocation(@"%WINDIR%\LiveKernelReports"),
            ],
            Filters = new RuleFilters { Extensions = ["dmp"] },
        },

        new()
        {
            Id = "windows.deliveryoptimization", Name = "Delivery Optimization cache",
            Group = CleanGroup.WindowsUpdate, RiskTier = RiskTier.Low, RequiresElevation = true,
            Icon = "share-2", BaseConfidence = 70, ItemNoun = "Update chunk",
            MinSafetyTier = SafetyTier.Balanced,
            Description = "Update chunks kept so Windows can share them with other PCs on your network. " +
                          "Clearing them frees space; Windows downloads again if needed. Needs " +
                          "administrator rights.",
            Locations =
            [
                new CleanLocation(@"%WINDIR%\SoftwareDistribution\DeliveryOptimization\Cache", Recurse: true),
                new CleanLocation(
                    @"%WINDIR%\ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache",
                    Recurse: true),
            ],
            Filters = new RuleFilters { MinAgeDays = 1 },
        },

        new()
        {
            Id = "windows.update.cache", Name = "Windows Update downloads", Group = CleanGroup.WindowsUpdate,
            RiskTier = RiskTier.Low, RequiresElevation = true, Icon = "download-cloud", BaseConfidence = 70,
            ItemNoun = "Update package", MinSafetyTier = SafetyTier.Balanced,
            Description = "Downloaded update packages in SoftwareDistribution\\Download that are older than " +
                          "a week. Installed updates no longer need them; a pending one is simply " +
                          "downloaded again. Needs administrator rights.",
            Locations = [new CleanLocation(@"%WINDIR%\SoftwareDistribution\Download", Recurse: true)],
            Filters = new RuleFilters { MinAgeDays = 7 },
        },

        new()
        {
            Id = "windows.old", Name = "Previous Windows installation", Group = CleanGroup.WindowsUpdate,
            RiskTier = RiskTier.High, RequiresElevation = true, Icon = "history", BaseConfidence = 55,
            ItemNoun = "Previous Windows installation", MinSafetyTier = SafetyTier.Aggressive,
            TakeOwnershipOnDenied = true, Granularity = ItemGranularity.WholeDir,
            Description = "C:\\Windows.old keeps your previous Windows version so you can roll back after " +
                          "an upgrade. Removing it frees many gigabytes but makes rolling back impossible. " +
                          "Windows deletes it itself after 10 days. Needs administrator rights.",
            Locations = [new CleanLocation(@"%SYSTEMDRIVE%\Windows.old")],
        },

        new()
        {
            Id = "windows.logs", Name = "Windows log files", Group = CleanGroup.Logs,
            RiskTier = RiskTier.Low, RequiresElevation = true, Icon = "scroll-text", BaseConfidence = 70,
            ItemNoun = "Windows log", MinSafetyTier = SafetyTier.Balanced,
            Description = "Setup, servicing (CBS), DISM and update logs under C:\\Windows\\Logs and " +
                          "Panther that are older than 7 days. Windows keeps writing new ones; old ones " +
                          "only help when diagnosing a past problem. Needs administrator rights.",
            Locations =
            [
                new CleanLocation(@"%WINDIR%\Logs", Recurse: true),
                new CleanLocation(@"%WINDIR%\Panther", Recurse: true),
                new CleanLocation(@"%WINDIR%\Debug", false),
            ],
            Filters = new RuleFilters
            {
                MinAgeDays = 7,
                IncludePatterns = ["*.log", "*.log.*", "*.etl", "*.txt", "*.cab", "*.xml", "*.old", "*.bak", "*.persist"],
            },
        },

        new()
        {
            Id = "apps.logs", Name = "Application logs", Group = CleanGroup.Logs,
            RiskTier = RiskTier.Low, Icon = "scroll-text", BaseConfidence = 65,
            ItemNoun = "Application log", MinSafetyTier = SafetyTier.Balanced,
            Description = "Log folders that applications keep under your AppData, limited to files " +
                          "older than 7 days. Apps rotate these anyway; old ones are only useful for " +
                          "support cases.",
            Locations =
            [
                new CleanLocation(@"%LOCALAPPDATA%\*\logs"),
                new CleanLocation(@"%LOCALAPPDATA%\*\*\logs"),
                new CleanLocation(@"%APPDATA%\*\logs"),
                new CleanLocation(@"%LOCALAPPDATA%\Programs\*\logs"),
            ],
            Filters = new RuleFilters
            {
                MinAgeDays = 7,
                IncludePatterns =
                [
                    "*.log", "*.log.*", "*.txt", "*.jsonl", "*.old", "*.trace", "*.etl", "*.gz", "*.zip",
                ],
            },
        },

        /* ---------------------------------------------------------------- Browsers */

        new()
        {
            Id = "browser.chrome.cache", Name = "Google Chrome cache", Group = CleanGroup.Browsers,
            RiskTier = RiskTier.Safe, Icon = "chrome", BaseConfidence = 85, ItemNoun = "Chrome cache",
            LockingProcesses = ["chrome"],
            Description = "Page, script, GPU and service-worker caches for every Chrome profile (also " +
                          "Chrome Beta, Canary and Chromium). Cookies, history, bookmarks and saved " +
                          "passwords are never touched.",
            Locations =
                ChromiumProfileCaches(@"%LOCALAPPDATA%\Google\Chrome\User Data")
                .Concat(ChromiumProfileCaches(@"%LOCALAPPDATA%\Google\Chrome Beta\User Data"))
                .Concat(ChromiumProfileCaches(@"%LOCALAPPDATA%\Google\Chrome SxS\User Data"))
                .Concat(ChromiumProfileCaches(@"%LOCALAPPDATA%\Chromium\User Data"))
                .ToArray(),
        },

        new()
        {
            Id = "browser.edge.cache", Name = "Microsoft Edge cache", Group = CleanGroup.Browsers,
            RiskTier = RiskTier.Safe, Icon = "globe", BaseConfidence = 85, ItemNoun = "Edge cache",
            LockingProcesses = ["msedge"],
            Description = "Page, script, GPU and service-worker caches for every Edge profile (also " +
                          "Edge Beta/Dev/Canary). Cookies, history, collections and passwords are " +
                          "never touched.",
            Locations =
                ChromiumProfileCaches(@"%LOCALAPPDATA%\Microsoft\Edge\User Data")
                .Concat(ChromiumProfileCaches(@"%LOCALAPPDATA%\Microsoft\Edge Beta\User Data"))
                .Concat(ChromiumProfileCaches(@"%LOCALAPPDATA%\Microsoft\Edge Dev\User Data"))
                .Concat(ChromiumProfileCaches(@"%LOCALAPPDATA%\Microsoft\Edge SxS\User Data"))
                .ToArray(),
        },

        new()
        {
            Id = "browser.brave.cache", Name = "Brave cache", Group = CleanGroup.Browsers,
            RiskTier = RiskTier.Safe, Icon = "shield", BaseConfidence = 85, ItemNoun = "Brave cache",
            LockingProcesses = ["brave"],
            Description = "Page, script, GPU and service-worker caches for every Brave profile. Cookies, " +
                          "history and passwords are never touched.",
            Locations =
                ChromiumProfileCaches(@"%LOCALAPPDATA%\BraveSoftware\Brave-Browser\User Data")
                .Concat(ChromiumProfileCaches(@"%LOCALAPPDATA%\BraveSoftware\Brave-Browser-Beta\User Data"))
                .ToArray(),
        },

        new()
        {
            Id = "browser.opera.cache", Name = "Opera cache", Group = CleanGroup.Browsers,
            RiskTier = RiskTier.Safe, Icon = "globe", BaseConfidence = 85, ItemNoun = "Opera cache",
            LockingProcesses = ["opera"],
            Description = "Page, script, GPU and service-worker caches for Opera and Opera GX. Cookies, " +
                          "history and passwords are never touched.",
            Locations =
                ElectronCaches(@"%APPDATA%\Opera Software\Opera*Stable")
                .Concat(ElectronCaches(@"%LOCALAPPDATA%\Opera Software\Opera*Stable"))
                .Concat(ElectronCaches(@"%APPDATA%\Opera Software\Opera*Stable\_side_profiles\*"))
                .ToArray(),
        },

        new()
        {
            Id = "browser.vivaldi.cache", Name = "Vivaldi cache", Group = CleanGroup.Browsers,
            RiskTier = RiskTier.Safe, Icon = "globe", BaseConfidence = 85, ItemNoun = "Vivaldi cache",
            LockingProcesses = ["vivaldi"],
            Description = "Page, script, GPU and service-worker caches for every Vivaldi profile. Cookies, " +
                          "history and passwords are never touched.",
            Locations = ChromiumProfileCaches(@"%LOCALAPPDATA%\Vivaldi\User Data"),
        },

        new()
        {
            Id = "browser.firefox.cache", Name = "Mozilla Firefox cache", Group = CleanGroup.Browsers,
            RiskTier = RiskTier.Safe, Icon = "flame", BaseConfidence = 85, ItemNoun = "Firefox cache",
            LockingProcesses = ["firefox"],
            Description = "The cache2, startup and jump-list caches of every Firefox profile. Your profile " +
                          "data (places.sqlite, cookies, logins, extensions) lives elsewhere and is " +
                          "never touched.",
            Locations =
            [
                new CleanLocation(@"%LOCALAPPDATA%\Mozilla\Firefox\Profiles\*\cache2", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\Mozilla\Firefox\Profiles\*\startupCache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\Mozilla\Firefox\Profiles\*\jumpListCache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\Mozilla\Firefox\Profiles\*\OfflineCache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\Mozilla\Firefox\Profiles\*\thumbnails", Recurse: true),
            ],
        },

        /* ---------------------------------------------------------------- Applications */

        new()
        {
            Id = "apps.discord.cache", Name = "Discord cache", Group = CleanGroup.Apps,
            RiskTier = RiskTier.Safe, Icon = "message-circle", BaseConfidence = 85, ItemNoun = "Discord cache",
            LockingProcesses = ["discord", "discordptb", "discordcanary"],
            Description = "Images, videos and web content Discord (Stable, PTB, Canary) cached while you " +
                          "scrolled. Discord re-downloads what it needs.",
            Locations =
                ElectronCaches(@"%APPDATA%\discord")
                .Concat(ElectronCaches(@"%APPDATA%\discordptb"))
                .Concat(ElectronCaches(@"%APPDATA%\discordcanary"))
                .ToArray(),
        },

        new()
        {
            Id = "apps.spotify.cache", Name = "Spotify cache", Group = CleanGroup.Apps,
            RiskTier = RiskTier.Low, Icon = "music", BaseConfidence = 70, ItemNoun = "Spotify cache",
            MinSafetyTier = SafetyTier.Balanced, LockingProcesses = ["spotify"],
            Description = "Audio chunks Spotify buffered while streaming (its Data cache) and its " +
                          "embedded browser cache. Downloaded playlists for offline listening are stored " +
                          "separately and are not touched.",
            Locations =
            [
                new CleanLocation(@"%LOCALAPPDATA%\Spotify\Data", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\Spotify\Browser\Cache", Recurse: true),
                new CleanLocation(
                    @"%LOCALAPPDATA%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\Data",
                    Recurse: true),
                new CleanLocation(
                    @"%LOCALAPPDATA%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\Browser\Cache",
                    Recurse: true),
            ],
        },

        new()
        {
            Id = "apps.teams.cache", Name = "Microsoft Teams cache", Group = CleanGroup.Apps,
            RiskTier = RiskTier.Safe, Icon = "users", BaseConfidence = 80, ItemNoun = "Teams cache",
            LockingProcesses = ["teams", "ms-teams", "msteams"],
            Description = "Web and GPU caches of classic Teams and the new Teams app. Chats and files " +
                          "stay in the cloud; Teams rebuilds the cache on the next start.",
            Locations =
                ElectronCaches(@"%APPDATA%\Microsoft\Teams")
                .Concat(new CleanLocation[] { new(@"%APPDATA%\Microsoft\Teams\tmp", Recurse: true) })
                .Concat(ElectronCaches(
                    @"%LOCALAPPDATA%\Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\EBWebView\*"))
                .Concat(ElectronCaches(@"%LOCALAPPDATA%\Microsoft\Teams\EBWebView\*"))
                .ToArray(),
        },

        new()
        {
            Id = "apps.slack.cache", Name = "Slack cache", Group = CleanGroup.Apps,
            RiskTier = RiskTier.Safe, Icon = "hash", BaseConfidence = 85, ItemNoun = "Slack cache",
            LockingProcesses = ["slack"],
            Description = "Web, script and GPU caches of the Slack desktop app (installer and Store " +
                          "versions). Messages stay on Slack's servers.",
            Locations =
                ElectronCaches(@"%APPDATA%\Slack")
                .Concat(ElectronCaches(
                    @"%LOCALAPPDATA%\Packages\91750D7E.Slack_*\LocalCache\Roaming\Slack"))
                .ToArray(),
        },

        new()
        {
            Id = "apps.vscode.cache", Name = "Visual Studio Code cache", Group = CleanGroup.Apps,
            RiskTier = RiskTier.Safe, Icon = "code", BaseConfidence = 80, ItemNoun = "VS Code cache",
            LockingProcesses = ["code", "code - insiders"],
            Description = "Cached data, compiled script cache, GPU cache and downloaded extension " +
                          "packages of VS Code (and Insiders). Settings, extensions and workspaces " +
                          "are untouched.",
            Locations =
            [
                new CleanLocation(@"%APPDATA%\Code\Cache", Recurse: true),
                new CleanLocation(@"%APPDATA%\Code\CachedData", Recurse: true),
                new CleanLocation(@"%APPDATA%\Code\Code Cache", Recurse: true),
                new CleanLocation(@"%APPDATA%\Code\GPUCache", Recurse: true),
                new CleanLocation(@"%APPDATA%\Code\DawnCache", Recurse: true),
                new CleanLocation(@"%APPDATA%\Code\CachedExtensionVSIXs", Recurse: true),
                new CleanLocation(@"%APPDATA%\Code\Service Worker\CacheStorage", Recurse: true),
                new CleanLocation(@"%APPDATA%\Code - Insiders\Cache", Recurse: true),
                new CleanLocation(@"%APPDATA%\Code - Insiders\CachedData", Recurse: true),
                new CleanLocation(@"%APPDATA%\Code - Insiders\Code Cache", Recurse: true),
                new CleanLocation(@"%APPDATA%\Code - Insiders\GPUCache", Recurse: true),
            ],
        },

        new()
        {
            Id = "apps.adobe.mediacache", Name = "Adobe media cache", Group = CleanGroup.Apps,
            RiskTier = RiskTier.Low, Icon = "clapperboard", BaseConfidence = 65,
            ItemNoun = "Adobe media cache", MinSafetyTier = SafetyTier.Balanced,
            LockingProcesses = ["adobe premiere pro", "afterfx", "adobe media encoder", "adobe audition"],
            Description = "Conformed audio, peak files and media cache that Premiere Pro, After Effects, " +
                          "Audition and Media Encoder generate for imported footage, limited to files " +
                          "older than 30 days. Adobe apps regenerate them when a project is reopened.",
            Locations =
            [
                new CleanLocation(@"%APPDATA%\Adobe\Common\Media Cache Files", Recurse: true),
                new CleanLocation(@"%APPDATA%\Adobe\Common\Media Cache", Recurse: true),
                new CleanLocation(@"%APPDATA%\Adobe\Common\Peak Files", Recurse: true),
            ],
            Filters = new RuleFilters { MinAgeDays = 30 },
        },

        new()
        {
            Id = "apps.dev.caches", Name = "Developer package caches", Group = CleanGroup.Apps,
            RiskTier = RiskTier.Medium, Icon = "package", BaseConfidence = 55,
            ItemNoun = "Package cache", MinSafetyTier = SafetyTier.Aggressive,
            LockingProcesses = ["node", "npm", "yarn", "python", "pip", "dotnet", "msbuild", "devenv",
                                "java", "gradle", "cargo", "go"],
            Description = "Download caches of npm, Yarn, pip, NuGet (http-cache, plugins-cache, " +
                          "v3-cache), Gradle, Cargo and Go. Package managers re-download on the next " +
                          "restore, which costs bandwidth and time — the NuGet global packages folder " +
                          "and node_modules are not touched.",
            Locations =
            [
                new CleanLocation(@"%LOCALAPPDATA%\npm-cache", Recurse: true),
                new CleanLocation(@"%APPDATA%\npm-cache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\Yarn\Cache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\pip\cache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\NuGet\http-cache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\NuGet\plugins-cache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\NuGet\v3-cache", Recurse: true),
                new CleanLocation(@"%USERPROFILE%\.gradle\caches", Recurse: true),
                new CleanLocation(@"%USERPROFILE%\.cargo\registry\cache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\go-build", Recurse: true),
            ],
            // Gradle's cache holds lock files another Gradle process may be writing; never delete those.
            Filters = new RuleFilters { MinAgeDays = 7, ExcludePatterns = ["*.lock", ".gradle.lock"] },
        },

        /* ---------------------------------------------------------------- Installers */

        new()
        {
            Id = "installers.leftover", Name = "Leftover installers", Group = CleanGroup.Installers,
            RiskTier = RiskTier.Medium, Icon = "package-open", BaseConfidence = 50,
            ItemNoun = "Installer", MinSafetyTier = SafetyTier.Balanced,
            Description = "Setup files that were probably run long ago: .msi and .exe files in your temp " +
                          "folder older than 7 days and installers (.exe, .msi, .msix, .appx) in " +
                          "Downloads older than 30 days. Check the list — a keeper can be excluded " +
                          "with one click.",
            Locations =
            [
                new CleanLocation(@"%TEMP%\*.msi", false),
                new CleanLocation(@"%TEMP%\*.exe", false),
                new CleanLocation(@"%DOWNLOADS%\*.exe", false, MinAgeDays: 30),
                new CleanLocation(@"%DOWNLOADS%\*.msi", false, MinAgeDays: 30),
                new CleanLocation(@"%DOWNLOADS%\*.msix", false, MinAgeDays: 30),
                new CleanLocation(@"%DOWNLOADS%\*.msixbundle", false, MinAgeDays: 30),
                new CleanLocation(@"%DOWNLOADS%\*.appx", false, MinAgeDays: 30),
                new CleanLocation(@"%DOWNLOADS%\*.appxbundle", false, MinAgeDays: 30),
            ],
            Filters = new RuleFilters { MinAgeDays = 7 },
        },

        /* ---------------------------------------------------------------- Gaming */

        new()
        {
            Id = "gaming.shadercache.nvidia", Name = "NVIDIA shader cache", Group = CleanGroup.Gaming,
            RiskTier = RiskTier.Low, Icon = "cpu", BaseConfidence = 60, ItemNoun = "Shader cache",
            MinSafetyTier = SafetyTier.Aggressive,
            Description = "Compiled DirectX and OpenGL shaders the NVIDIA driver cached for your games. " +
                          "Clearing fixes corrupt-shader glitches and frees space, but games stutter " +
                          "briefly while shaders are rebuilt.",
            Locations =
            [
                new CleanLocation(@"%LOCALAPPDATA%\NVIDIA\DXCache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\NVIDIA\GLCache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\NVIDIA\OptixCache", Recurse: true),
                new CleanLocation(@"%PROGRAMDATA%\NVIDIA Corporation\NV_Cache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\NVIDIA Corporation\NV_Cache", Recurse: true),
            ],
        },

        new()
        {
            Id = "gaming.shadercache.amd", Name = "AMD shader cache", Group = CleanGroup.Gaming,
            RiskTier = RiskTier.Low, Icon = "cpu", BaseConfidence = 60, ItemNoun = "Shader cache",
            MinSafetyTier = SafetyTier.Aggressive,
            Description = "Compiled DirectX, Vulkan and OpenGL shaders cached by the AMD driver. " +
                          "Rebuilt on demand at the cost of short stutters.",
            Locations =
            [
                new CleanLocation(@"%LOCALAPPDATA%\AMD\DxCache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\AMD\DxcCache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\AMD\GLCache", Recurse: true),
                new CleanLocation(@"%LOCALAPPDATA%\AMD\VkCache", Recurse: true),
            ],
        },

        new()
        {
            Id = "gaming.shadercache.intel", Name = "Intel shader cache", Group = CleanGroup.Gaming,
            RiskTier = RiskTier.Low, Icon = "cpu", BaseConfidence = 60, ItemNoun = "Shader cache",
            MinSafetyTier = SafetyTier.Aggressive,
            Description = "Compiled shaders cached by the Intel graphics driver. Rebuilt on demand.",
            Locations = [new CleanLocation(@"%LOCALAPPDATA%\Intel\ShaderCache", Recurse: true)],
        },

        new()
        {
            Id = "gaming.shadercache.d3d", Name = "DirectX shader cache", Group = CleanGroup.Gaming,
            RiskTier = RiskTier.Low, Icon = "cpu", BaseConfidence = 60, ItemNoun = "Shader cache",
            MinSafetyTier = SafetyTier.Aggressive,
            Description = "Windows' own Direct3D shader cache (D3DSCache). Rebuilt on demand; this is " +
                          "what Disk Cleanup calls 'DirectX Shader Cache'.",
            Locations = [new CleanLocation(@"%LOCALAPPDATA%\D3DSCache", Recurse: true)],
        },

        new()
        {
            Id = "gaming.shadercache.steam", Name = "Steam shader cache", Group = CleanGroup.Gaming,
            RiskTier = RiskTier.Low, Icon = "gamepad-2", BaseConfidence = 60, ItemNoun = "Shader cache",
            MinSafetyTier = SafetyTier.Aggressive, LockingProcesses = ["steam"],
            Description = "Pre-compiled shaders Steam downloaded or built for your games " +
                          "(steamapps\\shadercache in every library). Steam re-downloads them before " +
                          "the next launch.",
            Locations =
                [new CleanLocation(@"%STEAMLIBS%\steamapps\shadercache", Recurse: true)],
        },

        /* ---------------------------------------------------------------- Leftovers */

        new()
        {
            Id = "leftovers.orphans", Name = "Orphaned program folders", Group = CleanGroup.Leftovers,
            RiskTier = RiskTier.Medium, Icon = "folder-x", BaseConfidence = 45,
            ItemNoun = "Leftover folder", MinSafetyTier = SafetyTier.Aggressive,
            Granularity = ItemGranularity.OrphanDirs,
            Description = "Folders in Program Files and your Programs folder that no installed program " +
                          "claims: nothing in Add/Remove Programs, no service, no startup entry and no " +
                          "running process points at them, and no executable inside changed in 180 days. " +
                          "Review the list before cleaning — portable apps you copied by hand look " +
                          "exactly like this.",
            Locations =
            [
                // No Recurse: the only item kind this rule produces is an orphaned DIRECTORY.
                new CleanLocation(@"%PROGRAMFILES%\*"),
                new CleanLocation(@"%PROGRAMFILES(X86)%\*"),
                new CleanLocation(@"%LOCALAPPDATA%\Programs\*"),
            ],
            Filters = new RuleFilters { MinAgeDays = 180 },
        },

        new()
        {
            Id = "leftovers.registry", Name = "Orphaned uninstall entries", Group = CleanGroup.Leftovers,
            RiskTier = RiskTier.Medium, Icon = "list-x", BaseConfidence = 60, ItemNoun = "Uninstall entry",
            MinSafetyTier = SafetyTier.Aggressive, Granularity = ItemGranularity.Registry,
            Description = "Entries in Add/Remove Programs whose install folder and uninstaller no longer " +
                          "exist. Each key is exported to a .reg backup in CydeLix's journal before " +
                          "it is deleted, so this is fully reversible.",
        },

        /* ---------------------------------------------------------------- Recycle Bin */

        new()
        {
            Id = "recyclebin", Name = "Recycle Bin", Group = CleanGroup.RecycleBin,
            RiskTier = RiskTier.Safe, Icon = "trash-2", BaseConfidence = 90, ItemNoun = "Recycle Bin",
            Granularity = ItemGranularity.RecycleBin,
            Description = "Everything you deleted and have not emptied yet, on every drive. Emptied " +
                          "through the Windows shell, exactly like right-click → Empty Recycle Bin. " +
                          "Items in the bin cannot be quarantined again.",
        },

        /* ---------------------------------------------------------------- Windows components */

        new()
        {
            Id = "windows.componentstore", Name = "Windows component store cleanup",
            Group = CleanGroup.WindowsUpdate, RiskTier = RiskTier.Low, RequiresElevation = true,
            Icon = "layers", BaseConfidence = 70, ItemNoun = "Component store cleanup",
            MinSafetyTier = SafetyTier.Aggressive, Granularity = ItemGranularity.Command,
            Command = new CommandSpec(
                @"%WINDIR%\System32\dism.exe",
                "/Online /Cleanup-Image /StartComponentCleanup",
                240,
                [0, 3010],
                "/Online /Cleanup-Image /AnalyzeComponentStore"),
            Description = "Runs DISM /StartComponentCleanup, which removes superseded versions of Windows " +
                          "components from WinSxS (the same task Disk Cleanup offers as 'Windows Update " +
                          "Cleanup'). Older updates can no longer be uninstalled afterwards. Takes " +
                          "several minutes and needs administrator rights.",
        },

        /* ---------------------------------------------------------------- On purpose: NOT cleaned */

        new()
        {
            Id = "windows.prefetch", Name = "Prefetch (not cleaned)",
            Group = CleanGroup.System, RiskTier = RiskTier.High, DefaultEnabled = false,
            Icon = "zap", Granularity = ItemGranularity.Informational,
            SkipReason = "Not cleaned on purpose: Prefetch makes programs start faster and takes only a " +
                         "few megabytes.",
            Description = "C:\\Windows\\Prefetch holds the launch traces Windows uses to start programs " +
                          "and boot faster. Deleting them is a classic 'cleaner' trick that only makes " +
                          "the next launches slower until Windows rebuilds them, and it frees a few " +
                          "megabytes at most. CydeLix leaves it alone on purpose.",
        },
    ];
}
