/*
 * Builds the fixed catalog of gaming cleanup vectors as one read-only list of VectorDefinition
 * records. Each record pairs a detector with a remediator and carries the consent, undo, risk-tier
 * and lock-process data that a plan needs. Detection takes one of three forms: a SteamLeftovers
 * probe, a PathsDetector over environment-variable path templates, or a CleanerRuleDetector that
 * hands the work to a Cleaner rule with the same id. The EdgeCases strings name a single owning
 * vector for each contested folder, so that two vectors do not count the same bytes. Nothing here
 * changes once the type has initialized.
 */
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// The Gaming domain covers what piles up on a gaming machine: leftover partial downloads, dead mods,
/// crash dumps, shader caches, and the launchers' own caches and logs.
/// </summary>
internal static class GamingVectors
{
    /// <summary>
    /// Binary size units for the Typical*Bytes estimates: MiB is 1L &lt;&lt; 20 = 1,048,576 and GiB
    /// is 1L &lt;&lt; 30 = 1,073,741,824. Because both are long, products such as 80 * GiB are
    /// computed in 64-bit arithmetic and give 85,899,345,920. With int constants, even 2 * GiB
    /// (2,147,483,648) would exceed int.MaxValue and be rejected as a constant overflow. Mixed
    /// sizes stay exact: 1536 * MiB = 1,610,612,736, which is exactly 1.5 GiB.
    /// </summary>
    private const long MiB = 1L << 20, GiB = 1L << 30;

    /// <summary>
    /// Wildcard exclusions shared by the four %LOCALAPPDATA% crash and log PathSpecs of
    /// gaming.unreal.saved-crashes-logs; the CrashReportClient spec names a fixed folder and has
    /// none. Each pattern has the form *\Folder\* and targets any candidate path that passes
    /// through that folder. The first five patterns keep save games, configs, screenshots, demos
    /// and persistent downloads out of the sweep. The last two hand folders to other vectors. For
    /// example, %LOCALAPPDATA%\VALORANT\Saved\Crashes\UECC-Windows-x fits the template
    /// %LOCALAPPDATA%\*\Saved\Crashes\UECC-Windows-*, but \VALORANT\ is excluded here, so
    /// gaming.riot.logs-dumps counts it instead.
    /// </summary>
    private static readonly string[] UnrealExcludes =
    [
        @"*\SaveGames\*", @"*\Config\*", @"*\Screenshots\*", @"*\Demos\*",
        @"*\PersistentDownloadDir\*", @"*\EpicGamesLauncher\*", @"*\VALORANT\*",
    ];

    /// <summary>
    /// Single exclusion applied to each of the seven PathSpecs of gaming.epic.launcher-cache-logs,
    /// including the two UnrealEngineLauncher templates, where it covers
    /// ...\UnrealEngineLauncher\Saved\Config\.... The vector's EdgeCases require this check to be
    /// case-insensitive, because GameUserSettings.ini in that folder holds install locations and
    /// throttle settings. Unlike UnrealExcludes, the pattern is anchored on Saved\Config rather
    /// than on any folder named Config. A Config folder elsewhere in the launcher tree is therefore
    /// not excluded by it.
    /// </summary>
    private static readonly string[] EpicExcludes = [@"*\Saved\Config\*"];

    /// <summary>
    /// Lowercase image names without the .exe suffix. The same array instance is passed both to the
    /// QuarantineRemediator and to the vector's LockingProcesses, so the two lists cannot drift
    /// apart. Vectors that use inline literals, such as gaming.steam.client-caches, write their
    /// list twice, and both copies must be edited together. Entries may contain spaces, as "league
    /// of legends" shows. The vector's EdgeCases name only three of these executables as skip
    /// conditions; this array is the wider set used for lock checks.
    /// </summary>
    private static readonly string[] RiotProcesses =
        ["riotclientservices", "riotclientux", "riotclientcrashhandler", "leagueclient", "league of legends", "valorant-win64-shipping"];

    /// <summary>
    /// Lock list for gaming.battlenet.cache, shared between the remediator and the vector in the
    /// same way as RiotProcesses. "agent" is the generic image name of the update agent. The
    /// vector's EdgeCases also count agent instances that a game launched, and they allow up to 60
    /// seconds for the agent to exit before the step is skipped. Names containing dots and spaces
    /// are kept verbatim in lowercase with only .exe dropped, as the third entry shows.
    /// </summary>
    private static readonly string[] BattleNetProcesses = ["battle.net", "agent", "battle.net helper", "battle.net launcher"];

    /// <summary>
    /// Lock list for gaming.minecraft.leftovers, shared between the remediator and the vector. It
    /// includes the generic "javaw" and "java" names. The vector's EdgeCases limit those two to
    /// processes whose command line contains .minecraft, so an unrelated Java program is not meant
    /// to block the step; the other three names block it outright. The array itself holds only bare
    /// names and does not encode the command-line condition.
    /// </summary>
    private static readonly string[] MinecraftProcesses = ["minecraft", "minecraftlauncher", "javaw", "java", "minecraft.windows"];

    /// <summary>
    /// Lock list for gaming.ubisoft.connect-cache-logs, shared between the remediator and the
    /// vector. It holds both the current launcher image name and the shorter older one, "upc", plus
    /// the web and game-launcher helpers, so a machine running either launcher generation counts as
    /// busy. The update service named in the EdgeCases is not in this list. That condition is
    /// described separately and is located by its binary path rather than by a fixed service name.
    /// </summary>
    private static readonly string[] UbisoftProcesses = ["ubisoftconnect", "upc", "uplaywebcore", "ubisoftgamelauncher", "ubisoftextension"];

    /// <summary>
    /// Exposes the catalog as an IReadOnlyList built once from a collection expression when the
    /// type initializes. Static initializers run in textual order, so the shared arrays above must
    /// stay declared before this property; if moved below it, they would still be null when these
    /// entries are built. Each PathsDetector entry uses a QuarantineRemediator whose
    /// LockingProcesses match the vector's own. Each of the five shader entries repeats one id in
    /// Id, CleanerRuleId, detector and remediator, and is Aggressive-only.
    /// gaming.steam.workshop-orphans alone has no Remediator and relies on its GuideSpec.
    /// </summary>
    public static IReadOnlyList<VectorDefinition> All { get; } =
    [
        // --- Steam downloading leftovers ---
        new()
        {
            // Ids are cross-referenced as plain strings in EdgeCases: this entry names
            // gaming.steam.client-caches, gaming.steam.workshop-orphans and
            // gaming.shadercache.steam as owners of neighbouring folders, so renaming any of them
            // means updating that text. This entry and the workshop entry share
            // ProbeKind.SteamLeftovers and differ only in "downloading" versus "workshop"; only
            // this one has a ProbeRemediator. Per the EdgeCases, an appid with no appmanifest and
            // no apps-block entry in any library is ORPHAN. StateFlags 4 on a folder 30 hours old
            // is STALE. Anything else is IN-PROGRESS and is kept at Balanced, this entry's
            // minimum.
            Id = "gaming.steam.downloading-orphans",
            Name = "Steam leftover partial downloads",
            Description = "Partially downloaded or staged update data in steamapps\\downloading and steamapps\\temp of every Steam library. When a game was uninstalled or Steam failed to clean up after an update, the chunks stay behind and can reach tens of GB for one title. Everything here can be fetched again from Steam's servers.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault restore (Undo on the Vault page); Steam otherwise restarts the download from 0% on next launch.",
            Consent = "After this Steam will need to re-download any partial game or update data that was left behind. On a metered or capped connection this can mean tens of GB. Installed games and saves are unaffected.",
            ProtectedLocation = false,
            TypicalMaxBytes = 80 * GiB,
            Sources = ["https://help.steampowered.com/en/faqs/view/6AD7-820D-8BE5-E51F"],
            Detector = new ProbeDetector(ProbeKind.SteamLeftovers, "downloading"),
            Remediator = new ProbeRemediator(ProbeKind.SteamLeftovers),
            LockingProcesses = ["steam", "steamwebhelper"],
            BaseConfidence = 75,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11",
            Quick = true,
            ItemNoun = "partial download",
            Icon = "download",
            RestorePoint = RestorePointMode.Recent,
            EdgeCases =
            [
                "Resolve every library from <SteamPath>\\steamapps\\libraryfolders.vdf (SteamPath from HKCU\\Software\\Valve\\Steam\\SteamPath or HKLM\\SOFTWARE\\WOW6432Node\\Valve\\Steam\\InstallPath); skip unmounted library volumes silently.",
                "Measure only steamapps\\downloading\\<appid>, downloading\\state_<appid>_*.patch and steamapps\\temp\\<appid>; depotcache belongs to gaming.steam.client-caches and workshop content to gaming.steam.workshop-orphans.",
                "Classify each appid: ORPHAN when no appmanifest_<appid>.acf exists in any library and the appid is in no library's apps block; STALE when StateFlags is 4 and the folder is older than 24 hours; IN-PROGRESS otherwise (any StateFlags other than 4, or BytesToDownload present).",
                "Remove ORPHAN and STALE folders only; skip IN-PROGRESS downloads at balanced, and remove them at aggressive only after the user acknowledged the step.",
                "Skip when steam.exe or steamwebhelper.exe is running; a sharing violation means Steam is running, so abort the step and do not retry.",
                "Never modify appmanifest_<appid>.acf after removing a STALE folder; Steam re-validates on launch.",
                "Never touch steamapps\\common, appmanifest_*.acf, libraryfolders.vdf, steamapps\\shadercache (Cleaner rule gaming.shadercache.steam) or steamapps\\sourcemods.",
                "A game moved between libraries can leave downloading\\<appid> in the old library while installed elsewhere; that is STALE, not ORPHAN, and still re-downloadable.",
            ],
        },

        // --- Steam Workshop orphans (guided) ---
        new()
        {
            Id = "gaming.steam.workshop-orphans",
            Name = "Orphaned Steam Workshop content",
            Description = "Workshop mods downloaded for games that are no longer installed in any Steam library. Steam does not delete steamapps\\workshop\\content\\<appid> when a game is uninstalled, so mod collections for Skyrim, Cities: Skylines, Arma 3, Garry's Mod or RimWorld linger for years. Delisted items and locally edited mods cannot be downloaded again, so the per-game list is shown for you to decide.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            Remediation = BloatRemediation.Guided,
            RequiresElevation = true,
            Reversible = false,
            Undo = "Partial: Steam re-downloads subscribed, still-listed items when the game is reinstalled; delisted or locally edited items are gone for good.",
            Consent = "After this the downloaded Workshop mods for the games you selected are removed. Steam re-downloads your subscriptions when you reinstall the game, except items that have since been removed from the Workshop or that you edited locally.",
            ProtectedLocation = false,
            TypicalMaxBytes = 60 * GiB,
            Sources = ["https://help.steampowered.com/en/faqs/view/5A16-B3A9-D1DB-4D8B"],
            Detector = new ProbeDetector(ProbeKind.SteamLeftovers, "workshop"),
            LockingProcesses = ["steam"],
            Guide = new GuideSpec(
                "Review the Workshop folders of games you no longer have installed, one game at a time, and remove only the ones you are sure about.",
                ["Exit Steam completely (Steam > Exit) so no folder is in use.",
                 "For each listed game, open its folder under steamapps\\workshop\\content\\<appid> in the library shown and check for mods you edited by hand or that are no longer on the Workshop; keep those.",
                 "Move the folders you want gone to the Vault from the CydeLix file review, or delete them in File Explorer; a folder under 2 GB is best vaulted so it can be restored.",
                 "Leave appworkshop_<appid>.acf in place: it is tiny and keeps your subscription list for a reinstall.",
                 "For games that are still installed, unsubscribe through Steam > Downloads > Workshop content management instead of deleting files."],
                DocsUrl: "https://help.steampowered.com/en/faqs/view/5A16-B3A9-D1DB-4D8B",
                Warning: "Mods removed from the Workshop since you downloaded them and mods you edited in place cannot be recovered once deleted."),
            BaseConfidence = 60,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11",
            Quick = false,
            ItemNoun = "workshop folder",
            Icon = "puzzle",
            RestorePoint = RestorePointMode.None,
            EdgeCases =
            [
                "Measure workshop\\content\\<appid>, workshop\\downloads\\<appid>, workshop\\temp\\<appid> and appworkshop_<appid>.acf in every library from libraryfolders.vdf, grouped per appid.",
                "Report an appid as orphaned only when no appmanifest_<appid>.acf exists in any library, the appid is in no library's apps block, and the content folder is older than 30 days.",
                "Resolve game names from an installed appmanifest name field or a static appid map; never parse appinfo.vdf (binary with a string table since 2024).",
                "Never remove workshop content for an appid whose appmanifest exists in any library; never touch steamapps\\common.",
                "Unsubscribed leftovers inside installed games (folders not listed in appworkshop_<appid>.acf WorkshopItemsInstalled) are listed at aggressive only, because Steam sometimes lags its own cleanup by one launch.",
                "Only the standard content\\<appid> layout is handled; ManifestPath redirects into game folders are ignored.",
                "Wallpaper Engine (appid 431960) users sometimes uninstall the app but keep the folder for manual use.",
            ],
        },

        // --- Steam client caches ---
        new()
        {
            Id = "gaming.steam.client-caches",
            Name = "Steam client caches, logs and crash dumps",
            Description = "Data the Steam client rebuilds on its own: download manifests in depotcache, library artwork in appcache\\librarycache, the Chromium page, script and GPU caches inside htmlcache, rotated client logs and crash minidumps. Cookies, local storage and the web session inside htmlcache are left alone so the store and community stay signed in.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault restore (Undo on the Vault page); manifests, artwork and web caches are rebuilt by Steam on next launch anyway.",
            Consent = "After this Steam will rebuild its download manifests, library artwork and web caches on next launch. Logs and crash dumps older than 7 days move to the vault. No games, saves, settings or logins are affected.",
            ProtectedLocation = false,
            TypicalMinBytes = 100 * MiB,
            TypicalMaxBytes = 6 * GiB,
            Sources = ["https://help.steampowered.com/en/faqs/view/6AD7-820D-8BE5-E51F"],
            Detector = new PathsDetector([
                new PathSpec(@"%STEAM%\depotcache", Recursive: false, MinAgeDays: 0, Extensions: ["manifest"]),
                new PathSpec(@"%STEAM%\appcache\librarycache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\Default\Cache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\Default\Code Cache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\Default\GPUCache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\Default\Service Worker\CacheStorage"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\Default\GrShaderCache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\Default\ShaderCache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\Default\GraphiteDawnCache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\Default\DawnGraphiteCache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\Default\DawnWebGPUCache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\GrShaderCache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\ShaderCache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\GraphiteDawnCache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\DawnGraphiteCache"),
                new PathSpec(@"%LOCALAPPDATA%\Steam\htmlcache\DawnWebGPUCache"),
                new PathSpec(@"%STEAM%\config\htmlcache\Cache"),
                new PathSpec(@"%STEAM%\config\htmlcache\Code Cache"),
                new PathSpec(@"%STEAM%\config\htmlcache\GPUCache"),
                new PathSpec(@"%STEAM%\logs", Recursive: false, MinAgeDays: 7, Extensions: ["txt"]),
                new PathSpec(@"%STEAM%\dumps", MinAgeDays: 7, Extensions: ["dmp"]),
                new PathSpec(@"%STEAM%\dumps\attachments", MinAgeDays: 7),
                new PathSpec(@"%STEAM%\dumps\reports", MinAgeDays: 7),
            ]),
            Remediator = new QuarantineRemediator(true, LockingProcesses: ["steam", "steamwebhelper", "steamservice"]),
            LockingProcesses = ["steam", "steamwebhelper", "steamservice"],
            BaseConfidence = 75,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11; htmlcache moved from <SteamPath>\\config\\htmlcache to %LOCALAPPDATA%\\Steam\\htmlcache with the June 2023 client, so both are checked",
            Quick = true,
            ItemNoun = "cache file",
            Icon = "gamepad-2",
            RestorePoint = RestorePointMode.Recent,
            EdgeCases =
            [
                "Resolve %STEAM% from HKCU\\Software\\Valve\\Steam\\SteamPath or HKLM\\SOFTWARE\\WOW6432Node\\Valve\\Steam\\InstallPath; never assume Program Files (x86).",
                "Skip when steam.exe, steamwebhelper.exe or steamservice.exe is running; a sharing violation on Default\\Cache means Steam is running, so abort the step and do not retry.",
                "Measure only the named htmlcache subfolders; never touch htmlcache\\lockfile, Default\\LOCK, Default\\Network (cookies), Local Storage, Session Storage, IndexedDB, WebStorage, Extensions or Local State.",
                "Keep the newest crash dump under dumps for bug reports.",
                "Never touch config\\*.vdf, loginusers.vdf, local.vdf, userdata (cloud save staging, screenshots, per-game configs), appcache\\appinfo.vdf, appcache\\packageinfo.vdf or anything under steamapps.",
                "htmlcache is per Windows user while depotcache and librarycache are shared across users.",
                "Shader pre-caching (steamapps\\shadercache) belongs to the Cleaner rule gaming.shadercache.steam.",
                "Old depot manifests are never pruned by Steam, so depotcache and librarycache reach several GB on long-lived libraries.",
            ],
        },

        // --- AMD installer leftovers and Adrenalin caches ---
        new()
        {
            Id = "gaming.amd.adrenalin-cache-installer-leftovers",
            Name = "AMD Adrenalin cache and extracted installer packages",
            Description = "AMD Software: Adrenalin Edition is a Chromium app with its own Cache, Code Cache and GPUCache, and every AMD driver installer extracts its full package to C:\\AMD and leaves it there. The caches are cleared; extracted packages older than 24 hours move to the vault. Chipset packages are left alone because their uninstaller can depend on them.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault restore (Undo on the Vault page) for the C:\\AMD packages and logs; the Adrenalin caches rebuild on next launch.",
            Consent = "After this the extracted AMD driver installer folders under C:\\AMD move to the vault; optional or beta releases are not always available to download again from AMD. Your driver, Adrenalin settings and game profiles are unaffected.",
            ProtectedLocation = false,
            TypicalMinBytes = 100 * MiB,
            TypicalMaxBytes = 6 * GiB,
            Sources = [
                "https://www.amd.com/en/support",
                "https://community.amd.com/t5/pc-drivers-software/what-files-and-or-folders-are-safe-to-delete-after-installing-an/m-p/494600",
            ],
            Detector = new PathsDetector([
                new PathSpec(@"%LOCALAPPDATA%\AMD\CN\Cache"),
                new PathSpec(@"%LOCALAPPDATA%\AMD\CN\Code Cache"),
                new PathSpec(@"%LOCALAPPDATA%\AMD\CN\GPUCache"),
                new PathSpec(@"%LOCALAPPDATA%\AMD\CN\NewsFeed"),
                new PathSpec(@"%LOCALAPPDATA%\AMD\CN", Recursive: false, MinAgeDays: 7, Extensions: ["log"]),
                new PathSpec(@"%LOCALAPPDATA%\AMD\RadeonSoftware", Recursive: false, MinAgeDays: 7, Extensions: ["log"]),
                new PathSpec(@"%SYSTEMDRIVE%\AMD\AMD-Software-Installer*", DedupeHardLinks: true, MinAgeDays: 1, WholeDir: true),
                new PathSpec(@"%SYSTEMDRIVE%\AMD\Radeon-Software-Adrenalin*", DedupeHardLinks: true, MinAgeDays: 1, WholeDir: true),
                new PathSpec(@"%SYSTEMDRIVE%\AMD\RyzenMaster_Installer*", DedupeHardLinks: true, MinAgeDays: 1, WholeDir: true),
                new PathSpec(@"%SYSTEMDRIVE%\AMD\Packages", DedupeHardLinks: true, MinAgeDays: 1, WholeDir: true),
            ]),
            Remediator = new QuarantineRemediator(true, LockingProcesses: ["radeonsoftware", "amdrsserv", "amdrssrcext", "amdow", "cncmd"]),
            LockingProcesses = ["radeonsoftware", "amdrsserv", "amdrssrcext", "amdow", "cncmd"],
            BaseConfidence = 70,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11",
            Quick = true,
            ItemNoun = "installer package",
            Icon = "cpu",
            RestorePoint = RestorePointMode.Recent,
            EdgeCases =
            [
                "Include the %SYSTEMDRIVE%\\AMD package folders only at balanced or above; at conservative clean the CN caches and aged logs only.",
                "Skip the %SYSTEMDRIVE%\\AMD packages when any process (Setup.exe, AMDCleanupUtility.exe, AMDSoftwareInstaller.exe or any other image path) runs from under %SYSTEMDRIVE%\\AMD.",
                "Skip the %SYSTEMDRIVE%\\AMD packages when any HKLM or HKCU Run or RunOnce value or a scheduled task command line points under %SYSTEMDRIVE%\\AMD (the installer resumes stage 2 there after a required reboot).",
                "Skip a package folder that contains a Logs subfolder modified in the last 24 hours.",
                "Only recognized first-level package folders are candidates; skip unknown user-created folders and always skip Chipset_Software* and AMD_Chipset_Drivers* (guided only: the chipset uninstaller has been reported to fail when its package is missing).",
                "Never touch %LOCALAPPDATA%\\AMD\\CN\\gmdb.blb, CN\\*.db, CN\\Preferences, CN\\*.json (game profiles and per-game settings), %PROGRAMFILES%\\AMD or the DriverStore.",
                "%LOCALAPPDATA%\\AMD\\DxCache, DxcCache, VkCache and GLCache belong to the Cleaner rule gaming.shadercache.amd.",
                "Intel Arc and Xe extraction folders under %SYSTEMDRIVE%\\Intel behave alike but are out of scope here; the Intel shader cache is gaming.shadercache.intel.",
                "Each Adrenalin package is 0.7 to 1.5 GB and users who update regularly keep 3 to 6 of them.",
            ],
        },

        // --- Unreal Engine crash/log sweep ---
        new()
        {
            Id = "gaming.unreal.saved-crashes-logs",
            Name = "Unreal Engine game crash dumps and session logs",
            Description = "Every Unreal Engine game writes per-session logs and UECC or UE4CC crash folders with minidumps into <Game>\\Saved under %LOCALAPPDATA% or Documents\\My Games and never prunes them. Save games, configs, screenshots and demos live in sibling folders and are never matched.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = false,
            Reversible = true,
            Undo = "Vault restore (Undo on the Vault page) returns any dump or log you still need for a bug report.",
            Consent = "After this crash reports and session logs older than 7 days for Unreal Engine games, including Unreal Editor crash reports, move to the vault. Save games, settings, screenshots and demos are untouched.",
            ProtectedLocation = false,
            TypicalMinBytes = 20 * MiB,
            TypicalMaxBytes = 10 * GiB,
            Sources = ["https://dev.epicgames.com/documentation/en-us/unreal-engine/crash-reporting-in-unreal-engine"],
            Detector = new PathsDetector([
                new PathSpec(@"%LOCALAPPDATA%\*\Saved\Crashes\UECC-Windows-*", MinAgeDays: 7, WholeDir: true, ExcludePatterns: UnrealExcludes),
                new PathSpec(@"%LOCALAPPDATA%\*\Saved\Crashes\UE4CC-Windows-*", MinAgeDays: 7, WholeDir: true, ExcludePatterns: UnrealExcludes),
                new PathSpec(@"%LOCALAPPDATA%\*\Saved\Logs", MinAgeDays: 7, Extensions: ["log"], ExcludePatterns: UnrealExcludes),
                new PathSpec(@"%LOCALAPPDATA%\UnrealEngine\*\Saved\Crashes\*", MinAgeDays: 7, WholeDir: true, ExcludePatterns: UnrealExcludes),
                new PathSpec(@"%LOCALAPPDATA%\CrashReportClient\Saved\Logs", Recursive: false, MinAgeDays: 7, Extensions: ["log"]),
            ]),
            Remediator = new QuarantineRemediator(true, LockingProcesses: ["crashreportclient"]),
            LockingProcesses = ["crashreportclient"],
            BaseConfidence = 70,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11; OneDrive Known Folder Move often relocates Documents\\My Games, so %DOCUMENTS% must come from the known-folder API",
            Quick = true,
            ItemNoun = "crash report",
            Icon = "bug",
            RestorePoint = RestorePointMode.Recent,
            EdgeCases =
            [
                "Skip a game whose Saved\\Logs\\<Game>.log was modified within 24 hours or is locked (it is running or just crashed); a sharing violation is the running-game signal, not a process list.",
                "Reject any candidate whose path contains \\SaveGames\\, \\Config\\, \\Screenshots\\, \\Demos\\ or \\PersistentDownloadDir\\.",
                "Skip %LOCALAPPDATA%\\EpicGamesLauncher (owned by gaming.epic.launcher-cache-logs) and %LOCALAPPDATA%\\VALORANT (owned by gaming.riot.logs-dumps).",
                "Match crash folders named UECC-Windows-* (UE5) or UE4CC-Windows-* (UE4) with or without the _0000 suffix; they contain UEMinidump.dmp or UE4Minidump.dmp, CrashContext.runtime-xml and <Game>.log.",
                "Under OneDrive, files with FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS or OFFLINE are online-only placeholders: count 0 bytes and skip them.",
                "Cap the vault budget per run; route crash folders larger than the remaining budget (full dumps reach 1 to 4 GB each) to a guided listing instead of removing them.",
                "Never touch anything under Documents\\My Games\\<Game> outside Crashes and Logs; many non-Unreal games keep saves directly under My Games.",
                "Documents\\My Games\\<Game>\\Saved\\Crashes and Saved\\Logs are not in the automatic detector: Documents\\My Games is a protected tree (save games), so a quarantine remediator may never act there; a future guided sub-step may list those folders for manual review.",
                "Unity games log to %LOCALAPPDATA%Low\\<Company>\\<Game>\\Player.log and dump crashes to %TEMP% (covered by windows.temp.user); they are out of scope here.",
            ],
        },

        // --- Riot logs and dumps ---
        new()
        {
            Id = "gaming.riot.logs-dumps",
            Name = "Riot Client, League of Legends and VALORANT logs and crash dumps",
            Description = "Riot's client and games log every session to disk and never prune: Riot Client logs, one League game log folder per match, client and patcher logs, and VALORANT's Unreal logs and crash folders. Files older than 7 days move to the vault; settings, keybinds, game files and Vanguard are never touched.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = false,
            Reversible = true,
            ItemNoun = "log file",
            Undo = "Vault restore (Undo on the Vault page) returns the files a Riot support ticket needs.",
            Consent = "After this Riot game logs and crash reports older than 7 days move to the vault. Settings, keybinds, replays and game files are unaffected.",
            Sources = ["https://support-leagueoflegends.riotgames.com/hc/en-us/articles/201752664"],
            ProtectedLocation = false,
            TypicalMinBytes = 50 * MiB,
            TypicalMaxBytes = 8 * GiB,
            Detector = new PathsDetector([
                new PathSpec(@"%LOCALAPPDATA%\Riot Games\Riot Client\Logs", DedupeHardLinks: false, MinAgeDays: 7),
                new PathSpec(@"%LOCALAPPDATA%\Riot Games\Riot Client\Crashes", DedupeHardLinks: false, MinAgeDays: 7),
                new PathSpec(@"%LOCALAPPDATA%\VALORANT\Saved\Logs", Recursive: false, DedupeHardLinks: false, MinAgeDays: 7, Extensions: ["log"]),
                new PathSpec(@"%LOCALAPPDATA%\VALORANT\Saved\Crashes\*", DedupeHardLinks: false, MinAgeDays: 7, WholeDir: true),
                new PathSpec(@"%SYSTEMDRIVE%\Riot Games\League of Legends\Logs\GameLogs\*", DedupeHardLinks: false, MinAgeDays: 7, WholeDir: true),
                new PathSpec(@"%SYSTEMDRIVE%\Riot Games\League of Legends\Logs\LeagueClient Logs", DedupeHardLinks: false, MinAgeDays: 7),
                new PathSpec(@"%SYSTEMDRIVE%\Riot Games\League of Legends\Logs\LeagueClientUx Logs", DedupeHardLinks: false, MinAgeDays: 7),
                new PathSpec(@"%SYSTEMDRIVE%\Riot Games\League of Legends\Logs\Patcher Logs", DedupeHardLinks: false, MinAgeDays: 7),
                new PathSpec(@"%SYSTEMDRIVE%\Riot Games\League of Legends\Logs\Riot Client Logs", DedupeHardLinks: false, MinAgeDays: 7),
            ]),
            Remediator = new QuarantineRemediator(true, LockingProcesses: RiotProcesses),
            LockingProcesses = RiotProcesses,
            BaseConfidence = 80,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11",
            Quick = true,
            Icon = "file-text",
            RestorePoint = RestorePointMode.Recent,
            EdgeCases =
            [
                "Resolve the Riot Client from %PROGRAMDATA%\\Riot Games\\RiotClientInstalls.json (rc_default and rc_live are file paths of RiotClientServices.exe with forward slashes) and each product from %PROGRAMDATA%\\Riot Games\\Metadata\\<product>.<patchline>\\<product>.<patchline>.product_settings.yaml (product_install_full_path); the %SYSTEMDRIVE%\\Riot Games templates are the default install only, so prefer the resolved path and treat a missing yaml as not installed.",
                "Match only the contents of the named Logs subfolders, never files at the top level of League of Legends\\Logs.",
                "Skip when RiotClientServices.exe, LeagueClient.exe or VALORANT-Win64-Shipping.exe is running.",
                "At balanced the age may drop to 24 hours provided the file was not modified since the last Riot process exit; conservative keeps 7 days.",
                "Never touch League of Legends\\Config (settings and persisted keybinds), Game\\*, VALORANT\\live\\*, %LOCALAPPDATA%\\VALORANT\\Saved\\Config, %LOCALAPPDATA%\\Riot Games\\Riot Client\\Data (auth and session), Documents\\League of Legends\\Replays or %PROGRAMFILES%\\Riot Vanguard.",
                "Never stop the vgc service.",
                "This vector owns %LOCALAPPDATA%\\VALORANT\\Saved; the Unreal vector skips it. 2XKO (lion) Saved folders are left to the Unreal vector.",
                "Elevation is needed only when the product is installed under Program Files; the default C:\\Riot Games is user-writable.",
            ],
        },

        // --- EA leftovers ---
        new()
        {
            Id = "gaming.ea.app-cache-origin-leftovers",
            Name = "EA app cache, logs and retired Origin leftovers",
            Description = "The EA app keeps a Chromium browser cache, compiled in-game overlay binaries and verbose background-service logs; machines that migrated from Origin (retired in 2023) still carry %PROGRAMDATA%\\Origin with a download cache, self-update packages and logs that nothing rebuilds. The background service is stopped for the move and started again afterwards.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = @"sc.exe stop EABackgroundService / sc.exe start EABackgroundService",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault restore (Undo on the Vault page) for the overlay files and Origin folders; the browser cache and logs rebuild on their own, and the service is restarted by the run.",
            Consent = "After this the EA app will rebuild its browser cache and in-game overlay files. Leftover Origin download and update files move to the vault. Your games, saves and login are unaffected. The app's own Clear cache tool, if you use it instead, signs you out.",
            ProtectedLocation = false,
            TypicalMinBytes = 20 * MiB,
            TypicalMaxBytes = 8 * GiB,
            Sources = ["https://help.ea.com/en/articles/technical-issues/clear-cache/"],
            Detector = new PathsDetector([
                new PathSpec(@"%LOCALAPPDATA%\Electronic Arts\EA Desktop\CEF\BrowserCache"),
                new PathSpec(@"%LOCALAPPDATA%\Electronic Arts\EA Desktop\IGOCache"),
                new PathSpec(@"%LOCALAPPDATA%\Electronic Arts\EA Desktop\Logs", Recursive: false, DedupeHardLinks: false, MinAgeDays: 7),
                new PathSpec(@"%PROGRAMDATA%\EA Desktop\Logs", Recursive: false, DedupeHardLinks: false, MinAgeDays: 7, Extensions: ["log", "bak"]),
                new PathSpec(@"%PROGRAMDATA%\Origin\DownloadCache"),
                new PathSpec(@"%PROGRAMDATA%\Origin\SelfUpdate"),
                new PathSpec(@"%PROGRAMDATA%\Origin\Logs", Recursive: false),
                new PathSpec(@"%PROGRAMDATA%\Origin\Telemetry", Recursive: false),
                new PathSpec(@"%LOCALAPPDATA%\Origin\Logs", Recursive: false),
            ]),
            Remediator = new QuarantineRemediator(true, "EABackgroundService", LockingProcesses: ["eadesktop", "ealocalhostsvc", "eaconnect_microsoft", "eacefsubprocess"]),
            LockingProcesses = ["eadesktop", "ealocalhostsvc", "eaconnect_microsoft", "eacefsubprocess"],
            BaseConfidence = 70,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11; Origin leftovers are more common on Windows 10 machines upgraded in place",
            Quick = true,
            ItemNoun = "cache file",
            Icon = "layers",
            RestorePoint = RestorePointMode.Recent,
            EdgeCases =
            [
                "At conservative route to the guided path: open App Recovery (Start > EA > App Recovery, or the EA app menu > Help > App Recovery > Clear cache) and say that Clear cache signs you out.",
                "Skip when an install or update is in progress: any write under %PROGRAMDATA%\\EA Desktop\\InstallData or a game install folder in the last 5 minutes.",
                "Stop EABackgroundService and wait for STOPPED before moving files; EABackgroundService.exe is the service host and is not a locking process; start the service again (exit 0) at the end and on undo.",
                "Include the %PROGRAMDATA%\\Origin and %LOCALAPPDATA%\\Origin folders only when Origin is confirmed uninstalled: no Uninstall entry with DisplayName Origin in HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall or the WOW6432Node hive, no %PROGRAMFILES(X86)%\\Origin\\Origin.exe, no Origin.exe or OriginWebHelperService.exe process and no Origin Web Helper Service; SelfUpdate may hold a pending Origin-to-EA migration payload.",
                "The newest %PROGRAMDATA%\\EA Desktop\\Logs\\*.log is held open by the service; it is younger than 7 days anyway.",
                "Never touch %PROGRAMDATA%\\Electronic Arts\\EA Services\\License (game licenses), %PROGRAMDATA%\\EA Desktop\\InstallData, PLR, the hex-named per-game folders, OfflineCache, cloudsync, AC2, OTT, UIC, XOM, any *.ini or %PROGRAMDATA%\\Origin\\LocalContent (entitlement data used by legacy titles).",
                "The Microsoft Store EA app uses the same %LOCALAPPDATA%\\Electronic Arts path; EA anticheat logs under %PROGRAMDATA%\\EA Desktop\\Logs age out the same way.",
            ],
        },

        // --- Epic Games Launcher ---
        new()
        {
            Id = "gaming.epic.launcher-cache-logs",
            Name = "Epic Games Launcher webcache, logs and crash reports",
            Description = "The Epic Games Launcher keeps a store webcache in versioned webcache_NNNN folders that are never pruned across launcher updates, plus rotating launcher logs, crash reports and diagnostics under %LOCALAPPDATA%\\EpicGamesLauncher\\Saved. Deleting the webcache with the launcher closed is Epic's own documented fix.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = false,
            Reversible = true,
            Undo = "Vault restore (Undo on the Vault page); the launcher rebuilds a fresh webcache on next start anyway.",
            Consent = "After this the Epic Games Launcher will rebuild its store cache on next start. Logs and crash reports older than 7 days move to the vault. Your games, library and login are unaffected.",
            ProtectedLocation = false,
            TypicalMinBytes = 50 * MiB,
            TypicalMaxBytes = 3 * GiB,
            Sources = ["https://www.epicgames.com/help/c-202300000001639/c-202300000001735/how-do-i-clear-the-launcher-cache-on-pc-a202300000013316"],
            Detector = new PathsDetector([
                new PathSpec(@"%LOCALAPPDATA%\EpicGamesLauncher\Saved\webcache", ExcludePatterns: EpicExcludes, WholeDir: true),
                new PathSpec(@"%LOCALAPPDATA%\EpicGamesLauncher\Saved\webcache_*", ExcludePatterns: EpicExcludes, WholeDir: true),
                new PathSpec(@"%LOCALAPPDATA%\EpicGamesLauncher\Saved\Logs", Recursive: false, MinAgeDays: 7, Extensions: ["log"], ExcludePatterns: EpicExcludes),
                new PathSpec(@"%LOCALAPPDATA%\EpicGamesLauncher\Saved\Crashes", MinAgeDays: 7, ExcludePatterns: EpicExcludes),
                new PathSpec(@"%LOCALAPPDATA%\EpicGamesLauncher\Saved\Diagnostics", MinAgeDays: 7, ExcludePatterns: EpicExcludes),
                new PathSpec(@"%LOCALAPPDATA%\UnrealEngineLauncher\Saved\webcache*", ExcludePatterns: EpicExcludes, WholeDir: true),
                new PathSpec(@"%LOCALAPPDATA%\UnrealEngineLauncher\Saved\Logs", Recursive: false, MinAgeDays: 7, Extensions: ["log"], ExcludePatterns: EpicExcludes),
            ]),
            Remediator = new QuarantineRemediator(true, LockingProcesses: ["epicgameslauncher", "epicwebhelper", "epiconlineserviceshost"]),
            LockingProcesses = ["epicgameslauncher", "epicwebhelper", "epiconlineserviceshost"],
            BaseConfidence = 85,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11; %LOCALAPPDATA%\\UnrealEngineLauncher is a pre-2019 path, usually absent",
            Quick = true,
            ItemNoun = "cache file",
            Icon = "rocket",
            RestorePoint = RestorePointMode.Recent,
            EdgeCases =
            [
                "Skip when EpicGamesLauncher.exe, EpicWebHelper.exe or EpicOnlineServicesHost.exe is running; a sharing violation means the launcher is running, so abort the step.",
                "Reject any candidate under Saved\\Config (GameUserSettings.ini holds install locations and throttle settings) with a case-insensitive path check.",
                "There is no on-disk marker for the active webcache_NNNN; with the launcher closed all are removable.",
                "The live EpicGamesLauncher.log is open for write while the launcher runs and is skipped; it can exceed 500 MB after weeks of uptime.",
                "A paused game install is safe because its .egstore folder is never touched.",
                "Never touch %PROGRAMDATA%\\Epic\\EpicGamesLauncher\\Data\\Manifests\\*.item (installed-game registry), %PROGRAMDATA%\\Epic\\UnrealEngineLauncher\\LauncherInstalled.dat or any <game>\\.egstore folder.",
                "This vector owns %LOCALAPPDATA%\\EpicGamesLauncher\\Saved\\Logs; the Unreal vector skips that folder. Fortnite's own Saved\\Logs and Crashes belong to the Unreal vector.",
                "Epic Online Services SDK caches in %LOCALAPPDATA%\\EpicOnlineServices are small and used by running games; leave them alone.",
            ],
        },

        // --- Battle.net ---
        new()
        {
            Id = "gaming.battlenet.cache",
            Name = "Battle.net client cache, browser caches and Agent leftovers",
            Description = "Blizzard's Battle.net app keeps CDN metadata caches, Chromium browser caches, error reports and logs under %LOCALAPPDATA%\\Battle.net, and the Update Agent keeps logs, a data cache and interrupted game setup payloads under %PROGRAMDATA%\\Battle.net. The caches are cleared at conservative; stale setup payloads move to the vault at balanced.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault restore (Undo on the Vault page) for error reports, logs and setup payloads; the caches are rebuilt by Battle.net on next start.",
            Consent = "After this Battle.net will rebuild its caches and may re-download update metadata on next start. Old error reports, logs and stale game setup files move to the vault. Games, saves and login are unaffected.",
            ProtectedLocation = false,
            TypicalMinBytes = 50 * MiB,
            TypicalMaxBytes = 6 * GiB,
            Sources = [
                "https://us.support.blizzard.com/en/article/34721",
                "https://us.support.blizzard.com/en/article/34719",
            ],
            Detector = new PathsDetector([
                new PathSpec(@"%LOCALAPPDATA%\Battle.net\Cache"),
                new PathSpec(@"%LOCALAPPDATA%\Battle.net\BrowserCaches"),
                new PathSpec(@"%LOCALAPPDATA%\Battle.net\Errors", Recursive: false, DedupeHardLinks: false, MinAgeDays: 7),
                new PathSpec(@"%LOCALAPPDATA%\Battle.net\Logs", Recursive: false, DedupeHardLinks: false, MinAgeDays: 7),
                new PathSpec(@"%PROGRAMDATA%\Blizzard Entertainment\Battle.net\Cache"),
                new PathSpec(@"%LOCALAPPDATA%\Blizzard Entertainment\Battle.net\Cache"),
                new PathSpec(@"%LOCALAPPDATA%\Blizzard\Hearthstone\Cache"),
                new PathSpec(@"%LOCALAPPDATA%\Blizzard\Diablo IV\Cache"),
                new PathSpec(@"%LOCALAPPDATA%\Blizzard\Warcraft Rumble\Cache"),
                new PathSpec(@"%PROGRAMDATA%\Battle.net\Agent\Logs", Recursive: false, DedupeHardLinks: false, MinAgeDays: 7),
                new PathSpec(@"%PROGRAMDATA%\Battle.net\Agent\data\cache"),
                new PathSpec(@"%PROGRAMDATA%\Battle.net\Setup\*", DedupeHardLinks: false, MinAgeDays: 30, ExcludePatterns: [@"*\Battle.net\Setup\bna_*\*"], WholeDir: true),
            ]),
            Remediator = new QuarantineRemediator(true, LockingProcesses: BattleNetProcesses),
            LockingProcesses = BattleNetProcesses,
            BaseConfidence = 70,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11; the %LOCALAPPDATA%\\Blizzard Entertainment cache path only exists on long-lived installs",
            Quick = true,
            ItemNoun = "cache file",
            Icon = "snowflake",
            RestorePoint = RestorePointMode.Recent,
            EdgeCases =
            [
                "Skip when Battle.net.exe, Agent.exe (including instances a game launched), Battle.net Helper.exe or Battle.net Launcher.exe is running; wait up to 60 seconds for Agent to exit.",
                "Include Agent\\data\\cache and the Setup\\<product> payloads only at balanced or above; conservative clears Cache and BrowserCaches and vaults Errors and logs older than 7 days.",
                "Always skip Setup\\bna_* (the Battle.net app's own installer, rewritten on every self-update); only game product codes (wow, pro, osi, ...) are candidates.",
                "Include a Setup\\<product> payload only when the newest LastWriteTime in its whole subtree is older than 30 days and the product has no in-progress entry in Agent\\.product.db (a slow-connection user may pause a 100 GB install for a month).",
                "Superseded Agent.<build> folders are not removed by this vector: the research keeps the two highest builds and vaults the rest at aggressive only, which needs Agent.dat and .product.db parsing; list them as evidence instead.",
                "Never touch Agent\\product.db, .product.db, .patch.result, Agent.dat, aggregate.json, Agent\\Agent.exe, any Agent.<build> folder, Agent\\data\\indices, config, data and ecache, %LOCALAPPDATA%\\Battle.net\\Account, CachedData.db, %APPDATA%\\Battle.net\\Battle.net.config or any game install folder.",
                "Game caches inside install folders (for example World of Warcraft\\_retail_\\Cache) are out of scope; Blizzard game crash dumps under %LOCALAPPDATA%\\Blizzard Entertainment\\<Game> are report only.",
                "Blizzard's own support articles delete all of %PROGRAMDATA%\\Blizzard Entertainment or %PROGRAMDATA%\\Battle.net; this vector is deliberately narrower.",
            ],
        },

        // --- Xbox / Gaming Services caches ---
        new()
        {
            Id = "gaming.xbox.gamingservices-cache",
            Name = "Xbox app and Game Bar package caches",
            Description = "The Xbox PC app and Xbox Game Bar are packaged apps whose TempState, AC\\INetCache and image caches hold data Windows defines as non-persistent. The Gaming Services package is owned by a system service that cannot be closed, so its folders are only reported. Game Mode stores nothing on disk.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = false,
            Reversible = true,
            Undo = "Vault restore (Undo on the Vault page); the Xbox app re-downloads game tiles and images on its own.",
            Consent = "After this the Xbox app and Game Bar will rebuild their image and web caches on next launch. Installed games, Game Pass status and login are unaffected.",
            ProtectedLocation = false,
            TypicalMinBytes = 10 * MiB,
            TypicalMaxBytes = 2 * GiB,
            Sources = [
                "https://learn.microsoft.com/en-us/uwp/api/windows.storage.applicationdata.localcachefolder",
                "https://learn.microsoft.com/en-us/uwp/api/windows.storage.applicationdata.temporaryfolder",
                "https://learn.microsoft.com/en-us/powershell/module/appx/reset-appxpackage",
            ],
            Detector = new PathsDetector([
                new PathSpec(@"%LOCALAPPDATA%\Packages\Microsoft.GamingApp_8wekyb3d8bbwe\TempState"),
                new PathSpec(@"%LOCALAPPDATA%\Packages\Microsoft.GamingApp_8wekyb3d8bbwe\AC\INetCache"),
                new PathSpec(@"%LOCALAPPDATA%\Packages\Microsoft.GamingApp_8wekyb3d8bbwe\LocalCache\ImageCache"),
                new PathSpec(@"%LOCALAPPDATA%\Packages\Microsoft.XboxGamingOverlay_8wekyb3d8bbwe\TempState"),
                new PathSpec(@"%LOCALAPPDATA%\Packages\Microsoft.XboxGamingOverlay_8wekyb3d8bbwe\AC\INetCache"),
                new PathSpec(@"%LOCALAPPDATA%\Packages\Microsoft.XboxGamingOverlay_8wekyb3d8bbwe\AC\CrashDumps", Recursive: false, DedupeHardLinks: false, MinAgeDays: 7),
                new PathSpec(@"%LOCALAPPDATA%\Packages\Microsoft.XboxApp_8wekyb3d8bbwe\LocalCache"),
            ]),
            Remediator = new QuarantineRemediator(true, LockingProcesses: ["xboxpcapp", "xboxpcappft", "gamebar", "gamebarftserver"]),
            LockingProcesses = ["xboxpcapp", "xboxpcappft", "gamebar", "gamebarftserver"],
            BaseConfidence = 85,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11; Microsoft.XboxApp (Xbox Console Companion) only on Windows 10 machines upgraded from builds before 2021",
            Quick = true,
            ItemNoun = "cache file",
            Icon = "gamepad",
            RestorePoint = RestorePointMode.Recent,
            EdgeCases =
            [
                "Skip when XboxPcApp.exe, XboxPcAppFT.exe or GameBar.exe is running, or when a Game Pass install or update is in progress (writes under %SYSTEMDRIVE%\\XboxGames or %PROGRAMFILES%\\WindowsApps in the last 5 minutes).",
                "Include Microsoft.GamingApp LocalCache\\ImageCache only at balanced or above; conservative clears TempState and AC\\INetCache and vaults Game Bar crash dumps older than 7 days.",
                "Measure only ImageCache under the GamingApp LocalCache; AppConfig, Local\\Microsoft and Roaming\\Microsoft there are app state.",
                "Report Microsoft.GamingServices_8wekyb3d8bbwe TempState and LocalCache as evidence only, never act: GamingServices.exe hosts the GamingServices and GamingServicesNet services as SYSTEM and manages Game Pass installs and licensing.",
                "The Appx caches probe must skip Microsoft.GamingApp, Microsoft.XboxGamingOverlay and Microsoft.XboxApp, which this vector owns.",
                "Never touch LocalState, RoamingState, Settings\\settings.dat, SystemAppData, AC\\TokenBroker (auth token cache), AC\\Microsoft\\CryptnetUrlCache, %SYSTEMDRIVE%\\XboxGames or %PROGRAMFILES%\\WindowsApps.",
                "*.dxcache files under the Overlay package AC folder are shader cache and stay with the shader cache rules; the background recording buffer is not on disk in these folders.",
                "For persistent Xbox app problems the guided path is ms-settings:appsfeatures > Xbox > Repair (keeps data) before Reset; Gaming Services reinstall is never automated.",
            ],
        },

        // --- Minecraft ---
        new()
        {
            Id = "gaming.minecraft.leftovers",
            Name = "Minecraft Java logs, crash reports and stale caches",
            Description = "The Minecraft Launcher keeps every gzipped session log and crash report, extracted natives under bin, a web cache and the Bedrock edition's package cache. Logs and crash reports older than 30 days are aged out. Old game versions under .minecraft\\versions are only listed: jar-modded and hand-built versions cannot be downloaded again, so their removal stays a manual choice. Worlds, mods, resource packs, options and accounts are never touched.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = false,
            Reversible = true,
            Undo = "Vault restore (Undo on the Vault page) for logs and crash reports; the web cache, natives and Bedrock cache rebuild on next launch.",
            Consent = "After this Minecraft session logs and crash reports older than 30 days move to the vault, along with the launcher's web cache, stale extracted natives and the Bedrock package cache. Old game versions are not removed. Your worlds, mods, resource packs, options and accounts stay intact.",
            ProtectedLocation = false,
            TypicalMinBytes = 20 * MiB,
            TypicalMaxBytes = 3 * GiB,
            Sources = [
                "https://minecraft.wiki/w/.minecraft",
                "https://minecraft.wiki/w/Launcher_profiles.json",
                "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json",
            ],
            Detector = new PathsDetector([
                new PathSpec(@"%APPDATA%\.minecraft\logs", Recursive: false, MinAgeDays: 30, Extensions: ["gz"], ["*.log.gz"]),
                new PathSpec(@"%APPDATA%\.minecraft\crash-reports", Recursive: false, MinAgeDays: 30, Extensions: ["txt"], ["crash-*.txt"]),
                new PathSpec(@"%APPDATA%\.minecraft\webcache2"),
                new PathSpec(@"%APPDATA%\.minecraft\bin\*", MinAgeDays: 7, WholeDir: true),
                new PathSpec(@"%LOCALAPPDATA%\Packages\Microsoft.MinecraftUWP_8wekyb3d8bbwe\LocalCache"),
                new PathSpec(@"%LOCALAPPDATA%\Packages\Microsoft.MinecraftWindowsBeta_8wekyb3d8bbwe\LocalCache"),
            ]),
            Remediator = new QuarantineRemediator(true, LockingProcesses: MinecraftProcesses),
            LockingProcesses = MinecraftProcesses,
            BaseConfidence = 70,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11; the Microsoft Store launcher uses the same %APPDATA%\\.minecraft",
            Quick = true,
            ItemNoun = "log file",
            Icon = "box",
            RestorePoint = RestorePointMode.Recent,
            EdgeCases =
            [
                "Skip when Minecraft.exe, MinecraftLauncher.exe or Minecraft.Windows.exe is running; treat javaw.exe and java.exe as locking only when their command line contains .minecraft, never for unrelated Java apps.",
                "Skip logs\\latest.log and logs\\debug.log (open while the game runs); only *.log.gz archives are candidates.",
                "Read each profile's gameDir from launcher_profiles.json and age out logs and crash-reports inside it too, never versions.",
                "Never remove versions\\<id> folders automatically: the research allows it at aggressive only after a Mojang manifest and jar SHA1 check proves a pristine vanilla download older than 90 days that no profile, latest-release, latest-snapshot or inheritsFrom references; list unreferenced versions with sizes as evidence for a manual decision instead.",
                "The Appx caches probe must skip Microsoft.MinecraftUWP and Microsoft.MinecraftWindowsBeta, which this vector owns; Bedrock LocalState\\games\\com.mojang holds worlds and is protected.",
                "Never touch saves, resourcepacks, shaderpacks, screenshots, mods, config, options.txt, servers.dat, launcher_profiles.json, launcher_accounts.json, launcher_accounts_microsoft_store.json, launcher_msa_credentials.bin, launcher_settings.json, launcher_ui_state.json, launcher_gamer_pics, usercache.json, usernamecache.json, assets, libraries or runtime.",
                "Third-party launchers (Prism, MultiMC, CurseForge, Modrinth) use their own instance folders; only the official .minecraft layout is handled.",
            ],
        },

        // --- Shader caches via the Cleaner engine ---
        new()
        {
            Id = "gaming.shadercache.nvidia",
            Name = "NVIDIA shader cache",
            Description = "Compiled DirectX and OpenGL shaders the NVIDIA driver cached for your games (DXCache, GLCache, OptixCache, NV_Cache). Clearing fixes corrupt-shader glitches and frees space, but games stutter briefly while shaders are rebuilt. The Cleaner engine owns these paths.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.CleanerRule,
            RequiresElevation = false,
            Reversible = true,
            Undo = "Cleaner vault restore (Undo on the Vault page); the driver rebuilds the cache as games run.",
            Consent = "After this games stutter briefly the first time each shader is compiled again. Nothing else changes.",
            ProtectedLocation = false,
            TypicalMinBytes = 100 * MiB,
            TypicalMaxBytes = 4 * GiB,
            Sources = ["https://nvidia.custhelp.com/app/answers/detail/a_id/5192", "https://docs.nvidia.com/nsight-graphics/UserGuide/index.html"],
            CleanerRuleId = "gaming.shadercache.nvidia",
            Detector = new CleanerRuleDetector("gaming.shadercache.nvidia"),
            Remediator = new CleanerRuleRemediator("gaming.shadercache.nvidia"),
            LockingProcesses = [],
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11",
            EdgeCases = ["The Cleaner rule is aggressive-only; never plan this vector below aggressive.",
                "NV_Cache and DXCache belong here, not to the NVIDIA app vector of the Drivers domain."],
            Quick = true,
            ItemNoun = "shader cache",
            Icon = "cpu",
            RestorePoint = RestorePointMode.Recent,
        },
        new()
        {
            Id = "gaming.shadercache.amd",
            Name = "AMD shader cache",
            Description = "Compiled DirectX, Vulkan and OpenGL shaders cached by the AMD driver (DxCache, DxcCache, GLCache, VkCache). Rebuilt on demand at the cost of short stutters. The Cleaner engine owns these paths.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.CleanerRule,
            RequiresElevation = false,
            Reversible = true,
            Undo = "Cleaner vault restore (Undo on the Vault page); the driver rebuilds the cache as games run.",
            Consent = "After this games stutter briefly the first time each shader is compiled again. Nothing else changes.",
            ProtectedLocation = false,
            TypicalMinBytes = 50 * MiB,
            TypicalMaxBytes = 3 * GiB,
            Sources = ["https://www.amd.com/en/resources/support-articles/faqs/DH-012.html"],
            CleanerRuleId = "gaming.shadercache.amd",
            Detector = new CleanerRuleDetector("gaming.shadercache.amd"),
            Remediator = new CleanerRuleRemediator("gaming.shadercache.amd"),
            LockingProcesses = [],
            BaseConfidence = 60,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11",
            EdgeCases = ["The Cleaner rule is aggressive-only; never plan this vector below aggressive.",
                "The Adrenalin CN caches belong to gaming.amd.adrenalin-cache-installer-leftovers, not here."],
            Quick = true,
            ItemNoun = "shader cache",
            Icon = "cpu",
            RestorePoint = RestorePointMode.Recent,
        },
        new()
        {
            Id = "gaming.shadercache.intel",
            Name = "Intel shader cache",
            Description = "Compiled shaders cached by the Intel graphics driver. Rebuilt on demand. The Cleaner engine owns this path.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.CleanerRule,
            RequiresElevation = false,
            Reversible = true,
            Undo = "Cleaner vault restore (Undo on the Vault page); the driver rebuilds the cache as games run.",
            Consent = "After this games stutter briefly the first time each shader is compiled again. Nothing else changes.",
            ProtectedLocation = false,
            TypicalMinBytes = 10 * MiB,
            TypicalMaxBytes = 1 * GiB,
            Sources = ["https://www.intel.com/content/www/us/en/support/articles/000005478/graphics.html"],
            CleanerRuleId = "gaming.shadercache.intel",
            Detector = new CleanerRuleDetector("gaming.shadercache.intel"),
            Remediator = new CleanerRuleRemediator("gaming.shadercache.intel"),
            LockingProcesses = [],
            BaseConfidence = 60,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11",
            EdgeCases = ["The Cleaner rule is aggressive-only; never plan this vector below aggressive."],
            Quick = true,
            ItemNoun = "shader cache",
            Icon = "cpu",
            RestorePoint = RestorePointMode.Recent,
        },
        new()
        {
            Id = "gaming.shadercache.d3d",
            Name = "DirectX shader cache",
            Description = "Windows' own Direct3D shader cache (D3DSCache). Rebuilt on demand; this is what Disk Cleanup calls 'DirectX Shader Cache'. The Cleaner engine owns this path.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.CleanerRule,
            RequiresElevation = false,
            Reversible = true,
            Undo = "Cleaner vault restore (Undo on the Vault page); Windows rebuilds the cache as games run.",
            Consent = "After this games stutter briefly the first time each shader is compiled again. Nothing else changes.",
            ProtectedLocation = false,
            TypicalMinBytes = 10 * MiB,
            TypicalMaxBytes = 2 * GiB,
            Sources = [
                "https://learn.microsoft.com/en-us/windows/win32/direct3d12/pipelines-and-shaders-with-directx-12",
                "https://support.microsoft.com/en-us/windows/disk-cleanup-in-windows-8a96ff42-5751-39ad-23d6-434b4d5b9a03",
            ],
            CleanerRuleId = "gaming.shadercache.d3d",
            Detector = new CleanerRuleDetector("gaming.shadercache.d3d"),
            Remediator = new CleanerRuleRemediator("gaming.shadercache.d3d"),
            LockingProcesses = [],
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11",
            EdgeCases = ["The Cleaner rule is aggressive-only; never plan this vector below aggressive.",
                "The cleanmgr 'D3D Shader Cache' handler covers the same folder; never run both in one plan."],
            Quick = true,
            ItemNoun = "shader cache",
            Icon = "cpu",
            RestorePoint = RestorePointMode.Recent,
        },
        new()
        {
            Id = "gaming.shadercache.steam",
            Name = "Steam shader cache",
            Description = "Pre-compiled shaders Steam downloaded or built for your games (steamapps\\shadercache in every library). Steam re-downloads them before the next launch. The Cleaner engine owns this path.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.CleanerRule,
            RequiresElevation = false,
            Reversible = true,
            Undo = "Cleaner vault restore (Undo on the Vault page); Steam downloads the shaders again before the next launch.",
            Consent = "After this Steam downloads or rebuilds pre-compiled shaders before the next launch of each game, and games may stutter briefly until that finishes. Nothing else changes.",
            ProtectedLocation = false,
            TypicalMinBytes = 100 * MiB,
            TypicalMaxBytes = 10 * GiB,
            Sources = [
                "https://help.steampowered.com/en/faqs/view/1A6A-7DD9-BBEB-D6AE",
                "https://help.steampowered.com/en/faqs/view/29B3-5C5E-C5D0-8D2B",
            ],
            CleanerRuleId = "gaming.shadercache.steam",
            LockingProcesses = ["steam"],
            Detector = new CleanerRuleDetector("gaming.shadercache.steam"),
            Remediator = new CleanerRuleRemediator("gaming.shadercache.steam"),
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11",
            EdgeCases = ["The Cleaner rule is aggressive-only; never plan this vector below aggressive.",
                "Skip when steam.exe is running.",
                "No other gaming vector may count steamapps\\shadercache."],
            Quick = true,
            ItemNoun = "shader cache",
            Icon = "gamepad-2",
            RestorePoint = RestorePointMode.Recent,
        },

        // --- Ubisoft Connect ---
        new()
        {
            Id = "gaming.ubisoft.connect-cache-logs",
            Name = "Ubisoft Connect cache and logs",
            Description = "Ubisoft Connect stores promotional assets and a launch-configuration cache under its install folder and %LOCALAPPDATA%\\Ubisoft Game Launcher, plus a launcher log that grows without limit. Deleting the cache with the launcher closed is Ubisoft's standard fix. Cloud-save staging, pending save uploads and the offline ownership cache sit beside it and are never touched.",
            Domain = BloatDomain.Gaming,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault restore (Undo on the Vault page) for the logs; the caches are rebuilt by Ubisoft Connect on next start.",
            Consent = "After this Ubisoft Connect will re-download store images on next start, and at the balanced level it also rebuilds its launch configuration the next time you sign in online. Your games, saves and login are unaffected.",
            ProtectedLocation = false,
            TypicalMinBytes = 30 * MiB,
            TypicalMaxBytes = 1536 * MiB,
            Sources = ["https://www.ubisoft.com/en-us/help/connectivity-and-performance/article/clearing-the-ubisoft-connect-cache/000060941"],
            Detector = new PathsDetector([
                new PathSpec(@"%PROGRAMFILES(X86)%\Ubisoft\Ubisoft Game Launcher\cache\assets"),
                new PathSpec(@"%PROGRAMFILES(X86)%\Ubisoft\Ubisoft Game Launcher\cache\configuration"),
                new PathSpec(@"%PROGRAMFILES(X86)%\Ubisoft\Ubisoft Game Launcher\logs", Recursive: false, MinAgeDays: 7, Extensions: null, ["launcher_log*.txt"], DedupeHardLinks: false),
                new PathSpec(@"%LOCALAPPDATA%\Ubisoft Game Launcher\cache\assets"),
                new PathSpec(@"%LOCALAPPDATA%\Ubisoft Game Launcher\logs", Recursive: false, MinAgeDays: 7, Extensions: null, ["launcher_log*.txt"], DedupeHardLinks: false),
            ]),
            Remediator = new QuarantineRemediator(true, LockingProcesses: UbisoftProcesses),
            LockingProcesses = UbisoftProcesses,
            BaseConfidence = 75,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11; pre-2020 installs used the Uplay process names but the same folders",
            Quick = true,
            ItemNoun = "cache file",
            Icon = "image",
            RestorePoint = RestorePointMode.Recent,
            EdgeCases =
            [
                "Resolve the install folder from HKLM\\SOFTWARE\\WOW6432Node\\Ubisoft\\Launcher\\InstallDir; the %PROGRAMFILES(X86)% template is the default only.",
                "Skip when UbisoftConnect.exe (older: upc.exe), UplayWebCore.exe or UbisoftGameLauncher.exe is running, or when the Ubisoft Connect service (found by its UplayService.exe binary path, not a hard-coded name) is applying an update.",
                "Include cache\\configuration only at balanced or above: it is regenerated online, and an offline user cannot start games until the next login.",
                "Glob cache\\assets and cache\\configuration explicitly, never cache\\*, because cache\\ownership is a sibling.",
                "Skip the live launcher_log.txt (open for write) rather than failing the step; launcher_log_previous.txt is the rotated copy.",
                "Never touch <InstallDir>\\savegames (local copy of cloud saves), <InstallDir>\\spool or %LOCALAPPDATA%\\Ubisoft Game Launcher\\spool (pending save uploads), cache\\ownership, settings.yml (both locations), user.dat, %LOCALAPPDATA%\\Ubisoft Game Launcher\\users or <InstallDir>\\games.",
                "Games installed through Ubisoft Connect keep their own crash dumps in Documents\\<Game> or the game folder; out of scope.",
                "If Ubisoft Connect is uninstalled but %LOCALAPPDATA%\\Ubisoft Game Launcher remains, the tree except savegames and spool is an orphan for leftovers.orphans.",
            ],
        },
    ];
}
