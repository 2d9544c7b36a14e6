/*
 * Holds a case-insensitive catalog of well-known process names, each with a plain description, a
 * never-end flag and optional advice, and answers lookups and two name-class checks. The static
 * constructor fills the table once through Add before any member is used. Find passes the name
 * through ProcessGuard.Normalize, tries a direct key lookup, then scans the stored entries with
 * spaces ignored. IsEditor and IsShell never read the table: each matches the normalized name
 * against its own anchored, case-insensitive pattern, so a name can count as an editor or shell
 * without having a catalog entry.
 */
using CydeLix.Engines.Tuning.Gaming;
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Engines.Tuning.Copilot.Knowledge;

/// <summary>What well-known processes are, written in plain words, with a flag for the ones
/// you must never end.</summary>
public static class ProcessKnowledge
{
    /// <summary>The catalog (keys are process names without ".exe", case-insensitive).</summary>
    private static readonly Dictionary<string, ProcessInfoEntry> Table =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Assigns through the indexer rather than Dictionary.Add, so a name registered twice, or two
    /// names that differ only in case, keeps the later entry instead of throwing. The third
    /// argument is the never-end flag; the fourth, advice, defaults to null, which is what most
    /// entries below leave it as.
    /// </summary>
    private static void Add(string name, string what, bool prot, string? advice = null)
        => Table[name] = new ProcessInfoEntry(name, what, prot, advice);

    /// <summary>
    /// The runtime runs this body once, before the first access to any member and after the Table
    /// field initializer, so Table already exists when the Add calls run. An exception thrown here
    /// would make every later use of the class fail with a type initialization error.
    /// </summary>
    static ProcessKnowledge()
    {
        // Core Windows processes come first and pass true for the flag; entries like this one also
        // pass advice text that can be shown next to the description.
        Add("svchost", "Service Host: a container that runs Windows services (updates, networking, audio and dozens more). There are always many of them.", true, "The Processes page shows which services a busy one hosts.");
        Add("dwm", "Desktop Window Manager: composes every window on screen. High GPU use is normal with many windows, high refresh rates or HDR.", true);
        Add("csrss", "Client/Server Runtime: a core Windows subsystem. Ending it crashes Windows.", true);
        Add("lsass", "Local Security Authority: handles logins and credentials.", true);
        Add("wininit", "Windows start-up process: launches services and LSASS.", true);
        Add("winlogon", "Handles logon, the lock screen and Ctrl+Alt+Del.", true);
        Add("services", "Service Control Manager: starts and stops Windows services.", true);
        Add("smss", "Session Manager: sets up sessions during boot.", true);
        // The flag is true even though the description calls a restart safe: the flag and the
        // advice agree that ending it is the wrong action, and the advice steers the user toward a
        // restart instead.
        Add("explorer", "Windows Explorer: the taskbar, Start menu, desktop and file windows. Restarting it is safe; ending it hides the desktop until it restarts.", true, "If Explorer hangs, restart it from Task Manager rather than ending it.");
        Add("RuntimeBroker", "Runtime Broker: checks permissions for Store apps. Brief CPU spikes when apps open are normal.", true);
        Add("SearchIndexer", "Windows Search indexer: builds the index behind Start-menu search. Heavy after big file changes, then idle.", true, "Give it an hour after large changes; a boost pauses it during games.");
        Add("SearchHost", "Windows Search UI host for the Start menu and taskbar search box.", true);
        Add("MsMpEng", "Microsoft Defender antivirus engine. Scans in the background; sustained CPU usually means a scheduled scan.", true, "Schedule the full scan for a time you are away.");
        Add("NisSrv", "Microsoft Defender network inspection service.", true);
        // Sync clients, browsers and chat apps from here on mostly pass false, marking processes
        // the user may end, often with advice on a gentler option such as pausing.
        Add("OneDrive", "OneDrive sync client. Uses CPU and disk while syncing; pausing it during games is safe.", false, "Pause syncing from its tray icon if it hashes files all day.");
        Add("chrome", "Google Chrome. Each tab and extension is a separate process, so memory adds up quickly.", false, "Close tabs you are not reading; Shift+Esc opens Chrome's own task manager.");
        Add("msedge", "Microsoft Edge browser (also hosts web apps and widgets).", false);
        // Unlike the browsers around it, the embedded browser runtime is flagged protected, since
        // its description says other apps and this program's own window depend on it.
        Add("msedgewebview2", "Edge WebView2 runtime: the embedded browser used by Teams, Outlook, Widgets and CydeLix's own window.", true);
        Add("firefox", "Mozilla Firefox browser.", false);
        Add("brave", "Brave browser (Chromium based).", false);
        Add("steam", "Steam client. steamwebhelper is its embedded browser and can use a lot of memory with the store open.", false, "Close the store window; the client itself is light.");
        Add("steamwebhelper", "Steam's embedded Chromium browser for the store, community and overlay.", false);
        Add("Discord", "Discord chat client with hardware-accelerated rendering.", false, "Turn off hardware acceleration in Discord settings if it uses GPU on the desktop.");
        Add("Spotify", "Spotify music client.", false);
        Add("ms-teams", "Microsoft Teams (WebView2 based and memory-hungry).", false);
        Add("Teams", "Microsoft Teams (Electron based and memory-hungry).", false);
        // Flagged protected, and its description warns that this program's own monitoring queries
        // are one cause of its usage spikes.
        Add("WmiPrvSE", "WMI Provider Host: answers system queries for monitoring tools (including CydeLix). Spikes are normal while querying.", true);
        Add("TiWorker", "Windows Modules Installer worker: installs Windows updates. Heavy disk and CPU during updates, then idle.", true);
        Add("TrustedInstaller", "Windows Modules Installer: applies updates and component changes.", true);
        Add("CompatTelRunner", "Compatibility Telemetry: collects app-compatibility data for Microsoft. Its scheduled tasks can be disabled from the Debloat page.", true);
        Add("sihost", "Shell Infrastructure Host: handles the Start menu, action center and UI elements.", true);
        Add("ctfmon", "Text services and input framework (language bar, touch keyboard).", true);
        Add("audiodg", "Windows Audio Device Graph Isolation: audio processing and effects. High CPU usually points at an audio enhancement driver.", true);
        Add("spoolsv", "Print Spooler service.", true);
        // Keys may contain spaces, as here; the direct lookup in Find needs the exact spacing,
        // while its fallback also accepts the name with the spaces removed.
        Add("Memory Compression", "Memory Compression: Windows compresses idle memory pages instead of paging to disk. Its size is not a leak.", true);
        Add("System", "The Windows kernel and drivers. Sustained high CPU here points at a driver or hardware interrupt issue.", true);
        Add("Registry", "Registry process: holds registry hives in memory.", true);
        Add("taskhostw", "Task Host: runs scheduled-task DLLs.", true);
        Add("dllhost", "COM Surrogate: hosts COM components (thumbnails, previews) so a crash does not take down Explorer.", true);
        Add("conhost", "Console Window Host: backs every console window.", true);
        Add("fontdrvhost", "Font Driver Host: isolates font rendering for security.", true);
        Add("NVDisplay.Container", "NVIDIA Display Container: driver helper and control panel services.", false);
        Add("nvcontainer", "NVIDIA container for GeForce Experience and overlay services.", false, "Disable the in-game overlay in GeForce Experience if it costs frames.");
        Add("NVIDIA Share", "GeForce Experience overlay and capture.", false);
        // Both virtual-machine memory entries are protected and share the same advice; each is a
        // separate key, so a lookup under either name hits directly.
        Add("vmmem", "Memory used by virtual machines, WSL 2 or Docker. It shrinks when the VM is idle or shut down.", true, "wsl --shutdown releases it.");
        Add("vmmemWSL", "Memory used by WSL 2. 'wsl --shutdown' releases it.", true, "wsl --shutdown releases it.");
        Add("Docker Desktop", "Docker Desktop: runs containers in a Linux VM (vmmem).", false, "Quit Docker Desktop when not developing.");
        Add("SecurityHealthService", "Windows Security Center service.", true);
        Add("ShellExperienceHost", "Hosts Start menu and taskbar UI.", true);
        Add("StartMenuExperienceHost", "Hosts the Start menu.", true);
        Add("ApplicationFrameHost", "Frames Store apps on the desktop.", true);
        Add("TextInputHost", "Touch keyboard, emoji panel and clipboard history UI.", true);
        Add("WerFault", "Windows Error Reporting: appears when an app crashes to collect a report.", true);
        // The program lists itself as protected, so its own process gets a description and the
        // never-end flag like the system ones.
        Add("CydeLix", "That is me: CydeLix itself.", true);

        // Second block: apps that are safe to end, most with false for the flag and advice warning
        // about unsaved work or telling how to switch a feature off.
        Add("Widgets", "The Windows 11 Widgets board (weather, news). Runs WebView2 processes in the background.", false, "Hide the taskbar button or remove it from the Debloat page.");
        Add("PhoneExperienceHost", "Phone Link: connects to an Android or iPhone.", false);
        Add("GameBar", "Xbox Game Bar overlay.", false, "Turn it off in Settings, Gaming, if you do not use it.");
        Add("XboxPcApp", "The Xbox app for Game Pass.", false);
        Add("Cortana", "Cortana, Microsoft's retired assistant. Safe to remove.", false);
        // Most editor entries here also appear in IsEditor's pattern, but the two lists are
        // separate: the pattern accepts names that have no entry in this table, and adding an
        // entry here does not make IsEditor match it.
        Add("Code", "Visual Studio Code: a program for writing computer code (made by Microsoft). Each window and extension host is a process; language servers can be memory-hungry.", false, "Save your work before closing it; ending it from here loses unsaved edits.");
        Add("devenv", "Visual Studio: a program for writing computer code (made by Microsoft).", false, "Save your work before closing it.");
        Add("phpstorm64", "PhpStorm: a program for writing computer code, mostly websites (made by JetBrains). A legitimate install, not malware; if nobody in your home writes code it can be uninstalled from Settings, Apps.", false, "Save any open work before closing it; ending it from here loses unsaved edits.");
        Add("idea64", "IntelliJ IDEA: a program for writing computer code (made by JetBrains).", false, "Save any open work before closing it.");
        Add("webstorm64", "WebStorm: a program for writing website code (made by JetBrains).", false, "Save any open work before closing it.");
        Add("pycharm64", "PyCharm: a program for writing Python code (made by JetBrains).", false, "Save any open work before closing it.");
        Add("rider64", "Rider: a program for writing .NET and game code (made by JetBrains).", false, "Save any open work before closing it.");
        Add("clion64", "CLion: a program for writing C and C++ code (made by JetBrains).", false, "Save any open work before closing it.");
        Add("goland64", "GoLand: a program for writing Go code (made by JetBrains).", false, "Save any open work before closing it.");
        Add("datagrip64", "DataGrip: a database tool (made by JetBrains).", false, "Save any open work before closing it.");
        Add("rubymine64", "RubyMine: a program for writing Ruby code (made by JetBrains).", false, "Save any open work before closing it.");
        Add("OUTLOOK", "Microsoft Outlook: email and calendar.", false, "Close it from its own window so a half-written email is not lost.");
        Add("WINWORD", "Microsoft Word: the word processor.", false, "Save the document first; ending it from here loses unsaved changes.");
        Add("EXCEL", "Microsoft Excel: spreadsheets.", false, "Save the workbook first; ending it from here loses unsaved changes.");
        Add("POWERPNT", "Microsoft PowerPoint: presentations.", false, "Save the presentation first; ending it from here loses unsaved changes.");
        Add("Photoshop", "Adobe Photoshop: photo editing. Memory scales with open documents and history states.", false, "Save open images first; ending it from here loses unsaved edits.");
        Add("Adobe Desktop Service", "Adobe Creative Cloud background service: it signs in to Adobe, checks for updates and syncs fonts; Photoshop and the other Adobe apps start it themselves when they need it.", false, "Quit Creative Cloud from its tray icon when not using Adobe apps.");
        Add("Creative Cloud", "Adobe Creative Cloud desktop app: the launcher and updater for Photoshop and the other Adobe apps. Photoshop starts it itself when needed, so it does not need to run at sign-in.", false);
        Add("claude", "Claude Code: a command-line coding assistant (made by Anthropic).", false);
        // Shells are flagged protected here and are also matched by IsShell; conhost, protected
        // earlier, is in that pattern too, while names such as bash or wsl exist only in the
        // pattern.
        Add("powershell", "Windows PowerShell console: a command window someone is typing in.", true, "Close it from its own window when you are done with it.");
        Add("pwsh", "PowerShell 7 console: a command window someone is typing in.", true);
        Add("cmd", "Command Prompt: a command window someone is typing in.", true);
        Add("WindowsTerminal", "Windows Terminal: the window that hosts command prompts.", true);
        Add("CCXProcess", "Adobe Creative Cloud Experience helper.", false);
        Add("obs64", "OBS Studio: recording and streaming. GPU use is the encoder working.", false);
        // Generic runtime hosts get vague descriptions because one process name can stand for many
        // different programs.
        Add("javaw", "Java runtime, often Minecraft or a launcher.", false);
        Add("python", "A Python program.", false);
        Add("node", "A Node.js program (build tools, Electron helpers).", false);
        Add("EpicGamesLauncher", "Epic Games launcher.", false, "It runs a web view in the background; quit it when not gaming.");
        Add("Battle.net", "Blizzard Battle.net launcher.", false);
        Add("Dropbox", "Dropbox sync client.", false);
        Add("GoogleDriveFS", "Google Drive for desktop.", false);
        Add("slack", "Slack chat client.", false);
        Add("Zoom", "Zoom meetings client.", false);
        // The built-in monitor is protected, and its description explains the small CPU use it
        // shows for itself.
        Add("Taskmgr", "Task Manager itself; it uses a little CPU to refresh its own numbers.", true);
        Add("lghub", "Logitech G HUB: device software; known for idle CPU use.", false);
        Add("iCUE", "Corsair iCUE: RGB and device control; often busy at idle.", false);
        Add("MSIAfterburner", "MSI Afterburner: GPU monitoring and overclocking.", false);
        Add("wallpaper64", "Wallpaper Engine: animated wallpapers cost GPU while the desktop is visible.", false, "Pause it while gaming (it pauses automatically when a game is fullscreen).");
        // All remaining entries are security, update, device and settings helpers, each flagged
        // protected with no advice.
        Add("LogonUI", "The sign-in screen UI.", true);
        Add("LsaIso", "Credential Guard isolated LSA.", true);
        Add("SgrmBroker", "System Guard runtime monitor.", true);
        Add("dasHost", "Device Association Framework: Bluetooth and device pairing.", true);
        Add("WUDFHost", "User-mode driver host.", true);
        Add("unsecapp", "WMI event sink helper.", true);
        Add("MoUsoCoreWorker", "Windows Update orchestrator worker.", true);
        Add("UsoClient", "Windows Update session orchestrator client.", true);
        Add("SgrmLpac", "System Guard helper.", true);
        Add("smartscreen", "Windows SmartScreen: checks downloaded files and apps for reputation.", true);
        Add("SystemSettings", "The Settings app.", true);
        Add("backgroundTaskHost", "Hosts background tasks for Store apps.", true);
    }

    /// <summary>
    /// Returns null when neither the direct lookup nor the space-ignoring scan matches. The
    /// parameter is non-nullable and, unlike in IsEditor and IsShell, is not replaced by an empty
    /// string before Normalize is called.
    /// </summary>
    public static ProcessInfoEntry? Find(string name)
    {
        // The direct lookup and the space-ignoring scan below both compare against this normalized
        // form, never against the raw argument.
        var n = ProcessGuard.Normalize(name);
        // The case-insensitive comparer gives a direct hit for "SVCHOST" on the svchost entry. On
        // a miss, the fallback walks every value, removes spaces from both sides and compares
        // ignoring case, so "DockerDesktop" reaches the entry registered as "Docker Desktop". If
        // several entries match once spaces are gone, the first one in enumeration order wins.
        if (Table.TryGetValue(n, out var e)) return e;
        // "Minecraft Launcher" -> "MinecraftLauncher": retry without spaces.
        return Table.Values.FirstOrDefault(x => x.Name.Replace(" ", "")
            .Equals(n.Replace(" ", ""), System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Exposes the dictionary's live key collection rather than a copy; callers see it only as
    /// IEnumerable, so they can read it but cannot add or remove names through it.
    /// </summary>
    public static IEnumerable<string> Names => Table.Keys;

    /// <summary>Process names of editors and other programs that hold unsaved work.</summary>
    public static bool IsEditor(string? name)
        => System.Text.RegularExpressions.Regex.IsMatch(ProcessGuard.Normalize(name ?? ""),
            @"^(?:phpstorm64|idea64|webstorm64|pycharm64|rider64|clion64|goland64|datagrip64|rubymine64|Code|devenv|WINWORD|EXCEL|POWERPNT|OUTLOOK|Photoshop|Illustrator|InDesign|Premiere Pro|Adobe Premiere Pro|AfterFX|notepad\+\+|sublime_text|blender|Obsidian|Notion|gimp|krita|figma|Audacity|Cubase|Ableton Live)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Command-line shells: a window someone may be typing in.</summary>
    public static bool IsShell(string? name)
        => System.Text.RegularExpressions.Regex.IsMatch(ProcessGuard.Normalize(name ?? ""),
            @"^(?:powershell|pwsh|cmd|WindowsTerminal|conhost|OpenConsole|wt|mintty|bash|wsl)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}

/// <summary>A Windows problem code with what it means and what to do.</summary>
public sealed record ProblemCode(int Code, string Title, string Cause, string Fix);

/// <summary>One Windows bug-check (blue screen) code with where to look and what it points at.</summary>
public sealed record StopCode(string Hex, string Name, string Points, string LookFirst, string Area);
