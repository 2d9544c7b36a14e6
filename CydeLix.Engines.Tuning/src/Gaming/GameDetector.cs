/*
 * Finds installed games by reading each launcher's registry entries, manifests and folders, and by
 * querying installed store packages through PowerShell. DetectAsync runs the launcher scans in one
 * background task while the package query runs alongside it. It then merges records that point at
 * the same folder, measures folders whose size is still unknown, and sorts the result by last
 * played time. The sorted list is cached for five minutes and folder sizes for thirty, and a
 * semaphore lets only one detection run at a time. Each source fails on its own: its errors are
 * logged or swallowed, and that source simply contributes fewer games.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CydeLix.Core.Logging;
using CydeLix.Engines.Tuning.Common;
using Microsoft.Win32;

namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>
/// Scans every common launcher on the machine for installed games.
/// </summary>
public sealed class GameDetector
{
    /// <summary>
    /// Runs the PowerShell package query; it can be replaced in the constructor so the query can be
    /// faked.
    /// </summary>
    private readonly IProcessRunner _runner;
    /// <summary>
    /// How long a finished list from DetectAsync is returned as is before a fresh scan is run.
    /// </summary>
    private static readonly TimeSpan DetectionTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SizeTtl = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Cached result of the last completed scan and the UTC time it was stored; null means there is
    /// no cached result.
    /// </summary>
    private IReadOnlyList<DetectedGame>? _last; private DateTime _lastUtc;
    /// <summary>
    /// Measured folder sizes keyed by path, ignoring case, holding up to 512 entries for thirty
    /// minutes each. Invalidate does not touch this cache, so a rescan soon after still reuses
    /// earlier measurements.
    /// </summary>
    private readonly LruCache<string, long> _sizes = new(512, SizeTtl, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Allows one scan at a time, so concurrent callers wait and then pick up the cached result
    /// instead of scanning twice.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Microsoft Store package name prefixes that identify an Xbox Game Pass title.</summary>
    private static readonly Regex XboxFamilyPattern = new(
        @"^(Microsoft\.(Minecraft|Halo|SeaOfThieves|Forza|GearsOfWar|Gears5|AgeOfEmpires|FlightSimulator|StateOfDecay|OriAnd|Grounded|Psychonauts|MicrosoftFlightSimulator|KillerInstinct|ReCore|QuantumBreak|SunsetOverdrive|FableFortune|CrackdownIII|Bleeding|HiFiRush|Starfield|Redfall|Pentiment|AsDusk|Hellblade)|BethesdaSoftworks\.|MojangStudios\.|343Industries\.|Turn10\.|PlaygroundGames\.|Rare\.|ObsidianEntertainment\.|inXile|NinjaTheory|CompulsionGames|TheCoalition|DoubleFine|UndeadLabs|Activision|InfinityWard|TreyarchCorporation|Blizzard|XboxGameStudios)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Executable names that are installers or helpers rather than the game itself.</summary>
    private static readonly string[] ExeSkip =
    {
        "unins", "setup", "crash", "vc_redist", "vcredist", "dxsetup", "dotnet", "redist", "launcher_installer",
        "report", "update", "cleanup", "easyanticheat", "eac", "battleye", "installer", "handler"
    };

    public GameDetector(IProcessRunner? runner = null) { _runner = runner ?? ProcessRunner.Instance; }

    public async Task<IReadOnlyList<DetectedGame>> DetectAsync(CancellationToken ct)
    {
        // Fast path without the gate: a list younger than five minutes is returned straight away.
        if (_last != null && DateTime.UtcNow - _lastUtc < DetectionTtl) return _last;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after acquiring the gate, because a caller that was waiting here may
            // find that the scan it waited on has just filled the cache.
            if (_last != null && DateTime.UtcNow - _lastUtc < DetectionTtl) return _last;
            var found = new List<DetectedGame>();

            // Appends under a lock on the list, because records arrive both from the background
            // scan task and from this method after the await.
            void add(IEnumerable<DetectedGame> games) { lock (found) found.AddRange(games); }

            // The launcher scans run one after another on a single thread-pool task. Each runs
            // inside Safe, so one launcher throwing only loses that launcher's games. Because
            // AddRange enumerates the lazy Steam and Epic iterators inside Safe, errors raised
            // during enumeration are caught as well.
            var scan = Task.Run(() =>
            {
                Safe("Steam",          () => add(DetectSteam(ct)));
                Safe("Epic",           () => add(DetectEpic(ct)));
                Safe("GOG",            () => add(DetectGog()));
                Safe("Battle.net",     () => add(DetectUninstallByPublisher(GameLauncher.Battlenet, new[] { "Blizzard" }, new[] { "Battle.net" })));
                Safe("Ubisoft",        () => add(DetectUbisoft()));
                Safe("EA",             () => add(DetectUninstallByPublisher(GameLauncher.Ea, new[] { "Electronic Arts" }, new[] { "EA app", "EA Desktop", "Origin", "EA Background Service" })));
                Safe("Xbox (folders)", () => add(DetectXboxFolders(ct)));
            }, ct);
            // Started before the await so the PowerShell query overlaps the launcher scans instead
            // of following them.
            var appx = DetectXboxAppxAsync(ct);

            await Task.WhenAll(scan, appx).ConfigureAwait(false);
            // Package records are appended after all folder and registry records, so when Merge
            // sees two records for the same path, the record found first is the one kept as the
            // base.
            add(appx.Result);

            var merged = Merge(found);
            await FillSizesAsync(merged, ct).ConfigureAwait(false);

            // Most recently played first. Games with no play time sort as DateTime.MinValue and
            // land at the end, and ties are ordered by name ignoring case.
            var ordered = merged.OrderByDescending(g => g.LastPlayedUtc ?? DateTime.MinValue)
                                .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // The cache is only written after a full successful pass; a cancelled or failed scan
            // leaves the previous value in place.
            _last = ordered; _lastUtc = DateTime.UtcNow;
            return ordered;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Forces the next DetectAsync to rescan, while keeping the cached folder sizes.
    /// </summary>
    public void Invalidate() => _last = null;

    /// <summary>
    /// Rethrows cancellation so a cancelled token still ends the whole scan. Any other exception is
    /// logged with the source name and swallowed.
    /// </summary>
    private static void Safe(string what, Action a)
    {
        try { a(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Log.Warn($"Game detection ({what}) failed: {ex.Message}"); }
    }

    // =========================================================================================
    // Steam

    public static string? SteamPath()
    {
        try
        {
            // The per-user SteamPath value is tried first, then the machine-wide InstallPath in
            // the 32-bit registry view. Any registry error just moves on to the next source, and
            // null means neither source gave a non-blank path.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (key?.GetValue("SteamPath") is string s && !string.IsNullOrWhiteSpace(s)) return VdfParser.NormalizePath(s);
        }
        catch { }
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Valve\Steam");
            if (key?.GetValue("InstallPath") is string s && !string.IsNullOrWhiteSpace(s)) return VdfParser.NormalizePath(s);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Lazy iterator, so no file is read until the caller enumerates it. The Steam folder always
    /// counts as the first library, and the other libraries come from libraryfolders.vdf when it
    /// parses.
    /// </summary>
    private static IEnumerable<DetectedGame> DetectSteam(CancellationToken ct)
    {
        var steam = SteamPath();
        if (steam == null || !Directory.Exists(steam)) yield break;
        var libraries = new List<string> { steam };
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
        {
            // A broken library list is logged and the scan continues with the main Steam folder
            // only.
            try { libraries.AddRange(VdfParser.ParseLibraryFolders(File.ReadAllText(vdf))); }
            catch (Exception ex) { Log.Warn($"libraryfolders.vdf could not be parsed: {ex.Message}"); }
        }
        // Removes duplicates ignoring case, for example when the library file also lists the main
        // Steam folder itself.
        foreach (var lib in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var apps = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(apps)) continue;
            IEnumerable<string> manifests;
            try { manifests = Directory.EnumerateFiles(apps, "appmanifest_*.acf"); } catch { continue; }
            foreach (var acf in manifests)
            {
                VdfParser.SteamManifest? m;
                try { m = VdfParser.ParseAppManifest(File.ReadAllText(acf)); } catch { continue; }
                // Skips unreadable manifests, entries with no install folder, and runtimes and
                // tools that are not games.
                if (m == null || m.InstallDir.Length == 0 || IsSteamTool(m.Name)) continue;
                // Installed content is expected at steamapps\common\<installdir> inside the same
                // library; a manifest whose folder is gone is dropped.
                var dir = Path.Combine(apps, "common", m.InstallDir);
                if (!Directory.Exists(dir)) continue;
                // The size on disk comes from the manifest here, so FillSizesAsync only measures
                // Steam games whose manifest reported zero.
                yield return new DetectedGame
                {
                    Id = MakeId(GameLauncher.Steam, dir), Name = m.Name, Launcher = GameLauncher.Steam, Path = dir,
                    SizeBytes = m.SizeOnDisk, LastPlayedUtc = m.LastPlayedUtc, Exe = GuessExe(dir),
                };
            }
        }
    }

    /// <summary>
    /// Names a tool rather than a game. For example, "Proton 8.0" matches by prefix, while a plain
    /// "SteamVR" is kept because the SteamVR rule also needs "Runtime" in the name.
    /// </summary>
    private static bool IsSteamTool(string name) =>
        name.Contains("Redistributable", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("Proton", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("Steam Linux Runtime", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Steamworks Shared", StringComparison.OrdinalIgnoreCase) ||
        (name.Contains("SteamVR", StringComparison.OrdinalIgnoreCase) && name.Contains("Runtime", StringComparison.OrdinalIgnoreCase));

    // =========================================================================================
    // Epic Games

    /// <summary>Epic's per game manifests live under the shared data folder, not the user's roaming one.</summary>
    public static string EpicManifestDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Epic", "EpicGamesLauncher", "Data", "Manifests");

    private static IEnumerable<DetectedGame> DetectEpic(CancellationToken ct)
    {
        var dir = EpicManifestDirectory();
        if (!Directory.Exists(dir)) yield break;
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(dir, "*.item"); } catch { yield break; }
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            EpicManifest? m;
            try { m = EpicManifestParser.Parse(File.ReadAllText(file)); } catch { continue; }
            // Skips partly installed items, non-application items, and manifests whose install
            // folder no longer exists.
            if (m == null || m.IsIncomplete || !m.IsApplication || !Directory.Exists(m.InstallLocation)) continue;
            string? exe = null;
            if (m.LaunchExecutable != null)
            {
                // Epic stores the launch path with forward slashes.
                var p = Path.Combine(m.InstallLocation, m.LaunchExecutable.Replace('/', '\\'));
                // If the joined file is missing, the raw relative path from the manifest is kept
                // rather than guessed, so Exe can be a relative path here. GuessExe is only used
                // when the manifest names no executable.
                exe = File.Exists(p) ? p : m.LaunchExecutable;
            }
            yield return new DetectedGame
            {
                Id = MakeId(GameLauncher.Epic, m.InstallLocation), Name = m.DisplayName, Launcher = GameLauncher.Epic,
                Path = m.InstallLocation, SizeBytes = m.InstallSize, Exe = exe ?? GuessExe(m.InstallLocation),
            };
        }
    }

    // =========================================================================================
    // GOG

    private static IEnumerable<DetectedGame> DetectGog()
    {
        var list = new List<DetectedGame>();
        // Both registry views are read, so a game listed in both yields two records with the same
        // path; Merge collapses them into one.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            RegistryKey? games = null;
            try { games = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\GOG.com\Games"); }
            catch { }
            if (games == null) continue;
            using (games)
            {
                foreach (var sub in games.GetSubKeyNames())
                {
                    try
                    {
                        using var g = games.OpenSubKey(sub);
                        if (g == null) continue;
                        // Each value is tried under two spellings of its name, and the path falls
                        // back to workingDir.
                        string? name = g.GetValue("gameName") as string ?? g.GetValue("GAMENAME") as string;
                        string? path = g.GetValue("path") as string ?? g.GetValue("PATH") as string ?? g.GetValue("workingDir") as string;
                        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) continue;
                        // dependsOn marks DLC or redistributables that are not distinct installs.
                        if (!string.IsNullOrEmpty(g.GetValue("dependsOn") as string)) continue;
                        string? exe = g.GetValue("exe") as string;
                        // An executable path that no longer exists is dropped so that GuessExe
                        // picks one instead.
                        if (exe != null && !File.Exists(exe)) exe = null;
                        path = VdfParser.NormalizePath(path);
                        list.Add(new DetectedGame
                        {
                            Id = MakeId(GameLauncher.Gog, path), Name = name.Trim(), Launcher = GameLauncher.Gog, Path = path,
                            Exe = exe ?? GuessExe(path),
                        });
                    }
                    catch { }
                }
            }
        }
        return list;
    }

    // =========================================================================================
    // Uninstall key scanning for Battle.net and EA, which keep no listing of their own.

    private static IEnumerable<DetectedGame> DetectUninstallByPublisher(GameLauncher launcher, string[] publisherContains, string[] skipNames)
    {
        var list = new List<DetectedGame>();
        // Reads the uninstall lists in the 32-bit and 64-bit machine views and in the current
        // user's hive. A game can appear in several of them, and Merge removes the duplicates by
        // path.
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            RegistryKey? key = null;
            try { key = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"); }
            catch { }
            if (key == null) continue;
            using (key)
            {
                foreach (var sub in key.GetSubKeyNames())
                {
                    try
                    {
                        using var e = key.OpenSubKey(sub);
                        if (e == null) continue;
                        var publisher = e.GetValue("Publisher") as string ?? "";
                        // Publisher is matched as a substring ignoring case, so any publisher
                        // value containing one of the given strings counts.
                        if (!publisherContains.Any(p => publisher.Contains(p, StringComparison.OrdinalIgnoreCase))) continue;
                        var name = (e.GetValue("DisplayName") as string ?? "").Trim();
                        // Drops the launcher's own entries, either by exact name or by the name
                        // followed by a space. For example, "EA app" also excludes "EA app Beta".
                        if (name.Length == 0 || skipNames.Any(s => name.Equals(s, StringComparison.OrdinalIgnoreCase) ||
                                                                   name.StartsWith(s + " ", StringComparison.OrdinalIgnoreCase))) continue;
                        if (name.Contains("Redistributable", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("Runtime", StringComparison.OrdinalIgnoreCase)) continue;
                        var loc = (e.GetValue("InstallLocation") as string ?? "").Trim().Trim('"');
                        if (loc.Length == 0)
                        {
                            // Some installers only record the folder inside DisplayIcon.
                            var icon = (e.GetValue("DisplayIcon") as string ?? "").Split(',')[0].Trim().Trim('"');
                            if (icon.Length > 0 && File.Exists(icon)) loc = Path.GetDirectoryName(icon) ?? "";
                        }
                        if (loc.Length == 0 || !Directory.Exists(loc)) continue;
                        loc = VdfParser.NormalizePath(loc);
                        var icon2 = (e.GetValue("DisplayIcon") as string ?? "").Split(',')[0].Trim().Trim('"');
                        // The icon target is used as the executable only when it is an existing
                        // .exe; otherwise the largest plausible exe in the folder is used.
                        string? exe = icon2.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon2) ? icon2 : GuessExe(loc);
                        list.Add(new DetectedGame { Id = MakeId(launcher, loc), Name = name, Launcher = launcher, Path = loc, Exe = exe });
                    }
                    catch { }
                }
            }
        }
        return list;
    }

    // =========================================================================================
    // Ubisoft Connect

    private static IEnumerable<DetectedGame> DetectUbisoft()
    {
        // Two passes: uninstall entries named "Uplay Install <id>" provide display names, then the
        // launcher's install records provide folders. The two are joined on the id.
        var list = new List<DetectedGame>();
        // Display names are kept against the game id and joined back with the install record.
        var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (key == null) continue;
                foreach (var sub in key.GetSubKeyNames())
                {
                    if (!sub.StartsWith("Uplay Install ", StringComparison.OrdinalIgnoreCase)) continue;
                    using var e = key.OpenSubKey(sub);
                    var name = e?.GetValue("DisplayName") as string;
                    // For example, the subkey "Uplay Install 42" stores its DisplayName under the
                    // id "42". A later registry view overwrites an earlier name for the same id.
                    if (!string.IsNullOrWhiteSpace(name)) titles[sub["Uplay Install ".Length..].Trim()] = name!.Trim();
                }
            }
            catch { }
        }
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            RegistryKey? installs = null;
            try { installs = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\Ubisoft\Launcher\Installs"); }
            catch { }
            if (installs == null) continue;
            using (installs)
            {
                foreach (var sub in installs.GetSubKeyNames())
                {
                    try
                    {
                        using var i = installs.OpenSubKey(sub);
                        string? dir = i?.GetValue("InstallDir") as string;
                        if (string.IsNullOrWhiteSpace(dir)) continue;
                        dir = VdfParser.NormalizePath(dir);
                        if (!Directory.Exists(dir)) continue;
                        // Without a matching uninstall entry, the install folder's own name
                        // becomes the display name.
                        var name = titles.TryGetValue(sub, out var t) ? t : Path.GetFileName(dir);
                        list.Add(new DetectedGame { Id = MakeId(GameLauncher.Ubisoft, dir), Name = name, Launcher = GameLauncher.Ubisoft, Path = dir, Exe = GuessExe(dir) });
                    }
                    catch { }
                }
            }
        }
        return list;
    }

    // =========================================================================================
    // Xbox
    //
    // Xbox app games sit under the folder named by the .GamingRoot marker at a drive root, or under
    // XboxGames. Each game is a subfolder holding a "Content" folder and a MicrosoftGame.config manifest.
    // Installed store packages are queried separately.

    /// <summary>
    /// Parses a .GamingRoot marker. The file is "RGBX", a little endian uint32 version, then a
    /// UTF-16 string terminated by a double null. Returns null for anything that is not one.
    /// </summary>
    public static string? ParseGamingRoot(byte[] bytes)
    {
        // Ten bytes is the minimum: four magic bytes, four version bytes, and at least one UTF-16
        // character.
        if (bytes.Length < 10) return null;
        if (bytes[0] != (byte)'R' || bytes[1] != (byte)'G' || bytes[2] != (byte)'B' || bytes[3] != (byte)'X') return null;
        // The name starts after the magic and the version, and the scan moves in two-byte steps so
        // it stays on character boundaries.
        var start = 8;
        int end = start;
        while (end + 1 < bytes.Length && !(bytes[end] == 0 && bytes[end + 1] == 0)) end += 2;
        // For example, the bytes R G B X, then four version bytes, then "G\0a\0\0\0" give end = 12
        // and the name "Ga". Without a terminator, the scan stops at the last complete character
        // pair.
        var name = Encoding.Unicode.GetString(bytes, start, end - start).Trim();
        return name.Length == 0 ? null : name;
    }

    /// <summary>Reads the display name and main executable out of a MicrosoftGame.config manifest.</summary>
    public static (string? DisplayName, string? Executable) ParseMicrosoftGameConfig(string xml)
    {
        try
        {
            var root = System.Xml.Linq.XDocument.Parse(xml).Root;
            if (root == null) return (null, null);
            // Elements are matched by local name only, so the manifest's XML namespace does not
            // matter. The first ShellVisuals and the first Executable element are used.
            var visuals = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "ShellVisuals");
            var display = visuals?.Attribute("DefaultDisplayName")?.Value;
            var exe = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Executable")?.Attribute("Name")?.Value;
            return (string.IsNullOrWhiteSpace(display) ? null : display!.Trim(), string.IsNullOrWhiteSpace(exe) ? null : exe!.Trim());
        }
        catch { return (null, null); }
    }

    private static IEnumerable<DetectedGame> DetectXboxFolders(CancellationToken ct)
    {
        var found = new List<DetectedGame>();
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); } catch { return found; }
        foreach (var drive in drives)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Only ready fixed and removable drives are looked at, so network and optical
                // drives are skipped.
                if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                var roots = new List<string>();
                var marker = Path.Combine(drive.RootDirectory.FullName, ".GamingRoot");
                if (File.Exists(marker))
                {
                    var parsed = ParseGamingRoot(File.ReadAllBytes(marker));
                    if (parsed != null) roots.Add(Path.Combine(drive.RootDirectory.FullName, parsed));
                }
                // The default XboxGames folder is always a candidate. Distinct drops it when the
                // marker names the same folder.
                roots.Add(Path.Combine(drive.RootDirectory.FullName, "XboxGames"));
                foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
                {
                    foreach (var gameDir in Directory.EnumerateDirectories(root))
                    {
                        var content = Path.Combine(gameDir, "Content");
                        // Games normally keep their files in a Content subfolder; without one, the
                        // game folder itself is searched.
                        var contentRoot = Directory.Exists(content) ? content : gameDir;
                        var manifest = Path.Combine(contentRoot, "MicrosoftGame.config");
                        var name = Path.GetFileName(gameDir);
                        string? exe = null;
                        if (File.Exists(manifest))
                        {
                            var (display, execName) = ParseMicrosoftGameConfig(File.ReadAllText(manifest));
                            if (display != null) name = display;
                            if (execName != null)
                            {
                                // The config names the exe without its path; it normally sits in Content.
                                var p = Path.Combine(contentRoot, execName);
                                exe = File.Exists(p) ? p : execName;
                            }
                        }
                        else if (!Directory.Exists(content)) continue;
                        found.Add(new DetectedGame
                        {
                            Id = MakeId(GameLauncher.Xbox, gameDir), Name = name, Launcher = GameLauncher.Xbox, Path = gameDir,
                            Exe = exe ?? GuessExe(contentRoot),
                        });
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        return found;
    }

    /// <summary>Parses the JSON the Get-AppxPackage query emits. Split out so the filtering is testable.</summary>
    public static IReadOnlyList<DetectedGame> ParseAppxJson(string json)
    {
        var list = new List<DetectedGame>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // ConvertTo-Json writes a lone object when the query matches one package and an array
            // when it matches several, so both shapes are accepted.
            var items = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
            foreach (var el in items)
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                var name = el.TryGetProperty("Name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
                var loc = el.TryGetProperty("InstallLocation", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() ?? "" : "";
                _ = el.TryGetProperty("PackageFamilyName", out _);
                if (name.Length == 0 || loc.Length == 0) continue;
                // A package counts as a game if it is installed under an XboxGames folder or its
                // name matches the studio and franchise pattern.
                var isXboxGame = loc.Contains(@"\XboxGames\", StringComparison.OrdinalIgnoreCase) ||
                                 XboxFamilyPattern.IsMatch(name);
                if (!isXboxGame) continue;
                var pretty = PrettyPackageName(name);
                list.Add(new DetectedGame
                {
                    Id = MakeId(GameLauncher.Xbox, loc), Name = pretty, Launcher = GameLauncher.Xbox, Path = VdfParser.NormalizePath(loc),
                    Exe = null, // the store decides how a packaged game is started
                });
            }
        }
        catch (JsonException) { }
        return list;
    }

    /// <summary>Turns a package name like Microsoft.MinecraftUWP into "Minecraft".</summary>
    private static string PrettyPackageName(string packageName)
    {
        string s = packageName;
        int dot = s.IndexOf('.');
        // Removes the publisher prefix unless the dot is the last character. Example:
        // "Microsoft.MinecraftUWP" becomes "MinecraftUWP", the regex then splits it at the
        // lower-to-upper boundary into "Minecraft UWP", and removing "UWP" and trimming gives
        // "Minecraft".
        if (dot >= 0 && dot < s.Length - 1) s = s[(dot + 1)..];
        s = Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");
        s = s.Replace("UWP", "").Replace("  ", " ").Trim();
        // If nothing remains, the raw package name is shown instead of an empty title.
        return s.Length == 0 ? packageName : s;
    }

    private async Task<IReadOnlyList<DetectedGame>> DetectXboxAppxAsync(CancellationToken ct)
    {
        // One PowerShell invocation with a 60 second budget.
        const string script = "Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.IsResourcePackage -and $_.InstallLocation -and " +
                              "($_.InstallLocation -like '*\\XboxGames\\*' -or " +
                              "$_.Name -match '^(Microsoft\\.(Minecraft|Halo|SeaOfThieves|Forza|GearsOfWar|Gears5|AgeOfEmpires|FlightSimulator|StateOfDecay|OriAnd|Grounded|Psychonauts|KillerInstinct|Starfield|Redfall|Pentiment|HiFiRush)|BethesdaSoftworks\\.|MojangStudios\\.|343Industries\\.|Turn10\\.|PlaygroundGames\\.|Rare\\.|ObsidianEntertainment\\.|inXile|NinjaTheory|CompulsionGames|TheCoalition|DoubleFine|UndeadLabs|Activision|Blizzard|XboxGameStudios)') } | " +
                              "Select-Object Name, PackageFamilyName, InstallLocation | ConvertTo-Json -Compress";
        try
        {
            // PowerShell's -EncodedCommand takes base64 of the UTF-16LE script text, which avoids
            // quoting the pipes and regex on the command line.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var output = await _runner.RunAsync("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
                TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
            // A timeout is not treated as an error. Folder scanning still finds games under
            // XboxGames, so only packages found solely by this query are missing.
            if (output.TimedOut) { Log.Warn("Get-AppxPackage timed out after 60 s; Xbox app games listed from folders only."); return Array.Empty<DetectedGame>(); }
            // Packages whose install folder does not exist from this process are dropped.
            return ParseAppxJson(output.StdOut).Where(g => Directory.Exists(g.Path)).ToList();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Warn($"Get-AppxPackage detection failed: {ex.Message}");
            return Array.Empty<DetectedGame>();
        }
    }

    // =========================================================================================
    // Merge and sizing

    private static List<DetectedGame> Merge(List<DetectedGame> games)
    {
        // Paths are compared ignoring case and trailing backslashes, so "D:\Games\X\" and
        // "d:\games\x" merge into one record.
        var byPath = new Dictionary<string, DetectedGame>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in games)
        {
            var key = g.Path.TrimEnd('\\');
            // The first record seen for a path keeps its Id, Name and Launcher. A later record
            // only fills in a missing Exe or size.
            if (!byPath.TryGetValue(key, out var existing)) { byPath[key] = g; continue; }
            // The same folder found by two sources: keep the richer record.
            if (existing.Exe == null && g.Exe != null || existing.SizeBytes == 0 && g.SizeBytes > 0)
                byPath[key] = existing with { Exe = existing.Exe ?? g.Exe, SizeBytes = existing.SizeBytes > 0 ? existing.SizeBytes : g.SizeBytes, LastPlayedUtc = existing.LastPlayedUtc ?? g.LastPlayedUtc };
        }
        return byPath.Values.ToList();
    }

    private async Task FillSizesAsync(List<DetectedGame> games, CancellationToken ct)
    {
        // Only records with no positive size are measured; Steam and Epic sizes taken from
        // manifests are kept.
        var unknown = games.Where(g => g.SizeBytes <= 0).ToList();
        if (unknown.Count == 0) return;
        var sizes = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Folders are measured in parallel, up to one per processor. Each measurement is first
        // looked up in the thirty-minute size cache, and its result is stored there.
        await Parallel.ForEachAsync(unknown, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = ct },
            (g, token) =>
            {
                if (!_sizes.TryGet(g.Path, out long bytes))
                {
                    bytes = DirectorySizer.Measure(g.Path, token).Bytes;
                    _sizes.Set(g.Path, bytes);
                }
                sizes[g.Path] = bytes;
                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);
        // Records are immutable, so each one is replaced by a copy carrying its measured size.
        // Records sharing a path get the same value.
        for (int i = 0; i < games.Count; i++)
            if (games[i].SizeBytes <= 0 && sizes.TryGetValue(games[i].Path, out var b)) games[i] = games[i] with { SizeBytes = b };
    }

    // =========================================================================================
    // Primitives

    /// <summary>Best guess at the main executable: the largest plausible .exe one level deep.</summary>
    public static string? GuessExe(string dir)
    {
        try
        {
            string? best = null; long bestLen = -1;
            foreach (var f in Directory.EnumerateFiles(dir, "*.exe", SearchOption.TopDirectoryOnly))
            {
                var n = Path.GetFileNameWithoutExtension(f);
                // Names are matched by substring ignoring case against the helper list, so
                // "unins000" and "GameUpdater" are both rejected.
                if (ExeSkip.Any(s => n.Contains(s, StringComparison.OrdinalIgnoreCase))) continue;
                long len; try { len = new FileInfo(f).Length; } catch { continue; }
                // Only the top folder is searched. The largest remaining file wins, and on a tie
                // the first file enumerated is kept.
                if (len > bestLen) { bestLen = len; best = f; }
            }
            return best;
        }
        catch { return null; }
    }

    public static string MakeId(GameLauncher launcher, string path)
    {
        // The id is stable across scans and sources for the same folder: the path has its trailing
        // backslashes removed and is lowercased before hashing.
        var hash = System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(path.TrimEnd('\\').ToLowerInvariant()));
        // Example: Steam and "C:\Games\X\" give "steam-" followed by 12 lowercase hex characters,
        // taken from the first six bytes of the SHA-1 of "c:\games\x".
        return $"{launcher.ToString().ToLowerInvariant()}-{Convert.ToHexString(hash.AsSpan(0, 6)).ToLowerInvariant()}";
    }
}
