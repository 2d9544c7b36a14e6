/*
 * Classifies a process from a ProcessFacts snapshot using fixed name sets, game-library path
 * markers and the curated entries in ProcessKnowledge. Names are passed through
 * ProcessKnowledge.Normalize before each set lookup. Categorize is an ordered cascade where the
 * first matching rule wins: game path, browser name, curated entry, service hosting, PID, session
 * and account, Windows folder, then window visibility. IsSystem is a separate yes/no test that
 * does not call Categorize, so the two can give different answers, for example for a curated App
 * in session 1 under a system account.
 */
using CydeLix.Engines.Monitor.Explanations;

namespace CydeLix.Engines.Monitor.Processes;

public static class ProcessCategorizer
{
    /// <summary>
    /// Compared against the raw user string, not a normalized name, so both the bare and the
    /// domain-qualified spellings are listed.
    /// </summary>
    private static readonly HashSet<string> SystemAccounts = new(StringComparer.OrdinalIgnoreCase)
    {
        "SYSTEM", "LOCAL SERVICE", "NETWORK SERVICE",
        "NT AUTHORITY\\SYSTEM", "NT AUTHORITY\\LOCAL SERVICE", "NT AUTHORITY\\NETWORK SERVICE",
        "DWM-1", "DWM-2", "DWM-3", "UMFD-0", "UMFD-1", "UMFD-2", "UMFD-3",
    };

    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "System Idle Process", "Idle", "Registry", "MemCompression", "Memory Compression",
        "Secure System", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso",
        "smss", "dwm", "fontdrvhost", "TrustedInstaller",
    };

    private static readonly HashSet<string> BrowserNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "msedgewebview2", "firefox", "brave", "opera", "opera_gx", "vivaldi",
        "chromium", "iexplore", "Arc", "Waterfox", "LibreWolf", "tor",
    };

    private static readonly string[] GameLibraryMarkers =
    {
        "\\steamapps\\common\\", "\\Epic Games\\", "\\GOG Galaxy\\Games\\", "\\GOG Games\\",
        "\\XboxGames\\", "\\WindowsApps\\Microsoft.", "\\Battle.net\\", "\\Blizzard\\",
        "\\Riot Games\\", "\\Ubisoft Game Launcher\\games\\", "\\Ubisoft\\", "\\EA Games\\",
        "\\Origin Games\\", "\\Games\\",
    };

    /// <summary>
    /// Checked against the normalized name so launchers and their helpers installed under a game
    /// library folder are not reported as games.
    /// </summary>
    private static readonly string[] GameLauncherNames =
    {
        "EpicGamesLauncher", "EpicWebHelper", "Steam", "steamwebhelper", "SteamService",
        "GalaxyClient", "Battle.net", "RiotClientServices", "UbisoftConnect", "upc",
        "EADesktop", "Origin", "Agent", "XboxPcApp", "gamingservices", "GameBar",
    };

    public static bool IsProtected(string? name)
        => ProtectedNames.Contains(ProcessKnowledge.Normalize(name));

    public static bool IsShell(string? name)
        => ProcessKnowledge.Normalize(name).Equals("explorer", StringComparison.OrdinalIgnoreCase);

    public static bool IsSystemAccount(string? user)
        => user is not null && SystemAccounts.Contains(user);

    public static bool IsSystem(ProcessFacts f)
    {
        if (f.Pid is >= 0 and <= 4) return true;   // Idle and System — always OS
        if (f.SessionId == 0) return true;
        if (IsSystemAccount(f.User)) return true;
        var knowledge = ProcessKnowledge.Lookup(f.Name);
        return knowledge?.IsSystem == true;
    }

    public static ProcessCategory Categorize(ProcessFacts f)
    {
        var name = ProcessKnowledge.Normalize(f.Name);
        // With an empty normalized name no name-based rule can apply, so only the PID decides: 0
        // to 4, and any negative value, give System, and anything above 4 gives Unknown.
        if (name.Length == 0) return f.Pid > 4 ? ProcessCategory.Unknown : ProcessCategory.System;

        // Installed-game detection by executable path should still take priority,
        // but game launchers are not games just because they live under a
        // directory that happens to contain a games folder.
        if (IsGamePath(f.Path) && !GameLauncherNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return ProcessCategory.Game;
        if (BrowserNames.Contains(name)) return ProcessCategory.Browser;

        // Curated knowledge beats structural inference — it's the layer that
        // keeps the catalog authoritative, and it survives even when the
        // session/account signals fail.
        var known = ProcessKnowledge.Lookup(name);
        if (known is not null)
        {
            // A known component is a hosted service when running in session 0
            // or out of a service host; otherwise it keeps its curated category.
            if (known.Category == ProcessCategory.App && f.SessionId == 0) return ProcessCategory.Service;
            // The is-pattern binds before &&, so this reads as (App or System) and HostsServices.
            // A curated System process hosting services becomes Service, while every other curated
            // category is returned unchanged.
            if (known.Category is ProcessCategory.App or ProcessCategory.System && f.HostsServices) return ProcessCategory.Service;
            return known.Category;
        }

        if (f.HostsServices) return ProcessCategory.Service;

        if (f.Pid <= 4) return ProcessCategory.System;
        // Example: an uncatalogued process in session 0 running as "NT AUTHORITY\SYSTEM" is
        // System, while the same process under an ordinary user account is Service.
        if (f.SessionId == 0)
        {
            if (!IsSystemAccount(f.User)) return ProcessCategory.Service;
            return ProcessCategory.System;
        }

        if (IsWindowsPath(f.Path))
            return f.HasVisibleWindow ? ProcessCategory.App : ProcessCategory.System;

        // Outside the Windows folder, a visible window means App, a windowless process with a
        // known path is Background, and one with no path is Unknown.
        if (f.HasVisibleWindow) return ProcessCategory.App;
        return f.Path is null ? ProcessCategory.Unknown : ProcessCategory.Background;
    }

    /// <summary>
    /// Markers are tried in array order, and the first marker found in the path that is not
    /// excluded returns true. Example: "D:\Lib\steamapps\common\Title\title.exe" matches the first
    /// marker.
    /// </summary>
    public static bool IsGamePath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        foreach (var marker in GameLibraryMarkers)
        {
            if (!path.Contains(marker, StringComparison.OrdinalIgnoreCase)) continue;
            // These launcher and client folders are excluded only while the generic "\Games\"
            // marker is being tested.
            if (marker == "\\Games\\" && (path.Contains("\\Epic Games\\Launcher\\", StringComparison.OrdinalIgnoreCase) ||
                                          path.Contains("\\Riot Games\\Riot Client\\", StringComparison.OrdinalIgnoreCase)))
                continue;
            // A "\WindowsApps\Microsoft." path counts only if "Game" or "Minecraft" also appears
            // anywhere in it.
            if (marker == "\\WindowsApps\\Microsoft." && !path.Contains("Game", StringComparison.OrdinalIgnoreCase) &&
                !path.Contains("Minecraft", StringComparison.OrdinalIgnoreCase))
                continue;
            return true;
        }
        return false;
    }

    private static bool IsWindowsPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            // The path is matched against this folder as a plain case-insensitive prefix. An empty
            // folder result or any exception makes the path count as non-Windows.
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return !string.IsNullOrEmpty(windows) && path.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
