using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CydeLix.Core.Logging;
using Microsoft.Win32;

namespace CydeLix.Core.Ignore;

/// <summary>
/// Finds the folders a blanket cleaner would otherwise chew through: installed games, Docker, Hyper-V,
/// WSL and virtual machines, code projects, and whatever syncs through OneDrive.
/// </summary>
/// <remarks>
/// Every source is probed in its own try/catch. A registry or a drive that cannot be read simply
/// contributes nothing, because losing one suggestion is better than losing the whole screen.
/// Suggestions that already exist, and anything protected, are skipped so the list never needs cleaning up.
/// </remarks>
public static class IgnoreSuggestionProvider
{
    /// <summary>
    /// Build keeps the first fourteen suggestions in source order, so games and virtual machines
    /// win over media when the list is long.
    /// </summary>
    private const int MaxSuggestions = 14;

    /// <summary>
    /// Mirrors the local Add function so each source can be handed it. The default mode must match
    /// Add's default.
    /// </summary>
    private delegate void AddFn(string path, string label, string reason, IgnoreMode mode = IgnoreMode.Protect);

    /// <summary>Builds the worthwhile suggestions for this machine.</summary>
    public static IReadOnlyList<IgnoreSuggestion> Build(IIgnoreList list) =>
        Build(list, new MachineProbe());

    /// <summary>Same, with the machine abstracted away so it can be tested on any computer.</summary>
    public static IReadOnlyList<IgnoreSuggestion> Build(IIgnoreList list, ISuggestionProbe p)
    {
        var found = new List<IgnoreSuggestion>();

        // Each source runs alone. An exception from one is logged and dropped, and the sources
        // after it still run.
        void Safe(Action source)
        {
            try
            {
                source();
            }
            catch (Exception ex)
            {
                Log.Debug("A suggestion source failed: " + ex.Message);
            }
        }

        void Add(string path, string label, string reason, IgnoreMode mode = IgnoreMode.Protect)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Environment variables are expanded before normalising, so registry values like
            // %USERPROFILE%\x compare equal to literal paths.
            var norm = IgnorePaths.Normalize(Environment.ExpandEnvironmentVariables(path));
            // Relative paths and anything of three characters or fewer, such as a bare drive root
            // like "C:\", are rejected, so a whole drive is never suggested.
            if (!IgnorePaths.IsRooted(norm) || norm.Length < 4) return;
            if (!p.DirExists(norm)) return;
            // The true argument makes a protected parent count as covering this path, so nothing
            // already covered is offered again.
            if (list.IsProtectedPath(norm, true)) return; // already covered, including a covering parent
            // If a broader folder is already suggested, keep the broader one.
            foreach (var kept in found)
                if ((string.Equals(kept.Value, norm, StringComparison.OrdinalIgnoreCase) ||
                     norm.StartsWith(kept.Value + "\\", StringComparison.OrdinalIgnoreCase))) return;

            // A broader folder replaces narrower ones found earlier. For example, adding D:\dev
            // removes D:\dev\app. The appended backslash stops D:\dev from swallowing D:\devtools.
            found.RemoveAll(f => f.Value.StartsWith(norm + "\\", StringComparison.OrdinalIgnoreCase));
            found.Add(new IgnoreSuggestion
            {
                Id = IdFor(norm),
                Kind = IgnoreKind.Path,
                Value = norm,
                Label = label,
                Reason = reason,
                Mode = mode,
            });
        }

        Safe(() => Games(p, Add));
        Safe(() => VirtualMachines(p, Add));
        Safe(() => DeveloperRoots(p, Add));
        Safe(() => OneDrive(p, Add));
        Safe(() => Media(p, Add));

        // The limit is applied after deduplication, so dropped children never take up slots.
        return found.Take(MaxSuggestions).ToList();
    }

    /// <summary>
    /// The ID comes from the lower-cased path, so the same folder gets the same ID across runs and
    /// letter case. Only the first ten hex characters of the SHA-1 hash are kept.
    /// </summary>
    private static string IdFor(string value) =>
        "sg-" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(value.ToLowerInvariant())))[..10].ToLowerInvariant();

    private static void Games(ISuggestionProbe p, AddFn add)
    {
        var steamRoots = new List<string>();
        // The value is read from the current user's hive (false). The Program Files (x86) default
        // is also tried because the registry value may be absent.
        var pathValue = p.RegistryString(false, @"Software\Valve\Steam", "SteamPath");
        if (!string.IsNullOrWhiteSpace(pathValue)) steamRoots.Add(IgnorePaths.Normalize(pathValue));
        var pf86 = p.Env("ProgramFiles(x86)");
        if (pf86 is not null) steamRoots.Add(Path.Combine(pf86, "Steam"));

        var libraries = new List<string>();
        // Each root counts as a library itself, and its libraryfolders.vdf adds any further
        // libraries.
        foreach (var root in steamRoots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            libraries.Add(root);
            var vdf = p.ReadText(Path.Combine(root, "steamapps", "libraryfolders.vdf"));
            if (vdf is not null) libraries.AddRange(ParseSteamLibraries(vdf));
        }

        // Paths from the vdf and the registry are normalised before deduplicating, so the same
        // library written two ways yields one suggestion.
        foreach (var lib in libraries.Select(IgnorePaths.Normalize).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var steamapps = lib + @"\steamapps";
            add(steamapps, $"Steam library on {Drive(lib)}",
                "Installed Steam games. They are large, Steam can verify and repair them, and no cleaner should touch them.",
                IgnoreMode.Protect);
        }

        // Epic keeps each install's location in a small .item manifest.
        var programData = p.Env("ProgramData");
        if (programData is not null)
        {
            var manifests = Path.Combine(programData, "Epic", "EpicGamesLauncher", "Data", "Manifests");
            var epicRoots = new List<string>();
            // At most 200 manifests are read.
            foreach (var file in p.Files(manifests, "*.item", 200))
            {
                var text = p.ReadText(file);
                if (text is null) continue;
                var location = ParseEpicInstallLocation(text);
                if (location is null) continue;
                var norm = IgnorePaths.Normalize(location);
                // The install folder sits inside an "Epic Games" folder; that is the useful part to protect.
                var parent = IgnorePaths.Parent(norm);
                // The parent must be longer than three characters, so a game installed directly
                // under a drive root protects its own folder and not the drive.
                epicRoots.Add(parent is not null && parent.Length > 3 ? parent : norm);
            }
            foreach (var root in epicRoots.Distinct(StringComparer.OrdinalIgnoreCase))
                add(root, $"Epic Games library ({IgnorePaths.LeafName(root)})",
                    "Installed Epic Games titles. They are large and the launcher can verify them, so keep cleaners away from them.",
                    IgnoreMode.Protect);
        }
    }

    /// <summary>
    /// Pulls every library path out of Steam's libraryfolders.vdf, which is plain "path" "X" pairs
    /// with doubled backslashes inside the quotes.
    /// </summary>
    public static IReadOnlyList<string> ParseSteamLibraries(string vdf)
    {
        var found = new List<string>();
        // The capture allows escaped characters, so a quoted backslash or quote does not end the
        // path early. Doubled backslashes are then collapsed to single ones.
        foreach (Match m in Regex.Matches(vdf, "\"path\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase))
            found.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
        return found;
    }

    /// <summary>Reads InstallLocation from an Epic .item manifest, or null if it is not there.</summary>
    public static string? ParseEpicInstallLocation(string json)
    {
        // Any malformed manifest gives null rather than an exception, and the caller skips it.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            return doc.RootElement.TryGetProperty("InstallLocation", out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void VirtualMachines(ISuggestionProbe p, AddFn add)
    {
        // Read from the machine hive (true). A missing value arrives as null or blank and Add
        // ignores it.
        add(p.RegistryString(true, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Virtualization", "DefaultVirtualHardDiskPath"),
            "Hyper-V virtual disks",
            "Virtual disks are huge and one wrong move can break a virtual machine, so keep every utility away from them.",
            IgnoreMode.Protect);

        var programData = p.Env("ProgramData");
        if (programData is not null)
            add(Path.Combine(programData, "Microsoft", "Windows", "Virtual Hard Disks"), "Hyper-V virtual disks",
                "Virtual disks are huge and one wrong move can break a virtual machine, so keep every utility away from them.", IgnoreMode.Protect);

        var publicDocs = p.Env("PUBLIC");
        if (publicDocs is not null)
            add(Path.Combine(publicDocs, "Documents", "Hyper-V", "Virtual hard disks"), "Hyper-V virtual disks",
                "Virtual disks are huge and one wrong move can break a virtual machine, so keep every utility away from them.", IgnoreMode.Protect);

        var home = p.Env("USERPROFILE");
        if (home is not null)
        {
            add(Path.Combine(home, "VirtualBox VMs"), "VirtualBox machines",
                "Virtual disks are huge and one wrong move can break a virtual machine, so keep every utility away from them.", IgnoreMode.Protect);
            add(Path.Combine(home, "Documents", "Virtual Machines"), "VMware machines",
                "Virtual disks are huge and one wrong move can break a virtual machine, so keep every utility away from them.", IgnoreMode.Protect);
        }

        // Each WSL distribution is registered under Lxss with the folder it lives in as BasePath.
        foreach (var sub in p.RegistrySubKeys(false, @"Software\Microsoft\Windows\CurrentVersion\Lxss"))
        {
            // The key path is rebuilt per distribution because each one's values sit under its own
            // subkey.
            var defaultKey = $@"Software\Microsoft\Windows\CurrentVersion\Lxss\{sub}";
            var basePath = p.RegistryString(false, defaultKey, "BasePath");
            if (string.IsNullOrWhiteSpace(basePath)) continue;
            // The fallback label is used when the distribution name is absent.
            var distro = p.RegistryString(false, defaultKey, "DistributionName") ?? "Linux";
            add(basePath, $"WSL: {distro}",
                "A Windows Subsystem for Linux distribution keeps your Linux files in one virtual disk. Deleting or moving it would erase that system.",
                IgnoreMode.Protect);
        }

        // Docker keeps its images and containers here, and a junk cleaner gets them badly wrong.
        var local = p.Env("LOCALAPPDATA");
        if (local is not null)
            add(Path.Combine(local, "Docker"), "Docker Desktop data",
                "Docker keeps its images and containers here. Cleaning it from outside Docker can corrupt them.", IgnoreMode.Protect);
        // This reuses the ProgramData value read earlier in this method.
        if (programData is not null)
            add(Path.Combine(programData, "DockerDesktop"), "Docker Desktop data",
                "Docker keeps its images and containers here. Cleaning it from outside Docker can corrupt them.", IgnoreMode.Protect);
    }

    private static void DeveloperRoots(ISuggestionProbe p, AddFn add)
    {
        var home = p.Env("USERPROFILE");
        var roots = new List<string>();
        if (home is not null)
            foreach (var sub in new[] { @"source\repos", "Projects", "dev", "code", "src", "repos", "git",
                                         @"Documents\GitHub", @"Documents\Projects", @"Documents\Visual Studio 2022\Projects" })
                roots.Add(Path.Combine(home, sub));

        // Common folders at a drive's root: only suggest ones that actually hold a Git project.
        foreach (var drive in new[] { "C", "D", "E" })
            foreach (var sub in new[] { "dev", "src", "Projects", "repos", "code", "git" })
                roots.Add($@"{drive}:\{sub}");

        // Candidates are deduplicated ignoring case, because a profile folder and a drive-root
        // folder can coincide.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!p.DirExists(root)) continue;
            // Only immediate subfolders are checked, up to 60 of them. A folder counts as a
            // project only if it directly contains .git.
            var projects = p.Directories(root, 60).Count(d => p.DirExists(Path.Combine(d, ".git")));
            if (projects == 0) continue;
            add(root, $"Code projects in {IgnorePaths.LeafName(IgnorePaths.Normalize(root))}",
                projects == 1
                    ? "A Git project lives here. Build folders and unsaved work are easy to mistake for junk, so protect it."
                    : $"{projects} Git projects live here. Build folders and unsaved work are easy to mistake for junk, so protect them.",
                IgnoreMode.Protect);
        }
    }

    private static void OneDrive(ISuggestionProbe p, AddFn add)
    {
        // Personal and work accounts each set their own variable. Add drops unset ones, and the
        // broader-folder rule merges any that point to the same place.
        foreach (var variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            add(p.Env(variable), "OneDrive folder",
                "Files here sync to the cloud, so removing or moving them also changes them on your other devices.", IgnoreMode.Protect);
    }

    /// <summary>
    /// Your own Pictures, Videos and Music libraries, wherever Windows reports them to be.
    /// </summary>
    /// <remarks>
    /// A folder is only suggested if it really holds something, so an empty Music folder never shows up.
    /// </remarks>
    private static void Media(ISuggestionProbe p, AddFn add)
    {
        void Folder(Environment.SpecialFolder folder, string label, string what)
        {
            string path;
            // Any failure to resolve a special folder skips that folder rather than failing the
            // whole media source.
            try { path = Environment.GetFolderPath(folder); }
            catch { return; }
            // HasContent filters out empty libraries.
            if (string.IsNullOrWhiteSpace(path) || !p.DirExists(path) || !p.HasContent(path)) return;
            add(path, label,
                $"{what} are not junk. Protect this library so no utility offers to remove or move them, and it still shows on your space maps.",
                IgnoreMode.Protect);
        }

        Folder(Environment.SpecialFolder.MyPictures, "Pictures", "Your photos");
        Folder(Environment.SpecialFolder.MyVideos, "Videos", "Your videos");
        Folder(Environment.SpecialFolder.MyMusic, "Music", "Your songs");
    }

    /// <summary>
    /// Gives the drive letter with its colon, for example "D:" from D:\SteamLibrary. Any path
    /// without a drive letter is returned whole.
    /// </summary>
    private static string Drive(string path) => path.Length >= 2 && path[1] == ':' ? path[..2] : path;
}

/// <summary>
/// Finds and opens the ignore list kept in another account's profile.
/// </summary>
/// <remarks>
/// An elevated session may act for an account other than its own, so the list is located through that
/// account's profile folder as registered on the machine rather than through the current environment.
/// </remarks>
public static class LaunchingUserIgnore
{
    /// <summary>The list kept inside a profile folder.</summary>
    public static string FileUnder(string profileDir) =>
        Path.Combine(profileDir, "AppData", "Local", "CydeLix", "ignore.json");

    /// <summary>Where an account's profile lives, read from the machine's profile registry.</summary>
    public static string? ProfileOf(string sid)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid);
            var path = key?.GetValue("ProfileImagePath") as string;
            // A value that is not a string, such as a missing value or one of another registry
            // type, also yields null.
            if (path is null || string.IsNullOrWhiteSpace(path)) return null;
            // The registry stores ProfileImagePath as REG_EXPAND_SZ, so @"%SystemDrive%\Users\x" is possible.
            return Environment.ExpandEnvironmentVariables(path);
        }
        catch (Exception ex)
        {
            // Any registry failure, such as denied access or a malformed SID, gives null, and Open
            // handles that case.
            Log.Debug($"Profile of {sid} unreadable: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Opens the ignore list of the given account, kept in that account's profile folder.
    /// </summary>
    /// <remarks>
    /// When the profile folder cannot be resolved the answer is an empty list with <b>protect</b> on, never
    /// a guess.
    /// </remarks>
    public static IgnoreList Open(string sid)
    {
        var profile = ProfileOf(sid);
        if (profile is null)
        {
            Log.Warn($"The ignore list of {sid} could not be found, so none is enforced in this elevated session.");
            // With no file path, the list starts empty and is not tied to any file.
            return new IgnoreList(null, null, true);
        }
        return new IgnoreList(FileUnder(profile), null, true);
    }
}
