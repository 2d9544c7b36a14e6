using CydeLix.Core;
using CydeLix.Core.Ignore;
using System.IO;
using CydeLix.Engines.Cleaner.Platform;

namespace CydeLix.Engines.Cleaner.Safety;

/// <summary>
/// Last line of defense that cannot be bypassed. Any path that would touch system,
/// driver, pagefile, or profile identity data is refused regardless of which rule
/// produced it.
/// </summary>
public sealed class SafetyGuard
{
    readonly AppPaths _paths;
    readonly Func<IIgnoreList?>? _ignore;
    readonly List<string> _protectedRoots = new();
    readonly List<string> _protectedDirsExact = new();

    public SafetyGuard(AppPaths paths, IEnvironmentResolver env, Func<IIgnoreList?>? ignore = null)
    {
        _paths = paths;
        _ignore = ignore;

        // Only the first resolved value of each variable is used; an unresolved variable yields
        // null and its whole group of roots is skipped.
        string? Env(string v) => env.Resolve(v).FirstOrDefault();

        string? winDir = Env("WINDIR") ?? Env("SystemRoot");
        if (winDir != null)
        {
            foreach (var p in new[] { "WinSxS", "System32", "SysWOW64", "servicing", "Installer",
                "Prefetch", "Boot", "Fonts", "assembly", "Microsoft.NET", "SystemApps",
                "SystemResources", "Resources", "WaaS", "ImmersiveControlPanel", "security",
                "System", "SysArm32", "inf", "diagnostics", "PolicyDefinitions",
                "Provisioning", "schemas", "ShellExperiences", "ShellComponents", "WinSxS" })
                _protectedRoots.Add(Path.Combine(winDir, p));
        }
        foreach (var envVar in new[] { "PROGRAMFILES", "PROGRAMFILES(X86)", "PROGRAMW6432" })
        {
            string? pf = Env(envVar);
            if (pf == null) continue;
            foreach (var p in new[] { "WindowsApps", "Windows Defender",
                "Windows Defender Advanced Threat Protection", "Common Files",
                "ModifiableWindowsApps", "Windows NT", "Windows Mail", "Windows Media Player",
                "Windows Photo Viewer", "Windows Security", "Internet Explorer",
                "Microsoft", "dotnet", "MSBuild", "Reference Assemblies", "Windows Kits",
                "WindowsPowerShell", "Uninstall Information", "Windows Sidebar",
                "Windows Multimedia Platform", "Windows Portable Devices",
                "Application Verifier", "Hyper-V", "Microsoft Update Health Tools",
                "PackageManagement", "RUXIM", "Windows Defender Application Guard",
                "WindowsApps" })
                _protectedRoots.Add(Path.Combine(pf, p));
        }
        string? pd = Env("PROGRAMDATA");
        if (pd != null)
        {
            _protectedRoots.Add(Path.Combine(pd, @"Microsoft\Windows Defender"));
            _protectedRoots.Add(Path.Combine(pd, @"Microsoft\Windows\AppRepository"));
            _protectedRoots.Add(Path.Combine(pd, @"Microsoft\Crypto"));
            _protectedRoots.Add(Path.Combine(pd, @"Packages"));
        }
        string? userProfile = Env("USERPROFILE");
        if (userProfile != null)
        {
            // Exact folders are protected only as themselves, so junk inside them (for example
            // Downloads\old.tmp) can still be cleaned while the folder itself cannot be removed.
            _protectedDirsExact.Add(userProfile);
            foreach (var p in new[] { "Documents", "Pictures", "Videos", "Music", "Desktop",
                "OneDrive", "Downloads", "Contacts", "Favorites", "Saved Games",
                "Searches", "Links", "AppData", @"AppData\Local", @"AppData\Roaming",
                @"AppData\LocalLow", @"AppData\Local\Microsoft", @"AppData\Local\Packages" })
                _protectedDirsExact.Add(Path.Combine(userProfile, p));
            // Unlike the exact folders above, these are prefix roots: everything beneath them is
            // refused too.
            _protectedRoots.Add(Path.Combine(userProfile, @"AppData\Local\Microsoft\Windows\UsrClass.dat"));
            _protectedRoots.Add(Path.Combine(userProfile, @"AppData\Local\Microsoft\Credentials"));
            _protectedRoots.Add(Path.Combine(userProfile, @"AppData\Roaming\Microsoft\Credentials"));
            _protectedRoots.Add(Path.Combine(userProfile, @"AppData\Roaming\Microsoft\Crypto"));
            _protectedRoots.Add(Path.Combine(userProfile, @"AppData\Roaming\Microsoft\Protect"));
        }
        // Only the system drive is covered; when SYSTEMDRIVE cannot be resolved, C: is assumed.
        foreach (var drive in new[] { Env("SYSTEMDRIVE") ?? "C:" })
        {
            _protectedRoots.Add(Path.Combine(drive + "\\", "System Volume Information"));
            _protectedRoots.Add(Path.Combine(drive + "\\", "$Recycle.Bin"));
            _protectedRoots.Add(Path.Combine(drive + "\\", "Recovery"));
            _protectedRoots.Add(Path.Combine(drive + "\\", "EFI"));
            _protectedRoots.Add(Path.Combine(drive + "\\", "PerfLogs"));
            _protectedRoots.Add(Path.Combine(drive + "\\", "Boot"));
        }
        // Trailing backslashes are trimmed so a root matches a path with or without one, and
        // duplicates are dropped case-insensitively; the list names WinSxS and WindowsApps twice
        // on purpose-free repetition that Distinct absorbs.
        _rootsExact = _protectedRoots.Select(r => r.TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The prefix form ends in a backslash so C:\Windows\System32 protects
        // C:\Windows\System32\x but not C:\Windows\System32Backup.
        _rootsPrefix = _rootsExact.Select(r => r + "\\").ToArray();
        _exactDirs = _protectedDirsExact.Select(r => r.TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    readonly string[] _rootsExact;
    readonly string[] _rootsPrefix;
    readonly string[] _exactDirs;

    static readonly HashSet<string> ProtectedFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cookies", "Cookies-journal", "History", "History-journal", "Login Data",
        "Login Data-journal", "Login Data For Account", "Web Data", "Web Data-journal",
        "Bookmarks", "Bookmarks.bak", "Preferences", "Secure Preferences", "Local State",
        "Favicons", "Top Sites", "places.sqlite", "cookies.sqlite", "key4.db", "key3.db",
        "logins.json", "cert9.db", "formhistory.sqlite", "prefs.js", "user.js",
        "extensions.json", "desktop.ini", "ntuser.dat", "pagefile.sys", "hiberfil.sys",
        "swapfile.sys", "bootmgr", "BOOTNXT",
    };

    /// <summary>True if <paramref name="path"/> must never be touched.</summary>
    public bool IsProtected(string path, out string? why)
    {
        why = null;
        if (string.IsNullOrWhiteSpace(path)) { why = "empty path"; return true; }

        // Checked before trimming so the tool can never remove its own data through any rule.
        if (_paths.IsOwnPath(path)) { why = "CydeLix's own data"; return true; }

        var p = path.TrimEnd('\\');
        // Length two or less catches "C:" and shorter; length three with a colon catches "C:\"
        // that survived as e.g. "C:x"-free forms after trimming.
        if (p.Length <= 2 || (p.Length == 3 && p[1] == ':')) { why = "drive root"; return true; }

        var fileName = Path.GetFileName(p);
        // Matched by file name anywhere on disk, so a browser's "Cookies" or "History" is refused
        // in any profile folder.
        if (ProtectedFileNames.Contains(fileName)) { why = "protected file name"; return true; }

        foreach (var exactDir in _exactDirs)
            if (string.Equals(p, exactDir, StringComparison.OrdinalIgnoreCase))
            { why = "user profile folder"; return true; }

        for (int i = 0; i < _rootsExact.Length; i++)
        {
            if (p.StartsWith(_rootsPrefix[i], StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, _rootsExact[i], StringComparison.OrdinalIgnoreCase))
            { why = "protected system location"; return true; }
        }

        // Catches these folders on every drive, not only the system drive covered by the roots.
        if (p.Contains(@"\$Recycle.Bin\", StringComparison.OrdinalIgnoreCase) ||
            p.Contains(@"\System Volume Information\", StringComparison.OrdinalIgnoreCase))
        { why = "protected system location"; return true; }

        // The user's own "Don't remove" paths and excluded folders are off-limits
        // to the Engine no matter which rule produced them.
        var ignore = _ignore?.Invoke();
        // The path is tested as both file and directory because its kind is not known here; a
        // match either way refuses it.
        if (ignore is not null
            && (ignore.IsProtectedPath(p, isDirectory: false) || ignore.IsProtectedPath(p, isDirectory: true)))
        { why = "on your ignore list"; return true; }

        return false;
    }

    /// <summary>
    /// Why removing <paramref name="path"/> is refused by the user's ignore-list (as a sentence
    /// to show them), or null if nothing on that list refuses it. Separate from
    /// <see cref="IsProtected(string, out string?)"/> so the reason survives to the receipt.
    /// </summary>
    public string? IgnoreRefusal(string path, bool isDirectory)
    {
        var ignore = _ignore?.Invoke();
        // A missing ignore list refuses nothing. An empty one is still asked, since a list that
        // could not be read protects everything.
        if (ignore is null || string.IsNullOrWhiteSpace(path)) return null;

        var p = path.TrimEnd('\\');
        if (ignore.IsProtectedPath(p, isDirectory))
        {
            var reason = ignore.Explain(p, isDirectory)?.Entry.Label;
            // Example: with label "Work stuff" the result is "Skipped: it is on your ignore list.
            // (Work stuff)"; with no label the parenthesis is left off.
            return "Skipped: it is on your ignore list." + (string.IsNullOrWhiteSpace(reason) ? "" : $" ({reason})");
        }
        // Deleting a disk tree removes *everything* beneath it, so a protected path inside is
        // the same as removing that path. Only directories are walked; files have nothing
        // beneath them.
        return isDirectory ? ignore.InsideRefusal(p) : null;
    }

    /// <summary>True when a whole cleaner category was put on the ignore list and must be skipped.</summary>
    public bool IsCategoryIgnored(string categoryId)
        => _ignore?.Invoke()?.IsIgnoredItem("cleaner", categoryId) == true;

    /// <summary>
    /// True when the ignore list protects a whole cleaner category; null list means false.
    /// </summary>
    public bool IsCategoryProtected(string categoryId)
        => _ignore?.Invoke()?.IsProtectedItem("cleaner", categoryId) == true;

    /// <summary>
    /// Same checks as the overload above, with the reason discarded.
    /// </summary>
    public bool IsProtected(string path) => IsProtected(path, out _);
}
