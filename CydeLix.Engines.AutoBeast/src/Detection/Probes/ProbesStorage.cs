using System.IO;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection.Parsers;
using CydeLix.Engines.AutoBeast.Execution;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// Sizes the FileRepository packages that are superseded and not in use. `pnputil /enum-drivers`
/// lists everything; the store also holds packages that are no longer the newest version of any
/// device. Reports the finding as blocked when the caller's ignore list refuses the packages.
/// </summary>
internal sealed class DriverStoreProbe : ProbeBase
{
    /// <summary>
    /// Cache keys under which the pnputil listings are shared.
    /// </summary>
    public const string DriversCacheKey = "pnputil.enum-drivers";
    public const string DevicesCacheKey = "pnputil.enum-devices";

    /// <summary>
    /// A pending update install is the one way an "unreferenced" package turns out
    /// not to be orphaned: the driver was just installed, the machine has not
    /// rebooted yet, and the new package is listed before it is reflected in the
    /// in-use set.
    /// </summary>
    public const string RebootPendingReason =
        "Windows is waiting for a restart to finish installing updates: a driver installed minutes ago is not yet reflected in the in-use set";

    protected override async Task<DetectionResult?> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // Elevation is checked first, before the restart gate or any pnputil run.
        if (!ctx.Probe.IsElevated) return DetectionResult.NeedsAdmin("Listing driver packages needs administrator rights.");

        // A pending restart means a just-installed driver is not yet in the in-use set.
        if (SystemGates.For(ctx).RebootPending().Blocked) return DetectionResult.BlockedBy(RebootPendingReason);

        var drivers = await ProbeHelpers.RunCachedAsync(ctx, DriversCacheKey, "pnputil.exe", "/enum-drivers", TimeSpan.FromSeconds(120)).ConfigureAwait(false);
        // A timeout returns a result carrying only a reason, not the Nothing result, so it is not
        // reported as an empty store.
        if (drivers.TimedOut) return new DetectionResult { Reason = "pnputil did not answer within 120 seconds." };

        var packages = PnputilParser.ParseEnumDrivers(drivers.Output);
        if (packages.Count == 0)
        {
            return DetectionResult.Nothing with
            {
                Detail = "No third-party driver packages listed.",
                Reason = drivers.ExitCode == 0 ? null : $"pnputil exited with code {drivers.ExitCode}.",
            };
        }

        // The planner aims the executor at each package by what /enum-drivers prints – the
        // "Published Name" – hence the match on PublishedName below.
        var devices = await ProbeHelpers.RunCachedAsync(ctx, DevicesCacheKey, "pnputil.exe", "/enum-devices /drivers", TimeSpan.FromSeconds(120)).ConfigureAwait(false);

        // `pnputil /enum-drivers` reports no state, so "unreferenced" is all it offers.
        // `/enum-devices /drivers` names what each device is actually using, by the
        // OEM#.inf it was installed under.
        // Without a device listing nothing can be marked in use, so no package is reported.
        if (devices.TimedOut || devices.ExitCode != 0)
            return new DetectionResult { Reason = devices.TimedOut ? "pnputil did not answer within 120 seconds." : $"pnputil exited with code {devices.ExitCode}." };
        var inUse = PnputilParser.ParseInUseDriverNames(devices.Output);
        // An empty in-use set, from an empty listing, leaves every package unmarked,
        // so none is excluded as in use.
        if (inUse.Count > 0)
            packages = packages.Select(p => inUse.Contains(p.PublishedName) ? p with { InUse = true } : p).ToList();

        var superseded = PnputilParser.Superseded(packages);
        if (superseded.Count == 0)
            return DetectionResult.Nothing with { Detail = $"{Core.Files.Words.Count(packages.Count, "driver package")} listed; none superseded." };

        // The semicolon-joined PublishedName list is the state handed on with the finding and
        // checked against the ignore list, so a refusal there blocks the whole finding before any
        // sizing.
        var state = new Dictionary<string, string> { ["packages"] = string.Join(";", superseded.Select(p => p.PublishedName)) };
        var withheld = ProbeAction.DriverPackageRefusal(ctx.Ignore, state);
        if (withheld is not null) return DetectionResult.BlockedBy(withheld);

        // Everything, exhibits and export folders alike, lives under one FileRepository.
        var store = Path.Combine(ProbeHelpers.WinDir(ctx), "System32", "DriverStore", "FileRepository");
        var bytes = 0L;
        var largeExceeds = false;
        var evidence = new List<BloatEvidence>();

        foreach (var group in superseded.GroupBy(p => p.OriginalName, StringComparer.OrdinalIgnoreCase))
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            var stem = Path.GetFileNameWithoutExtension(group.Key);

            // Folders are matched under both "<OriginalName>_*" and "<stem>.inf_*"; Distinct drops
            // a folder that both patterns return so it is sized once.
            var dirs = ProbeHelpers.SubDirs(store, group.Key + "_*")
                .Concat(ProbeHelpers.SubDirs(store, stem + ".inf_*"))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var groupBytes = 0L;
            // A group whose folders cannot be found counts as unknown, so the finding is marked
            // estimated instead of presenting zero bytes as exact.
            var unknown = dirs.Count == 0;
            foreach (var dir in dirs)
            {
                var size = ProbeHelpers.DirSize(ctx, dir, out var limitExceeded);

                // A directory past the limit or unreadable has no reliable size; adding it
                // would smuggle a confident undercount into the finding.
                if (limitExceeded || size is null) unknown = true;
                else groupBytes += size.Value;
            }

            var packagesInGroup = group.ToList();
            // More folders than packages for one OriginalName scales the group total by
            // packages/folders, e.g. 3 folders totalling 300 MB for 2 packages report 200 MB, and
            // the result is flagged as estimated.
            if (dirs.Count > packagesInGroup.Count)
            {
                // More folders than packages share this OriginalName: split the size
                // proportionally instead of over-attributing it.
                groupBytes = (long)(groupBytes * (double)packagesInGroup.Count / dirs.Count);
                largeExceeds = true;
            }
            if (unknown) largeExceeds = true;
            bytes += groupBytes;

            // Each package in the group gets an equal share; integer division drops the remainder,
            // so the evidence entries can sum to a few bytes less than the group total.
            var each = packagesInGroup.Count > 0 ? groupBytes / packagesInGroup.Count : 0;
            foreach (var pkg in packagesInGroup)
            {
                var newest = PnputilParser.NewestOfGroup(packages, pkg);
                evidence.Add(new BloatEvidence(
                    pkg.PublishedName, each, null, pkg.Date,
                    $"{pkg.PublishedName} - {pkg.Provider} {pkg.Version} - superseded by {newest?.Version ?? "a newer package"}"));
            }
        }

        return new DetectionResult
        {
            Bytes = bytes,
            Count = superseded.Count,
            Estimated = largeExceeds,
            Drive = ProbeHelpers.DriveOf(store),
            Detail = $"{Core.Files.Words.Count(superseded.Count, "superseded driver package")} of {packages.Count} listed" + (largeExceeds ? " (size estimated)" : ""),
            State = state,
            Evidence = ProbeHelpers.Top(ctx, evidence),
        };
    }
}

/// <summary>
/// OneDrive files that still occupy disk. Skips files with FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
/// (content not local), Offline files, and anything Pinned, which the user chose to keep local.
/// Walks ONEDRIVE and keeps a per-top-folder tally; the evidence entries derive from
/// it, which is how the total here equals the sum of its entries.
/// </summary>
internal sealed class OneDriveOnDemandProbe : ProbeBase
{
    // The raw file-attribute values. Named here so the intent reads without needing
    // System.IO.FileAttributes to resolve these two members.
    public const int RecallOnDataAccess = 0x00400000;
    public const int Pinned = 0x00080000;

    protected override Task<DetectionResult?> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var root = ProbeHelpers.Var(ctx, "ONEDRIVE");
        if (root is null || !Directory.Exists(root))
            return Task.FromResult<DetectionResult?>(DetectionResult.Nothing with { Detail = "OneDrive is not set up for this account." });

        // A walk of the user's whole OneDrive. Fine as a deep one, too slow for a quick scan.
        if (ctx.Quick) return Task.FromResult<DetectionResult?>(DetectionResult.Nothing with { Detail = "skipped in quick scan" });

        // One pass, one classification. Bytes and Count are local files not pinned.
        long bytes = 0, count = 0;
        var perTop = new Dictionary<string, (long Bytes, long Count)>(StringComparer.OrdinalIgnoreCase);

        void Count(string file, string top)
        {
            try
            {
                var info = new FileInfo(file);
                var attrs = (int)info.Attributes;
                // 0x1000 is the Offline attribute; any one of the three flags excludes the file
                // from the local total.
                if ((attrs & RecallOnDataAccess) != 0 || (attrs & Pinned) != 0 || (attrs & 0x1000 /*Offline*/) != 0) return;
                bytes += info.Length;
                count++;
                perTop.TryGetValue(top, out var tot);
                // Every counted file adds to both the grand total and its top folder's entry,
                // which keeps the total equal to the sum of the evidence entries.
                perTop[top] = (tot.Bytes + info.Length, tot.Count + 1);
            }
            catch { /* gone between enumeration and stat */ }
        }

        var folders = new Stack<(string Path, string Top)>();
        // Each first-level folder is its own tally key, carried down through its subtree.
        foreach (var d in ProbeHelpers.SubDirs(root, "*")) folders.Push((d, d));
        // Files directly in the OneDrive root are tallied under the root path itself.
        foreach (var f in ProbeHelpers.Files(root, "*")) Count(f, root);

        while (folders.Count > 0)
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            var (folder, top) = folders.Pop();
            IEnumerable<FileSystemInfo> entries;
            // A folder that cannot be listed is skipped; the walk carries on with the rest.
            try { entries = new DirectoryInfo(folder).EnumerateFileSystemInfos(); }
            catch { continue; }
            foreach (var entry in entries)
            {
                // Reparse points are not followed: a junction could lead outside this tree.
                if (entry is DirectoryInfo d)
                {
                    if (!d.Attributes.HasFlag(FileAttributes.ReparsePoint)) folders.Push((d.FullName, top));
                }
                else Count(entry.FullName, top);
            }
        }

        if (count == 0) return Task.FromResult<DetectionResult?>(DetectionResult.Nothing with { Detail = "Every OneDrive file is already online-only or pinned." });

        return Task.FromResult<DetectionResult?>(new DetectionResult
        {
            Bytes = bytes,
            Count = count,
            Drive = ProbeHelpers.DriveOf(root),
            Evidence = ProbeHelpers.Top(ctx, perTop.Select(kv => ProbeHelpers.Ev(kv.Key, kv.Value.Bytes, kv.Value.Count, "locally available, not pinned"))),
            Detail = $"{Core.Files.Words.Count(count, "file")} ({Core.Files.ByteSize.Format(bytes)}) are kept on this PC and could be made online-only",
        });
    }
}

/// <summary>
/// Windows Backup images and File History versions on each fixed drive, sized per
/// container folder rather than per restore point.
/// </summary>
internal sealed class BackupsProbe : ProbeBase
{
    protected override Task<DetectionResult?> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // Only fixed drives are scanned; when none are reported, the system drive is used so the
        // probe still checks one location.
        var drives = ctx.Probe.Drives().Where(d => d.IsFixed).Select(d => d.Letter.TrimEnd('\\')).ToList();
        if (drives.Count == 0) drives.Add(ProbeHelpers.SystemDrive(ctx));

        // An empty or missing argument selects both stores; the comparison is case-insensitive and
        // ignores surrounding spaces.
        var kind = (spec.Argument ?? "").Trim().ToLowerInvariant();
        var image = kind is "" or "imagebackup";
        var history = kind is "" or "filehistory";
        if (!image && !history)
            return Task.FromResult<DetectionResult?>(new DetectionResult { Reason = "Unknown backup store \"" + spec.Argument + "\"; expected imagebackup or filehistory." });

        // A null path marks a store not selected for that drive.
        IEnumerable<(string? Path, string Label)> roots = drives.SelectMany(d => new[]
        {
            (image ? d + "\\WindowsImageBackup" : null, "Windows Backup system image"),
            (history ? d + "\\FileHistory" : null, "File History versions"),
        });
        return Task.FromResult<DetectionResult?>(ProbeHelpers.SizeDirs(ctx, roots));
    }
}

internal sealed class MobileSyncBackupsProbe : ProbeBase
{
    protected override Task<DetectionResult?> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx) => Task.FromResult<DetectionResult?>(
        ProbeHelpers.SizeDirs(ctx, new[]
        {
            (ProbeHelpers.Sub(ctx, "APPDATA", "Apple Computer", "MobileSync", "Backup"), "iTunes device backups"),
            (ProbeHelpers.Sub(ctx, "USERPROFILE", "Apple", "MobileSync", "Backup"), "Apple Devices app backups"),
        }));
}

internal sealed class GameCapturesProbe : ProbeBase
{
    protected override Task<DetectionResult?> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx) => Task.FromResult<DetectionResult?>(
        ProbeHelpers.SizeDirs(ctx, new[] { (ProbeHelpers.Sub(ctx, "VIDEOS", "Captures"), "Game Bar recordings and screenshots") }));
}

/// <summary>
/// Bytes and counts in your Downloads folder that have not been touched in 30, 90, or 365
/// days. The reported total is what is older than 90 days.
/// </summary>
internal sealed class DownloadsAgingProbe : ProbeBase
{
    protected override Task<DetectionResult?> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var downloads = ProbeHelpers.Var(ctx, "DOWNLOADS");
        if (downloads is null || !Directory.Exists(downloads)) return Task.FromResult<DetectionResult?>(DetectionResult.Nothing);

        long d30 = 0, d90 = 0, d365 = 0, c30 = 0, c90 = 0, c365 = 0, all = 0, n = 0;
        var work = new Stack<string>();
        work.Push(downloads);
        while (work.Count > 0)
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            var dir = work.Pop();
            IEnumerable<FileSystemInfo> entries;
            try { entries = new DirectoryInfo(dir).EnumerateFileSystemInfos(); } catch { continue; }
            foreach (var entry in entries)
            {
                if (entry is DirectoryInfo sub)
                {
                    // Reparse-point directories are not followed, so a junction cannot lead the
                    // walk outside Downloads.
                    if (!sub.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint)) work.Push(sub.FullName);
                    continue;
                }
                if (entry is not FileInfo file) continue;
                long length;
                double age;
                // A file whose length or age cannot be read is left out of every bucket and of the
                // overall total.
                try { length = file.Length; age = ProbeHelpers.AgeDays(ctx, file); } catch { continue; }
                all += length;
                n++;
                // The buckets overlap: a file 400 days old counts toward 30, 90 and 365, so the
                // three evidence entries are not additive.
                if (age > 30) { c30 += length; d30++; }
                if (age > 90) { c90 += length; d90++; }
                if (age > 365) { c365 += length; d365++; }
            }
        }

        // Also reached when no file could be read, not only when the folder is literally empty.
        if (n == 0) return Task.FromResult<DetectionResult?>(DetectionResult.Nothing with { Detail = "Downloads is empty." });
        var evidence = new List<BloatEvidence>
        {
            new(downloads + " (older than 30 days)", c30, d30, null, $"{Core.Files.Words.Count(d30, "file")} not touched in 30 days"),
            new(downloads + " (older than 90 days)", c90, d90, null, $"{Core.Files.Words.Count(d90, "file")} not touched in 90 days"),
            new(downloads + " (older than 365 days)", c365, d365, null, $"{Core.Files.Words.Count(d365, "file")} not touched in a year"),
        };
        return Task.FromResult<DetectionResult?>(new DetectionResult
        {
            Bytes = c90,
            Count = d90,
            Evidence = evidence,
            Drive = ProbeHelpers.DriveOf(downloads),
            Detail = $"Downloads holds {Core.Files.ByteSize.Format(all)} in {Core.Files.Words.Count(n, "file")}; {Core.Files.ByteSize.Format(c30)} older than 30 days, {Core.Files.ByteSize.Format(c90)} older than 90 days, {Core.Files.ByteSize.Format(c365)} older than a year",
        });
    }
}
