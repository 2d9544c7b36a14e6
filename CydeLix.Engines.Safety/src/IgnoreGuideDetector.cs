/*
 * Builds the data for an ignore-guide page from three sources: installed programs read from the
 * registry uninstall keys, personal and suggested folders, and a fixed list of file kinds, each
 * with a suggested ignore mode and a reason. Detect runs the program and folder sources separately
 * and wraps their results in a GuideDetection. Apps filters registry rows and classifies each one
 * by name and publisher against an ordered regex table. It then merges rows that share a display
 * name and returns at most MaxApps entries. Folders adds the known folders first and then the
 * suggestion provider's entries, dropping paths that are missing, already protected or already
 * listed. All registry and file-system access goes through the IGuideProbe.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CydeLix.Core;
using CydeLix.Core.Ignore;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Safety;

public static partial class IgnoreGuideDetector
{
    /// <summary>
    /// Apps applies this cap after sorting, so when more programs are found, the ones cut are those
    /// in the categories that sort last.
    /// </summary>
    public const int MaxApps = 300;

    /// <summary>
    /// This is the same path as the first machine-wide key, but Apps reads it with machineWide set
    /// to false, so it yields per-user installs.
    /// </summary>
    private const string UserUninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Both keys are read with machineWide true, before the per-user key; the WOW6432Node key holds
    /// the 32-bit program entries on 64-bit Windows.
    /// </summary>
    private static readonly string[] UninstallKeys =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    ];

    /// <summary>
    /// Apps drops names matching this: updates, hotfixes, runtimes, redistributables, SDKs and
    /// KB-numbered patches. The alternatives in the first anchored group match only at the start of
    /// the name, while the \b alternatives match anywhere in it.
    /// </summary>
    private static readonly Regex SkipName = new(
        @"^(update for|security update|hotfix|microsoft visual c\+\+|microsoft \.net|microsoft asp\.net|microsoft windows desktop runtime|windows (sdk|software development kit|driver package)|microsoft edge webview2|microsoft update health|windows pc health|vs_)|\bredistributable\b|\bKB\d{6,}\b|^microsoft (gameinput|windows sdk)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Compiles each pattern once with the same case-insensitive, culture-invariant options as
    /// SkipName and keeps the rows in the order given.
    /// </summary>
    private static (GuideAppCategory Category, Regex Rx)[] Build(
        params (GuideAppCategory Category, string Pattern)[] rows) =>
        rows.Select(r => (r.Category,
            new Regex(r.Pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant)))
            .ToArray();

    /// <summary>
    /// Order matters because Categorize returns the first category whose pattern matches. The
    /// Productivity row with "adobe acrobat" therefore sits before the broader Creative row with
    /// "adobe", and Security is tested before everything else. The patterns are unanchored, so a
    /// short word such as "opera" or "rider" also matches inside longer words unless it is wrapped
    /// in \b.
    /// </summary>
    private static readonly (GuideAppCategory Category, Regex Rx)[] Table = Build(
        (GuideAppCategory.Security, "malwarebytes|bitdefender|kaspersky|norton|mcafee|\\beset\\b|avast|\\bavg\\b|sophos|webroot|defender|crowdstrike|sentinelone|trend micro|f-secure|avira|panda security|cylance|bitwarden|1password|keepass|lastpass|nordvpn|protonvpn|proton vpn|expressvpn|surfshark|wireguard|openvpn|windscribe"),
        (GuideAppCategory.Game, "steam|epic games|gog galaxy|battle\\.net|blizzard|ubisoft|\\bea app\\b|electronic arts|\\borigin\\b|\\briot\\b|valve|minecraft|xbox|rockstar|bethesda|\\bgames?\\b|playnite|itch\\.io"),
        (GuideAppCategory.Virtualization, "virtualbox|vmware|hyper-v|docker|qemu|parallels|windows subsystem|vagrant|bluestacks|multipass"),
        (GuideAppCategory.Productivity, "adobe acrobat|acrobat reader|microsoft office|microsoft 365|libreoffice|\\bwps office|notion|obsidian|evernote|onenote|foxit|todoist|logseq|openoffice"),
        (GuideAppCategory.Creative, "adobe|photoshop|illustrator|premiere|after effects|lightroom|blender|davinci|affinity|\\bgimp\\b|inkscape|krita|audacity|obs studio|ableton|fl studio|reaper|cubase|figma|maxon|autodesk|corel|capture one|clip studio|paint\\.net|shotcut|kdenlive|handbrake|streamlabs"),
        (GuideAppCategory.Developer, "visual studio|jetbrains|intellij|pycharm|webstorm|rider|android studio|\\bgit\\b|github|node\\.js|python|postman|unity|unreal|eclipse|sublime|notepad\\+\\+|cmake|\\bjava\\b|openjdk|temurin|golang|go programming|\\brust|sql server management|dbeaver|mongodb|postgresql|mysql|insomnia|winscp|putty|wireshark|terraform|\\bcursor\\b|powershell 7|windows terminal|sourcetree"),
        (GuideAppCategory.Cloud, "onedrive|dropbox|google drive|\\bbox (drive|sync)|icloud|\\bmega\\b|pcloud|sync\\.com|nextcloud|syncthing|backblaze|resilio"),
        (GuideAppCategory.Browser, "google chrome|firefox|microsoft edge|\\bbrave\\b|opera|vivaldi|tor browser|\\barc\\b"),
        (GuideAppCategory.Communication, "discord|slack|zoom|microsoft teams|skype|telegram|whatsapp|\\bsignal\\b|thunderbird|outlook|webex|\\belement\\b"),
        (GuideAppCategory.Media, "\\bvlc\\b|spotify|itunes|foobar|mpc-hc|potplayer|plex|kodi|winamp|mediamonkey|jellyfin|apple music|musicbee|mpv"),
        (GuideAppCategory.Utility, "7-zip|winrar|ccleaner|everything|powertoys|treesize|revo uninstaller|nvidia|\\bamd\\b|\\bintel\\b|realtek|logitech|razer|corsair|asus|\\bmsi\\b|samsung|hwinfo|cpu-z|gpu-z|process hacker|autohotkey|rufus|ventoy|sysinternals|wiztree|msi afterburner|icue|armoury|geforce"));

    /// <summary>
    /// Known-folder identifiers that Folders passes to the probe's KnownFolder; Add skips the entry
    /// when the probe returns a null or blank path.
    /// </summary>
    private static readonly Guid Documents = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
    private static readonly Guid Pictures = new("33E28130-4E1E-4676-835A-98395C3BC3BB");
    private static readonly Guid Videos = new("18989B1D-99B5-455B-841C-AB7C74E4DDFC");
    private static readonly Guid Music = new("4BD8D571-6D19-48D3-BE97-422220080E43");
    private static readonly Guid Desktop = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
    private static readonly Guid Downloads = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// Name and publisher are joined with a space, so the publisher alone can decide the category.
    /// Example: name "Acrobat Reader" with publisher "Adobe" gives "Acrobat Reader Adobe", which
    /// the Productivity row matches before the Creative row is tried. A null publisher adds nothing
    /// but the space. The result is Other when no row matches.
    /// </summary>
    public static GuideAppCategory Categorize(string name, string publisher)
    {
        var text = name + " " + publisher;
        foreach (var (category, rx) in Table)
        {
            if (rx.IsMatch(text)) return category;
        }
        return GuideAppCategory.Other;
    }

    /// <summary>
    /// Maps a category to the suggested mode and the reason shown with it. Security, Game,
    /// Creative, Developer, Virtualization and Cloud suggest Protect. Every other category gets a
    /// null mode and only a reason.
    /// </summary>
    private static (IgnoreMode? Mode, string Reason) AppAdvice(GuideAppCategory c) => c switch
    {
        GuideAppCategory.Security => (IgnoreMode.Protect,
            "Security software must keep working. CydeLix will never close, trim or disable it."),
        GuideAppCategory.Game => (IgnoreMode.Protect,
            "Games are large, and closing or trimming one mid-session can lose progress."),
        GuideAppCategory.Creative => (IgnoreMode.Protect,
            "Creative tools hold unsaved work and big caches that are easy to mistake for junk."),
        GuideAppCategory.Developer => (IgnoreMode.Protect,
            "Developer tools keep builds, indexes and local services running that you would not want interrupted."),
        GuideAppCategory.Virtualization => (IgnoreMode.Protect,
            "Virtual machines and containers break when their host program or disks are touched."),
        GuideAppCategory.Cloud => (IgnoreMode.Protect,
            "Cloud sync tools keep files in step across devices, so stopping them or removing their files has side effects."),
        GuideAppCategory.Browser => (null, "Browsers hold open tabs. Leave it alone if you rely on session restore."),
        GuideAppCategory.Communication => (null, "Chat and meeting apps are better left running while you are reachable."),
        GuideAppCategory.Productivity => (null, "Office and notes apps may hold unsaved documents."),
        GuideAppCategory.Media => (null, "Media players and libraries are not junk."),
        GuideAppCategory.Utility => (null, "A utility you installed."),
        _ => (null, "Installed on this PC."),
    };

    // Each source is isolated: one bad hive or profile must not cost the whole page.
    public static GuideDetection Detect(IIgnoreList list, IGuideProbe p)
    {
        // Runs one source and catches any exception, logging it at debug level. Each source builds
        // its whole list before AddRange runs, so a failing source leaves its list empty rather
        // than half-filled.
        void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Log.Debug("An ignore guide source failed: " + e.Message); }
        }

        var apps = new List<GuideApp>();
        var folders = new List<GuideFolder>();
        Safe(() => apps.AddRange(Apps(p)));
        Safe(() => folders.AddRange(Folders(list, p)));

        // The file kinds are a fixed list and are not wrapped in Safe.
        return new GuideDetection(apps, folders, FileKinds(), null);
    }

    /// <summary>
    /// Reads every subkey under the three roots and keeps a row only if it meets all of these: a
    /// trimmed display name of at most 120 characters, no SystemComponent value of 1, no
    /// ParentKeyName, no ReleaseType containing Update or Hotfix, and no SkipName match.
    /// </summary>
    internal static IReadOnlyList<GuideApp> Apps(IGuideProbe p)
    {
        // Keyed by the trimmed display name, case-insensitively, so one program listed under
        // several roots, or with different casing, collapses to one entry.
        var found = new Dictionary<string, GuideApp>(StringComparer.OrdinalIgnoreCase);

        var roots = UninstallKeys.Select(k => (MachineWide: true, k))
            .Append((MachineWide: false, k: UserUninstallKey));

        foreach (var (machineWide, root) in roots)
        {
            foreach (var sub in p.RegistrySubKeys(machineWide, root))
            {
                var path = root + "\\" + sub;
                var name = (p.RegistryValue(machineWide, path, "DisplayName") as string)?.Trim();

                if (string.IsNullOrWhiteSpace(name) || name.Length > 120) continue;
                // Missing or unparsable values read as 0, so only an explicit 1 hides the row.
                if (AsInt(p.RegistryValue(machineWide, path, "SystemComponent")) == 1) continue;
                // Rows that name a parent key are skipped, so only top-level entries appear.
                if (!string.IsNullOrWhiteSpace(p.RegistryValue(machineWide, path, "ParentKeyName") as string)) continue;

                var type = p.RegistryValue(machineWide, path, "ReleaseType") as string ?? "";
                if (type.Contains("Update", StringComparison.OrdinalIgnoreCase) ||
                    type.Contains("Hotfix", StringComparison.OrdinalIgnoreCase)) continue;

                if (SkipName.IsMatch(name)) continue;

                var publisher = (p.RegistryValue(machineWide, path, "Publisher") as string)?.Trim();
                // InstallLocation counts only if CleanFolder accepts it; otherwise the block below
                // tries the folder of the DisplayIcon executable.
                var folder = CleanFolder(p, p.RegistryValue(machineWide, path, "InstallLocation") as string);
                var exe = ExeFromIcon(p.RegistryValue(machineWide, path, "DisplayIcon") as string);

                // The exe's parent directory goes through the same CleanFolder rules, so it can
                // also be rejected and leave the folder null.
                if (exe != null && folder == null)
                {
                    var parent = CleanFolder(p, IgnorePaths.Parent(IgnorePaths.Normalize(exe)));
                    if (parent != null) folder = parent;
                }

                // EstimatedSize is taken as kilobytes: 2048 becomes 2,097,152 bytes, and a zero,
                // negative or missing value leaves the size null.
                var sizeKb = AsLong(p.RegistryValue(machineWide, path, "EstimatedSize"));

                var category = Categorize(name, publisher);
                var advice = AppAdvice(category);

                // The Id comes from hashing the name. Hash lowercases its input, so names that
                // differ only in case share an id, which matches the dictionary's comparer. Only
                // the exe's file name is stored; the full path was needed only for the folder
                // fallback above.
                var app = new GuideApp
                {
                    Id = "app-" + Hash(name),
                    Name = name,
                    Publisher = string.IsNullOrWhiteSpace(publisher) ? null : publisher,
                    Category = category,
                    InstallFolder = folder,
                    Exe = exe == null ? null : Path.GetFileName(exe),
                    SizeBytes = sizeKb > 0 ? sizeKb * 1024 : null,
                    SuggestedMode = advice.Mode,
                    Reason = advice.Reason
                };

                // The first row for a name is stored as is; any later row with the same name is
                // merged into it by Richer.
                if (!found.TryGetValue(name, out var seen))
                {
                    found[name] = app;
                }
                else
                {
                    found[name] = Richer(seen, app);
                }
            }
        }

        // Sorted by category enum order and then by name before the cap, so the result is stable
        // from run to run for the same registry contents.
        return found.Values
            .OrderBy(a => a.Category)
            .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxApps)
            .ToList();
    }

    /// <summary>
    /// Keeps whichever row has the higher Weight, with ties going to a, the row seen first. Its
    /// empty folder, exe, size and publisher are then filled from the other row. Example: a carries
    /// only a publisher (weight 1) and b carries a folder and a size (weight 2), so b is kept and
    /// takes a's publisher.
    /// </summary>
    private static GuideApp Richer(GuideApp a, GuideApp b)
    {
        var (keep, other) = Weight(b) > Weight(a) ? (b, a) : (a, b);
        return keep with
        {
            InstallFolder = keep.InstallFolder ?? other.InstallFolder,
            Exe = keep.Exe ?? other.Exe,
            SizeBytes = keep.SizeBytes ?? other.SizeBytes,
            Publisher = keep.Publisher ?? other.Publisher
        };
    }

    /// <summary>How much a registry row tells about its program: one point per detail it carries.</summary>
    private static int Weight(GuideApp a) =>
        (a.InstallFolder is null ? 0 : 1) + (a.Exe is null ? 0 : 1) + (a.SizeBytes is null ? 0 : 1)
        + (string.IsNullOrWhiteSpace(a.Publisher) ? 0 : 1);

    /// <summary>
    /// Turns a DisplayIcon value into a rooted .exe path, or returns null. A quoted value keeps the
    /// text between the first pair of quotes, so "C:\App\app.exe",1 gives C:\App\app.exe. An
    /// unquoted value loses a trailing numeric icon index, so C:\App\app.exe,0 gives the same path.
    /// </summary>
    internal static string? ExeFromIcon(string? icon)
    {
        if (string.IsNullOrWhiteSpace(icon)) return null;
        var s = Environment.ExpandEnvironmentVariables(icon.Trim());

        if (s.StartsWith('"'))
        {
            var end = s.IndexOf('"', 1);
            // With no closing quote, everything after the opening quote is kept.
            s = end > 0 ? s[1..end] : s[1..];
        }
        else
        {
            var comma = s.LastIndexOf(',');
            // The text is cut only when what follows the last comma parses as an integer,
            // including a negative index, so a comma inside a folder name stays.
            if (comma > 0 && int.TryParse(s[(comma + 1)..].Trim(), out _)) s = s[..comma];
        }

        s = IgnorePaths.Normalize(s);

        // Icons that point to .ico or .dll files, or to relative paths, give null.
        if (!s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !IgnorePaths.IsRooted(s)) return null;

        var file = Path.GetFileName(s);
        // Uninstallers, setup programs and msiexec are rejected, so an entry whose icon points to
        // its own uninstaller gets no exe.
        if (file.StartsWith("unins", StringComparison.OrdinalIgnoreCase) ||
            file.StartsWith("setup", StringComparison.OrdinalIgnoreCase) ||
            file.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)) return null;

        // Executables under the Windows directory are also rejected; this check is skipped when
        // the folder path comes back empty.
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (win.Length > 0 &&
            s.StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase)) return null;

        return s;
    }

    /// <summary>
    /// Accepts a folder only when all of these hold: it is rooted, it is at least six characters
    /// long, and it lies outside the Windows directory. It must also contain two or more
    /// backslashes, not be named Program Files, Program Files (x86) or ProgramData, and exist
    /// according to the probe. For example, an InstallLocation of C:\Apps has one backslash and
    /// yields null.
    /// </summary>
    private static string? CleanFolder(IGuideProbe p, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var path = IgnorePaths.Normalize(Environment.ExpandEnvironmentVariables(raw));

        if (!IgnorePaths.IsRooted(path) || path.Length < 6) return null;

        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (windir.Length > 0 && (string.Equals(path, windir, StringComparison.OrdinalIgnoreCase) ||
                                  path.StartsWith(windir + "\\", StringComparison.OrdinalIgnoreCase))) return null;

        if (path.Count(c => c == '\\') < 2) return null;
        var leaf = IgnorePaths.LeafName(path);
        if (leaf.Equals("Program Files", StringComparison.OrdinalIgnoreCase) ||
            leaf.Equals("Program Files (x86)", StringComparison.OrdinalIgnoreCase) ||
            leaf.Equals("ProgramData", StringComparison.OrdinalIgnoreCase)) return null;

        return p.DirExists(path) ? path : null;
    }

    /// <summary>
    /// Registry values may arrive as int, long or string; anything else, including null, reads as
    /// 0.
    /// </summary>
    private static int AsInt(object? v) => v switch
    {
        int i => i,
        long l => (int)l,
        string s when int.TryParse(s, out var i) => i,
        _ => 0
    };

    private static long AsLong(object? v) => v switch
    {
        int i => i,
        long l => l,
        string s when long.TryParse(s, out var l) => l,
        _ => 0
    };

    /// <summary>
    /// Returns a short stable id: the SHA-1 of the lowercased UTF-8 text, hex-encoded, cut to its
    /// first 10 characters and lowercased.
    /// </summary>
    internal static string Hash(string value)
    {
        var bytes = SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(value.ToLowerInvariant()));
        return Convert.ToHexString(bytes)[..10].ToLowerInvariant();
    }

    /// <summary>
    /// Collects folders in a fixed order: the six known folders, then each suggestion from
    /// IgnoreSuggestionProvider.Build. Add drops a path that is already listed, so a known folder
    /// wins over a suggestion for the same path.
    /// </summary>
    internal static IReadOnlyList<GuideFolder> Folders(IIgnoreList list, IGuideProbe p)
    {
        var found = new List<GuideFolder>();

        static void Add(IGuideProbe p, IIgnoreList list, List<GuideFolder> found,
            string? raw, string label, GuideFolderKind kind, IgnoreMode? mode, string reason)
        {
            // Blank paths, unrooted paths, paths shorter than four characters and paths the probe
            // reports as missing are all skipped.
            if (string.IsNullOrWhiteSpace(raw)) return;

            var path = IgnorePaths.Normalize(Environment.ExpandEnvironmentVariables(raw));
            if (!IgnorePaths.IsRooted(path) || path.Length < 4 || !p.DirExists(path)) return;
            // Folders already protected by the ignore list are left out, so the guide offers only
            // folders it does not yet cover; a path already in found, compared case-insensitively,
            // is skipped as well.
            if (list.IsProtectedPath(path, true)) return;
            if (found.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))) return;

            found.Add(new GuideFolder
            {
                Id = "fd-" + Hash(path),
                Label = label,
                Path = path,
                Kind = kind,
                SuggestedMode = mode,
                Reason = reason
            });
        }

        Add(p, list, found, p.KnownFolder(Documents), "Documents", GuideFolderKind.Documents,
            IgnoreMode.Protect, "Your own documents. Nothing here is junk, so keep every utility away from it.");
        Add(p, list, found, p.KnownFolder(Pictures), "Pictures", GuideFolderKind.Pictures,
            IgnoreMode.Protect, "Your photos are not junk. Protect them so no utility offers to remove or move them.");
        Add(p, list, found, p.KnownFolder(Videos), "Videos", GuideFolderKind.Videos,
            IgnoreMode.Protect, "Your videos are large and irreplaceable. Protect them.");
        Add(p, list, found, p.KnownFolder(Music), "Music", GuideFolderKind.Music,
            IgnoreMode.Protect, "Your music library is not junk. Protect it.");
        Add(p, list, found, p.KnownFolder(Desktop), "Desktop", GuideFolderKind.Desktop,
            IgnoreMode.Protect, "Whatever you keep on the desktop is something you are working with.");
        // Downloads is the only known folder with no suggested mode.
        Add(p, list, found, p.KnownFolder(Downloads), "Downloads", GuideFolderKind.Downloads,
            null, "Often full of old installers, which is why the cleaner looks here. Leave it unprotected unless you keep things you need.");

        // Suggestions that KindOf recognises get Protect. Those that fall to Other get a null mode
        // but keep their own reason text.
        foreach (var s in IgnoreSuggestionProvider.Build(list, p))
        {
            var kind = KindOf(s);
            Add(p, list, found, s.Value, s.Label, kind,
                kind == GuideFolderKind.Other ? null : IgnoreMode.Protect, s.Reason);
        }

        return found;
    }

    /// <summary>
    /// Picks a folder kind from the suggestion's label alone, testing rules in order so the first
    /// match wins. For example, "Steam library" gives Games, a label starting with "WSL" gives Vms,
    /// and a label exactly equal to "Pictures" gives Pictures. Any label that matches no rule gives
    /// Other.
    /// </summary>
    private static GuideFolderKind KindOf(IgnoreSuggestion s)
    {
        var l = s.Label;
        if (l.Contains("Steam", StringComparison.OrdinalIgnoreCase) ||
            l.Contains("Epic", StringComparison.OrdinalIgnoreCase)) return GuideFolderKind.Games;
        if (l.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) ||
            l.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase) ||
            l.Contains("VMware", StringComparison.OrdinalIgnoreCase) ||
            l.StartsWith("WSL", StringComparison.OrdinalIgnoreCase) ||
            l.Contains("Docker", StringComparison.OrdinalIgnoreCase)) return GuideFolderKind.Vms;
        if (l.StartsWith("Code projects", StringComparison.OrdinalIgnoreCase)) return GuideFolderKind.Projects;
        if (l.Contains("OneDrive", StringComparison.OrdinalIgnoreCase)) return GuideFolderKind.Onedrive;
        if (l.Equals("Pictures", StringComparison.OrdinalIgnoreCase)) return GuideFolderKind.Pictures;
        if (l.Equals("Videos", StringComparison.OrdinalIgnoreCase)) return GuideFolderKind.Videos;
        if (l.Equals("Music", StringComparison.OrdinalIgnoreCase)) return GuideFolderKind.Music;
        return GuideFolderKind.Other;
    }

    /// <summary>
    /// Fixed advice per file category string. Image, video, document, code and disk suggest
    /// Protect, while archive and installer get a null mode and only a reason. A new list is built
    /// on each call.
    /// </summary>
    internal static IReadOnlyList<GuideFileKind> FileKinds() =>
    [
        new GuideFileKind
        {
            Category = "image",
            SuggestedMode = IgnoreMode.Protect,
            Reason = "Photos and pictures are rarely junk and cannot be recreated."
        },
        new GuideFileKind
        {
            Category = "video",
            SuggestedMode = IgnoreMode.Protect,
            Reason = "Videos are large and often the only copy."
        },
        new GuideFileKind
        {
            Category = "document",
            SuggestedMode = IgnoreMode.Protect,
            Reason = "Documents are your own work."
        },
        new GuideFileKind
        {
            Category = "code",
            SuggestedMode = IgnoreMode.Protect,
            Reason = "Source files and project folders may hold work that is not saved anywhere else."
        },
        new GuideFileKind
        {
            Category = "disk",
            SuggestedMode = IgnoreMode.Protect,
            Reason = "Disk images and virtual disks (ISO, VHDX, VMDK) are big, and a wrong move can break a virtual machine."
        },
        new GuideFileKind
        {
            Category = "archive",
            SuggestedMode = null,
            Reason = "Zip and similar archives are often leftovers from downloads, so they are usually left unprotected."
        },
        new GuideFileKind
        {
            Category = "installer",
            SuggestedMode = null,
            Reason = "Installers are usually safe to remove once a program is installed, so they are usually left unprotected."
        }
    ];
}
