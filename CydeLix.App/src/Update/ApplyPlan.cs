using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CydeLix.App.Update;

/// <summary>
/// What the apply swap has to move, decided BEFORE touching anything. Old items inside the
/// install folder are moved under .cc-backup\&lt;oldver&gt; (with a -&lt;timestamp&gt; suffix when
/// that folder already exists) rather than deleted in place.
///
/// Two rules that are easy to get wrong:
/// <list type="bullet">
/// <item>Only names that exist in the update are touched.</item>
/// <item>Ownership is decided separately from existence: an existing target item that the
/// install does not own is flagged as such instead of being treated as ours.</item>
/// </list>
/// </summary>
internal sealed record ApplyPlan(
    string Source, string Target, string OldVersion, string BackupDir,
    IReadOnlyList<ApplyItem> Items)
{
    public const string ExeName = "CydeLix.exe";
    public const string WebFolderName = "wwwroot";

    /// <summary>The old version as a folder-safe fragment. The version is untrusted input —
    /// it must never become a path by itself. Every path character that could escape (\ / :)
    /// and anything non-printable is dropped, leaving only [A-Za-z0-9._-]; if that strips
    /// everything (or the remains are all dots — ".." and "."), the backup folder falls back
    /// to a fixed name.</summary>
    public static string SafeVersionFolder(string version)
    {
        // Keeps only ASCII letters, digits, '-', '.' and '_'. For example "2.1/../x:" becomes
        // "2.1..x", and null becomes "" and then "unknown".
        var safe = new string((version ?? "").Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
        // A name made only of dots would resolve to the current or parent folder, so it is cleared
        // and falls back to the fixed name.
        if (!string.IsNullOrEmpty(safe) && safe.All(c => c == '.')) safe = "";
        return safe.Length == 0 ? "unknown" : safe;
    }

    /// <summary>A documentation file: anything ending in .txt or .md.</summary>
    public static bool IsDocumentation(string name) =>
        name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".md", StringComparison.OrdinalIgnoreCase);

    /// <summary>The exe and the web folder are always owned. With a known set of installed
    /// names that set decides; without one, everything but documentation is owned.</summary>
    public static bool IsOwned(string name,
        IReadOnlySet<string>? installedNames)
    {
        // These two names count as owned even when installedNames omits them.
        if (string.Equals(name, ExeName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, WebFolderName, StringComparison.OrdinalIgnoreCase))
            return true;
        // With a set, an entry missing from it is unowned even when it is not documentation.
        return installedNames != null
            ? installedNames.Contains(name)            // authoritative, both ways
            : !IsDocumentation(name);
    }

    /// <summary>Reads the staging folder, orders the swap (the exe last — a failure must not
    /// leave a new exe next to an old wwwroot) and decides ownership + backup moves by
    /// identity. nowUtc is passed in for test determinism.</summary>
    public static ApplyPlan Build(string source, string target, string oldVersion,
        DateTime? nowUtc = null, IReadOnlySet<string>? installedNames = null)
    {
        var items = new List<ApplyItem>();
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
        {
            var name = Path.GetFileName(entry);
            // bookkeeping can never travel as content, under ANY identity or none
            if (name.Length == 0 || name.StartsWith(".cc-backup",
                    StringComparison.OrdinalIgnoreCase)) continue;
            // Checked on the source entry, so the move can tell a file from a directory.
            var isDir = Directory.Exists(entry);
            // Both File.Exists and Directory.Exists are needed, since a file in the update may
            // replace a directory in the install or the other way round.
            var had = File.Exists(Path.Combine(target, name)) || Directory.Exists(Path.Combine(target, name));
            items.Add(new ApplyItem(name, isDir, had,
                had && !IsOwned(name, installedNames)));
        }

        // The exe sorts to the end and the rest go by name, case-insensitively, so the order is
        // the same on every run over the same entries.
        items = items
            .OrderBy(i => string.Equals(i.Name, ExeName, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The version is sanitised before it is joined, so the backup folder always stays directly
        // under .cc-backup.
        var backupDir = Path.Combine(Path.Combine(target, ".cc-backup"), SafeVersionFolder(oldVersion));
        if (Directory.Exists(backupDir))  // repeated update to the same old version: never merge
            backupDir += "-" + (nowUtc ?? DateTime.UtcNow).ToString("yyyyMMddHHmmss");

        // If the staging folder is empty or holds only .cc-backup entries, Items is empty.
        return new ApplyPlan(source, target, oldVersion, backupDir, items);
    }
}
