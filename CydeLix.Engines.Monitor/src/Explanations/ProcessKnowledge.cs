/*
 * Maps a process image name to a fixed, hand-written ProcessKnowledgeEntry. Each entry holds a
 * plain-English description, a category, a hint for what a high reading usually means, and system
 * and protected flags. Build fills an ordinary case-insensitive dictionary through five small
 * helpers, each fixing the category and flags for its group, and the result is frozen into Table
 * when the class is first used. Callers go through Lookup, which rejects blank input, reduces the
 * name with Normalize and then reads Table. Nothing writes to the table after that, and Normalize
 * is public so other code can derive the same key.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace CydeLix.Engines.Monitor.Explanations;

/// <summary>
/// Curated plain-English knowledge about well-known processes.
/// <para>
/// This is the offline half of process explanation: it covers the processes
/// almost everyone sees and most people wonder about, so the common case never
/// needs the network and never "guesses".
/// </para>
/// <para>
/// Lookups are case-insensitive and tolerant of a trailing ".exe" and of paths,
/// so "Chrome", "chrome.exe" and "C:\\Program Files\\...\\chrome.exe" all map to
/// the same entry.
/// </para>
/// </summary>
public static class ProcessKnowledge
{
    /// <summary>
    /// The static field initializer sets this, so Build runs once, the first time any member of the
    /// class is touched. If Build threw, the type would fail to initialise and every later call
    /// would throw too. The helpers assign through the indexer rather than Add, so a repeated name
    /// cannot cause that.
    /// </summary>
    private static readonly FrozenDictionary<string, ProcessKnowledgeEntry> Table = Build();

    /// <summary>
    /// Counts distinct keys after case-insensitive merging, not Put calls. Two names that differ
    /// only by case would count once.
    /// </summary>
    public static int Count => Table.Count;

    /// <summary>
    /// Returns the curated entry for a raw process name, or null when the name is blank or not in
    /// the table. The entry returned is the instance stored in Table, shared by every caller that
    /// looks up the same key. Example: "C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe"
    /// normalises to "chrome" and returns the browser entry, while "unknown.exe" becomes "unknown"
    /// and returns null.
    /// </summary>
    public static ProcessKnowledgeEntry? Lookup(string imageName)
    {
        // Catches null as well as "" and whitespace-only input. Without this check, Normalize
        // would call Trim on null and throw, and whitespace would reduce to an empty key that no
        // entry uses.
        if (string.IsNullOrWhiteSpace(imageName))
        {
            return null;
        }

        string key = Normalize(imageName);
        // TryGetValue uses the frozen table's OrdinalIgnoreCase comparer, so "MSMPENG" finds the
        // entry stored as "MsMpEng". A miss yields null rather than a placeholder entry, which
        // leaves the caller to decide what to show for unknown processes.
        return Table.TryGetValue(key, out ProcessKnowledgeEntry? entry) ? entry : null;
    }

    /// <summary>
    /// Reduce a raw process name to a knowledge-table key: drop any directory
    /// prefix and a trailing ".exe" so lookups accept "Chrome", "chrome.exe" and
    /// full paths interchangeably.
    /// </summary>
    public static string Normalize(string imageName)
    {
        // Trim runs first so surrounding spaces neither hide a trailing ".exe" nor end up in the
        // key. Only the ends of the whole string are trimmed, so a space right after the last
        // separator stays: "C:\\x\\ chrome.exe" gives " chrome". There is no null check here; a
        // null argument throws, which Lookup avoids by testing first.
        string value = imageName.Trim();

        // Backslash and forward slash both count as separators, so Windows paths and slash-style
        // paths are treated alike. Only the last separator matters: "C:\\a\\b\\Code.exe" keeps
        // "Code.exe".
        int slash = value.LastIndexOfAny(new[] { '\\', '/' });
        if (slash >= 0)
        {
            // The range starts one past the separator. If the separator is the final character, as
            // in "C:\\tools\\", the result is an empty string, which matches no entry.
            value = value[(slash + 1)..];
        }

        // The ordinal ignore-case comparison also strips ".EXE" and ".Exe", and no culture rules
        // affect the match. Only a trailing ".exe" is recognised; other extensions such as ".bat"
        // or ".com" stay in the key.
        if (value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // Removes exactly the four characters of ".exe", and dots elsewhere survive. That is
            // why keys such as "Battle.net", "NVDisplay.Container" and "com.docker.backend" still
            // match: "Battle.net.exe" becomes "Battle.net". The step runs once, so "a.exe.exe"
            // becomes "a.exe", and ".exe" alone becomes empty.
            value = value[..^4];
        }

        // The input's casing is kept. Case is handled by the table's comparer, not by folding the
        // key here.
        return value;
    }

    /// <summary>
    /// Fills a temporary mutable dictionary and converts it once at the end. The helper chosen for
    /// each name decides its category, IsSystem and Protected values, and each call supplies only
    /// the key, the description and, except for browsers, the busy hint.
    /// </summary>
    private static FrozenDictionary<string, ProcessKnowledgeEntry> Build()
    {
        // This comparer makes keys case-insensitive while building. A later call with the same
        // name in different casing therefore replaces the earlier entry instead of adding a second
        // one.
        Dictionary<string, ProcessKnowledgeEntry> table = new(StringComparer.OrdinalIgnoreCase);

        // -------------------------------------------------------------------
        // Windows core: what these do and when they are genuinely high.
        // -------------------------------------------------------------------
        Put(table, "System", "The Windows kernel and drivers. Its CPU time is driver and hardware work.",
            "drivers are busy (network, storage or graphics)", protected_: true);
        // Here a high reading means the machine is doing nothing. The busy hint describes a
        // normal, desirable state rather than a load.
        Put(table, "Idle", "System Idle Process: the time the CPU spends doing nothing. High values are good.",
            "the CPU is idle", protected_: true);
        Put(table, "Registry", "Holds the Windows registry hives in memory so lookups are fast.",
            "registry activity is heavy (installers, updates)", protected_: true);
        Put(table, "MemCompression", "Compresses rarely used memory pages instead of paging them to disk.",
            "memory is under pressure and being compressed", protected_: true);
        // Stored under a second spelling with the same text and flags as MemCompression, so either
        // form of the name resolves to the same description.
        Put(table, "Memory Compression", "Compresses rarely used memory pages instead of paging them to disk.",
            "memory is under pressure and being compressed", protected_: true);
        Put(table, "smss", "Session Manager: starts sessions and the core Windows subsystems at boot.",
            "a session is starting", protected_: true);
        Put(table, "csrss", "Client/Server Runtime: console windows, thread creation and shutdown for a session.",
            "many console or thread operations", protected_: true);
        Put(table, "wininit", "Windows Start-Up Application: launches services, LSASS and the local session manager.",
            "the system is starting up", protected_: true);
        Put(table, "winlogon", "Handles sign-in, sign-out, lock screen and Ctrl+Alt+Del.",
            "sign-in or lock-screen activity", protected_: true);
        Put(table, "services", "Service Control Manager: starts and stops Windows services.",
            "services are being started or stopped", protected_: true);
        Put(table, "lsass", "Local Security Authority: verifies passwords, enforces security policy and issues tokens.",
            "authentication traffic or a security scan", protected_: true);
        Put(table, "lsaiso", "Isolated LSA (Credential Guard) protecting credentials in a virtualized container.",
            "credential operations", protected_: true);
        // Protected, like the entries above it that pass protected_: true. Entries added without
        // the argument, starting with explorer below, get the default false.
        Put(table, "dwm", "Desktop Window Manager: composes every window with GPU effects. Higher CPU with many windows or animations.",
            "lots of window animation or high-refresh rendering", protected_: true);
        Put(table, "fontdrvhost", "Usermode font driver host: renders fonts outside the kernel for security.",
            "fonts are being rendered", protected_: true);
        // The key is lower-case with an inner space. The case-insensitive comparer lets "Secure
        // System" match, and Normalize keeps the inner space because it only touches separators,
        // outer whitespace and the ".exe" suffix.
        Put(table, "secure system", "Secure System: virtualization-based security (Device Guard / HVCI) container.",
            "VBS activity", protected_: true);
        // The first Put call without protected_. It is still System category with IsSystem true,
        // but Protected is false.
        Put(table, "explorer", "Windows Explorer: the desktop, taskbar, Start menu and File Explorer windows.",
            "a folder with many files/thumbnails is open, or a shell extension is misbehaving");
        Put(table, "sihost", "Shell Infrastructure Host: action center, Start menu and other shell UI pieces.",
            "shell UI is refreshing");
        Put(table, "taskhostw", "Host for Windows tasks (DLL-based scheduled tasks and background helpers).",
            "a scheduled task is running");
        Put(table, "ctfmon", "Text services and input: keyboard layouts, IME, handwriting and dictation.",
            "text input processing");
        Put(table, "ShellExperienceHost", "Windows shell experience: taskbar flyouts, notification center, clock.",
            "shell UI is updating");
        Put(table, "StartMenuExperienceHost", "Renders the Start menu.",
            "the Start menu is being rebuilt");
        Put(table, "SearchHost", "Windows Search UI (the taskbar search box).",
            "search results are being prepared");
        // Two image names carry the same explanation. Each name needs its own key because
        // Normalize never maps one name onto another.
        Put(table, "SearchApp", "Windows Search UI (the taskbar search box).",
            "search results are being prepared");
        Put(table, "TextInputHost", "Touch keyboard, emoji panel and input suggestions.",
            "text input is active");
        Put(table, "RuntimeBroker", "Broker that checks permissions for Store apps (microphone, files, location).",
            "a Store app is requesting resources");
        Put(table, "ApplicationFrameHost", "Draws the window frames of Store (UWP) apps.",
            "Store apps are being drawn");
        // PutApp classifies the Settings app as App with IsSystem false, even though it sits among
        // Windows shell entries. The helper used sets the flags, not the section the call appears
        // in.
        PutApp(table, "SystemSettings", "The Windows Settings app.", "Settings is loading a page");
        Put(table, "UserOOBEBroker", "Out-of-box experience broker (setup screens and privacy prompts).",
            "setup screens are being shown");
        Put(table, "LockApp", "The lock screen.", "the lock screen is displayed");
        Put(table, "LogonUI", "The sign-in screen.", "the sign-in screen is displayed");
        Put(table, "conhost", "Console host: draws console windows for command-line programs.",
            "a console is printing a lot of output");
        Put(table, "dllhost", "COM Surrogate: runs COM components (thumbnails, previews) outside the calling process.",
            "thumbnails or previews are being generated");
        Put(table, "WmiPrvSE", "WMI Provider Host: answers hardware and system queries from apps and scripts.",
            "an app or script is polling WMI heavily");
        Put(table, "audiodg", "Windows Audio Device Graph Isolation: audio mixing and effects.",
            "audio effects are processing");
        Put(table, "spoolsv", "Print Spooler: queues and sends print jobs.",
            "a print job is processing");
        Put(table, "SecurityHealthService", "Windows Security health service (the status shown in Windows Security).",
            "a security status check is running");
        Put(table, "SecurityHealthSystray", "Windows Security tray icon.",
            "tray refresh");
        Put(table, "SgrmBroker", "System Guard Runtime Monitor broker (integrity attestation).",
            "attestation is running");
        Put(table, "WUDFHost", "User-mode driver framework host: runs certain device drivers in user mode.",
            "a device driver is busy");
        Put(table, "dasHost", "Device Association Framework: pairing of Bluetooth and other devices.",
            "a device is pairing or reconnecting");
        Put(table, "unsecapp", "WMI event sink helper used by management applications.",
            "WMI events are being delivered");
        Put(table, "smartscreen", "Microsoft Defender SmartScreen: checks downloads and apps for reputation.",
            "a download or app is being checked");
        PutApp(table, "SecHealthUI", "Windows Security app.", "the Windows Security app is open");

        // Windows 11 consumer surfaces
        Put(table, "Widgets", "Windows 11 widgets board.", "widgets are refreshing");
        // Entries in this block go through Put, so they are System category with IsSystem true and
        // not protected.
        Put(table, "WidgetService", "Windows 11 widget service.", "widgets are refreshing");
        Put(table, "PhoneExperienceHost", "Phone Link: mirrors notifications, messages and calls from your phone.",
            "syncing with your phone");
        Put(table, "YourPhone", "Phone Link (Your Phone).", "syncing with your phone");
        Put(table, "YourPhoneServer", "Phone Link background server.", "syncing with your phone");
        Put(table, "Cortana", "Cortana voice assistant.", "Cortana is active");
        Put(table, "GameBar", "Xbox Game Bar overlay.", "the overlay is capturing or recording");
        Put(table, "GameBarFTServer", "Xbox Game Bar capture server.", "screen capture is active");
        Put(table, "GameBarPresenceWriter", "Xbox Game Bar presence writer.", "game presence updates");
        Put(table, "gamingservices", "Xbox Gaming Services (needed by Store games and Game Pass).",
            "a Store game is installing or updating");
        Put(table, "XboxPcApp", "Xbox app.", "the Xbox app is downloading");

        // -------------------------------------------------------------------
        // Windows Update, Defender, indexing
        // -------------------------------------------------------------------
        Put(table, "CompatTelRunner", "Compatibility Telemetry runner: scans for app compatibility (part of Windows diagnostics).",
            "a compatibility scan is running — usually finishes on its own");
        Put(table, "DeviceCensus", "Collects device configuration for Windows Update targeting.",
            "collecting device configuration");
        Put(table, "MoUsoCoreWorker", "Windows Update session orchestrator worker.",
            "Windows Update is scanning or installing");
        Put(table, "UsoClient", "Windows Update orchestrator client.",
            "Windows Update is checking for updates");
        Put(table, "wuauclt", "Windows Update client.",
            "Windows Update is checking or installing");
        Put(table, "TiWorker", "Windows Modules Installer worker: installs updates and optional features.",
            "an update or feature is being installed — this is normal after updates");
        // The only entry in this block that passes protected_: true; its worker TiWorker above is
        // not protected.
        Put(table, "TrustedInstaller", "Windows Modules Installer service: owns Windows system files and installs updates.",
            "an update is being installed", protected_: true);
        Put(table, "MsMpEng", "Microsoft Defender Antivirus engine: real-time protection and scheduled scans.",
            "a scan is running or files are being checked in real time");
        Put(table, "NisSrv", "Microsoft Defender network inspection.",
            "network traffic is being inspected");
        Put(table, "MpDefenderCoreService", "Microsoft Defender core service.",
            "protection updates or scans");
        Put(table, "SearchIndexer", "Windows Search indexer: builds the index that makes Start menu and File Explorer search fast.",
            "the index is being rebuilt or many files changed");
        Put(table, "SearchProtocolHost", "Windows Search protocol host: reads files for the indexer.",
            "files are being read for indexing");
        Put(table, "SearchFilterHost", "Windows Search filter host: extracts text from documents for the indexer.",
            "documents are being parsed for indexing");
        // PutSvc gives Service category and IsSystem true, and it has no protected parameter, so
        // this entry is never Protected. One key covers every svchost instance, so the hint cannot
        // say which hosted service is working.
        PutSvc(table, "svchost", "Windows service host: runs one or more Windows services.",
            "one of its hosted services is working");
        Put(table, "msiexec", "Windows Installer: installs or removes MSI packages.",
            "an installation is in progress");

        // -------------------------------------------------------------------
        // Microsoft apps
        // -------------------------------------------------------------------
        PutApp(table, "mmc", "Microsoft Management Console (Event Viewer, Services, Device Manager).",
            "a console snap-in is loading data");
        PutApp(table, "taskmgr", "Task Manager.", "Task Manager is refreshing");
        PutApp(table, "perfmon", "Performance Monitor / Resource Monitor.", "collecting performance data");
        PutApp(table, "mstsc", "Remote Desktop client.", "a remote session is streaming");
        Put(table, "rdpclip", "Remote Desktop clipboard sharing.", "clipboard sync");
        PutApp(table, "OpenConsole", "Windows Terminal console host.", "a terminal is printing output");
        PutApp(table, "WindowsTerminal", "Windows Terminal.", "a terminal is rendering heavy output");
        PutApp(table, "powershell", "Windows PowerShell console.", "a script is running");
        PutApp(table, "pwsh", "PowerShell 7 console.", "a script is running");
        PutApp(table, "cmd", "Command Prompt.", "a batch script or command is running");
        PutApp(table, "wsl", "Windows Subsystem for Linux launcher.", "a Linux command is running");
        // vmmem and vmmemWSL are separate keys. Normalize strips no suffix other than ".exe", so
        // each variant of a name needs its own entry.
        Put(table, "vmmem", "Memory used by WSL 2 / Hyper-V virtual machines.",
            "a virtual machine or WSL distro is busy");
        Put(table, "vmmemWSL", "Memory used by the WSL 2 virtual machine.", "a WSL distro is busy");
        Put(table, "vmwp", "Hyper-V virtual machine worker process.", "a virtual machine is busy");
        Put(table, "vmcompute", "Hyper-V host compute service (containers, WSL 2).", "containers or WSL are active");
        Put(table, "backgroundTaskHost", "Runs background tasks for Store apps (tiles, notifications, sync).",
            "a Store app background task is running");
        Put(table, "SystemSettingsBroker", "Settings broker used by Store apps.", "settings are being read");
        Put(table, "CrossDeviceService", "Cross Device Experience Host (Phone Link, nearby sharing).",
            "syncing with nearby devices");
        Put(table, "MicrosoftEdgeUpdate", "Microsoft Edge updater.", "Edge is checking for updates");
        Put(table, "SgrmLpac", "System Guard runtime attestation (low-privilege).", "attestation is running");
        // PutBg marks OneDrive as Background with IsSystem false, unlike the Put entries around
        // it.
        PutBg(table, "OneDrive", "Microsoft OneDrive sync client.", "files are being uploaded or downloaded");
        PutBg(table, "FileCoAuth", "OneDrive co-authoring helper for Office documents.", "co-authoring sync");

        // -------------------------------------------------------------------
        // Vendor background processes
        // -------------------------------------------------------------------
        PutSvc(table, "SgrmService", "System Guard runtime monitor service.", "attestation");
        // The vendor services in this block use PutSvc. They share the Service category and
        // IsSystem true with svchost, and Protected is false for all of them.
        PutSvc(table, "NVDisplay.Container", "NVIDIA Display Container: driver helper services and the NVIDIA Control Panel backend.",
            "the driver is polling telemetry or a display setting changed");
        PutSvc(table, "nvcontainer", "NVIDIA Container: hosts GeForce Experience / NVIDIA app helpers (overlay, ShadowPlay).",
            "ShadowPlay or the overlay is capturing");
        PutSvc(table, "NVIDIA Share", "NVIDIA ShadowPlay overlay (GeForce Experience).", "recording or instant replay is active");
        PutSvc(table, "NVIDIA app", "NVIDIA app.", "driver download or overlay");
        PutSvc(table, "nvsphelper64", "NVIDIA ShadowPlay helper.", "capture");
        PutSvc(table, "RadeonSoftware", "AMD Radeon Software (Adrenalin) host.", "the overlay or metrics are active");
        PutSvc(table, "AMDRSServ", "AMD Radeon Software service.", "driver services");
        PutSvc(table, "atieclxx", "AMD external events client (display hotkeys and events).", "display events");
        PutSvc(table, "igfxCUIService", "Intel Graphics command center service.", "display events");
        PutSvc(table, "IntelCpHDCPSvc", "Intel HDCP service for protected content.", "protected content playback");
        PutSvc(table, "RtkAudUService64", "Realtek audio universal service.", "audio events");
        PutSvc(table, "Adobe Desktop Service", "Adobe Creative Cloud desktop service.",
            "Creative Cloud is syncing or updating");
        PutSvc(table, "AdobeUpdateService", "Adobe updater service.", "checking for Adobe updates");
        PutSvc(table, "AdobeIPCBroker", "Adobe inter-process broker.", "Creative Cloud sign-in or licensing");
        PutSvc(table, "CCXProcess", "Adobe Creative Cloud experience process.", "Creative Cloud content");
        PutSvc(table, "GoogleUpdate", "Google updater (Chrome and other Google apps).", "checking for updates");
        PutSvc(table, "GoogleCrashHandler", "Google crash reporter.", "crash handling");
        PutSvc(table, "armsvc", "Adobe Acrobat update service.", "checking for Acrobat updates");
        PutSvc(table, "jhi_service", "Intel Dynamic Application Loader host.", "Intel platform services");
        PutSvc(table, "LMS", "Intel Management Engine local management service.", "ME communication");
        PutSvc(table, "esif_uf", "Intel Dynamic Tuning (thermal framework).", "thermal management");
        PutSvc(table, "SteamService", "Steam client service (installs and game file permissions).",
            "a game is installing or verifying");
        PutSvc(table, "EpicWebHelper", "Epic Games Launcher web helper.", "the launcher store page is rendering");
        PutSvc(table, "EpicOnlineServices", "Epic Online Services host.", "online services");
        PutSvc(table, "Docker Desktop", "Docker Desktop.", "containers are running");
        PutSvc(table, "com.docker.backend", "Docker Desktop backend.", "containers or image pulls are active");

        // -------------------------------------------------------------------
        // Popular desktop apps
        // -------------------------------------------------------------------
        PutBg(table, "Discord", "Discord chat client (voice, video and screen share).", "a voice or video call is active");
        PutBg(table, "Spotify", "Spotify music player.", "audio is being decoded and rendered");
        PutBg(table, "Teams", "Microsoft Teams.", "a meeting or screen share is active");
        PutBg(table, "ms-teams", "Microsoft Teams (new).", "a meeting or screen share is active");
        PutBg(table, "Slack", "Slack messaging client.", "a huddle or heavy channel sync");
        PutBg(table, "Zoom", "Zoom meetings client.", "a meeting is active");
        PutBg(table, "Telegram", "Telegram messaging client.", "media sync");
        PutBg(table, "WhatsApp", "WhatsApp Desktop.", "media sync");
        PutBg(table, "Signal", "Signal messenger.", "media sync");
        PutBg(table, "steamwebhelper", "Steam web helper: renders the Steam store, library and overlay (Chromium).",
            "the Steam UI or overlay is rendering");
        PutBg(table, "Steam", "Steam game client.", "a game is downloading, installing or being verified");
        PutBg(table, "EpicGamesLauncher", "Epic Games Launcher.", "a game is downloading or the store is rendering");
        PutBg(table, "GalaxyClient", "GOG Galaxy client.", "a game is downloading");
        PutBg(table, "Battle.net", "Blizzard Battle.net launcher.", "a game is downloading or patching");
        // A short, generic key. Any process whose image name normalises to "Agent" gets the
        // Battle.net description, because the lookup uses the name alone and not the path or
        // publisher.
        PutBg(table, "Agent", "Blizzard Battle.net update agent.", "patching");
        PutBg(table, "RiotClientServices", "Riot Client (League of Legends, Valorant).", "a game is patching");
        PutBg(table, "vgtray", "Riot Vanguard anti-cheat tray.", "anti-cheat monitoring");
        PutBg(table, "EADesktop", "EA app.", "a game is downloading");
        PutBg(table, "Origin", "EA Origin launcher.", "a game is downloading");
        PutBg(table, "UbisoftConnect", "Ubisoft Connect launcher.", "a game is downloading");
        PutBg(table, "upc", "Ubisoft Connect launcher.", "a game is downloading");
        PutBg(table, "Overwolf", "Overwolf overlay platform.", "an overlay app is active");
        PutBg(table, "MSIAfterburner", "MSI Afterburner GPU tuning and monitoring.", "monitoring or the overlay is active");
        PutBg(table, "RTSS", "RivaTuner Statistics Server (on-screen display).", "the overlay is drawing");
        PutBg(table, "HWiNFO64", "HWiNFO hardware monitoring.", "sensors are polled");
        PutBg(table, "iCUE", "Corsair iCUE RGB and device control.", "lighting effects are running");
        PutBg(table, "LGHUB", "Logitech G HUB device software.", "device sync");
        PutBg(table, "lghub_agent", "Logitech G HUB agent.", "device sync");
        PutBg(table, "RazerCentralService", "Razer Central service.", "device sync");
        PutBg(table, "Razer Synapse 3", "Razer Synapse device software.", "lighting effects");
        PutBg(table, "SteelSeriesGG", "SteelSeries GG device software.", "device sync");
        PutBg(table, "ArmouryCrate.Service", "ASUS Armoury Crate service.", "device sync");
        PutBg(table, "Dropbox", "Dropbox sync client.", "files are syncing");
        PutBg(table, "GoogleDriveFS", "Google Drive for desktop.", "files are syncing");
        PutBg(table, "Greenshot", "Greenshot screenshot tool.", "capturing");
        PutBg(table, "ShareX", "ShareX screenshot and capture tool.", "capturing or uploading");
        PutBg(table, "obs64", "OBS Studio streaming and recording.", "encoding video");
        PutBg(table, "Notion", "Notion workspace app.", "syncing or rendering pages");
        PutBg(table, "1Password", "1Password password manager.", "syncing vaults");
        PutBg(table, "Bitwarden", "Bitwarden password manager.", "syncing vaults");
        PutBg(table, "KeePass", "KeePass password manager.", "database access");
        PutBg(table, "Everything", "Everything file search.", "the file index is being rebuilt");
        PutBg(table, "Rainmeter", "Rainmeter desktop widgets.", "skins are refreshing");
        PutBg(table, "Wallpaper Engine", "Wallpaper Engine live wallpapers.", "a live wallpaper is rendering");
        PutBg(table, "wallpaper64", "Wallpaper Engine renderer.", "a live wallpaper is rendering");
        PutBg(table, "Flow.Launcher", "Flow Launcher.", "indexing");
        PutBg(table, "PowerToys", "Microsoft PowerToys.", "a PowerToy is active");
        PutBg(table, "PowerToys.PowerLauncher", "PowerToys Run.", "indexing");
        PutBg(table, "AutoHotkey", "AutoHotkey script host.", "a script is running");
        PutBg(table, "AutoHotkey64", "AutoHotkey script host.", "a script is running");
        PutBg(table, "Lightshot", "Lightshot screenshot tool.", "capturing");
        PutBg(table, "Malwarebytes", "Malwarebytes anti-malware.", "a scan is running");
        PutBg(table, "MBAMService", "Malwarebytes service.", "a scan is running");
        PutBg(table, "avp", "Kaspersky protection.", "a scan is running");
        PutBg(table, "avgnt", "Avira protection.", "a scan is running");
        PutBg(table, "bdservicehost", "Bitdefender service host.", "a scan is running");
        PutBg(table, "NortonSecurity", "Norton security.", "a scan is running");
        PutBg(table, "mcshield", "McAfee on-access scanner.", "a scan is running");
        PutBg(table, "ekrn", "ESET security kernel service.", "a scan is running");
        PutBg(table, "qbittorrent", "qBittorrent client.", "downloading or seeding");
        PutBg(table, "uTorrent", "uTorrent client.", "downloading or seeding");
        // Tools that commonly *are* a foreground load.
        PutApp(table, "Code", "Visual Studio Code.", "extensions, TypeScript server or a build task are working");
        // The entries from here through the Docker CLI use PutApp: App category, neither system
        // nor protected.
        PutApp(table, "devenv", "Visual Studio IDE.", "IntelliSense, a build or a debug session is running");
        PutApp(table, "MSBuild", "MSBuild: compiling a solution.", "a build is in progress");
        PutApp(table, "VBCSCompiler", "Roslyn compiler server (C#/VB builds).", "code is being compiled");
        PutApp(table, "ServiceHub.Host.dotnet.x64", "Visual Studio ServiceHub (IntelliSense, roadmap analysis).",
            "IntelliSense is analysing code");
        PutApp(table, "PerfWatson2", "Visual Studio responsiveness monitor.", "performance data collection");
        // Every process started through the dotnet host shares this one entry, whatever
        // application it runs.
        PutApp(table, "dotnet", ".NET host: runs a .NET application, SDK command or build server.",
            "a build, test run or app is executing");
        PutApp(table, "node", "Node.js runtime (dev servers, bundlers, Electron helpers).",
            "a dev server, bundler or script is running");
        PutApp(table, "java", "Java runtime (Minecraft, IDEs, Gradle, enterprise apps).",
            "a Java application is working");
        PutApp(table, "javaw", "Java runtime (windowed).", "a Java application is working");
        PutApp(table, "python", "Python interpreter.", "a script is running");
        PutApp(table, "rider64", "JetBrains Rider IDE.", "indexing or building");
        PutApp(table, "idea64", "JetBrains IntelliJ IDEA.", "indexing or building");
        PutApp(table, "pycharm64", "JetBrains PyCharm.", "indexing");
        PutApp(table, "webstorm64", "JetBrains WebStorm.", "indexing");
        PutApp(table, "git", "Git version control.", "a repository operation is running");
        PutApp(table, "WINWORD", "Microsoft Word.", "a document is being laid out or autosaved");
        PutApp(table, "EXCEL", "Microsoft Excel.", "a workbook is recalculating");
        PutApp(table, "POWERPNT", "Microsoft PowerPoint.", "a presentation is rendering");
        PutApp(table, "OUTLOOK", "Microsoft Outlook.", "mail is syncing or search index updating");
        PutApp(table, "ONENOTE", "Microsoft OneNote.", "notebooks are syncing");
        PutApp(table, "olk", "Outlook (new).", "mail is syncing");
        PutApp(table, "Photoshop", "Adobe Photoshop.", "a filter or export is running");
        PutApp(table, "Illustrator", "Adobe Illustrator.", "rendering");
        PutApp(table, "Premiere Pro", "Adobe Premiere Pro.", "rendering or exporting");
        PutApp(table, "AfterFX", "Adobe After Effects.", "rendering");
        PutApp(table, "Acrobat", "Adobe Acrobat.", "a PDF is rendering or being processed");
        PutApp(table, "AcroRd32", "Adobe Acrobat Reader.", "a PDF is rendering");
        PutApp(table, "blender", "Blender 3D.", "rendering or simulating");
        PutApp(table, "vlc", "VLC media player.", "video decoding");
        PutApp(table, "mpc-hc64", "Media Player Classic.", "video decoding");
        PutApp(table, "Photos", "Windows Photos app.", "photos are loading");
        PutApp(table, "Notepad", "Notepad.", "a large file is loading");
        PutApp(table, "notepad++", "Notepad++ editor.", "a large file or plugin is working");
        PutApp(table, "Calculator", "Windows Calculator.", "calculating");
        PutApp(table, "mspaint", "Paint.", "an image is rendering");
        PutApp(table, "SnippingTool", "Snipping Tool.", "capturing");
        PutApp(table, "ScreenClippingHost", "Snipping Tool capture host.", "capturing");
        // The app's own process has an entry, so it is explained like any other process when it
        // appears in a listing.
        PutApp(table, "CydeLix", "CydeLix (this app).", "a scan or clean is running");
        PutApp(table, "Minecraft.Windows", "Minecraft (Bedrock).", "the game is rendering");
        PutApp(table, "Unity", "Unity Editor.", "compiling scripts or baking");
        PutApp(table, "UnrealEditor", "Unreal Engine editor.", "compiling shaders");
        PutApp(table, "ShaderCompileWorker", "Unreal Engine shader compiler.", "compiling shaders");
        PutApp(table, "Godot", "Godot engine editor.", "importing assets");
        PutApp(table, "WindowsPackageManagerServer", "winget package manager server.", "installing or upgrading packages");
        PutApp(table, "winget", "winget package manager.", "installing or upgrading packages");
        PutApp(table, "7zG", "7-Zip GUI.", "compressing or extracting");
        PutApp(table, "7zFM", "7-Zip File Manager.", "compressing or extracting");
        PutApp(table, "WinRAR", "WinRAR.", "compressing or extracting");
        PutApp(table, "HandBrake", "HandBrake video transcoder.", "video is being encoded");
        PutApp(table, "ffmpeg", "FFmpeg media tool.", "media is being transcoded");
        PutApp(table, "Audacity", "Audacity audio editor.", "audio is being processed");
        PutApp(table, "Figma", "Figma design app.", "rendering a large file");
        PutApp(table, "Postman", "Postman API client.", "requests are running");
        PutApp(table, "DBeaver", "DBeaver database tool.", "a query is running");
        PutApp(table, "ssms", "SQL Server Management Studio.", "a query is running");
        PutApp(table, "sqlservr", "SQL Server database engine.", "queries are executing");
        PutApp(table, "mysqld", "MySQL server.", "queries are executing");
        PutApp(table, "postgres", "PostgreSQL server.", "queries are executing");
        PutApp(table, "redis-server", "Redis server.", "requests are executing");
        PutApp(table, "Docker", "Docker CLI.", "container operations");

        // Browser family: every one runs many helper processes, so they share a
        // careful, non-judgemental explanation instead of one-off sentences.
        PutBrowser(table, "chrome", "Google Chrome browser (each tab, extension and helper is its own process).");
        // PutBrowser takes no busy argument. Only the description varies between browser keys, and
        // the high-usage hint comes from the helper.
        PutBrowser(table, "msedge", "Microsoft Edge browser (each tab, extension and helper is its own process).");
        // Keyed apart from msedge: "msedgewebview2.exe" normalises to "msedgewebview2", and there
        // is no prefix matching, so it never falls back to the msedge entry.
        PutBrowser(table, "msedgewebview2", "Microsoft Edge WebView2 runtime: renders web content inside desktop apps (Teams, Outlook, Widgets, CydeLix).");
        PutBrowser(table, "firefox", "Mozilla Firefox browser (tabs and extensions run as separate processes).");
        PutBrowser(table, "brave", "Brave browser.");
        PutBrowser(table, "opera", "Opera browser.");
        PutBrowser(table, "opera_gx", "Opera GX browser.");
        PutBrowser(table, "vivaldi", "Vivaldi browser.");
        PutBrowser(table, "chromium", "Chromium browser.");
        PutBrowser(table, "iexplore", "Internet Explorer.");
        PutBrowser(table, "Arc", "Arc browser.");
        PutBrowser(table, "Waterfox", "Waterfox browser.");
        PutBrowser(table, "LibreWolf", "LibreWolf browser.");
        PutBrowser(table, "tor", "Tor Browser.");

        // The comparer must be passed again here. ToFrozenDictionary takes its own comparer and
        // would otherwise use the default case-sensitive one, so "CHROME" would stop finding
        // "chrome". Freezing pays a one-time build cost for faster reads, and the frozen table
        // cannot be changed, so concurrent Lookup calls only read.
        return table.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    // -----------------------------------------------------------------------
    // Small builders. `busy` is what a *high* value usually means for that
    // process; it is shown next to the reading so the explanation is not just
    // "this is process X".
    // -----------------------------------------------------------------------
    private static void Put(
        Dictionary<string, ProcessKnowledgeEntry> table,
        string name,
        string text,
        string busy,
        bool protected_ = false)
    {
        // The default group: System category and IsSystem true, with Protected true only when the
        // caller passes protected_: true. The indexer replaces an existing key instead of throwing
        // as Add would, so a repeated name keeps the entry from the last call.
        table[name] = new ProcessKnowledgeEntry(text, ProcessCategory.System, busy, IsSystem: true, Protected: protected_);
    }

    private static void PutSvc(Dictionary<string, ProcessKnowledgeEntry> table, string name, string text, string busy)
    {
        // Service category with IsSystem true, as with Put, but Protected is fixed at false and
        // callers cannot change it.
        table[name] = new ProcessKnowledgeEntry(text, ProcessCategory.Service, busy, IsSystem: true, Protected: false);
    }

    private static void PutBg(Dictionary<string, ProcessKnowledgeEntry> table, string name, string text, string busy)
    {
        // Background category, with both IsSystem and Protected false.
        table[name] = new ProcessKnowledgeEntry(text, ProcessCategory.Background, busy, IsSystem: false, Protected: false);
    }

    private static void PutApp(Dictionary<string, ProcessKnowledgeEntry> table, string name, string text, string busy)
    {
        // App category, with both IsSystem and Protected false; it differs from PutBg only in the
        // category value.
        table[name] = new ProcessKnowledgeEntry(text, ProcessCategory.App, busy, IsSystem: false, Protected: false);
    }

    private static void PutBrowser(Dictionary<string, ProcessKnowledgeEntry> table, string name, string text)
    {
        // The busy hint is fixed here, so every browser key shows the same high-usage text, and
        // changing it here changes it for all of them.
        table[name] = new ProcessKnowledgeEntry(text, ProcessCategory.Browser, "a heavy tab, extension or video is running", IsSystem: false, Protected: false);
    }
}
