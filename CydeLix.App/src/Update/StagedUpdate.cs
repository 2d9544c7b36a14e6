using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CydeLix.Core.Logging;
using CydeLix.Core.Safety;

namespace CydeLix.App.Update;

/// <summary>
/// An installer that has been downloaded and is waiting to be applied.
/// </summary>
/// <param name="Version">Version it will install.</param>
/// <param name="VersionDir">Folder holding it (under <c>updates\{version}</c>).</param>
/// <param name="ZipPath">The verified zip inside <paramref name="VersionDir"/>.</param>
/// <param name="Notes">Release notes, if the manifest carried signed ones.</param>
/// <param name="StagedUtc">When it was put on disk.</param>
internal sealed record StagedUpdate(
    string Version,
    string VersionDir,
    string ZipPath,
    string? Notes,
    System.DateTime StagedUtc);

/// <summary>
/// <c>ready.json</c>: the manifest exactly as signed, so a later run can
/// verify the file without asking GitHub again.
/// </summary>
internal sealed class ReadyRecord
{
    public string Version { get; set; } = "";
    public string File { get; set; } = "";
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = "";
    public string Signature { get; set; } = "";
    public string SignatureAlgorithm { get; set; } = "";
    public string KeyId { get; set; } = "";
    public int Format { get; set; } = 1;
    public string? NotesSha256 { get; set; }
    public string? Notes { get; set; }
    public System.DateTime StagedUtc { get; set; }

    /// <summary>
    /// The download URL slot is passed as null because ready.json never stores it; the signed
    /// payload must not depend on it for this to verify.
    /// </summary>
    public UpdateManifest ToManifest() => new(
        Version, File, Bytes, Sha256, Signature, SignatureAlgorithm, KeyId,
        null, Notes, Format, NotesSha256);

    /// <summary>
    /// A missing ready.json yields null, which callers treat as a folder that is not ready;
    /// malformed JSON throws to the caller.
    /// </summary>
    public static ReadyRecord? Read(string versionDir)
    {
        var path = Path.Combine(versionDir, UpdateStaging.ReadyFileName);
        if (!System.IO.File.Exists(path)) return null;
        return JsonSerializer.Deserialize<ReadyRecord>(
            System.IO.File.ReadAllText(path), UpdateStaging.JsonOptions);
    }
}

/// <summary>
/// Where downloaded updates wait, and the checks that decide whether one is
/// safe to run.
/// <para>
/// A staged folder is trusted only because it can be verified, every time:
/// the zip against its signed length and checksum, and the manifest in
/// <c>ready.json</c> against the trusted keys.
/// </para>
/// </summary>
internal static class UpdateStaging
{
    /// <summary>Written into a version folder once one is ready to apply.</summary>
    public const string ReadyFileName = "ready.json";

    /// <summary>Folder under the app folder that holds backups of replaced builds.</summary>
    public const string BackupFolderName = ".cc-backup";

    /// <summary>Dropped into a backup folder to stop it aging out.</summary>
    public const string KeepMarkerName = ".cc-keep";

    /// <summary>Path of the program inside an update zip.</summary>
    public const string ExeEntryName = "CydeLix/CydeLix.exe";

    /// <summary>How long a backup folder is kept before it may be removed.</summary>
    public static readonly TimeSpan BackupRetention = TimeSpan.FromHours(24);

    /// <summary>Where <i>releases</i> are downloaded to.</summary>
    public static string Root(string dataRoot, System.Func<string, string?> env)
        => Path.Combine(dataRoot, "updates");

    /// <summary>Folder for one version, under <paramref name="root"/>.</summary>
    public static string VersionDir(string root, string version)
    {
        // Rejecting anything that is not a plain version keeps a manifest-supplied name such as
        // one with separators or dots from pointing outside root.
        if (!UpdatePolicy.TryParseVersion(version, out _))
        {
            throw new UpdateException("The update version is not major.minor.patch.");
        }

        return Path.Combine(root, version);
    }

    /// <summary>True when <paramref name="path"/> is inside <paramref name="folder"/>.</summary>
    public static bool IsUnder(string path, string folder)
    {
        // Both sides end in a separator, so "updates2" is not counted as under "updates", and a
        // path equal to the folder counts as under it.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks that the zip is really a build of the version the manifest
    /// names and writes <c>ready.json</c>.
    /// </summary>
    public static StagedUpdate Stage(
        string root,
        UpdateManifest manifest,
        string zipPath,
        System.DateTime nowUtc)
    {
        var dir = VersionDir(root, manifest.Version);

        // Pull the one file we need out of the zip, alone, so the verdict
        // does not depend on any junk that happens to be in it.
        var unpack = Path.Combine(dir, "unpack");
        // Clear leftovers from an earlier run so the version check reads only the file extracted
        // now.
        TryDelete(unpack);
        try
        {
            var exe = Path.Combine(unpack, "CydeLix.exe");
            SafeZip.ExtractEntry(zipPath, ExeEntryName, exe);

            var v = ExeVersion(exe);
            // A version that cannot be read, or one that differs in any of major, minor or patch,
            // rejects the stage; ready.json is then never written.
            if (v is null || UpdatePolicy.Compare(v, manifest.Version) != 0)
            {
                throw new UpdateException(
                    $"The update's program reports version {v ?? "unknown"}, not {manifest.Version}.");
            }
        }
        finally
        {
            // Runs on success and failure alike, so only the zip and ready.json remain in the
            // version folder.
            TryDelete(unpack);
        }

        // Unsigned notes are dropped here so they are never stored or shown as if they were
        // signed.
        var notes = manifest.NotesAreSigned ? manifest.Notes : null;
        var record = new ReadyRecord
        {
            Version = manifest.Version,
            File = manifest.File,
            Bytes = manifest.Bytes,
            Sha256 = manifest.Sha256.ToLowerInvariant(),
            Signature = manifest.Signature,
            SignatureAlgorithm = manifest.SignatureAlgorithm,
            KeyId = manifest.KeyId,
            Format = manifest.Format,
            NotesSha256 = manifest.NotesSha256,
            Notes = notes,
            StagedUtc = nowUtc,
        };
        // ready.json is written last, after the version check, so its presence marks a folder that
        // passed that check.
        File.WriteAllText(
            Path.Combine(dir, ReadyFileName),
            JsonSerializer.Serialize(record, JsonOptions));

        return new StagedUpdate(manifest.Version, dir, zipPath, notes, nowUtc);
    }

    /// <summary>
    /// The newest staged update that still verifies as newer than
    /// <paramref name="currentVersion"/>. Versions that downgrade, anything
    /// unsigned, and half-written folders are skipped, so a damaged folder
    /// can be replaced by the next download rather than wedging the updater.
    /// </summary>
    /// <param name="deep">
    /// Re-hash the downloaded file, as well as checking its length.
    /// </param>
    public static StagedUpdate? FindNewest(
        string root,
        string currentVersion,
        UpdateVerifier? verifier,
        System.Action<string>? log = null,
        bool deep = false)
    {
        if (!Directory.Exists(root)) return null;

        var candidates = new List<(System.Version Version, string Dir)>();
        // Folders whose names are not versions, such as leftovers, are never candidates.
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            if (UpdatePolicy.TryParseVersion(Path.GetFileName(dir), out var v))
            {
                candidates.Add((v, dir));
            }
        }

        // Newest first; the first folder that verifies wins, so a broken newer folder falls
        // through to an older valid one.
        foreach (var (_, dir) in candidates.OrderByDescending(c => c.Version))
        {
            var staged = TryLoad(dir, currentVersion, verifier, log, deep);
            if (staged is not null) return staged;
        }

        return null;
    }

    /// <summary>Reads <c>ready.json</c> and proves the folder still holds that release.</summary>
    public static StagedUpdate? TryLoad(
        string versionDir,
        string currentVersion,
        UpdateVerifier? verifier,
        System.Action<string>? log = null,
        bool deep = false)
    {
        try
        {
            var record = ReadyRecord.Read(versionDir);
            if (record is null) return null;

            var manifest = record.ToManifest();

            // The folder name must be the version that was signed.
            if (!string.Equals(Path.GetFileName(versionDir), record.Version, System.StringComparison.Ordinal))
            {
                return null;
            }

            // Run the full decision again: the key may have moved, and an
            // older ready.json must not install a downgrade.
            var decision = UpdatePolicy.Evaluate(manifest, currentVersion, verifier);
            if (decision.Verdict != UpdateVerdict.Newer)
            {
                log?.Invoke($"Staged {record.Version} is not a signed, newer update.");
                return null;
            }

            // record.File comes from signed data, but it is combined as given, so it decides which
            // file in the folder is checked.
            var zip = Path.Combine(versionDir, record.File);
            var info = new FileInfo(zip);
            if (!info.Exists)
            {
                log?.Invoke($"Staged {record.Version} has no downloaded file.");
                return null;
            }

            // Length is cheap enough to check every time; the hash reads the
            // whole file, so it only runs when the caller asks for it.
            if (info.Length != record.Bytes)
            {
                log?.Invoke($"Staged {record.Version} has {info.Length} bytes, {record.Bytes} were signed.");
                return null;
            }

            // Compared ignoring case because the stored hash is lowercased while HashFile's casing
            // is not fixed here.
            if (deep && !string.Equals(SafeZip.HashFile(zip), record.Sha256, System.StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke($"Staged {record.Version} does not match its signed checksum.");
                return null;
            }

            // Notes follow the fresh verdict, not whatever ready.json holds.
            var notes = decision.NotesSigned ? record.Notes : null;
            return new StagedUpdate(record.Version, versionDir, zip, notes, record.StagedUtc);
        }
        catch (System.Exception ex)
        {
            // Any read, parse or I/O error skips this folder rather than stopping the search.
            log?.Invoke($"Staged update in {versionDir} could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Removes every folder under <paramref name="root"/>, leaving a sibling
    /// named <paramref name="keepVersion"/> if given. <c>null</c> keeps nothing.
    /// </summary>
    public static void PruneExcept(string root, string? keepVersion)
    {
        if (!Directory.Exists(root)) return;

        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            // Ordinal name match; with a null keepVersion every folder, version or not, is
            // deleted.
            if (keepVersion is not null
                && string.Equals(Path.GetFileName(dir), keepVersion, System.StringComparison.Ordinal))
            {
                continue;
            }

            TryDelete(dir);
        }
    }

    /// <summary>
    /// Deletes every <i>version folder</i> whose name is at or below
    /// <paramref name="currentVersion"/>.
    /// </summary>
    /// <returns>How many folders were removed.</returns>
    public static int PruneInstalled(string root, string currentVersion)
    {
        if (!Directory.Exists(root)) return 0;

        var removed = 0;
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            if (!UpdatePolicy.TryParseVersion(Path.GetFileName(dir), out _))
            {
                continue;
            }

            // Greater than current is kept; equal counts as installed and is removed. For current
            // 2.1.0, 2.1.0 and 1.9.9 go, 2.1.1 stays.
            if (UpdatePolicy.Compare(Path.GetFileName(dir), currentVersion) > 0)
            {
                continue;
            }

            if (TryDelete(dir))
            {
                removed++;
            }
        }

        // Take the parent with us if it is now empty, so a fresh machine is not
        // left with a stray folder. Only the empty case is safe.
        try
        {
            // Any remaining file or folder, including non-version names, keeps the parent in
            // place.
            if (!Directory.EnumerateFileSystemEntries(root).Any())
            {
                Directory.Delete(root);
            }
        }
        catch
        {
            // It exists but will not delete: leave it. Its stale version dirs
            // were already removed above.
        }

        return removed;
    }

    /// <summary>
    /// Removes backup folders older than <paramref name="maxAge"/>, except
    /// ones the user has pinned with <see cref="KeepMarkerName"/>.
    /// </summary>
    /// <returns>How many folders were removed.</returns>
    public static int DeleteOldBackups(string appDir, System.DateTime nowUtc, System.TimeSpan maxAge)
    {
        var week = Path.Combine(appDir, BackupFolderName);
        if (!Directory.Exists(week)) return 0;

        var removed = 0;
        foreach (var dir in Directory.EnumerateDirectories(week))
        {
            try
            {
                // The marker pins a folder regardless of age.
                if (File.Exists(Path.Combine(dir, KeepMarkerName))) continue;
                // Age comes from the folder's last write time, which changes when its direct
                // entries change, so a recently touched backup waits longer.
                if (nowUtc - Directory.GetLastWriteTimeUtc(dir) <= maxAge) continue;

                if (TryDelete(dir))
                {
                    removed++;
                }
            }
            catch
            {
                // Skip what cannot be read or deleted; the folder is only backup data.
            }
        }

        // Take the empty parent with us so a long run of releases does not
        // leave an ever-growing list of nothing.
        try
        {
            if (!Directory.EnumerateFileSystemEntries(week).Any())
            {
                Directory.Delete(week);
            }
        }
        catch
        {
            // The parent folder's I/O is best-effort; backup data is non-critical.
        }

        return removed;
    }

    /// <summary>Version a program file reports about itself.</summary>
    public static string? ExeVersion(string exePath)
    {
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
            // An exe with no version resource reports 0.0.0, treated as unknown so it can never
            // match a manifest.
            if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0)
            {
                return null;
            }

            // Only three parts are returned, so the revision number is ignored when comparing with
            // the manifest.
            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Deletes a folder or file, swallowing anything that goes wrong.</summary>
    public static bool TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
            // Also true when nothing existed at the path, so callers' counts include
            // already-missing folders.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null Notes and NotesSha256
    /// are left out of the file.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
