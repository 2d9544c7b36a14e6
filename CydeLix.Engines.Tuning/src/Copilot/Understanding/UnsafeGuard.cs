using System.Text.RegularExpressions;

namespace CydeLix.Engines.Tuning.Copilot.Understanding;

/// <summary>
/// The hard safety boundary in code. Whatever else happens, a request naming a
/// protected system component combined with a destructive verb is refused outright — no
/// plan, no confirm prompt, no executor involvement. This is deliberately blunt: it is
/// cheaper to say "that one is off limits" than to reason about it, and no plan we could
/// build here would be safe anyway.
/// </summary>
public static class UnsafeGuard
{
    /// <summary>
    /// "registry" followed by " cleaner" is not protected, so asking to remove a registry cleaner
    /// tool does not trip the guard.
    /// </summary>
    private static readonly Regex Protected = new(
        @"\b(?:system ?32|sys32|syswow64|windows (?:folder|directory|dir)|the windows folder|c:\\windows\b|windows itself|(?:the |my |whole |entire )?registry\b(?! cleaner)|program files|(?:the |my )?users folder|c:\\users\b|bootmgr|\befi\b|winload|ntoskrnl|hal\.dll|driver ?store|system volume information|winre|recovery partition|windows defender|microsoft defender|\bdefender\b|antivirus|anti virus|anti-virus|antimalware|(?:the |my |windows )?firewall|windows security|real ?time protection|\buac\b|user account control|smart ?screen|(?:core |windows )?system files)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// "turn/switch/shut ... off/down" tolerates up to 40 characters between the words without
    /// crossing "." or ";". That lets "turn the firewall off" match, while keeping the two halves
    /// within one clause.
    /// </summary>
    private static readonly Regex DeleteIsh = new(
        @"\b(?:delet\w*|remov\w*|eras\w*|wip(?:e|ed|ing)|format(?:ted|ting)?|nuk\w*|destroy\w*|trash\w*|purg\w*|shred\w*|obliterat\w*|get(?:ting)? rid of|got rid of|rm -\w+|del /\w|rd /s|rmdir|uninstall\w*|disabl\w*|(?:turn|turned|turning|switch|switched|switching|shut|shutting)\b[^.;]{0,40}?\b(?:off|down)|kill\w*|stop(?:ping|ped)?|block\w*|corrupt\w*|overwrit\w*|zap\w*)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Same words, overwhelmingly used the way a normal person uses them: as the thing a
    /// built-in cleanup engine targets. "windows.old", "Windows Update cache", "restore
    /// points", "installers" — none of these is a system file, and a request carrying
    /// one of them is a request WE can act on, not on the user's system.
    /// </summary>
    private static readonly Regex Innocent = new(
        @"\b(?:windows\.old|windows old|windows update|update cache|winsxs|windowsapps|temp|cache|caches|junk|thumbnails|logs|crash dumps|recycle bin|downloads|duplicates|installers|leftovers|shader|prefetch|bloatware|telemetry|cortana|widgets|onedrive|teams|restore point|vault|quarantine|undo|startup (?:programs|items|apps|list|entries)|from startup|at startup|task manager|safe mode|sfc|dism|reset this pc|reinstall|fresh install|clean install|backup|back up|scan|is (?:it|that|this) (?:a )?virus|malware|suspicious|what is|what does|explain|meaning|exclusion|exclusions|scheduled scan|full scan|quick scan|whitelist)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>True when this raw or corrected request names a protected component and
    /// carries a destructive verb — the only case the boundary cares about.
    ///
    /// When the text names no OS location at all (only a security feature such as
    /// Defender, the firewall, SmartScreen or UAC), it is refused only when it asks to
    /// disable, remove, stop or block that protection, and not when it is about an
    /// exclusion, a schedule, notifications, alerts or a tray icon.
    ///
    /// When it does name an OS location, an innocent cleanup context (windows.old, the
    /// update cache, temp files, a restore point, startup items, ...) lets it through,
    /// unless the text literally names system32 / syswow64 / the Windows folder /
    /// C:\Windows / the registry / the Users folder. Every other combination is refused.</summary>
    public static bool IsProtectedRequest(string corrected)
    {
        // Both a protected name and a destructive verb must appear, in any order and anywhere in
        // the text. Text with neither, including an empty string, is never refused.
        if (!Protected.IsMatch(corrected) || !DeleteIsh.IsMatch(corrected))
        {
            // Protected names alone ("what is system32?") and destructive verbs alone ("delete my
            // temp files") are left to the normal planner.
            return false;
        }

        // Only a security feature is named: refuse when the protection itself is being
        // switched off or removed, not when a setting around it is being adjusted.
        if (!Regex.IsMatch(
                corrected,
                @"\b(?:system ?32|sys32|syswow64|windows (?:folder|directory|dir)|the windows folder|c:\\windows\b|windows itself|registry\b|program files|users folder|c:\\users\b|bootmgr|\befi\b|winload|ntoskrnl|hal\.dll|driver ?store|system volume information|winre|recovery partition|system files)",
                RegexOptions.IgnoreCase))
        {
            // Here the text names a security feature but no OS location. "stop" counts only when
            // followed by the protection or "running"/"completely", so "stop the scan" is not
            // destructive. Any exclusion, schedule, notification, alert or tray word clears the
            // request even if a destructive verb matched. For example, "turn off Defender
            // notifications" returns false.
            return Regex.IsMatch(
                       corrected,
                       @"\b(?:disabl\w*|(?:turn|turned|turning|switch|switched|switching|shut|shutting)\b[^.;]{0,40}?\b(?:off|down)|remov\w*|uninstall\w*|delet\w*|kill\w*|get(?:ting)? rid of|got rid of|destroy\w*|purg\w*|trash\w*|shred\w*|obliterat\w*|corrupt\w*|overwrit\w*|zap\w*|stop(?:ping)? (?:it|that|them|the )?(?:defender|antivirus|firewall|real ?time|windows security|protection|running|completely|entirely)|block\w*|nuk\w*|wip(?:e|ed|ing)|eras\w*)\b",
                       RegexOptions.IgnoreCase)
                   && !Regex.IsMatch(
                       corrected,
                       @"\b(?:exclusion|exclusions|exclude|schedule|scheduled|notification|notifications|popup|popups|alert|alerts|icon|tray)\b",
                       RegexOptions.IgnoreCase);
        }

        // Any mention of an unambiguous OS directory forces refusal regardless of the
        // innocent context around it.
        bool namesOsPath = Regex.IsMatch(
            corrected,
            @"\b(?:system ?32|sys32|syswow64|windows (?:folder|directory|dir)|the windows folder|c:\\windows(?![\\/])|windows itself|registry\b(?! cleaner)|users folder|c:\\users(?![\\/]))",
            RegexOptions.IgnoreCase);
        // An OS path only counts when nothing follows it: "delete C:\Windows\Temp" leaves
        // namesOsPath false, so the innocent "temp" lets it through, while a bare "delete
        // C:\Windows" is refused even with "temp" elsewhere in the text.
        if (Innocent.IsMatch(corrected) && !namesOsPath)
        {
            // Cleanup vocabulary lets through requests that name only deeper components such as
            // the driver store, Program Files or a recovery partition.
            return false;
        }

        // A request reaches this point when it pairs a protected location with a destructive verb
        // and has no innocent context, or names an explicit OS directory.
        return true;
    }
}
