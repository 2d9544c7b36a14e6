using CydeLix.Engines.Cleaner.Platform;

namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>
/// Decides whether a directory that *looks* like abandoned software is in fact still installed
/// software. Built once per Full run from the Uninstall index, executable markers, and process
/// list, then consulted per-directory — so the orphan sweeps stay cheap even on machines with
/// thousands of folders.
/// </summary>
public sealed class InstallIndex
{
    public InstallIndex(
        IEnumerable<UninstallEntry> entries,
        IEnumerable<string> referencedExecutables,
        IEnumerable<string> runningExecutables)
    {
        // Every entry adds whatever parts it carries; blank locations and paths are skipped, so an
        // entry with only a display name still counts toward name matching.
        foreach (var e in entries)
        {
            if (!string.IsNullOrWhiteSpace(e.InstallLocation))
                AddDir(e.InstallLocation);

            // The exe an uninstaller points at, and the icon, both live inside the install —
            // either one is a strong signal of what owns that folder.
            AddFile(InstallRegistry.ExtractPath(e.UninstallString));
            AddFile(InstallRegistry.ExtractPath(e.DisplayIcon));

            if (!string.IsNullOrWhiteSpace(e.DisplayName))
            {
                _displayNames.Add(e.DisplayName.Trim());
                foreach (var t in Tokens(e.DisplayName))
                    _displayTokens.Add(t);
            }
        }
        foreach (var x in referencedExecutables)
        {
            // Executable markers may be a keep location (My Games), which is a directory not a
            // file — treat a trailing-backslash entry as a folder.
            if (x.EndsWith('\\')) AddDir(x);
            else AddFile(x);
        }

        foreach (var exe in runningExecutables)
            AddFile(exe);
    }
    private readonly List<string> _installDirs = new();
    private readonly List<string> _referencedFiles = new();
    private readonly List<string> _displayNames = new();
    private readonly HashSet<string> _displayTokens = new(StringComparer.OrdinalIgnoreCase);

    private void AddDir(string dir)
    {
        var n = Norm(dir.Trim().Trim('"'));
        // Paths of three characters or fewer, such as a bare "C:", are dropped, because a drive
        // root would otherwise count as holding every folder on it.
        if (n.Length > 3) _installDirs.Add(n);
    }
    private void AddFile(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return;
        var n = Norm(file);
        if (n.Length > 3) _referencedFiles.Add(n);
    }

    /// <summary>
    /// Split a display name into its distinctive words. "Natural Docs" has to become something a
    /// folder named "natural_docs_2.0.1_2371" can be matched against, and "Corel VideoStudio
    /// Pro 2019" needs to match "VideoStudioPro13". Generic words are dropped — a token that
    /// says nothing cannot anchor a match, or a directory called "Common" would be protected.
    /// </summary>
    public static IEnumerable<string> Tokens(string name)
    {
        foreach (var raw in name.Split(TokenSplit, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = raw.Trim();
            // Words under five characters are dropped, so "Docs" alone never anchors a match while
            // "Natural" does.
            if (t.Length < 5) continue;
            if (StopTokens.Contains(t)) continue;
            // Pure version numbers and single letters aren't identifying.
            var letters = 0;
            foreach (var c in t) if (char.IsLetter(c)) letters++;
            // Requiring four letters drops version strings such as "2.0.1" or "v12.5".
            if (letters < 4) continue;
            yield return t;
        }
    }

    // Token matching trades precision for the recall that orphan detection needs, so these
    // are the words too common to identify anything.
    private static readonly HashSet<string> StopTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "windows", "microsoft", "program", "programs", "files", "software", "tools", "common",
        "setup", "install", "installer", "update", "updates", "launcher", "client", "games",
        "game", "apps", "application", "applications", "system", "service", "services",
        "corporation", "technologies", "studio", "studios", "suite", "edition", "version",
        "win64", "win32", "64-bit", "32-bit", "portable", "runtime", "framework", "package",
        "driver", "drivers",
    };

    private static readonly char[] TokenSplit = [' ', '-', '_', '.', '(', ')', '[', ']', ','];

    private static string Norm(string p)
    {
        // An expansion failure keeps the raw path rather than losing the entry.
        try { p = Environment.ExpandEnvironmentVariables(p); } catch { };
        // Slashes are unified and trailing backslashes removed, so "C:\App\" and "C:/App" compare
        // equal.
        return p.Replace('/', '\\').TrimEnd('\\');
    }

    /// <summary>
    /// True when this directory is part of something that is still installed. Checked in order
    /// of how directly an Uninstall entry claims it — "the uninstaller points inside this
    /// folder" is a stronger statement than "something mentioned this name somewhere".
    /// </summary>
    public bool IsReferenced(string dirPath, out string? by)
    {
        by = null;
        var d = Norm(dirPath);
        // The trailing backslash keeps "C:\App" from matching "C:\Apple".
        var prefix = d + "\\";

        foreach (var loc in _installDirs)
        {
            // A match holds both ways: the folder is the install, lies inside it, or contains it.
            if (string.Equals(loc, d, StringComparison.OrdinalIgnoreCase)
                || loc.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || d.StartsWith(loc + "\\", StringComparison.OrdinalIgnoreCase))
            {
                by = "install location";
                return true;
            }
        }

        foreach (var f in _referencedFiles)
        {
            if (f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                by = "referenced program file";
                return true;
            }
        }

        // Vendor directories under Program Files (Valve, Bethesda, Mozilla…) hold several
        // products at once and, in the common case, no writable state of their own — so the
        // state-directory path never reaches them. Matching the leaf name against what is
        // installed is what keeps a whole vendor folder from being recommended for removal.
        // Only reached when the folder has no programs of its own, so it cannot hide one.
        var leaf = Path.GetFileName(d);
        // The leaf must be at least three characters and the display name at least four before
        // either substring test is tried, so very short names cannot match nearly everything.
        if (leaf.Length >= 3)
        {
            foreach (var dn in _displayNames)
            {
                if (dn.Contains(leaf, StringComparison.OrdinalIgnoreCase)
                    || (dn.Length >= 4 && leaf.Contains(dn, StringComparison.OrdinalIgnoreCase)))
                {
                    by = "installed program '" + dn + "'";
                    return true;
                }
            }

            // Token matching, because real folders almost never carry the display name whole —
            // Corel Draw Graphics Suite installs into "Corel\Corel DESIGNER 15\Tutorials\
            // Corel_DRAW_v12_Tutorial", which shares no substring with anything it installed.
            foreach (var token in Tokens(leaf))
            {
                // A single shared distinctive word is enough, which trades precision for recall.
                if (_displayTokens.Contains(token))
                {
                    by = "an installed program named after '" + token + "'";
                    return true;
                }
            }
        }

        return false;
    }
}
