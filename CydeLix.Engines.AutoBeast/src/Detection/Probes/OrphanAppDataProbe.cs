/*
 * Looks for folders directly under LOCALAPPDATA, APPDATA and PROGRAMDATA that seem left behind by
 * software that is no longer installed. Each folder passes a chain of cheap name filters first:
 * the denylist, a match against tokens built from registry uninstall entries, a same-named Program
 * Files folder, and containment in a packaged-app name. Only then does Measure walk the folder's
 * tree. Survivors must also meet the size and staleness thresholds. Their sizes are summed into
 * one result carrying a negative confidence delta. The whole probe is skipped in quick scans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

internal sealed class OrphanAppDataProbe : ProbeBase
{
    /// <summary>
    /// Matched case-insensitively against the bare folder name only. A folder with one of these
    /// names is skipped before any registry matching or disk walk.
    /// </summary>
    public static readonly IReadOnlySet<string> Denylist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Windows, package directories, and the conventional caches
        "Microsoft", "Windows", "Packages", "Temp", "Programs", "CrashDumps", "Comms",
        "ConnectedDevicesPlatform", "D3DSCache", "Google", "Mozilla", "Apple", "Adobe",
        // Well-known vendors of installed software
        "NVIDIA", "AMD", "Intel", "Steam", "Epic", "Discord", "Spotify", "Slack",
        "Zoom", "Docker", "JetBrains", "Unity", "Blizzard", "Battle.net", "Ubisoft",
        "EA", "Riot", "Roblox", "Minecraft", ".minecraft", "Xbox", "Overwolf",
        "OBS", "obs-studio", "Notion", "Figma", "Postman", "Telegram Desktop",
        "WhatsApp", "Signal", "1Password", "Bitwarden", "KeePass", "Dropbox",
        "OneDrive", "iCloud", "VirtualBox", "VMware", "Oracle",
        "Python", "npm", "npm-cache", "pip", "pnpm", "Yarn", "node-gyp", "nvm",
        "go", ".cargo", "Vim", "Logitech", "Razer", "Corsair", "Realtek",
        "Dell", "HP", "Lenovo", "ASUS", "MSI",
        // Self-references
        "CydeLix", "CleanStrike",
        // Classic profile junctions and roots
        "Application Data", "Local Settings", "History", "Temporary Internet Files",
        "IconCache.db", "PeerDistRepub", "PlaceholderTileLogoFolder", "Publishers",
        "SquirrelTemp", "VirtualStore", "ElevatedDiagnostics", "Package Cache",
        "USOPrivate", "USOShared", "regid.1991-06.com.microsoft", "ssh",
        "SoftwareDistribution", "Desktop", "Documents", "Start Menu", "Templates",
        "Diagnostics", "Identity", "Menu Start",
    };

    /// <summary>
    /// The machine-wide 64-bit view, the WOW6432Node view used for 32-bit programs, and the current
    /// user's uninstall list.
    /// </summary>
    private static readonly string[] UninstallKeys =
    {
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall",
    };

    // Meaningless in a vendor name: words ignored when comparing a name against
    // installed program names, so "Acme Corp" matches the product folder "Acme".
    private static readonly HashSet<string> Noise = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "inc", "llc", "ltd", "corp", "corporation", "software", "app",
        "apps", "version", "x64", "x86", "64", "bit", "for", "windows", "microsoft",
        "com", "org", "net", "team", "studio", "studios", "games", "game", "launcher",
        "client", "desktop", "tools", "technologies", "technology", "limited", "gmbh", "co",
    };

    /// <summary>
    /// A folder is reported only if it holds at least 10 MiB (10,485,760 bytes). Its newest write
    /// and its newest exe stamp must also both be at least 180 days old. ConfidencePenalty becomes
    /// ConfidenceDelta on a non-empty result.
    /// </summary>
    public const int StaleDays = 180;
    public const long MinBytes = 10L * 1024 * 1024;
    public const int ConfidencePenalty = -20;

    /// <summary>
    /// Totals produced by Measure. The dates stay null when no readable file, or no readable .exe,
    /// was found.
    /// </summary>
    private sealed record FolderFacts(long Bytes, long Files, DateTime? NewestWriteUtc, DateTime? NewestExeUtc);

    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // A quick scan returns at once, because the full scan walks every file of each candidate
        // folder.
        if (ctx.Quick)
        {
            return Task.FromResult(DetectionResult.Nothing with { Detail = "skipped in quick scan" });
        }

        // Unset or nonexistent roots are dropped. The Cast only narrows the type after the null
        // filter.
        var roots = (new[] { ProbeHelpers.Var(ctx, "LOCALAPPDATA"), ProbeHelpers.Var(ctx, "APPDATA"), ProbeHelpers.Var(ctx, "PROGRAMDATA") })
            .Where(r => r != null && Directory.Exists(r))
            .Cast<string>()
            .ToList();
        if (roots.Count == 0)
        {
            return Task.FromResult(DetectionResult.Nothing);
        }

        var installed = InstalledTokens(ctx);
        var programFiles = new[] { ProbeHelpers.Var(ctx, "PROGRAMFILES"), ProbeHelpers.Var(ctx, "PROGRAMFILES(X86)") }
            .Where(p => p != null)
            .Cast<string>()
            .ToList();
        // Folder names under LOCALAPPDATA\Packages. The containment check below compares against
        // these.
        var packages = ProbeHelpers.SubDirs(ProbeHelpers.Sub(ctx, "LOCALAPPDATA", "Packages"), "*")
            .Select(Path.GetFileName)
            .Where(n => n != null)
            .Cast<string>()
            .ToList();

        long bytes = 0;
        var paths = new List<string>();
        var evidence = new List<BloatEvidence>();
        int checkedCount = 0;

        foreach (var root in roots)
        {
            foreach (var folder in ProbeHelpers.SubDirs(root, "*"))
            {
                // Cancellation is checked per folder here, and also per directory in Measure and
                // per registry entry in InstalledTokens.
                ctx.CancellationToken.ThrowIfCancellationRequested();
                checkedCount++;
                var name = Path.GetFileName(folder);
                // Name-only checks come before any filesystem walk, so most folders are rejected
                // cheaply.
                if (string.IsNullOrEmpty(name) || Denylist.Contains(name) || IsInstalled(name, installed))
                {
                    continue;
                }

                if (programFiles.Any(pf => Directory.Exists(Path.Combine(pf, name))))
                {
                    continue;
                }

                var lowered = name.ToLowerInvariant();
                // Substring containment: a folder "Acme" is skipped if any package name such as
                // "AcmeInc.AcmeApp_x1" contains it, ignoring case.
                if (packages.Any(p => p.Contains(lowered, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // Measure is the expensive step and runs only for folders that survived every name
                // filter.
                var facts = Measure(ctx, folder);
                if (facts.Bytes < MinBytes)
                {
                    continue;
                }

                // Recent activity of either kind keeps a folder. For example, a newest write 90
                // days ago is under 180, so the folder is skipped even if its exes are old.
                if (facts.NewestWriteUtc is { } write && (ctx.Probe.UtcNow - write).TotalDays < StaleDays)
                {
                    continue;
                }

                if (facts.NewestExeUtc is { } exeStamp && (ctx.Probe.UtcNow - exeStamp).TotalDays < StaleDays)
                {
                    continue;
                }

                bytes += facts.Bytes;
                paths.Add(folder);
                // The age in days feeds the evidence text. StaleDays is the fallback when no write
                // time was recorded.
                var staleDays = facts.NewestWriteUtc is { } w ? (int)(ctx.Probe.UtcNow - w).TotalDays : StaleDays;
                evidence.Add(new BloatEvidence(folder, facts.Bytes, facts.Files, facts.NewestWriteUtc,
                    $"last written {Words.Count(staleDays, "day")} ago; no installed program matches \"{name}\""));
            }
        }

        if (paths.Count == 0)
        {
            return Task.FromResult(DetectionResult.Nothing with { Detail = $"{Words.Count(checkedCount, "vendor folder")} checked; none looks orphaned." });
        }

        // Drive comes from the first reported path, even when the reported folders sit under
        // different roots.
        return Task.FromResult(new DetectionResult
        {
            Bytes = bytes,
            Count = paths.Count,
            Paths = paths,
            Evidence = ProbeHelpers.Top(ctx, evidence),
            Drive = ProbeHelpers.DriveOf(paths[0]),
            Detail = $"{Words.Count(paths.Count, "folder")} of {checkedCount} checked look orphaned (no uninstall entry, Program Files folder or packaged app; nothing written in {StaleDays} days)",
            ConfidenceDelta = ConfidencePenalty,
        });
    }

    /// <summary>Display names and install folder names of installed programs, with the
    /// words each is made of. Registry reads are best-effort: an unreadable or absent key
    /// simply contributes nothing.</summary>
    private static HashSet<string> InstalledTokens(DetectorContext ctx)
    {
        // Case-insensitive, so the lookups in IsInstalled ignore case.
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var uninstallKey in UninstallKeys)
        {
            IReadOnlyList<string> entries;
            try
            {
                // A key that cannot be listed is skipped as a whole, and the next uninstall root
                // is tried.
                entries = ctx.Probe.RegistrySubKeys(uninstallKey);
            }
            catch
            {
                continue;
            }

            foreach (var entry in entries)
            {
                ctx.CancellationToken.ThrowIfCancellationRequested();
                var path = uninstallKey + "\\" + entry;
                // DisplayName, InstallLocation and Publisher are read separately. A failure on one
                // value does not drop the other two.
                foreach (var value in new[] { "DisplayName", "InstallLocation", "Publisher" })
                {
                    string text;
                    try
                    {
                        text = ProbeHelpers.RegText(ctx.Probe.RegistryRead(path, value));
                    }
                    catch
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    if (value == "InstallLocation")
                    {
                        // Trailing backslashes and quotes are trimmed before taking the last path
                        // segment. For example, "C:\Program Files\Acme Tools\" becomes "Acme
                        // Tools", which adds that name plus the token "Acme" ("Tools" is noise).
                        var folder = Path.GetFileName(text.TrimEnd('\\', '"'));
                        if (!string.IsNullOrEmpty(folder))
                        {
                            tokens.Add(folder);
                            foreach (var token in Tokens(folder))
                            {
                                tokens.Add(token);
                            }
                        }
                    }
                    else
                    {
                        // Display names and publishers are added whole after trimming, then split
                        // into tokens as well.
                        tokens.Add(text.Trim());
                        foreach (var token in Tokens(text))
                        {
                            tokens.Add(token);
                        }
                    }
                }
            }
        }

        return tokens;
    }

    internal static IEnumerable<string> Tokens(string text)
    {
        // Tokens shorter than 3 characters, noise words and all-digit tokens are dropped. For
        // example, "Acme Corp (x64) 2.1" yields only "Acme".
        return text.Split(new[] { ' ', '-', '_', '.', ',', '(', ')', '[', ']', '\\', '/', ':' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 3 && !Noise.Contains(t) && !t.All(char.IsDigit));
    }

    /// <summary>True when the folder name is plausibly one of the installed programs'.</summary>
    internal static bool IsInstalled(string folderName, HashSet<string> installed)
    {
        // Matching goes in three tiers: the exact folder name, then any token of the folder name,
        // then loose containment on letters and digits only.
        if (installed.Contains(folderName))
        {
            return true;
        }

        foreach (var token in Tokens(folderName))
        {
            if (installed.Contains(token))
            {
                return true;
            }
        }

        // Compact keeps only letters and digits, so "Acme-Tools" becomes "AcmeTools". Anything
        // under 4 characters is not substring-matched, so tiny names cannot match almost
        // everything.
        var compact = Compact(folderName);
        if (compact.Length < 4)
        {
            return false;
        }

        foreach (var name in installed)
        {
            // The raw length is checked first. Compacting can shorten a name further, so the
            // compacted form is checked again below.
            if (name.Length < 4)
            {
                continue;
            }

            var other = Compact(name);
            if (other.Length < 4)
            {
                continue;
            }

            // Containment counts in either direction. Folder "AcmeTools" matches installed "Acme
            // Tools Pro" (compacted "AcmeToolsPro"), and folder "AcmeToolsData" matches installed
            // "Acme Tools".
            if (other.Contains(compact, StringComparison.OrdinalIgnoreCase) ||
                compact.Contains(other, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string Compact(string text) => new(text.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Walks the tree depth-first with an explicit stack rather than recursion, summing file sizes
    /// and tracking the newest timestamps.
    /// </summary>
    private static FolderFacts Measure(DetectorContext ctx, string root)
    {
        long bytes = 0;
        long files = 0;
        DateTime? newestWrite = null;
        DateTime? newestExe = null;
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            var current = pending.Pop();
            IEnumerable<FileSystemInfo> entries;
            try
            {
                // A directory that cannot be opened is skipped, and the walk continues with the
                // rest of the stack.
                entries = new DirectoryInfo(current).EnumerateFileSystemInfos();
            }
            catch
            {
                continue;
            }

            foreach (var entry in entries)
            {
                try
                {
                    // Reparse points, such as junctions and symbolic links, are neither followed
                    // nor counted. Linked trees therefore do not inflate the size or loop the
                    // walk.
                    if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        continue;
                    }

                    if (entry is DirectoryInfo)
                    {
                        pending.Push(entry.FullName);
                        continue;
                    }

                    if (entry is not FileInfo file)
                    {
                        continue;
                    }

                    bytes += file.Length;
                    files++;
                    // The later of write and creation time is used, because a copied file on
                    // Windows keeps its old write time but gets a fresh creation time.
                    var write = file.LastWriteTimeUtc > file.CreationTimeUtc ? file.LastWriteTimeUtc : file.CreationTimeUtc;
                    if (newestWrite is null || write > newestWrite)
                    {
                        newestWrite = write;
                    }

                    if (file.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        // For executables, last access also counts, so a program that was run but
                        // never modified keeps its folder alive. The stamp is never earlier than
                        // the write time.
                        var stamp = file.LastAccessTimeUtc > write ? file.LastAccessTimeUtc : write;
                        if (newestExe is null || stamp > newestExe)
                        {
                            newestExe = stamp;
                        }
                    }
                }
                catch
                {
                    // A vanished or unreadable node counts for nothing.
                }
            }
        }

        return new FolderFacts(bytes, files, newestWrite, newestExe);
    }
}
