using System.Text.RegularExpressions;

namespace CydeLix.Engines.Startup.Startup;

/// <summary>
/// The impact bands and the keep / disable / delay knowledge behind <c>startup.list</c>.
/// </summary>
internal static class StartupAdvice
{
    private const long KB = 1024, MB = 1024 * KB;

    /// <summary>
    /// Impact from what the entry cost when it started: high above 1 s of CPU or 3 MB of disk,
    /// low under 300 ms and 300 KB (the bands Windows itself uses for start-up impact). The score
    /// orders entries: 50 is the edge of "high", 100 twice that. Nothing measured is unknown.
    /// </summary>
    public static (ImpactLevel Level, int Score) Impact(long? cpuMs, long? diskBytes)
    {
        if (cpuMs is null && diskBytes is null) return (ImpactLevel.Unknown, 0);
        long cpu = cpuMs ?? 0, disk = diskBytes ?? 0;
        var level = cpu > 1000 || disk > 3 * MB ? ImpactLevel.High
            : cpu >= 300 || disk >= 300 * KB ? ImpactLevel.Medium
            : ImpactLevel.Low;
        var score = (int)Math.Clamp(Math.Round(100 * Math.Max(cpu / 2000.0, disk / (6.0 * MB))), 0, 100);
        return (level, score);
    }

    private sealed record Rule(Regex Match, SuggestionAction Action, int Confidence, string Reason, bool Essential = false);

    private static Rule R(string words, SuggestionAction action, int confidence, string reason, bool essential = false) =>
        // A word must start where the name's word starts ("eset" is not found in "reset"), but may
        // run on, so "securityhealth" finds SecurityHealthSystray.
        new(new Regex(@"\b(?:" + words + ")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), action, confidence, reason, essential);

    /// <summary>
    /// First match wins, so security software is never caught by a later rule, and an app whose
    /// entry starts through its updater (Discord's Update.exe) gets its own rule, not the updater's.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        R(@"securityhealth|windows security|windows defender|msmpeng|antivirus|avast|avg|norton|mcafee|kaspersky|bitdefender|eset|malwarebytes|sophos",
            SuggestionAction.Keep, 95, "security software has to start with Windows to protect it", essential: true),
        R(@"realtek|rtkaud|nahimic|waves|synaptics|elan|igfx|nvidia|radeon|amd software|logitech|razer|bluetooth",
            SuggestionAction.Keep, 80, "audio, graphics and input drivers need their helper at sign-in"),
        R(@"onedrive|dropbox|google drive|googledrivefs|icloud",
            SuggestionAction.Keep, 60, "cloud sync keeps your files up to date"),
        R(@"steam|epicgames|epic games|battle\.net|ea app|eadesktop|ubisoft|upc\.exe|gog galaxy|creative cloud|adobe cef|ccxprocess|spotify|itunes|cortana|microsoftedgeautolaunch|skype",
            SuggestionAction.Disable, 75, "a launcher or helper that is only needed once you open the program"),
        R(@"discord|teams|slack|zoom|whatsapp|telegram",
            SuggestionAction.Delay, 65, "useful, but heavy at sign-in; it can start when you open it"),
        R(@"[a-z]*update|jusched|adobearm|acrotray",
            SuggestionAction.Disable, 85, "it only checks for updates; the program updates itself when you open it"),
    ];

    /// <summary>
    /// The suggestion for an entry, from its name and its program's file name; essential entries
    /// (security software) are never offered a toggle.
    /// </summary>
    public static (StartupSuggestion? Suggestion, bool Essential) For(string name, string? exePath)
    {
        var text = name + " " + (exePath is null ? "" : Path.GetFileName(exePath));
        foreach (var rule in Rules)
            if (rule.Match.IsMatch(text))
                return (new StartupSuggestion(rule.Action, rule.Reason, rule.Confidence), rule.Essential);
        return (null, false);
    }
}
