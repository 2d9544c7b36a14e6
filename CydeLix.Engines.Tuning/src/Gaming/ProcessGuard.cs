namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>
/// Which processes a boost may pause and which it never touches, and the suspend lists the
/// built-in profiles start from. Names are image names without ".exe", compared ignoring case.
/// </summary>
public static class ProcessGuard
{
    /// <summary>
    /// Processes Windows, the desktop, audio, input or security need: pausing any of them hangs
    /// the session or drops protection, so no list a person writes can reach them.
    /// </summary>
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "Memory Compression", "smss", "csrss", "wininit", "winlogon",
        "services", "lsass", "lsaiso", "svchost", "dwm", "explorer", "fontdrvhost", "sihost", "ctfmon",
        "taskhostw", "audiodg", "conhost", "dllhost", "RuntimeBroker", "ShellExperienceHost",
        "StartMenuExperienceHost", "SearchHost", "TextInputHost", "spoolsv", "WmiPrvSE", "MsMpEng",
        "NisSrv", "SecurityHealthService", "SecurityHealthSystray", "MpDefenderCoreService",
        "smartscreen", "SgrmBroker", "WUDFHost", "dasHost", "LogonUI", "userinit", "CydeLix",
    };

    /// <summary>Cloud sync clients and updaters: safe to pause while a game runs.</summary>
    public static IReadOnlyList<string> DefaultSuspendList { get; } = new[]
    {
        "OneDrive", "Dropbox", "GoogleDriveFS", "iCloudDrive", "iCloudServices", "MEGAsync", "pCloud",
        "GoogleUpdate", "MicrosoftEdgeUpdate", "AdobeARM", "AdobeUpdateService", "jusched",
        "CCXProcess", "Creative Cloud", "EpicWebHelper", "OriginWebHelperService",
    };

    /// <summary>Chat and call apps, paused only by the competitive profile.</summary>
    public static IReadOnlyList<string> ChatFreeList { get; } = new[]
    {
        "Discord", "Slack", "Teams", "ms-teams", "Skype", "Telegram", "WhatsApp", "Signal", "Zoom",
    };

    /// <summary>What a stream needs kept running: chat, capture and streaming tools.</summary>
    public static IReadOnlyList<string> StreamingKeepList { get; } = new[]
    {
        "Discord", "obs64", "obs32", "obs", "Streamlabs OBS", "XSplit.Core", "nvcontainer", "RadeonSoftware",
    };

    /// <summary>"C:\Games\Game.EXE" and "game.exe" both become "Game"/"game": no folder, no .exe.</summary>
    public static string Normalize(string? name)
    {
        var s = (name ?? "").Trim().Trim('"');
        var cut = s.LastIndexOfAny(['\\', '/']);
        if (cut >= 0) s = s[(cut + 1)..];
        if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
        return s.Trim();
    }

    public static bool IsProtected(string? name)
    {
        var n = Normalize(name);
        return n.Length == 0 || Protected.Contains(n);
    }

    /// <summary>A suspend list made safe: normalized, blanks and protected names dropped, each name once.</summary>
    public static IReadOnlyList<string> SafeSuspendList(IEnumerable<string>? names) =>
        (names ?? [])
            .Select(Normalize)
            .Where(n => !IsProtected(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
