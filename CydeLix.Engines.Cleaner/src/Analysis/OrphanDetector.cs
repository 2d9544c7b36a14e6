using CydeLix.Engines.Cleaner.Platform;

namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>
/// The heuristics that decide whether a leftover folder or uninstall entry is an orphan.
/// <para>
/// Kept apart from the orphan scanner itself, which walks directories. The rules can
/// then be tested with a handful of strings instead of a mocked filesystem. A verdict
/// always carries the reason the user will see.
/// </para>
/// </summary>
public static class OrphanDetector
{
    /// <summary>
    /// Whether a candidate folder is an orphan: nothing anywhere refers to it, and its newest
    /// file is older than <paramref name="minAgeDays"/>. <paramref name="nowUtc"/> and
    /// <paramref name="minAgeDays"/> are parameters rather than read off the clock so the
    /// rule stays testable.
    /// </summary>
    public static Verdict EvaluateFolder(in Candidate c, InstallIndex index,
                                         DateTime nowUtc, double minAgeDays)
    {
        // The name list is checked before the reference index, so a listed vendor or platform
        // folder is kept even when nothing refers to it. Matching is by folder name alone,
        // case-insensitive, at any depth.
        if (NeverOrphan.Contains(c.Name))
        {
            return new Verdict(false, "platform or vendor folder");
        }

        // References are checked before contents, so an empty folder that an install still refers
        // to is kept.
        if (index.IsReferenced(c.Path, out var by))
        {
            return new Verdict(false, "referenced by " + by);
        }

        // An empty folder skips the age checks entirely, whatever its timestamps.
        if (c.Files == 0)
        {
            return new Verdict(true, "Empty folder · no installed program refers to it");
        }

        var min = TimeSpan.FromDays(minAgeDays);

        // When program files exist, only their age counts: old executables make the folder an
        // orphan even if a data file inside changed yesterday.
        if (c.NewestExecutableUtc is { } exe)
        {
            var age = nowUtc - exe;
            // Strictly younger keeps the folder. With minAgeDays 30, an executable changed 29 days
            // ago is kept and one changed 30 days ago is not. A timestamp in the future gives a
            // negative age and also keeps it.
            if (age < min)
            {
                return new Verdict(false, "a program file changed " + ConfidenceScorer.AgeText(age) + " ago");
            }

            return new Verdict(true, $"No uninstall entry, service, startup item or " +
                               $"running program refers to it · newest program file " +
                               $"{ConfidenceScorer.AgeText(age)} old");
        }

        // no program files at all: only data and config. The newest file has to be
        // older than the same threshold.
        if (c.NewestFileUtc is { } any)
        {
            var age = nowUtc - any;
            if (age < min)
            {
                return new Verdict(false, "a file changed " + ConfidenceScorer.AgeText(age) + " ago");
            }

            return new Verdict(true, $"No program files inside and nothing refers to it · " +
                               $"last change {ConfidenceScorer.AgeText(age)} ago");
        }

        // Files but no timestamps: nothing to measure age by, so the folder counts as an orphan
        // without an age check.
        return new Verdict(true, "No program files inside and nothing refers to it");
    }

    /// <summary>
    /// <para>
    /// An uninstall entry is an orphan when it is no system component, no Windows Installer
    /// package, and every location it names is missing.
    /// </para>
    /// <para>
    /// The existence checks go through delegates rather than <c>File.Exists</c> so the rule
    /// can be tested without a disk. The caller wraps the real IO.
    /// </para>
    /// </summary>
    public static Verdict EvaluateUninstallEntry(UninstallEntry e,
        Func<string, bool> fileExists, Func<string, bool> directoryExists)
    {
        if (e.IsSystemComponent)
        {
            return new Verdict(false, "system component");
        }

        if (e.IsWindowsInstaller)
        {
            return new Verdict(false, "Windows Installer package");
        }

        // A nameless entry identifies nothing to clean for.
        if (string.IsNullOrWhiteSpace(e.DisplayName))
        {
            return new Verdict(false, "no display name");
        }

        // every location the entry claims the program still lives at
        var locations = new List<(string Path, bool Present)>();

        if (!string.IsNullOrWhiteSpace(e.InstallLocation))
        {
            // Quotes, surrounding spaces and trailing backslashes are removed before the checks. A
            // drive root such as "C:\" trims to "C:" and fails the length test, as does any name
            // without a backslash.
            var dir = Environment.ExpandEnvironmentVariables(e.InstallLocation.Trim().Trim('"')).TrimEnd('\\');
            if (dir.Length > 3 && dir.Contains('\\'))
            {
                // Either a folder or a file at that location counts as present.
                locations.Add((dir, directoryExists(dir) || fileExists(dir)));
            }
        }

        var sub = InstallRegistry.ExtractPath(e.UninstallString);
        if (sub is not null)
        {
            locations.Add((sub, fileExists(sub)));
        }
        else if (!string.IsNullOrWhiteSpace(e.UninstallString) &&
                 e.UninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            return new Verdict(false, "Windows Installer package");
        }

        var icon = InstallRegistry.ExtractPath(e.DisplayIcon);
        if (icon is not null)
        {
            locations.Add((icon, fileExists(icon)));
        }

        // Without a single location to test, missing files cannot be shown, so the entry is kept.
        if (locations.Count == 0)
        {
            return new Verdict(false, "nothing to verify");
        }

        // One surviving location is enough to keep the entry; an orphan needs every location
        // missing.
        if (locations.Any(l => l.Present))
        {
            return new Verdict(false, "program files still present");
        }

        // The message names only the first location, which is the install location whenever that
        // one was added.
        var where = locations[0].Path;
        return new Verdict(true, $"Uninstall entry for '{e.DisplayName.Trim()}' points at a missing location ({where})");
    }

    /// <summary>Whether something is an orphan, and the reason shown to the user.</summary>
    public readonly record struct Verdict(bool IsOrphan, string Reason);

    /// <summary>
    /// One directory in the orphan pass: path, name, timestamps, size.
    /// Everything needed to decide above, while the scanner handles the actual disk enumeration.
    /// </summary>
    public readonly record struct Candidate(
        string Path,
        string Name,
        DateTime? NewestExecutableUtc,
        DateTime? NewestFileUtc,
        long Files,
        long Bytes);

    /// <summary>
    /// Vendor folders, OS platform components, and generic directories that can never actually be orphans.
    /// </summary>
    public static readonly HashSet<string> NeverOrphan = new(StringComparer.OrdinalIgnoreCase)
    {
        // Windows platform & runtime components
        "Common Files", "WindowsApps", "ModifiableWindowsApps", "Windows Defender",
        "Windows Defender Advanced Threat Protection", "Windows Mail",
        "Windows Media Player", "Windows NT", "Windows Photo Viewer", "Windows Security",
        "Windows Sidebar", "Windows Multimedia Platform", "Windows Portable Devices",
        "Internet Explorer", "Microsoft", "Microsoft Office", "Microsoft Update Health Tools",
        "MSBuild", "dotnet", "Reference Assemblies", "Windows Kits", "WindowsPowerShell",
        "PowerShell", "Uninstall Information", "Application Verifier", "Hyper-V",
        "PackageManagement", "RUXIM",

        // Hardware & driver vendors
        "NVIDIA Corporation", "AMD", "Intel", "Realtek", "Synaptics", "ELAN",
        "Dell", "HP", "Lenovo", "ASUS", "Acer", "MSI",

        // Major core vendors & tools
        "Google", "Mozilla Firefox", "Microsoft Visual Studio", "Microsoft SQL Server",
        "Microsoft SDKs", "IIS", "Java", "Oracle", "Python", "Common", "Programs", "desktop.ini",

        // Generic/System components
        "Git", "nodejs", "7-Zip", "Steam", "Epic Games", "Xbox Games", "WindowsApps", "Docker", "Bonjour", "CydeLix"
    };
}
