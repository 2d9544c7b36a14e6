using System.IO;
using CydeLix.Core;
using CydeLix.Core.Files;

namespace CydeLix.Engines.AutoBeast.Platform;

/// <summary>
/// Paths that the AutoBeast engine never removes - not in a preview, not after a
/// vector, not after a full run.
///
/// This list belongs to the platform: the component store, System32, boot files,
/// every user's save games, saved passwords, certificates and CydeLix's own
/// data. It is decided one path at a time.
///
/// The rules are built from the probe's built-in folders and cached per probe;
/// they are rebuilt whenever those folders or the data root change.
/// </summary>
public static class ProtectedPaths
{
    /// <summary>
    /// True when deleting <paramref name="fullPath"/> would touch protected
    /// data. A protected exact path still allows deleting a file directly
    /// inside it (an LNK in the user's Downloads folder is still cleanable).
    /// </summary>
    public static bool IsProtected(string fullPath, ISystemProbe probe, AppPaths paths)
        => Why(fullPath, probe, paths) is not null;

    /// <summary>
    /// As <see cref="IsProtected"/>, allowing paths at or under each lexical
    /// path in <paramref name="allow"/> to be removed.
    /// </summary>
    public static bool IsProtected(string fullPath, ISystemProbe probe, AppPaths paths,
        string[]? allow)
        => Why(fullPath, probe, paths, allow) is not null;

    /// <summary>
    /// The reason a path is protected, or null when it is cleanable.
    /// </summary>
    public static string? Why(string fullPath, ISystemProbe probe, AppPaths paths)
        => Why(fullPath, probe, paths, null);

    /// <summary>
    /// As <see cref="Why"/>, allowing paths at or under each lexical path
    /// in <paramref name="allow"/> to be removed.
    /// </summary>
    public static string? Why(string fullPath, ISystemProbe probe, AppPaths paths,
        string[]? allow)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
            return "The path is empty.";

        // This is checked before normalising, so a network path is never resolved or touched at
        // all.
        if (NetworkPath.IsNetwork(fullPath))
            return "Network and device paths are never touched.";

        string p;
        try
        {
            p = Normalise(fullPath);
        }
        catch
        {
            return "The path could not be understood.";
        }

        // Relative or drive-relative input is rejected after normalising, so every rule below
        // compares fully qualified paths only.
        if (!Path.IsPathFullyQualified(p))
            return "Only full local paths can be cleaned.";

        // CydeLix's own data is never deleted - the vault holds the backups
        // of everything the user has had removed.
        if (paths.IsOwnPath(p) || IsUnder(p, paths.Root.TrimEnd('\\')))
            return "Inside CydeLix's own data: the vault, journal and settings live here.";

        // No drive or volume root itself is ever a cleanable grouping: the
        // sources are folders, and "a whole drive" is not something any rule
        // intends (the rules below already protect the important ones on a
        // system drive).
        if (IsDriveRoot(p))
            return "A drive root is never cleaned as a whole.";

        // These files live in the Windows volume root and may never be deleted.
        var name = Path.GetFileName(p);
        // These names are matched on any volume and at any depth, not only at the root.
        if (name.Equals("hiberfil.sys", StringComparison.OrdinalIgnoreCase)
            || name.Equals("pagefile.sys", StringComparison.OrdinalIgnoreCase)
            || name.Equals("swapfile.sys", StringComparison.OrdinalIgnoreCase))
            return "A virtual-memory file: only powercfg and the paging settings may change it.";

        var rules = RulesFor(probe, paths);

        // Hard: nothing below these - the directory or a named file prefix.
        foreach (var (root, reason) in rules.Hard)
        {
            if (IsUnderOrEqual(p, root))
                return reason;
        }
        foreach (var (prefix, reason) in rules.HardFilePrefixes)
        {
            // This is a plain prefix match with no separator check, so files such as
            // NTUSER.DAT.LOG1 and NTUSER.DAT{...}.TM.blf next to the hive are caught as well.
            if (p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return reason;
        }

        // Reserved volume folders: nothing directly inside them is cleaned.
        var driveRoot = Path.GetPathRoot(p);
        // This applies only to drive-letter roots such as "C:\". UNC roots are already rejected as
        // network paths.
        if (driveRoot is not null && driveRoot.Length == 3 && driveRoot[1] == ':')
        {
            // The path is cut after "X:\". For "C:\$Recycle.Bin\S-1\x" the top-level name is
            // "$Recycle.Bin"; for "C:\foo" it is "foo".
            var relative = p[3..];
            var first = relative.IndexOf('\\');
            var topLevel = first < 0 ? relative : relative[..first];
            if (topLevel.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase))
                return "Inside System Volume Information: restore points and shadow copies "
                     + "live here and only vssadmin may trim them.";
            if (topLevel.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase))
                return "Inside the Recycle Bin: it is emptied through the shell, never by hand.";
        }

        // Tree: the directory and everything below it, minus a scan's allowlist.
        foreach (var (root, reason) in rules.Trees)
        {
            // Trees are the only rules an allowlist can relax. Hard rules, file prefixes and the
            // own-data check above always win, because they return before this point.
            if (IsUnderOrEqual(p, root) && !Relaxed(p, root, allow))
                return reason;
        }

        // Exact: only the folder itself is protected, not what is inside it.
        foreach (var (root, reason) in rules.Exact)
        {
            // This is an exact match only, so a file or folder inside Documents or Downloads falls
            // through and may still be cleaned.
            if (p.Equals(root, StringComparison.OrdinalIgnoreCase))
                return reason;
        }

        // Packaged apps: Store apps keep their state under each user's
        // Packages folder. The Packages folder itself and each package folder
        // are never removed; deleting a package folder strands or breaks the
        // app, and deleting its saved state is an app's own reset through
        // Settings. Only its caches are safe.
        var packagesRoot = rules.PackagesRoot;
        if (packagesRoot is not null && IsUnderOrEqual(p, packagesRoot))
        {
            // Because IsUnderOrEqual matched, equal length means p is the Packages folder itself.
            if (p.Length == packagesRoot.Length)
                return "The packaged-app root folder: every Store app keeps its state below it.";
            // inside[0] is the package folder and inside[1] is the folder within it. For
            // "...\Packages\App\LocalCache\x", inside[1] is "LocalCache", which is not in the
            // list, so the path is cleanable.
            var inside = p[(packagesRoot.Length + 1)..].Split('\\');
            if (inside.Length == 1)
                return "A packaged app's folder: removing it breaks the app.";
            var state = inside[1];
            if (state.Equals("LocalState", StringComparison.OrdinalIgnoreCase)
                || state.Equals("RoamingState", StringComparison.OrdinalIgnoreCase)
                || state.Equals("Settings", StringComparison.OrdinalIgnoreCase)
                || state.Equals("SystemAppData", StringComparison.OrdinalIgnoreCase))
            {
                var saved = Path.Combine(packagesRoot, inside[0], state);
                // A scan may still allow a path below one package's saved-state folder, but only
                // through an allow entry strictly under that folder.
                if (!Relaxed(p, saved, allow))
                    return "A packaged app's saved state or settings: only its "
                         + "LocalCache and TempState folders are caches.";
            }
        }

        return null;
    }

    // --- snapshot held per probe -----------------------------------------

    // One record per probe: the rules are rebuilt whenever the probe's
    // built-in folders or the data root differ from the cached snapshot.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ISystemProbe, Cached> Cache = new();

    private static readonly string[] SnapshotVariables =
    {
        "WINDIR", "SYSTEMROOT",
        "PROGRAMFILES", "PROGRAMFILES(X86)", "PROGRAMW6432",
        "PROGRAMDATA", "LOCALAPPDATA", "APPDATA", "USERPROFILE", "PUBLIC",
        "DOCUMENTS", "PICTURES", "VIDEOS", "MUSIC", "DESKTOP", "DOWNLOADS",
        "ONEDRIVE",
    };

    internal static string Normalise(string path)
    {
        var p = path.Trim().Replace('/', '\\');
        // A bare "C:" is turned into "C:\" first, so GetFullPath yields the root instead of the
        // process's current directory on that drive.
        if (p.Length == 2 && p[1] == ':')
            p += "\\";
        var full = Path.GetFullPath(p);
        // Drive roots keep their trailing backslash ("C:\" stays 3 characters) because "C:" alone
        // means the current directory on that drive. Any longer path loses trailing separators, so
        // "C:\Temp\" and "C:\Temp" compare equal in the checks below.
        return full.Length > 3 ? full.TrimEnd('\\') : full;
    }

    private static bool IsDriveRoot(string p)
        => p.Length <= 3 && p.Length >= 2 && p[1] == ':';

    /// <summary>
    /// The separator check stops "C:\Windows" from matching "C:\WindowsOld". Both arguments are
    /// expected in normalised form, with no trailing backslash except on a drive root.
    /// </summary>
    private static bool IsUnder(string p, string root)
        => root.Length > 0 && p.Length > root.Length
           && p.StartsWith(root, StringComparison.OrdinalIgnoreCase) && p[root.Length] == '\\';

    private static bool IsUnderOrEqual(string p, string root)
        => root.Length > 0
           && (p.Equals(root, StringComparison.OrdinalIgnoreCase) || IsUnder(p, root));

    /// <summary>
    /// True when the scan allows <paramref name="p"/> inside <paramref name="tree"/>:
    /// an allowed lexical path lies under the tree and <paramref name="p"/> lies
    /// at or under it.
    /// </summary>
    private static bool Relaxed(string p, string tree, string[]? allow)
    {
        if (allow is null || allow.Length == 0) return false;
        foreach (var a in allow)
        {
            if (string.IsNullOrWhiteSpace(a)) continue;
            string an;
            // An allow entry that cannot be normalised is skipped rather than failing the whole
            // check, so bad input only ever keeps paths protected.
            try { an = Normalise(a); } catch { continue; }
            // The allowed path must lie strictly below the tree, so an allow entry equal to the
            // tree, or one above it, never lifts the whole tree's protection. Example: with the
            // tree "C:\Windows\Prefetch", allowing "C:\Windows\Prefetch\x" frees only x and what
            // is below it.
            if (IsUnder(an, tree) && IsUnderOrEqual(p, an)) return true;
        }
        return false;
    }

    private static Rules RulesFor(ISystemProbe probe, AppPaths paths)
    {
        // Values are normalised: only a folder that normalises can ever
        // protect something.
        var vars = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in SnapshotVariables)
            vars[v] = Clean(probe.Expand(v));
        // WINDIR falls back to the probe's Windows directory only when expansion gave nothing
        // usable. This value also goes into the cache key.
        vars["WINDIR"] ??= Clean(probe.WindowsDirectory);

        // The key covers every snapshot variable in a fixed order plus the system drive, so any
        // change to a built-in folder forces a rebuild. An unset variable contributes an empty
        // segment, which keeps the positions aligned.
        var key = string.Join("|", SnapshotVariables.Select(v => vars[v] ?? ""))
                  + "|" + probe.SystemDrive;

        // The data root is compared separately from the key. The cached rules are returned only
        // when both still match.
        if (Cache.TryGetValue(probe, out var cached)
            && cached.Snapshot == key && cached.Root == paths.Root)
            return cached.Rules;
        Rules rules = Build(vars, probe);
        Cache.AddOrUpdate(probe, new Cached(key, paths.Root, rules));
        return rules;
    }

    private static string? Clean(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        try { return Normalise(v); } catch { return null; }
    }

    private sealed record Cached(string Snapshot, string Root, Rules Rules);

    private sealed class Rules
    {
        public List<(string Root, string Reason)> Hard { get; } = new();
        public List<(string Prefix, string Reason)> HardFilePrefixes { get; } = new();
        public List<(string Root, string Reason)> Trees { get; } = new();
        public List<(string Root, string Reason)> Exact { get; } = new();

        /// <summary>
        /// Store apps keep their state under this folder. Below it, each
        /// package's folder and its state and settings folders are kept;
        /// its caches may be removed.
        /// </summary>
        public string? PackagesRoot { get; set; }
    }

    private static Rules Build(Dictionary<string, string?> vars, ISystemProbe probe)
    {
        var r = new Rules();

        // The core of Windows and everything CydeLix depends on.
        var windir = vars["WINDIR"] ?? vars["SYSTEMROOT"];
        if (windir is not null)
        {
            Tree(Sub(windir, "WinSxS"), "Inside the Windows component store: only DISM may change it.");
            Tree(Sub(windir, "System32"), "Inside System32: Windows itself lives here and only its own tools change it.");
            Tree(Sub(windir, "SysWOW64"), "Inside SysWOW64: 32-bit Windows components live here.");
            Tree(Sub(windir, "Installer"), "Inside the Windows Installer cache: removing an entry breaks repair and uninstall of that program.");
            Tree(Sub(windir, "servicing"), "Inside the servicing stack: Windows Update needs it.");
            Tree(Sub(windir, "SystemApps"), "Inside SystemApps: the shell and its built-in apps live here.");
            Tree(Sub(windir, "SystemResources"), "Inside SystemResources: Windows' own resource packages live here.");
            Tree(Sub(windir, "Boot"), "Inside the boot files: the machine would not start without them.");
            Tree(Sub(windir, "Fonts"), "Inside the Fonts folder: installed fonts are removed through Settings, not by hand.");
            Tree(Sub(windir, "assembly"), "Inside the .NET global assembly cache: installed programs depend on it.");
            Tree(Sub(windir, "Microsoft.NET"), "Inside the .NET Framework: installed programs depend on it.");
            Tree(Sub(windir, "Prefetch"), "Inside Prefetch: Windows manages it and clearing it only slows the next start.");
            // The driver store and the registry hive folder are hard rules rather than trees, so
            // an allowlist entry can never reach inside them, even though System32 is already a
            // tree.
            NonTree(Sub(windir, "System32\\DriverStore"),
                "Inside the driver store: only pnputil may remove a driver package.");
            NonTree(Sub(windir, "System32\\config"), "Inside the registry hive folder: the system registry lives here.");
        }

        foreach (var v in new[] { "PROGRAMFILES", "PROGRAMFILES(X86)", "PROGRAMW6432" })
        {
            if (vars[v] is { } pf)
            {
                Tree(Sub(pf, "WindowsApps"), "Inside WindowsApps: Store apps are removed through Settings, not by hand.");
                Tree(Sub(pf, "Common Files\\microsoft shared"), "Inside Common Files\\microsoft shared: many programs depend on it.");
            }
        }

        if (vars["PROGRAMDATA"] is { } pd)
        {
            Tree(Sub(pd, "Microsoft\\Windows\\AppRepository"), "Inside the app repository: the Store app database lives here.");
            Tree(Sub(pd, "Package Cache"), "Inside Package Cache: installers keep their repair sources here and removing them breaks uninstall.");
            Tree(Sub(pd, "Microsoft\\Windows Defender\\Platform"),
                "Inside the Windows Defender platform: the antivirus engine lives here.");
            Tree(Sub(pd, "Microsoft\\Windows Defender\\Definition Updates"),
                "Inside the Windows Defender definitions: the antivirus needs them.");
        }

        if (vars["USERPROFILE"] is { } up)
        {
            // The folder itself is never cleaned, but things directly inside it
            // may be.
            Exact(up, "The user profile folder itself is never cleaned.");
            foreach (var f in new[] { "Documents", "Pictures", "Videos", "Music", "Desktop", "Downloads" })
                Exact(Sub(up, f), $"The {f} folder is personal data: only files a vector names inside it are ever touched.");

            Tree(Sub(up, "Saved Games"), "Inside Saved Games: save games are never touched.");
            Tree(Sub(up, "Documents\\My Games"), "Inside Documents\\My Games: save games are never touched.");

            // Path.Combine is used without normalising, which matches p because the profile path
            // was already normalised.
            r.HardFilePrefixes.Add((Path.Combine(up, "NTUSER.DAT"), "The user registry hive (NTUSER.DAT) is never touched."));
            r.HardFilePrefixes.Add((Path.Combine(up, "ntuser.ini"), "The user profile settings file (ntuser.ini) is never touched."));
        }

        // Known folder redirection: redirected personal folders are protected
        // like their default locations.
        foreach (var (key, folder) in new[]
        {
            ("DOCUMENTS", "Documents"), ("PICTURES", "Pictures"), ("VIDEOS", "Videos"),
            ("MUSIC", "Music"), ("DESKTOP", "Desktop"), ("DOWNLOADS", "Downloads"),
        })
        {
            // A null value, meaning the variable is unset or unusable, adds nothing. The same
            // folder may end up listed twice when it matches the default location, which is
            // harmless.
            Exact(vars[key], $"The {folder} folder is personal data: only files a vector names inside it are ever touched.");
            if (key == "DOCUMENTS")
                Tree(Sub(vars[key], "My Games"), "Inside Documents\\My Games: save games are never touched.");
        }

        if (vars["APPDATA"] is { } ad)
        {
            NonTree(Sub(ad, "Microsoft\\Credentials"), "Inside the credential store: saved passwords live here.");
            NonTree(Sub(ad, "Microsoft\\Protect"), "Inside the DPAPI key store: encrypted data becomes unreadable without it.");
            NonTree(Sub(ad, "Microsoft\\Crypto"), "Inside the user certificate key store: certificates and keys live here.");
            NonTree(Sub(ad, "Microsoft\\SystemCertificates"), "Inside the user certificate store.");
        }

        if (vars["LOCALAPPDATA"] is { } lad)
        {
            NonTree(Sub(lad, "Microsoft\\Credentials"), "Inside the credential store: saved passwords live here.");
            r.HardFilePrefixes.Add((Path.Combine(lad, "Microsoft\\Windows\\UsrClass.dat"),
                "The user classes registry hive (UsrClass.dat) is never touched."));
            r.PackagesRoot = Sub(lad, "Packages");
        }

        return r;

        static string? Sub(string? root, string sub) => root is null ? null : Path.Combine(root, sub);

        void Tree(string? root, string reason)
        {
            if (root is not null) r.Trees.Add((root, reason));
        }

        void NonTree(string? root, string reason)
        {
            if (root is not null) r.Hard.Add((root, reason));
        }

        void Exact(string? root, string reason)
        {
            if (root is not null) r.Exact.Add((root, reason));
        }
    }
}
