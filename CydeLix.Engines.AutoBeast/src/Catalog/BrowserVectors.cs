/*
 * Builds the read-only catalog of browser and embedded-web-host disk vectors, each a
 * VectorDefinition that pairs user-facing text and risk settings with a detector and, for most
 * entries, a remediator. Four private helpers turn a root folder into lazy sequences of PathSpec
 * patterns, and Paths flattens any number of those groups into one array for a PathsDetector. The
 * whole list is built once, when the class is first touched. Entries that hand off to a cleaner
 * rule repeat one rule id in CleanerRuleId, the detector and the remediator. Probe entries pair
 * detector and remediator on one ProbeKind, and path entries either quarantine or leave Remediator
 * null.
 */
using System.Collections.Generic;
using System.Linq;
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>Browser-host vectors: Chromium caches shared across apps, Electron roaming caches, WebView2 host caches,
/// Store app scratch folders, service worker caches and superseded Squirrel versions.</summary>
internal static class BrowserVectors
{
    /// <summary>
    /// These exclusion patterns are attached to every EBWebView path. The detector expands
    /// wildcards under %LOCALAPPDATA% up to three levels deep, which would otherwise reach into
    /// packaged apps and the Teams folder. Packaged hosts belong to appx.webview2.cache and Teams
    /// to the apps.teams.cache rule, so both must stay out. The CydeLix pattern keeps the
    /// cleaner's own WebView2 data out of the sweep. Each pattern starts and ends with a star so it
    /// matches the segment at any depth.
    /// </summary>
    private static readonly string[] EbWebViewExcludes =
        ["*\\Packages\\*", "*\\Microsoft\\Teams\\*", "*\\CydeLix\\*", "*\\CleanStrike\\*"];

    /// <summary>
    /// Expands one Chromium-style profile root into its regenerable cache folders as a lazy
    /// sequence; no PathSpec exists until Paths enumerates it with ToArray. The root is joined by
    /// plain concatenation, so it must not end in a backslash or every spec would carry a doubled
    /// separator. Worked example: ChromiumCaches("%APPDATA%\\Notion", partitions: true) yields the
    /// six fixed folders plus three partition folders, nine specs in all; vsCodeFork alone gives
    /// seven, both flags give ten and neither gives six. Only cache folders are listed here, never
    /// storage, cookies or preferences.
    /// </summary>
    private static IEnumerable<PathSpec> ChromiumCaches(string root, bool vsCodeFork = false, bool partitions = false)
    {
        // The page cache is addressed one level down at Cache\Cache_Data rather than at Cache, so
        // the spec's root is the data folder and Cache itself is only its parent. The electron
        // entry's rules ask for the empty Cache folder to remain in place.
        yield return new PathSpec(root + "\\Cache\\Cache_Data", Recursive: true);
        // Compiled-script cache; the folder name contains a space and is matched exactly as
        // written, so the literal must keep "Code Cache" rather than a joined spelling.
        yield return new PathSpec(root + "\\Code Cache", Recursive: true);
        // GPU cache sits directly under the root, beside the page cache, and is listed
        // unconditionally for every root that goes through this helper.
        yield return new PathSpec(root + "\\GPUCache", Recursive: true);
        // The three Dawn folders are separate siblings, not one folder with variants, so each
        // needs its own spec. A root that has none of them is still harmless here, because the
        // helper only describes paths and does not check that they exist.
        yield return new PathSpec(root + "\\DawnCache", Recursive: true);
        // Second Dawn variant; since every electron root in the catalog is expanded through this
        // method, adding or removing a folder name here changes the spec list of all of them at
        // once.
        yield return new PathSpec(root + "\\DawnGraphiteCache", Recursive: true);
        // Third Dawn variant. This helper and EbWebView keep separate folder lists, so a cache
        // name added here does not reach the EBWebView specs.
        yield return new PathSpec(root + "\\DawnWebGPUCache", Recursive: true);
        // CachedData is added only when vsCodeFork is true; in the electron entry three roots pass
        // that flag, which is why each of them contributes seven specs instead of six.
        if (vsCodeFork) yield return new PathSpec(root + "\\CachedData", Recursive: true);
        // Partition folders are looked for only when the caller asks for them; two roots in the
        // electron entry pass partitions: true and each contributes nine specs.
        if (partitions)
        {
            // The star matches each folder under Partitions, so one spec covers every partition
            // without knowing its name. Only page, script and GPU caches are listed per partition;
            // the Dawn folders and CachedData are not looked for inside partitions.
            yield return new PathSpec(root + "\\Partitions\\*\\Cache\\Cache_Data", Recursive: true);
            // Same partition wildcard for the compiled-script cache; the space in "Code Cache" is
            // kept as in the root-level spec.
            yield return new PathSpec(root + "\\Partitions\\*\\Code Cache", Recursive: true);
            // GPU cache per partition, the last spec of the partition block; the sequence ends
            // here, so the order is always the fixed root folders, then CachedData, then the
            // partition folders.
            yield return new PathSpec(root + "\\Partitions\\*\\GPUCache", Recursive: true);
        }
    }

    /// <summary>
    /// Builds the nine cache specs for an EBWebView folder beneath the given prefix, which normally
    /// already contains wildcards for the host app folder. Worked example:
    /// EbWebView("%LOCALAPPDATA%\\*\\*") yields "%LOCALAPPDATA%\\*\\*\\EBWebView\\Default\\Code
    /// Cache" among others. The webview2 entry calls it four times at different depths, so its
    /// detector holds 36 specs, every one carrying the shared exclusion patterns.
    /// </summary>
    private static IEnumerable<PathSpec> EbWebView(string prefix)
    {
        // The prefix is joined without a separator check, so it must come without a trailing
        // backslash; the EBWebView name is fixed, and a host whose data folder uses another name
        // is not matched by these specs.
        var ebWebView = prefix + "\\EBWebView";
        // The first five entries sit under the Default profile and the last four directly under
        // EBWebView. Only the Default profile is named, so other profile folder names are not
        // covered by this helper. Compared with ChromiumCaches there is no plain DawnCache here,
        // and four root-level shader folders are added instead. Storage, cookies, Local State and
        // preferences are deliberately absent from the list.
        foreach (var sub in new[]
                 {
                     "Default\\Cache\\Cache_Data", "Default\\Code Cache", "Default\\GPUCache",
                     "Default\\DawnGraphiteCache", "Default\\DawnWebGPUCache",
                     "GrShaderCache", "ShaderCache", "GraphiteDawnCache", "GPUPersistentCache"
                 })
        {
            // Every spec receives the same EbWebViewExcludes array reference, so the exclusions
            // apply uniformly to all nine subfolders and to every wildcard depth the caller
            // passes. Specs are yielded in the array's order.
            yield return new PathSpec(ebWebView + "\\" + sub, Recursive: true, ExcludePatterns: EbWebViewExcludes);
        }
    }

    /// <summary>
    /// Returns four specs per browser User Data root; the first star matches each folder directly
    /// under it, where the browser keeps its profiles. The indexeddb entry calls it for ten roots,
    /// giving 40 specs, and adds four fixed specs for a flat profile layout, 44 in all. That entry
    /// leaves Remediator null, so these specs only feed its detector.
    /// </summary>
    private static IEnumerable<PathSpec> SiteData(string userData)
    {
        // IndexedDB and File System hold real application state (WhatsApp Web message keys, Figma and Notion offline
        // documents) and are measure-only in the site-data component. Local Storage holds session tokens for web apps;
        // reported here, never auto-removed.
        yield return new PathSpec(userData + "\\*\\IndexedDB", Recursive: true);
        // Partitioned layout: the second star matches each storage partition folder under
        // WebStorage. Both this spec and the one above are kept so that profiles using either
        // layout are sized; dropping one would understate the figure for profiles stored that way.
        yield return new PathSpec(userData + "\\*\\WebStorage\\*\\IndexedDB", Recursive: true);
        // The whole File System folder is measured recursively; its name contains a space and is
        // matched exactly.
        yield return new PathSpec(userData + "\\*\\File System", Recursive: true);
        // Local Storage is addressed at its leveldb subfolder, not the Local Storage folder
        // itself, so only the database folder is counted.
        yield return new PathSpec(userData + "\\*\\Local Storage\\leveldb", Recursive: true);
    }

    /// <summary>
    /// Returns two specs per Squirrel app root for the leftover-packages entry: delta packages in
    /// packages and the contents of packages\SquirrelTemp. That entry passes nine roots, giving 18
    /// specs, plus three specs for the shared SquirrelTemp folder, 21 in all. The old-versions
    /// entry does not use this helper; it goes through probe detectors instead.
    /// </summary>
    private static IEnumerable<PathSpec> SquirrelPackages(string root)
    {
        // Not recursive and filtered to "*-delta.nupkg", so only delta packages lying directly in
        // packages match. Worked example: "app-1.2.3-delta.nupkg" matches, while
        // "app-1.2.3-full.nupkg" and RELEASES do not, which keeps the full package and the release
        // list out, as the entry's rules demand. Being non-recursive, it also leaves
        // packages\SquirrelTemp to the next spec.
        yield return new PathSpec(root + "\\packages", Recursive: false, 1d, IncludePatterns: new[] { "*-delta.nupkg" });
        // The extraction temp folder is taken recursively with no include filter, so everything
        // beneath it is in scope. Unlike the spec above, it is not limited to package files.
        yield return new PathSpec(root + "\\packages\\SquirrelTemp", Recursive: true, 1d);
    }

    /// <summary>
    /// Flattens the groups in argument order with SelectMany and materializes them with ToArray,
    /// which runs each lazy helper exactly once, so the detector holds a fixed array. A lone
    /// PathSpec[] argument is not an IEnumerable&lt;PathSpec&gt;[] and is therefore taken as one
    /// group. Duplicates are not removed, and calling with no groups gives an empty array. Worked
    /// example: the electron entry passes eleven ChromiumCaches groups (three of 7, two of 9, six
    /// of 6) plus a two-element array, giving 77 specs.
    /// </summary>
    private static PathsDetector Paths(params IEnumerable<PathSpec>[] groups) =>
        new(groups.SelectMany(g => g).ToArray());

    /// <summary>
    /// Sixteen entries, initialized once with the type and exposed without a setter, so every
    /// caller sees the same list in the order written. Nothing here checks that each Id is unique.
    /// An exception thrown while building any entry surfaces as a TypeInitializationException on
    /// the first use of the class. In each quarantine entry the remediator's process list matches
    /// the entry's LockingProcesses, so change both together. Sizes are MiB counts shifted by 20;
    /// 3000L &lt;&lt; 20 = 3,145,728,000 exceeds int.MaxValue, so any value from 2048 up needs the
    /// L suffix. Guided and informational entries leave MinAggressiveness null.
    /// </summary>
    public static IReadOnlyList<VectorDefinition> All { get; } =
    [
        new VectorDefinition
        {
            // First entry: guided, with a null Remediator, so only its Detector acts on disk
            // paths, and it only lists them. Its four specs cover the roaming-folder install and
            // the packaged install, each with cache and media_cache. The trailing star in
            // "user_data*" matches user_data and the numbered account folders such as user_data#2
            // named in its edge cases. Nothing else under tdata is listed. The upper size bound,
            // 30000L << 20 = 31,457,280,000 bytes, would overflow int without the L suffix.
            Id = "telegram.tdata-cache",
            Name = "Telegram Desktop media cache",
            Description =
                "Every photo, video, sticker, voice note and file you viewed in Telegram Desktop is kept in " +
                "tdata\\user_data\\cache and media_cache, one pair per account, and the in-app storage limit " +
                "defaults to unlimited, so active accounts reach tens of gigabytes. Everything re-downloads " +
                "from Telegram's cloud except media from secret chats or from messages already deleted on the " +
                "server, which exists only here. Telegram's own storage manager clears it correctly while the " +
                "app runs; AutoBeast measures it and takes you there.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "Telegram Desktop > Settings > Advanced > Manage local storage > Clear",
            RequiresElevation = false,
            Reversible = false,
            Undo = "None. Media cleared inside Telegram is downloaded again on demand; secret-chat media and media of deleted messages cannot be recovered.",
            Consent = "After this nothing changes on disk: AutoBeast does not delete this cache. If you clear it inside Telegram you will no longer be able to view previously loaded photos, videos and files offline until they are downloaded again, and media from secret chats or from messages already deleted on the server is lost for good. Messages and your sign-in are not affected.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 200L << 20,
            TypicalMaxBytes = 30000L << 20,
            Sources = ["https://t.me/TelegramTips/206", "https://github.com/telegramdesktop/tdesktop/tree/dev/Telegram/SourceFiles/storage/cache"],
            Icon = "send",
            ItemNoun = "cached media file",
            Frequency = Frequency.Common,
            Quick = false,
            OsVersions = "Windows 10 and 11 (Telegram Desktop 2.x and later; the Store build uses the Packages path)",
            Detector = Paths(
                new[]
                {
                    new PathSpec("%APPDATA%\\Telegram Desktop\\tdata\\user_data*\\cache", Recursive: true),
                    new PathSpec("%APPDATA%\\Telegram Desktop\\tdata\\user_data*\\media_cache", Recursive: true),
                    new PathSpec("%LOCALAPPDATA%\\Packages\\TelegramMessengerLLP.TelegramDesktop_t4vj0pshhgkwm\\LocalCache\\Roaming\\Telegram Desktop UWP\\tdata\\user_data*\\cache", Recursive: true),
                    new PathSpec("%LOCALAPPDATA%\\Packages\\TelegramMessengerLLP.TelegramDesktop_t4vj0pshhgkwm\\LocalCache\\Roaming\\Telegram Desktop UWP\\tdata\\user_data*\\media_cache", Recursive: true),
                }),
            Remediator = null,
            Guide = new GuideSpec(
                "Clear the media cache from inside Telegram, which rewrites its cache index correctly, and set a local storage limit so it stops regrowing.",
                new[]
                {
                    "Open Telegram Desktop and go to Settings > Advanced > Manage local storage.",
                    "Press Clear for the categories you want to drop (photos, videos, files, stickers); chats and messages stay.",
                    "Set Limit local storage to a size such as 5 GB so Telegram trims the cache by itself from now on.",
                    "Media from secret chats and from messages already deleted on the server exists only in this cache: download anything you want to keep first.",
                },
                DocsUrl: "https://t.me/TelegramTips/206",
                Warning: "Secret-chat media and media of deleted messages cannot be downloaded again once cleared."),
            LockingProcesses = ["telegram"],
            BaseConfidence = 60,
            EdgeCases = new[]
            {
                "Enumerate user_data, user_data#2, user_data#3 and so on: one pair of cache folders per signed-in account.",
                "Measure only user_data*\\cache and user_data*\\media_cache; never list or touch key_datas, settingss, D877F783D5D3EF8C*, usertag, shortcuts-custom.json, tdummy, emoji or any file directly under tdata.",
                "Treat a portable Telegram (tdata beside Telegram.exe, often in Downloads or on the Desktop) as measure-only; never write under Downloads or Desktop.",
                "Treat the cache as in use when Telegram.exe is running or any user_data*\\cache\\<N>\\binlog or media_cache\\<N>\\binlog cannot be opened exclusively; for the Store build match the process by package family TelegramMessengerLLP.TelegramDesktop_t4vj0pshhgkwm.",
                "Keep this vector guided: a directory move of a cache while Telegram runs leaves a binlog beside newer data files, which Telegram discards as corrupt.",
            },
        },
        new VectorDefinition
        {
            Id = "whatsapp.desktop.media",
            Name = "WhatsApp Desktop media store",
            Description =
                "The Store WhatsApp app keeps every photo, video, voice note and document from your chats under " +
                "its LocalState\\shared\\transfers folder, often several gigabytes. Server copies expire, so " +
                "this media is not reliably re-downloadable and deleting files by hand desynchronises WhatsApp's " +
                "database. AutoBeast only measures it, broken down by media type, and points you to WhatsApp's " +
                "own storage manager.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "WhatsApp > Settings > Storage and data > Manage storage",
            RequiresElevation = false,
            Reversible = false,
            Undo = "None. Media removed inside WhatsApp is gone from this PC unless your phone still holds it; AutoBeast never deletes it.",
            Consent = "After this nothing changes on disk: AutoBeast does not delete WhatsApp media. If you remove items in WhatsApp's storage manager you will no longer be able to open those photos, videos or documents on this PC.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 200L << 20,
            TypicalMaxBytes = 20000L << 20,
            Sources = ["https://faq.whatsapp.com/"],
            Icon = "message-circle",
            ItemNoun = "media file",
            Frequency = Frequency.Common,
            Quick = false,
            OsVersions = "Windows 10 and 11 (Store WhatsApp; the 2025 WebView2 build keeps media in IndexedDB and is sized like browser site data)",
            Detector = Paths(
                new[]
                {
                    new PathSpec("%LOCALAPPDATA%\\Packages\\5319275A.WhatsAppDesktop_*\\LocalState\\shared\\transfers", Recursive: true),
                    new PathSpec("%LOCALAPPDATA%\\Packages\\5319275A.WhatsAppDesktop_*\\LocalState\\sessions", Recursive: true),
                }),
            Remediator = null,
            Guide = new GuideSpec(
                "Review and remove large media from inside WhatsApp so its database stays consistent, and turn off media auto-download to stop regrowth.",
                new[]
                {
                    "Open WhatsApp and go to Settings > Storage and data > Manage storage.",
                    "Review the largest files and the chats that use the most space; delete what you no longer need. Media your phone no longer holds cannot be downloaded again.",
                    "Under Settings > Storage and data turn off automatic media download for photos, videos and documents.",
                },
                Commands: ["explorer.exe whatsapp:"],
                DocsUrl: "https://faq.whatsapp.com/",
                Warning: "Never delete files under LocalState by hand: WhatsApp's database would no longer match its media, and Windows' app Reset wipes every local chat and requires re-linking the phone."),
            LockingProcesses = ["whatsapp"],
            BaseConfidence = 60,
            EdgeCases = new[]
            {
                "Match the package family by the 5319275A.WhatsAppDesktop prefix so WhatsApp Beta is included, in the running check as well.",
                "When LocalState\\shared\\transfers is absent (older layout) measure LocalState recursively and label the figure 'app data', not 'media'.",
                "When an EBWebView folder exists under the package (2025 WebView2 build) size its IndexedDB and CacheStorage and report them as browser site data, informational only.",
                "Group the bytes by extension (image, video, audio, document) for the preview; multi-account setups create several sessions\\<id> folders.",
                "Never perform a file operation here and write no quarantine manifest; TempState and LocalCache of this package belong to store.apps.tempstate, which skips it.",
            },
        },
        new VectorDefinition
        {
            Id = "browser.chromium.indexeddb",
            Name = "Browser site data and IndexedDB",
            Description =
                "IndexedDB, Local Storage, File System and extension storage hold real application state: WhatsApp Web " +
                "message keys, Figma and Notion offline documents, Gmail offline mail, extension databases. They reach " +
                "hundreds of megabytes per profile but are never deleted automatically. AutoBeast shows which site owns " +
                "the space and opens the browser's own site-data manager, where clearing one site also signs you out of it.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Informational,
            Tier = RiskTier.High,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Informational,
            Tool = "chrome://settings/content/all (edge://, brave://, vivaldi://, opera://settings/content/all) > site > Clear data",
            RequiresElevation = false,
            Reversible = false,
            Undo = "None. Site data cleared through the browser has no undo; AutoBeast never deletes it.",
            Consent = "After this nothing changes on disk: AutoBeast does not delete this data. If you clear a site from your browser's settings you will be signed out of that site and will no longer be able to use its offline data or unsynced work. Sign out inside the site first.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 50L << 20,
            TypicalMaxBytes = 3000L << 20,
            Sources =
            [
                "https://developer.chrome.com/docs/web-platform/storage-quota",
                "https://www.chromium.org/developers/design-documents/indexeddb/",
                "https://support.google.com/chrome/answer/95647",
            ],
            Icon = "database",
            ItemNoun = "site database",
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11 (Chromium layout; WebStorage partitioning since Chrome 115)",
            Detector = Paths(
                SiteData("%LOCALAPPDATA%\\Google\\Chrome\\User Data"),
                SiteData("%LOCALAPPDATA%\\Google\\Chrome Beta\\User Data"),
                SiteData("%LOCALAPPDATA%\\Google\\Chrome SxS\\User Data"),
                SiteData("%LOCALAPPDATA%\\Chromium\\User Data"),
                SiteData("%LOCALAPPDATA%\\Microsoft\\Edge\\User Data"),
                SiteData("%LOCALAPPDATA%\\Microsoft\\Edge Beta\\User Data"),
                SiteData("%LOCALAPPDATA%\\Microsoft\\Edge Dev\\User Data"),
                SiteData("%LOCALAPPDATA%\\Microsoft\\Edge SxS\\User Data"),
                SiteData("%LOCALAPPDATA%\\BraveSoftware\\Brave-Browser\\User Data"),
                SiteData("%LOCALAPPDATA%\\Vivaldi\\User Data"),
                new[]
                {
                    new PathSpec("%APPDATA%\\Opera Software\\Opera Stable\\IndexedDB", Recursive: true),
                    new PathSpec("%APPDATA%\\Opera Software\\Opera GX Stable\\IndexedDB", Recursive: true),
                    new PathSpec("%APPDATA%\\Opera Software\\Opera Stable\\Local Storage\\leveldb", Recursive: true),
                    new PathSpec("%APPDATA%\\Opera Software\\Opera GX Stable\\Local Storage\\leveldb", Recursive: true),
                }),
            Remediator = null,
            Guide = new GuideSpec(
                "This is application data, not cache. Clear a single site with the browser's own tool if you no longer need its offline data, after signing out of that site.",
                new[]
                {
                    "Note the largest sites in the evidence list; anything under 50 MB is not worth clearing.",
                    "Open the browser's site-data page (the command below, run through the browser's own executable because Windows cannot open chrome:// links directly).",
                    "Pick the site, sign out of it in another tab first, then press Clear data. Cookies, sign-in and offline data of that site are removed together.",
                    "Installed web apps (WhatsApp Web, Figma, Notion, Google Docs offline) may hold unsynced work here: let them sync before clearing.",
                },
                Commands:
                [
                    "\"%PROGRAMFILES%\\Google\\Chrome\\Application\\chrome.exe\" \"chrome://settings/content/all\"",
                    "\"%PROGRAMFILES(X86)%\\Microsoft\\Edge\\Application\\msedge.exe\" \"edge://settings/content/all\"",
                    "\"%PROGRAMFILES%\\BraveSoftware\\Brave-Browser\\Application\\brave.exe\" \"brave://settings/content/all\"",
                ],
                DocsUrl: "https://support.google.com/chrome/answer/95647",
                Warning: "Clearing a site signs you out of it and discards its offline data and unsynced edits. Losing WhatsApp Web keys forces re-linking the phone."),
            LockingProcesses = ["chrome", "msedge", "brave", "vivaldi", "opera"],
            BaseConfidence = 60,
            EdgeCases = new[]
            {
                "Never delete, move or quarantine anything under IndexedDB, WebStorage, File System or Local Storage; this vector measures only and writes no manifest.",
                "Attribute bytes per origin from the folder name (^(https?)_(.+)_(\\d+)\\.indexeddb\\.(leveldb|blob)$) and show origins above 50 MB; report LevelDB logical sizes, which shrink on their own after compaction.",
                "Resolve the browser executable from HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths when opening the settings page; ShellExecute cannot open chrome:// URLs.",
                "Size Electron app IndexedDB under %APPDATA%\\<app> only for roots that pass the Chromium userData signature and label it 'app database', never 'site data'.",
                "Skip profiles that are not on a local fixed drive (roaming or mandatory profiles on a share).",
                "Treat Edge Storage\\ext, Chrome Local Extension Settings and Firefox storage\\default\\*\\idb the same way: context only.",
            },
        },
        new VectorDefinition
        {
            Id = "electron.generic.cache",
            Name = "Electron and Chromium-embedded app caches",
            Description =
                "Every Electron or CEF-based desktop app keeps a Chromium profile with a page cache (Cache), compiled script " +
                "cache (Code Cache), GPU shader caches (GPUCache, Dawn*Cache) and, for VS Code forks, a CachedData folder. " +
                "All of it is rebuilt on the next launch. This covers the apps without a Cleaner rule of their own: Cursor, " +
                "Windsurf, VSCodium, Obsidian, Notion, Figma, Postman, GitHub Desktop, Signal, Logitech G HUB, GDevelop and " +
                "the OBS browser source. Discord, Slack, Teams, Spotify, VS Code and Opera have their own rules.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of the cache subfolder contents while the app is closed (Electron exposes session.clearCache() only in-process)",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Restored from the vault (Vault > Undo), and only while the app has not run since; a cache the app already rebuilt is left as it is.",
            Consent = "After this the affected apps will re-download cached web content and recompile their scripts on the next start, so the first launch is slower. No settings, sign-ins or documents are removed.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 20L << 20,
            TypicalMaxBytes = 3000L << 20,
            Sources =
            [
                "https://www.chromium.org/developers/design-documents/network-stack/disk-cache/",
                "https://www.electronjs.org/docs/latest/api/app#appgetpathname",
                "https://www.electronjs.org/docs/latest/api/session#sesclearcache",
            ],
            Icon = "app-window",
            ItemNoun = "cache file",
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11 (Dawn*Cache folders appear with Electron 28 / Chromium 118 and later)",
            Detector = Paths(
                ChromiumCaches("%APPDATA%\\Cursor", vsCodeFork: true),
                ChromiumCaches("%APPDATA%\\Windsurf", vsCodeFork: true),
                ChromiumCaches("%APPDATA%\\VSCodium", vsCodeFork: true),
                ChromiumCaches("%APPDATA%\\obsidian"),
                ChromiumCaches("%APPDATA%\\Notion", partitions: true),
                ChromiumCaches("%APPDATA%\\Figma"),
                ChromiumCaches("%APPDATA%\\Postman", partitions: true),
                ChromiumCaches("%APPDATA%\\GitHub Desktop"),
                ChromiumCaches("%APPDATA%\\Signal"),
                ChromiumCaches("%LOCALAPPDATA%\\LGHUB"),
                ChromiumCaches("%APPDATA%\\GDevelop 5"),
                new[]
                {
                    new PathSpec("%APPDATA%\\obs-studio\\plugin_config\\obs-browser\\Cache", Recursive: true),
                    new PathSpec("%APPDATA%\\obs-studio\\plugin_config\\obs-browser\\GPUCache", Recursive: true),
                }),
            Remediator = new QuarantineRemediator(PruneEmptyDirs: false,
                LockingProcesses: ["cursor", "windsurf", "vscodium", "obsidian", "notion", "figma", "figma_agent",
                    "postman", "githubdesktop", "signal", "lghub", "lghub_agent", "gdevelop", "obs64", "obs32"],
                AllowPermanentDelete: true),
            LockingProcesses = ["cursor", "windsurf", "vscodium", "obsidian", "notion", "figma", "figma_agent",
                "postman", "githubdesktop", "signal", "lghub", "lghub_agent", "gdevelop", "obs64", "obs32"],
            BaseConfidence = 80,
            EdgeCases = new[]
            {
                "Accept a root only when it looks like a Chromium userData folder (Preferences, Local State or Network\\Cookies present) and a cache index exists (Cache\\Cache_Data\\index or Code Cache\\js\\index-dir); never expand a bare %APPDATA%\\*\\Cache wildcard.",
                "Lock a root when its app is running: a lockfile under the root, a process whose command line carries --user-data-dir pointing at the root or whose executable sits under %LOCALAPPDATA%\\Programs\\<app> or %LOCALAPPDATA%\\<app>\\app-*, or an exclusive open of Cache\\Cache_Data\\index and data_0 that fails; lockfile absence proves nothing (VS Code forks and Obsidian create none).",
                "Lock only the root whose app is running, not the whole step, and offer 'close the app and retry' rather than killing it; apps started at logon (Signal) are almost always in use.",
                "Roll a root back and report it as in use when any move inside it fails with a sharing violation (the app started between the check and the move); never leave a half-moved cache.",
                "Keep the empty Cache, Code Cache and GPUCache folders in place: CEF hosts assert their existence at startup.",
                "Never touch Local Storage, Session Storage, IndexedDB, Network\\Cookies, Preferences, blob_storage, databases or Local Extension Settings under any root.",
                "Skip password managers and wallets (1Password, Bitwarden, Ledger Live, Exodus, Authy, Electrum) and every root owned by a Cleaner rule (Discord, Slack, Code, Code - Insiders, Microsoft\\Teams, Spotify, Adobe, Opera Software).",
                "Leave CachedExtensionVSIXs alone at conservative; it may be taken at balanced only when older than 24 hours (VS Code forks stage pending installs there).",
                "Do not count a Cache_Data that holds only index and data_0..3 (about 8 MB preallocated) as reclaimable; group evidence by app so the preview reads 'Cursor: 312 MB'.",
                "Restore from the vault only while Cache_Data\\index is absent or older than the manifest timestamp; a restore over a regenerated cache recovers nothing.",
            },
        },
        new VectorDefinition
        {
            Id = "browser.chromium.serviceworker",
            Name = "Google Chrome service worker and page caches",
            Description =
                "Web apps such as Gmail, Teams web, WhatsApp Web, Figma and YouTube store offline assets through the " +
                "Cache API under Service Worker\\CacheStorage, which Chrome's 'Cached images and files' clear never " +
                "touches, so it grows for years. The Cleaner rule for Chrome (also Chrome Beta, Canary and Chromium) " +
                "removes it together with the page, script and GPU caches of every profile; everything is fetched again " +
                "on the next visit. Cookies, history, bookmarks and passwords are never touched.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.CleanerRule,
            CleanerRuleId = "browser.chrome.cache",
            Tool = "Cleaner rule browser.chrome.cache",
            RequiresElevation = false,
            Reversible = true,
            Undo = "The Cleaner sub-job quarantines every file; restore it from the vault (Vault > Undo) with Chrome closed. Caches regenerate on their own otherwise.",
            Consent = "After this, sites will re-download their app files on the next visit and web apps you installed may not open while offline until you visit them once online. Cookies, sign-ins and history are not touched.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 20L << 20,
            TypicalMaxBytes = 3000L << 20,
            Sources =
            [
                "https://www.chromium.org/developers/design-documents/network-stack/disk-cache/",
                "https://developer.chrome.com/docs/workbox/service-worker-overview",
                "https://support.google.com/chrome/answer/95647",
            ],
            Icon = "chrome",
            ItemNoun = "cache file",
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11 (Simple cache backend; WebStorage partitioning since Chrome 115)",
            Detector = new CleanerRuleDetector("browser.chrome.cache"),
            Remediator = new CleanerRuleRemediator("browser.chrome.cache"),
            LockingProcesses = ["chrome"],
            BaseConfidence = 75,
            EdgeCases = new[]
            {
                "Require Chrome fully closed: no lockfile under User Data and no chrome.exe process, including background mode ('Continue running background apps'); guide the user to exit from the tray.",
                "Skip CacheStorage of origins that are installed PWAs at balanced (read the Preferences web_apps key or Web Applications\\Manifest Resources); they may be included only at aggressive, because installed PWAs are where the offline loss bites.",
                "Never move Service Worker\\ScriptCache without Service Worker\\Database: registrations pointing at missing scripts make Chromium wipe every registration; the pair is an aggressive-only unit and drops web push subscriptions.",
                "Skip profiles that are not on a local fixed drive.",
                "Attribute bytes per origin from CacheStorage\\<sha1>\\index.txt (read the whole file; the origin is not in each cache's own index) and include WebStorage\\*\\CacheStorage in the sizing.",
                "Offer the per-site Clear data page (chrome://settings/content/all) as the guided alternative for a single site.",
            },
        },
        new VectorDefinition
        {
            Id = "browser.chromium.serviceworker.edge",
            Name = "Microsoft Edge service worker and page caches",
            Description =
                "The same Service Worker\\CacheStorage, page, script and GPU caches for every Edge profile (also Edge " +
                "Beta, Dev and Canary), through the Edge Cleaner rule. Offline assets of web apps are fetched again on " +
                "the next visit. Cookies, history, collections and passwords are never touched.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.CleanerRule,
            CleanerRuleId = "browser.edge.cache",
            Tool = "Cleaner rule browser.edge.cache",
            RequiresElevation = false,
            Reversible = true,
            Undo = "The Cleaner sub-job quarantines every file; restore it from the vault (Vault > Undo) with Edge closed. Caches regenerate on their own otherwise.",
            Consent = "After this, sites will re-download their app files on the next visit and web apps you installed may not open while offline until you visit them once online. Cookies, sign-ins and history are not touched.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 20L << 20,
            TypicalMaxBytes = 3000L << 20,
            Sources =
            [
                "https://www.chromium.org/developers/design-documents/network-stack/disk-cache/",
                "https://developer.chrome.com/docs/workbox/service-worker-overview",
            ],
            Icon = "globe",
            ItemNoun = "cache file",
            Frequency = Frequency.VeryCommon,
            Detector = new CleanerRuleDetector("browser.edge.cache"),
            Remediator = new CleanerRuleRemediator("browser.edge.cache"),
            LockingProcesses = ["msedge"],
            BaseConfidence = 75,
            EdgeCases = new[]
            {
                "Require Edge fully closed: no lockfile under User Data and no msedge.exe process, including Startup boost (edge://settings/system); guide the user to exit from the tray.",
                "Skip CacheStorage of installed-PWA origins at balanced; include them only at aggressive.",
                "Never move Service Worker\\ScriptCache without Service Worker\\Database; the pair is an aggressive-only unit.",
                "Skip profiles that are not on a local fixed drive.",
            },
        },
        new VectorDefinition
        {
            Id = "browser.chromium.serviceworker.brave",
            Name = "Brave service worker and page caches",
            Description =
                "The same Service Worker\\CacheStorage, page, script and GPU caches for every Brave profile, through " +
                "the Brave Cleaner rule. Offline assets of web apps are fetched again on the next visit. Cookies, " +
                "history and passwords are never touched.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.CleanerRule,
            CleanerRuleId = "browser.brave.cache",
            Tool = "Cleaner rule browser.brave.cache",
            RequiresElevation = false,
            Reversible = true,
            Undo = "The Cleaner sub-job quarantines every file; restore it from the vault (Vault > Undo) with Brave closed. Caches regenerate on their own otherwise.",
            Consent = "After this, sites will re-download their app files on the next visit and web apps you installed may not open while offline until you visit them once online. Cookies, sign-ins and history are not touched.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 20L << 20,
            TypicalMaxBytes = 2000L << 20,
            Sources =
            [
                "https://www.chromium.org/developers/design-documents/network-stack/disk-cache/",
                "https://developer.chrome.com/docs/workbox/service-worker-overview",
            ],
            Icon = "shield",
            ItemNoun = "cache file",
            Frequency = Frequency.Common,
            Detector = new CleanerRuleDetector("browser.brave.cache"),
            Remediator = new CleanerRuleRemediator("browser.brave.cache"),
            LockingProcesses = ["brave"],
            BaseConfidence = 75,
            EdgeCases = new[]
            {
                "Require Brave fully closed: no lockfile under User Data and no brave.exe process.",
                "Skip CacheStorage of installed-PWA origins at balanced; include them only at aggressive.",
                "Never move Service Worker\\ScriptCache without Service Worker\\Database; the pair is an aggressive-only unit.",
                "Skip profiles that are not on a local fixed drive.",
            },
        },
        new VectorDefinition
        {
            Id = "browser.chromium.serviceworker.opera",
            Name = "Opera service worker and page caches",
            Description =
                "The same Service Worker\\CacheStorage, page, script and GPU caches for Opera and Opera GX (a flat " +
                "profile under Roaming AppData), through the Opera Cleaner rule. Offline assets of web apps are fetched " +
                "again on the next visit. Cookies, history and passwords are never touched.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.CleanerRule,
            CleanerRuleId = "browser.opera.cache",
            Tool = "Cleaner rule browser.opera.cache",
            RequiresElevation = false,
            Reversible = true,
            Undo = "The Cleaner sub-job quarantines every file; restore it from the vault (Vault > Undo) with Opera closed. Caches regenerate on their own otherwise.",
            Consent = "After this, sites will re-download their app files on the next visit and web apps you installed may not open while offline until you visit them once online. Cookies, sign-ins and history are not touched.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 20L << 20,
            TypicalMaxBytes = 2000L << 20,
            Sources =
            [
                "https://www.chromium.org/developers/design-documents/network-stack/disk-cache/",
                "https://developer.chrome.com/docs/workbox/service-worker-overview",
            ],
            Icon = "globe",
            ItemNoun = "cache file",
            Frequency = Frequency.Occasional,
            Detector = new CleanerRuleDetector("browser.opera.cache"),
            Remediator = new CleanerRuleRemediator("browser.opera.cache"),
            LockingProcesses = ["opera"],
            BaseConfidence = 75,
            EdgeCases = new[]
            {
                "Require Opera fully closed: no lockfile under the profile root and no opera.exe process.",
                "Skip CacheStorage of installed-PWA origins at balanced; include them only at aggressive.",
                "Never move Service Worker\\ScriptCache without Service Worker\\Database; the pair is an aggressive-only unit.",
            },
        },
        new VectorDefinition
        {
            Id = "browser.chromium.serviceworker.vivaldi",
            Name = "Vivaldi service worker and page caches",
            Description =
                "The same Service Worker\\CacheStorage, page, script and GPU caches for every Vivaldi profile, through " +
                "the Vivaldi Cleaner rule. Offline assets of web apps are fetched again on the next visit. Cookies, " +
                "history and passwords are never touched.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.CleanerRule,
            CleanerRuleId = "browser.vivaldi.cache",
            Tool = "Cleaner rule browser.vivaldi.cache",
            RequiresElevation = false,
            Reversible = true,
            Undo = "The Cleaner sub-job quarantines every file; restore it from the vault (Vault > Undo) with Vivaldi closed. Caches regenerate on their own otherwise.",
            Consent = "After this, sites will re-download their app files on the next visit and web apps you installed may not open while offline until you visit them once online. Cookies, sign-ins and history are not touched.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 20L << 20,
            TypicalMaxBytes = 2000L << 20,
            Sources =
            [
                "https://www.chromium.org/developers/design-documents/network-stack/disk-cache/",
                "https://developer.chrome.com/docs/workbox/service-worker-overview",
            ],
            Icon = "globe",
            ItemNoun = "cache file",
            Frequency = Frequency.Occasional,
            Detector = new CleanerRuleDetector("browser.vivaldi.cache"),
            Remediator = new CleanerRuleRemediator("browser.vivaldi.cache"),
            LockingProcesses = ["vivaldi"],
            BaseConfidence = 75,
            EdgeCases = new[]
            {
                "Require Vivaldi fully closed: no lockfile under User Data and no vivaldi.exe process.",
                "Skip CacheStorage of installed-PWA origins at balanced; include them only at aggressive.",
                "Never move Service Worker\\ScriptCache without Service Worker\\Database; the pair is an aggressive-only unit.",
                "Skip profiles that are not on a local fixed drive.",
            },
        },
        new VectorDefinition
        {
            Id = "squirrel.old-versions",
            Name = "Superseded Squirrel app versions",
            Description =
                "Apps installed with Squirrel (Discord, GitHub Desktop, Postman, Figma, the legacy Slack installer, " +
                "classic Teams, legacy WhatsApp) unpack every update into a sibling app-<version> folder and keep the " +
                "previous release on purpose, so one full copy of the old version (300 to 700 MB) stays behind after " +
                "each update. Once the app has started from the newest folder the older ones are dead weight; Squirrel's " +
                "Update.exe always launches the highest version.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of each superseded app-<version> folder (Squirrel has no prune switch)",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Restored from the vault (Vault > Undo), folder by folder. Squirrel never re-downloads a superseded version, so the vault copy is the only way back.",
            Consent = "After this you will no longer be able to fall back to the previous installed version of the app without reinstalling it. Your account, settings and chats are not affected.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 150L << 20,
            TypicalMaxBytes = 2500L << 20,
            Sources =
            [
                "https://github.com/Squirrel/Squirrel.Windows/blob/develop/docs/using/update-process.md#cleanup",
                "https://github.com/Squirrel/Squirrel.Windows/blob/develop/docs/using/install-process.md",
                "https://learn.microsoft.com/en-us/troubleshoot/microsoftteams/teams-administration/clear-teams-cache",
            ],
            Icon = "layers",
            ItemNoun = "old version folder",
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11 (classic Teams reached end of support, so its root is usually a complete orphan on 24H2 and later)",
            Detector = new CompositeDetector(
                new ProbeDetector(ProbeKind.SquirrelVersions, "%LOCALAPPDATA%\\Discord"),
                new ProbeDetector(ProbeKind.SquirrelVersions, "%LOCALAPPDATA%\\DiscordPTB"),
                new ProbeDetector(ProbeKind.SquirrelVersions, "%LOCALAPPDATA%\\DiscordCanary"),
                new ProbeDetector(ProbeKind.SquirrelVersions, "%LOCALAPPDATA%\\GitHubDesktop"),
                new ProbeDetector(ProbeKind.SquirrelVersions, "%LOCALAPPDATA%\\Postman"),
                new ProbeDetector(ProbeKind.SquirrelVersions, "%LOCALAPPDATA%\\Figma"),
                new ProbeDetector(ProbeKind.SquirrelVersions, "%LOCALAPPDATA%\\slack"),
                new ProbeDetector(ProbeKind.SquirrelVersions, "%LOCALAPPDATA%\\WhatsApp"),
                new ProbeDetector(ProbeKind.SquirrelVersions, "%LOCALAPPDATA%\\Microsoft\\Teams")),
            Remediator = new ProbeRemediator(ProbeKind.SquirrelVersions),
            LockingProcesses = ["discord", "discordptb", "discordcanary", "githubdesktop", "postman", "figma",
                "figma_agent", "slack", "whatsapp", "teams", "update"],
            BaseConfidence = 75,
            EdgeCases = new[]
            {
                "Require the Squirrel root signature before touching anything: Update.exe plus packages\\RELEASES plus at least two app-<semver> folders; a root with only installer.db (Discord's newer updater) is not a Squirrel root.",
                "Treat the highest app-* folder that contains an .exe as current and never remove it, even when it looks incomplete; report 'update in progress' instead.",
                "Skip the root while an update may be in flight: RELEASES lists a version higher than current, RELEASES or packages\\.betaId changed in the last hour, the current folder is younger than 1 hour, or only two app-* folders exist and the current one is younger than 24 hours.",
                "Parse the version from the RELEASES file name (-(\\d+\\.\\d+\\.\\d+)(-full|-delta)?\\.nupkg); tolerate a listed package that is absent on disk (Discord's 0-byte discord-updater entry).",
                "Treat an app-* folder as live when any process image path (QueryFullProcessImageName; an unreadable path counts as live) sits under it or the app's Start Menu shortcut points into it; offer 'close the app and retry' rather than killing it.",
                "Take only candidates larger than 10 MB that contain an .asar and whose last write is older than 24 hours; skip stub folders.",
                "Under %LOCALAPPDATA%\\Microsoft\\Teams the superseded folder is 'previous' (only when current\\Teams.exe exists); take 'stage' only when it is older than 7 days, because it is a downloaded, not yet applied update.",
                "Leave Update.exe, packages\\, app.ico, installer.db, SquirrelSetup.log and the current app-* folder untouched; per-machine Squirrel installs under Program Files are out of scope unless elevated.",
                "Leave a whole orphaned Squirrel root (the app moved to MSIX or MSI) to leftovers.orphans.",
            },
        },
        new VectorDefinition
        {
            Id = "webview2.ebwebview.cache",
            Name = "Edge WebView2 host app caches",
            Description =
                "Every app that embeds Edge WebView2 (new Outlook, Adobe installers, Proton VPN, printer and " +
                "slicer utilities, many vendor apps) owns a user data folder whose browser data sits in an " +
                "EBWebView subfolder laid out like an Edge profile. Only the regenerable parts are cleaned: the " +
                "page cache, Code Cache, GPU and shader caches. Cookies, Local Storage, IndexedDB and sign-in " +
                "data stay. Packaged (Store) hosts are handled by the Appx domain.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of the EBWebView cache subfolder contents while the user data folder is idle (Microsoft: end the WebView2 session before touching the folder)",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Restored from the vault (Vault > Undo), and only while the host has not run since (Cache_Data\\index absent); a rebuilt cache is left as it is.",
            Consent = "After this, apps that embed a web view (new Outlook, vendor apps) will reload their web content from the network on the next open, so the first pane is blank a second longer. No sign-ins or settings are removed.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 10L << 20,
            TypicalMaxBytes = 1500L << 20,
            Sources =
            [
                "https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/user-data-folder",
                "https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/clear-browsing-data",
                "https://learn.microsoft.com/en-us/dotnet/api/microsoft.web.webview2.core.corewebview2profile.clearbrowsingdataasync",
            ],
            Icon = "panel-top",
            ItemNoun = "cache file",
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11 (Windows 11 has many more WebView2 hosts; the EBWebView layout follows the installed WebView2 Runtime)",
            Detector = Paths(
                EbWebView("%LOCALAPPDATA%\\*"),
                EbWebView("%LOCALAPPDATA%\\*\\*"),
                EbWebView("%LOCALAPPDATA%\\*\\*\\*"),
                EbWebView("%APPDATA%\\*")),
            Remediator = new QuarantineRemediator(false, null, ["msedgewebview2"], AllowPermanentDelete: true),
            LockingProcesses = ["msedgewebview2"],
            BaseConfidence = 80,
            EdgeCases = new[]
            {
                "Accept a folder named EBWebView only when EBWebView\\Local State exists; measure only the listed subfolders.",
                "Treat msedgewebview2.exe as locking only the user data folder named in its --user-data-dir argument (case-insensitive, trailing slash tolerant), not the whole step; never kill msedgewebview2.exe to free a folder.",
                "Skip a user data folder when EBWebView\\lockfile exists (it is DELETE_ON_CLOSE, so existence means running), when an exclusive open of Default\\Cache\\Cache_Data\\index fails (the runtime can still be shutting down for a few seconds after the host exits), or when Cache_Data\\index was written less than 5 minutes ago.",
                "Exclude CydeLix's own WebView2 user data folder by reading the runtime's UserDataFolder, never by a hard-coded name.",
                "Skip every path under %LOCALAPPDATA%\\Packages (packaged hosts belong to appx.webview2.cache, and conservative never cleans MicrosoftWindows.Client.* or Microsoft.Windows.* roots) and under Microsoft\\Teams (owned by the apps.teams.cache rule).",
                "Never touch EBWebView\\Default\\{Network, Local Storage, Session Storage, IndexedDB, Service Worker, Login Data, Preferences, Extension*} or EBWebView\\{Local State, component_crx_cache, extensions_crx_cache, WidevineCdm, Variations*}.",
                "Keep the folder skeleton (empty Cache, Code Cache and GPUCache folders) in place.",
                "Implicit user data folders next to executables under Program Files (<exe>.exe.WebView2) need elevation and are out of scope unless the run is elevated; a host with a custom folder name is found only through the WMI scan of live processes.",
                "Group evidence by host app (the parent folder name) and treat an absent Default\\Cache (host started with --disk-cache-size=1) as nothing to do.",
            },
        },
        new VectorDefinition
        {
            Id = "store.apps.tempstate",
            Name = "Store app scratch and AppContainer caches",
            Description =
                "Every packaged (Store) app gets a TempState folder for scratch files, an AC\\Temp folder and an " +
                "AC\\INetCache web cache for its AppContainer, plus per-GPU .dxcache shader files. Windows clears them " +
                "only when you reset the app and Storage Sense ignores TempState, so Photos, Xbox, Mail and games leave " +
                "hundreds of megabytes behind. Only files older than 24 hours of apps that are not running are taken; " +
                "LocalState, RoamingState and Settings are never touched.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of TempState, AC\\Temp, AC\\*.dxcache and LocalCache\\Local\\Temp contents older than 24 hours (no official per-app cleaner short of Reset)",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Restored from the vault (Vault > Undo); the contents regenerate on their own otherwise.",
            Consent = "After this Store apps will re-create their temporary files and web caches on the next use. App settings, saved data and sign-ins are not affected.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 20L << 20,
            TypicalMaxBytes = 1000L << 20,
            Sources =
            [
                "https://learn.microsoft.com/en-us/windows/apps/design/app-settings/store-and-retrieve-app-data",
                "https://learn.microsoft.com/en-us/uwp/api/windows.storage.applicationdata.temporaryfolder",
                "https://learn.microsoft.com/en-us/windows/win32/api/appmodel/nf-appmodel-getpackagefamilyname",
            ],
            Icon = "store",
            ItemNoun = "temporary file",
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11 (Windows 11 ships more packaged apps: Outlook, Teams, Photos, Notepad, Snipping Tool)",
            Detector = new ProbeDetector(ProbeKind.AppxCaches),
            Remediator = new ProbeRemediator(ProbeKind.AppxCaches),
            LockingProcesses = [],
            BaseConfidence = 80,
            EdgeCases = new[]
            {
                "Apply a 24 hour age gate to every file at every aggressiveness level.",
                "Skip every package family with a running process (OpenProcess + GetPackageFamilyName per process, which catches backgroundTaskHost.exe in package context); RuntimeBroker.exe has no identity, which the age gate covers.",
                "Take AC\\INetCache and LocalCache\\Local\\Microsoft\\Windows\\INetCache only at balanced; skip container.dat and index files on a sharing violation rather than failing the package.",
                "Under LocalCache take only Local\\Temp (and at balanced the INetCache above); never the rest of LocalCache, and never LocalState, RoamingState, Settings\\settings.dat, SystemAppData, AC\\INetCookies, AC\\INetHistory or AC\\TokenBroker.",
                "Skip the denylist at every level: 5319275A.WhatsAppDesktop*, Microsoft.Windows.Photos, Microsoft.ScreenSketch, Microsoft.WindowsNotepad, Microsoft.WindowsStore and Microsoft.StorePurchaseApp (wsreset.exe is the official tool), MSTeams_8wekyb3d8bbwe, TelegramMessengerLLP.TelegramDesktop* and CydeLix's own package.",
                "Skip system packages at conservative: MicrosoftWindows.Client.*, Microsoft.Windows.ShellExperienceHost, Microsoft.Windows.StartMenuExperienceHost, Microsoft.Windows.Search, Microsoft.AAD.BrokerPlugin and Microsoft.Windows.CloudExperienceHost.",
                "Group bytes by package display name (PackageManager.FindPackagesForUser) without spawning PowerShell; include desktop-bridge apps that use LocalCache\\Local\\Temp (Store Firefox, Store Spotify).",
                "Leave %LOCALAPPDATA%\\D3DSCache to gaming.shadercache.d3d; AC\\*.dxcache is the packaged twin.",
            },
        },
        new VectorDefinition
        {
            Id = "browser.firefox.quicksuggest-bloat",
            Name = "Firefox Suggest dataset bloat",
            Description =
                "Firefox 128 and later keeps its sponsored address-bar suggestion dataset in an SQLite store under " +
                "the local profile's remote-settings folder. A bug in the shared remote-settings client left " +
                "orphaned attachments behind, so quicksuggest-amp.sql and its -wal file grow to 1 to 2.6 GB on " +
                "ordinary desktops. Moving the trio aside with Firefox closed makes it re-sync a compact copy " +
                "within minutes; nothing you typed or saved lives there.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of quicksuggest-*.sql, -wal and -shm as one set with Firefox closed (no Mozilla deletion command exists; the official mitigation is unticking 'Suggestions from sponsors')",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Restored from the vault (Vault > Undo) as a set, .sql, -wal and -shm together, with Firefox closed and after removing whatever Firefox re-created; otherwise Firefox simply re-syncs the dataset.",
            Consent = "After this Firefox will re-download its address-bar suggestion data on the next start. Bookmarks, history, passwords and open tabs are not touched.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 100L << 20,
            TypicalMaxBytes = 2700L << 20,
            Sources =
            [
                "https://bugzilla.mozilla.org/show_bug.cgi?id=2029668",
                "https://support.mozilla.org/en-US/questions/1581696",
                "https://github.com/BootBlock/Deguffer/issues/44",
                "https://www.sqlite.org/wal.html",
            ],
            Icon = "flame",
            ItemNoun = "suggestion database file",
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11 (Firefox 128 through the 14x releases; ESR 115 has no Rust Suggest store)",
            Detector = Paths(
                new[]
                {
                    new PathSpec("%LOCALAPPDATA%\\Mozilla\\Firefox\\Profiles\\*\\remote-settings", Recursive: false,
                        IncludePatterns: new[] { "quicksuggest-amp.sql*", "quicksuggest-other.sql*" }),
                    new PathSpec("%LOCALAPPDATA%\\Packages\\Mozilla.Firefox_*\\LocalCache\\Local\\Mozilla\\Firefox\\Profiles\\*\\remote-settings", Recursive: false,
                        IncludePatterns: new[] { "quicksuggest-amp.sql*", "quicksuggest-other.sql*" }),
                }),
            Remediator = new QuarantineRemediator(PruneEmptyDirs: false,
                LockingProcesses: ["firefox"], AllowPermanentDelete: true),
            LockingProcesses = ["firefox"],
            BaseConfidence = 80,
            EdgeCases = new[]
            {
                "Report a profile only when the combined size of quicksuggest-amp.sql, -wal and -shm exceeds 100 MB (the -wal alone can be hundreds of MB while the main file stays small); apply the same combined gate to quicksuggest-other.sql*.",
                "Require Firefox closed: no firefox.exe process and an exclusive open of <roaming profile>\\parent.lock succeeds; never move a .sql whose -wal is non-empty while parent.lock is held.",
                "Move -shm, then -wal, then the .sql as one atomic set (the .sql last) and roll the set back immediately when any move fails.",
                "Enumerate profiles from %APPDATA%\\Mozilla\\Firefox\\profiles.ini, preferring the [Install<hash>] Default= entries over [ProfileN] Default=1; the local twin of a relative profile is %LOCALAPPDATA%\\Mozilla\\Firefox\\<Path>.",
                "Never delete the whole remote-settings folder: other collections hold security state (CRLite, intermediate certificates).",
                "Restore all-or-nothing: a lone .sql beside a fresh -wal is a corrupt database under SQLite WAL semantics.",
                "Offer the guided follow-up: about:preferences#search > untick Suggestions from sponsors (browser.urlbar.suggest.quicksuggest.sponsored=false) so the dataset stays small.",
            },
        },
        new VectorDefinition
        {
            Id = "teams.new.cache",
            Name = "New Microsoft Teams cache",
            Description =
                "The new Teams app is a WebView2 host; its LocalCache\\Microsoft\\MSTeams folder holds an EBWebView " +
                "profile with page, script, GPU and shader caches that Teams rebuilds on the next start. The Cleaner " +
                "rule removes only those regenerable parts. Chats, drafts, personalization and your sign-in live in " +
                "Local Storage and IndexedDB and are never included; Microsoft's full reset (Settings > Apps > Teams " +
                "> Reset) is offered as a guided step only, because it drops them.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.CleanerRule,
            CleanerRuleId = "apps.teams.cache",
            Tool = "Cleaner rule apps.teams.cache",
            RequiresElevation = false,
            Reversible = true,
            Undo = "The Cleaner sub-job quarantines every file; restore it from the vault (Vault > Undo) with Teams quit. Caches regenerate on their own otherwise.",
            Consent = "After this Teams will rebuild its cache on the next start, so the first launch is slower. Your sign-in, chats, drafts and settings stay.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 200L << 20,
            TypicalMaxBytes = 1500L << 20,
            Sources =
            [
                "https://learn.microsoft.com/en-us/troubleshoot/microsoftteams/teams-administration/clear-teams-cache",
                "https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/user-data-folder",
            ],
            Icon = "users",
            ItemNoun = "Teams cache file",
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11 (same MSIX package; classic Teams under %APPDATA%\\Microsoft\\Teams is retired)",
            Detector = new CleanerRuleDetector("apps.teams.cache"),
            Remediator = new CleanerRuleRemediator("apps.teams.cache"),
            LockingProcesses = ["ms-teams", "ms-teamsupdate", "teams"],
            BaseConfidence = 75,
            EdgeCases = new[]
            {
                "Require Teams fully quit (tray > Quit): no ms-teams.exe or ms-teamsupdate.exe, no msedgewebview2.exe whose --user-data-dir contains \\MSTeams\\EBWebView, and no process whose package family is MSTeams_8wekyb3d8bbwe; check processes, not windows, and never kill them.",
                "Match the profile as EBWebView\\* (it is WV2Profile_tfw on current builds, not Default) and never count the whole MSTeams folder in the figure.",
                "Take Service Worker\\CacheStorage only at balanced (Teams keeps offline and pinned assets there); keep it out at conservative.",
                "Take Logs\\*.log and PerfLogs\\* only when older than 7 days (support cases need recent logs) and the root GrShaderCache and ShaderCache at conservative, if the rule is extended to them.",
                "Offer the full reset only as guidance (ms-settings:appsfeatures-app > Microsoft Teams > Advanced options > Repair or Reset) with the warning that personalization, unsent drafts and diagnostic logs are lost and sign-in may be required again; note that clearing the cache does not fix missing messages.",
                "Leave Teams for Virtual Desktops (%LOCALAPPDATA%\\Microsoft\\TeamsVDI) and the meeting add-in (%LOCALAPPDATA%\\Microsoft\\TeamsMeetingAdd-in) untouched; the retired consumer package MicrosoftTeams_8wekyb3d8bbwe has the same layout and is usually an orphan.",
            },
        },
        new VectorDefinition
        {
            Id = "squirrel.packages-nupkg",
            Name = "Squirrel leftover update packages",
            Description =
                "Squirrel-installed apps (Discord, GitHub Desktop, Postman, Figma, legacy Slack and WhatsApp, classic " +
                "Teams) keep every downloaded update in <app>\\packages: the current full package, which future delta " +
                "updates need, plus delta packages that were applied long ago and are never pruned. " +
                "%LOCALAPPDATA%\\SquirrelTemp and packages\\SquirrelTemp hold extraction temp files from past updates. " +
                "Only delta packages and temp files older than 24 hours are taken; RELEASES and every full package stay.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of *-delta.nupkg and SquirrelTemp contents older than 24 hours (Squirrel has no prune command)",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Restored from the vault (Vault > Undo). Squirrel never re-downloads superseded packages, so the vault copy is the only way back.",
            Consent = "After this the app keeps its current update package, so future updates still apply as small patches. Nothing about the installed app, its settings or your account changes.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 50L << 20,
            TypicalMaxBytes = 800L << 20,
            Sources =
            [
                "https://github.com/Squirrel/Squirrel.Windows/blob/develop/docs/using/update-process.md",
                "https://github.com/Squirrel/Squirrel.Windows/blob/develop/docs/using/install-process.md",
            ],
            Icon = "package",
            ItemNoun = "update package",
            Frequency = Frequency.Common,
            Detector = Paths(
                SquirrelPackages("%LOCALAPPDATA%\\Discord"),
                SquirrelPackages("%LOCALAPPDATA%\\DiscordPTB"),
                SquirrelPackages("%LOCALAPPDATA%\\DiscordCanary"),
                SquirrelPackages("%LOCALAPPDATA%\\GitHubDesktop"),
                SquirrelPackages("%LOCALAPPDATA%\\Postman"),
                SquirrelPackages("%LOCALAPPDATA%\\Figma"),
                SquirrelPackages("%LOCALAPPDATA%\\slack"),
                SquirrelPackages("%LOCALAPPDATA%\\WhatsApp"),
                SquirrelPackages("%LOCALAPPDATA%\\Microsoft\\Teams"),
                new[]
                {
                    new PathSpec("%LOCALAPPDATA%\\SquirrelTemp\\tempa", Recursive: true, 1d),
                    new PathSpec("%LOCALAPPDATA%\\SquirrelTemp\\tempb", Recursive: true, 1d),
                    new PathSpec("%LOCALAPPDATA%\\SquirrelTemp", Recursive: false, 1d, Extensions: new[] { "nupkg" }),
                }),
            Remediator = new QuarantineRemediator(false, null, ["update", "setup"], AllowPermanentDelete: false),
            LockingProcesses = ["update", "setup"],
            BaseConfidence = 80,
            EdgeCases = new[]
            {
                "Require the Squirrel root signature (Update.exe plus packages\\RELEASES) before taking anything under <app>\\packages; skip roots with only installer.db.",
                "Skip the root when Update.exe is running from it, when RELEASES, packages\\.betaId, the packages\\ folder or packages\\SquirrelTemp changed in the last hour, or when any .nupkg has a .partial or .tmp sibling (in-flight download).",
                "Never remove RELEASES, .betaId or any *-full.nupkg: the current full package is needed for delta updates and some legacy Squirrel apps cannot fall back to a full download; superseded full packages are left in place because their version cannot be compared safely by path alone.",
                "Take the original setup bootstrapper %LOCALAPPDATA%\\SquirrelTemp\\*.exe only at balanced, only when older than 24 hours and no process runs from it (it is what a manual repair re-runs).",
                "Dedupe candidates by full path before summing; group the bytes by app root.",
            },
        },
        new VectorDefinition
        {
            Id = "browser.firefox.profile-caches",
            Name = "Firefox regenerable profile caches",
            Description =
                "Beyond the page cache, a Firefox profile keeps several self-rebuilding stores: startupCache " +
                "(compiled scripts, rebuilt on launch), jumpListCache (taskbar icons) and thumbnails (new-tab " +
                "screenshots), which the Firefox Cleaner rule removes with cache2 for every profile. Site data " +
                "under storage\\default is quota-managed together with IndexedDB and is cleared only through " +
                "Firefox's own per-site tool. History, bookmarks, passwords, session restore and extensions are " +
                "never touched.",
            Domain = BloatDomain.Browsers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.CleanerRule,
            CleanerRuleId = "browser.firefox.cache",
            Tool = "Cleaner rule browser.firefox.cache",
            RequiresElevation = false,
            Reversible = true,
            Undo = "The Cleaner sub-job quarantines every file; restore it from the vault (Vault > Undo) with Firefox closed. Everything regenerates on its own otherwise.",
            Consent = "After this Firefox will rebuild its startup and graphics caches on the next launch, so the first start is slightly slower. History, bookmarks, passwords and open tabs are not affected.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 20L << 20,
            TypicalMaxBytes = 300L << 20,
            Sources =
            [
                "https://support.mozilla.org/en-US/kb/profiles-where-firefox-stores-user-data",
                "https://firefox-source-docs.mozilla.org/dom/storage/",
            ],
            Icon = "flame",
            ItemNoun = "cache file",
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11 (Firefox 90 and later layout)",
            Detector = new CleanerRuleDetector("browser.firefox.cache"),
            Remediator = new CleanerRuleRemediator("browser.firefox.cache"),
            LockingProcesses = ["firefox"],
            BaseConfidence = 85,
            EdgeCases = new[]
            {
                "Require Firefox closed: no firefox.exe process and an exclusive open of <roaming profile>\\parent.lock succeeds.",
                "Enumerate profiles from profiles.ini, preferring [Install<hash>] Default= over [ProfileN] Default=1, and include Developer Edition and Nightly entries; Store Firefox keeps both halves under %LOCALAPPDATA%\\Packages\\Mozilla.Firefox_*\\LocalCache\\{Local,Roaming}.",
                "Take the roaming shader-cache at conservative and safebrowsing only at balanced, if the rule is extended to them.",
                "Never touch sessionstore-backups (previous.jsonlz4, recovery.jsonlz4, recovery.baklz4, upgrade.jsonlz4-*) at any level.",
                "Size the DOM Cache API (storage\\default\\<origin>\\cache) per origin as a guided-only line excluded from the automatic total; never move caches.sqlite, its -wal or morgue\\ by file operation. The user clears a site through about:preferences#privacy > Manage Data.",
                "Offer about:support > Clear startup cache... as the guided alternative while Firefox is running.",
            },
        },
    ];
}
