/*
 * Sizes user data left by mail stores, database side files, PC vendor support tools and debugger
 * symbol caches. Most probes read spec.Argument, trimmed and lower-cased, to choose what to look
 * at, and answer an unrecognised value with a result that carries only a Reason. Files are
 * gathered with ProbeHelpers.Walk or checked by exact path. Their sizes are summed into bytes, a
 * count, evidence and the drive of a found path. The OEM probe also filters every file against
 * fixed never-touch roots before offering it.
 */
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// Offline mail stores: Outlook's offline mailboxes (.ost files) and the Windows Mail /
/// Calendar store. The argument picks one of them, or both when it is empty.
/// </summary>
internal sealed class MailStoresProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var evidence = new List<BloatEvidence>();
        long bytes = 0;

        // A missing argument becomes an empty string, which selects both stores. Values such as "
        // Outlook " are accepted after trimming and lower-casing.
        var store = (spec.Argument ?? "").Trim().ToLowerInvariant();
        // Any other value stops before touching the disk, and the raw argument is quoted in the
        // Reason.
        if (store is not "" and not "outlook" and not "unistore")
            return Task.FromResult(new DetectionResult { Reason = $"Unknown mail store \"{spec.Argument}\"; expected outlook or unistore." });

        // Outlook's offline mailbox is an .ost per account.
        var files = store is "" or "outlook"
            ? ProbeHelpers.Walk(ctx, ProbeHelpers.Sub(ctx, "LOCALAPPDATA", "Microsoft", "Outlook"),
                new WalkOptions(Extensions: ["ost"]))
            : WalkResult.Empty;

        // Each .ost adds its length to the running total. A file whose length can't be read still
        // becomes evidence, with 0 bytes.
        foreach (var f in files.Files)
        {
            var l = ProbeHelpers.FileLength(f) ?? 0;
            bytes += l;
            evidence.Add(ProbeHelpers.Ev(f, l, detail: "Outlook offline mailbox (rebuilt from the server)"));
        }

        // The Windows Mail / Calendar store is measured as a whole folder.
        var root = store is "" or "unistore" ? ProbeHelpers.Sub(ctx, "LOCALAPPDATA", "Comms", "UnistoreDB") : null;
        // root is null when only Outlook was asked for. The store is added only when DirSize
        // returns a size, and its locked flag is discarded.
        var rootSize = ProbeHelpers.DirSize(ctx, root, out _, includeHidden: false);
        if (rootSize is { } v)
        {
            bytes += v;
            evidence.Add(ProbeHelpers.Ev(root!, v, detail: "Windows Mail / Calendar store"));
        }

        if (evidence.Count == 0) return Task.FromResult(DetectionResult.Nothing);
        // Drive follows the first evidence entry: an .ost file when any exist, otherwise the mail
        // store folder. Detail always starts with the OST count and appends the store size only
        // when the store was measured.
        return Task.FromResult(new DetectionResult
        {
            Bytes = bytes,
            Count = evidence.Count,
            Evidence = ProbeHelpers.Top(ctx, evidence),
            Drive = ProbeHelpers.DriveOf(evidence[0].Path),
            Detail = $"{Words.Count(files.Files.Count, "Outlook OST file")}{(rootSize is { } s ? $"; Windows Mail store {ByteSize.Format(s, 1)}" : "")}"
        });
    }
}

/// <summary>
/// Database side files: the notification database's write-ahead log, which is only
/// reported once it has grown past 64 MB, the Timeline activity cache (size only) and
/// the legacy web cache database.
/// </summary>
internal sealed class DatabaseSidecarsProbe : ProbeBase
{
    /// <summary>
    /// 64 &lt;&lt; 20 is 67,108,864 bytes. The write-ahead log must be strictly larger than this to
    /// be reported, so a log of exactly that size still yields Nothing.
    /// </summary>
    public const long WalThreshold = 64L << 20;

    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // Each probe run picks exactly one sidecar. Unlike the mail probe, an empty argument falls
        // through to the default case and is rejected.
        switch ((spec.Argument ?? "").Trim().ToLowerInvariant())
        {
            case "wpn":
                var wal = ProbeHelpers.Sub(ctx, "LOCALAPPDATA", "Microsoft", "Windows", "Notifications", "wpndatabase.db-wal");
                // FileSize gets an empty path when the log path can't be built. The next check
                // treats either a null path or a missing size as no log.
                var len = ctx.Probe.FileSize(wal ?? "");
                if (wal is null || len is null)
                    return Task.FromResult(DetectionResult.Nothing with { Detail = "No notification write-ahead log present." });
                // The State entry naming the notification service is attached both above and below
                // the threshold.
                var w = new Dictionary<string, string> { ["service"] = "WpnUserService" };
                if (len.Value <= WalThreshold)
                    return Task.FromResult(DetectionResult.Nothing with
                    {
                        Detail = $"wpndatabase.db-wal is {ByteSize.Format(len.Value, 1)} (under the 64 MB threshold).",
                        State = w
                    });
                return Task.FromResult(new DetectionResult
                {
                    Bytes = len.Value,
                    Count = 1,
                    Paths = [wal],
                    Evidence = [ProbeHelpers.Ev(wal, len.Value, detail: "notification database write-ahead log")],
                    Detail = $"wpndatabase.db-wal has grown to {ByteSize.Format(len.Value, 1)}",
                    State = w,
                    Drive = ProbeHelpers.DriveOf(wal)
                });

            case "activities":
                // Each subfolder of ConnectedDevicesPlatform matched by "*" is checked for an
                // ActivitiesCache.db, and only files that exist are kept.
                var dbs = ProbeHelpers.SubDirs(ProbeHelpers.Sub(ctx, "LOCALAPPDATA", "ConnectedDevicesPlatform"), "*")
                    .Select(d => System.IO.Path.Combine(d, "ActivitiesCache.db")).Where(System.IO.File.Exists).ToList();
                // With no databases, the detail passed to FromFiles is null. Otherwise the detail
                // marks the result as size only.
                return Task.FromResult(ProbeHelpers.FromFiles(ctx, dbs, dbs.Count == 0 ? null : "Timeline activity cache (size only)", false));

            case "webcache":
                var idx = ProbeHelpers.Sub(ctx, "LOCALAPPDATA", "Microsoft", "Windows", "WebCache", "WebCacheV01.dat");
                if (idx is null || ctx.Probe.FileSize(idx) is not { } ix) return Task.FromResult(DetectionResult.Nothing);
                return Task.FromResult(new DetectionResult
                {
                    Bytes = ix,
                    Count = 1,
                    Evidence = [ProbeHelpers.Ev(idx, ix, detail: "Internet Explorer / legacy Edge cache database")],
                    Detail = $"WebCacheV01.dat is {ByteSize.Format(ix, 1)}",
                    Drive = ProbeHelpers.DriveOf(idx)
                });

            default:
                return Task.FromResult(new DetectionResult { Reason = $"Unknown database sidecar \"{spec.Argument}\"; expected wpn, activities or webcache." });
        }
    }
}

/// <summary>
/// Downloads, extractions and logs left by the HP, Dell and Lenovo support tools. What
/// has to survive everywhere: the recovery media (<c>\Dell\Recovery</c>,
/// <c>\SWSetup\App</c>, <c>\HP</c>, <c>\Lenovo</c>), the Dell configuration and the Dell
/// remediation and recovery-tool data.
/// </summary>
internal sealed class OemSupportDownloadsProbe : ProbeBase
{
    /// <summary>
    /// Minimum file ages in days before a walk offers anything: packages must be a week old,
    /// extracted files a day old and logs two weeks old.
    /// </summary>
    public const double PackageAgeDays = 7;
    public const double ExtractionAgeDays = 1;
    public const double LogAgeDays = 14;

    /// <summary>
    /// Roots built from the system drive are always present. The two ProgramData roots are dropped
    /// when Sub can't build them, so the list holds five to seven entries.
    /// </summary>
    public static IReadOnlyList<string> NeverTouch(DetectorContext ctx)
    {
        var drive = ProbeHelpers.SystemDrive(ctx);
        return new[]
        {
            $@"{drive}\Dell\Recovery", $@"{drive}\Dell\Config", $@"{drive}\SWSetup\App", $@"{drive}\HP", $@"{drive}\Lenovo",
            ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Dell", "SARemediation"), ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Dell", "SupportAssist", "OSRecovery")
        }.Where(p => p is not null).Select(p => p!).ToArray();
    }

    /// <summary>
    /// The root loses any trailing backslashes, and a separator is appended before the prefix test.
    /// With root C:\HP\, both C:\HP itself and C:\HP\a.log match, while C:\HPIA\a.exe does not.
    /// Case is ignored.
    /// </summary>
    internal static bool IsUnderOrEqual(string path, string root)
    {
        var r = root.TrimEnd('\\');
        return path.Equals(r, StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(r + @"\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The download, extraction and log locations of each vendor's support tools.</summary>
    private static IReadOnlyList<Location> LocationsFor(string vendor, DetectorContext ctx)
    {
        var drive = ProbeHelpers.SystemDrive(ctx);
        // Age gives an age filter alone. Logs adds the log age and limits the walk to .log files.
        WalkOptions Age(double d) => new(MinAgeDays: d);
        WalkOptions Logs() => new(MinAgeDays: LogAgeDays, Extensions: ["log"]);
        // An unrecognised vendor, including the empty string, gets an empty list, which RunAsync
        // turns into the unknown-vendor Reason. C:\SWSetup is walked as a whole, so its App
        // subfolder is kept out only by the never-touch filter.
        return vendor switch
        {
            "hp" => new Location[]
            {
                new(Path: $@"{drive}\SWSetup", Age(ExtractionAgeDays), "HP SoftPaq extractions"),
                new(Path: $@"{drive}\HPIA", Age(ExtractionAgeDays), "HP Image Assistant downloads"),
                new(Path: ProbeHelpers.Sub(ctx, "PROGRAMDATA", "HP", "HP Support Framework", "logs"), Logs(), "HP Support Framework logs")
            },
            "dell" => new Location[]
            {
                new(Path: $@"{drive}\Dell\Drivers", Age(ExtractionAgeDays), "Dell Update Package extractions"),
                new(Path: ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Dell", "drivers"), Age(ExtractionAgeDays), "Dell Update Package extractions"),
                new(Path: ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Dell", "UpdateService", "Downloads"), Age(PackageAgeDays), "Dell Update downloads"),
                new(Path: ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Dell", "Update", "Downloads"), Age(PackageAgeDays), "Dell Update downloads"),
                new(Path: $@"{drive}\Dell\UpdatePackage\Log", Logs(), "Dell Update Package logs"),
                new(Path: ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Dell", "SupportAssist", "Logs"), Logs(), "SupportAssist logs")
            },
            "lenovo" => new Location[]
            {
                new(Path: ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Lenovo", "SystemUpdate", "sessionSE", "Repository"), Age(PackageAgeDays), "Lenovo System Update repository"),
                new(Path: ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Lenovo", "Vantage", "Downloads"),
                    new WalkOptions(MinAgeDays: PackageAgeDays, Extensions: ["exe", "zip", "cab", "msi"]), "Lenovo Vantage downloads"),
                new(Path: ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Lenovo", "Vantage", "Updates"),
                    new WalkOptions(MinAgeDays: PackageAgeDays, Extensions: ["exe", "zip", "cab", "msi"]), "Lenovo Vantage updates"),
                new(Path: ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Lenovo", "SystemUpdate", "logs"), Logs(), "Lenovo System Update logs")
            },
            _ => []
        };
    }

    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var vendor = (spec.Argument ?? "").Trim().ToLowerInvariant();
        var locations = LocationsFor(vendor, ctx);
        if (locations.Count == 0)
            return Task.FromResult(new DetectionResult { Reason = $"Unknown OEM vendor \"{spec.Argument}\"; expected hp, dell or lenovo." });

        var never = NeverTouch(ctx);
        var paths = new List<string>();
        var evidence = new List<BloatEvidence>();
        int denied = 0;
        long bytes = 0;

        foreach (var l in locations)
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            // A location whose path couldn't be built or doesn't exist is skipped, and it adds
            // nothing to the denied count.
            if (l.Path is null || !System.IO.Directory.Exists(l.Path)) continue;
            var res = ProbeHelpers.Walk(ctx, l.Path, l.Options);
            denied += res.AccessDenied;
            long here = 0;
            long hereCount = 0;
            // Structural protection: nothing under a never-touch subtree is offered,
            // even when a pattern or an ambiguous glob would match it.
            foreach (var f in res.Files)
            {
                // Every file is tested against every never-touch root. For example,
                // C:\SWSetup\App\tool.exe, found while walking C:\SWSetup, is dropped.
                if (never.Any(n => IsUnderOrEqual(f, n))) continue;
                var len = ProbeHelpers.FileLength(f);
                // Files whose length can't be read are left out of the paths, the total and the
                // count.
                if (len is null) continue;
                paths.Add(f);
                here += len.Value;
                hereCount++;
            }
            // A location with no surviving files adds no evidence entry, but its access-denied
            // count has already been added.
            if (hereCount == 0) continue;
            bytes += here;
            evidence.Add(ProbeHelpers.Ev(l.Path, here, hereCount, l.Detail));
        }

        // With nothing offered, the result still carries the -5 confidence adjustment when any
        // walk hit denied entries.
        if (paths.Count == 0)
            return Task.FromResult(DetectionResult.Nothing with { ConfidenceDelta = denied > 0 ? -5 : 0 });

        // Detail gives the vendor's display name, then each location's description and size,
        // largest first. The vendor can only be one of the three here, since an unknown vendor
        // returned earlier.
        return Task.FromResult(new DetectionResult
        {
            Bytes = bytes,
            Count = paths.Count,
            Paths = paths,
            Evidence = ProbeHelpers.Top(ctx, evidence),
            Drive = ProbeHelpers.DriveOf(paths[0]),
            Detail = $"{(vendor == "hp" ? "HP" : vendor == "dell" ? "Dell" : "Lenovo")} support downloads: " +
                     string.Join("; ", evidence.OrderByDescending(e => e.Bytes).Select(e => $"{e.Detail} {ByteSize.Format(e.Bytes, 1)}")),
            ConfidenceDelta = denied > 0 ? -5 : 0
        });
    }

    /// <summary>A vendor location with its own walk options, since each path wants its own extensions and age.</summary>
    private sealed record Location(string? Path, WalkOptions Options, string Detail);
}

/// <summary>
/// Debugger symbol caches under the temp folders and at the root of the system drive;
/// debuggers download again what they need.
/// </summary>
internal sealed class SymbolCachesProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // Four candidate folders are listed. Distinct, with a case-insensitive comparer, removes
        // duplicates, for example when TEMP resolves to the same folder as LOCALAPPDATA\Temp, so
        // no folder is walked or counted twice.
        var drive = ProbeHelpers.SystemDrive(ctx);
        var dirs = new[]
        {
            ProbeHelpers.Sub(ctx, "LOCALAPPDATA", "Temp", "SymbolCache"),
            ProbeHelpers.Sub(ctx, "TEMP", "SymbolCache"),
            drive + @"\Symbols",
            drive + @"\SymCache"
        }.Where(d => d is not null).Select(d => d!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var paths = new List<string>();
        var evidence = new List<BloatEvidence>();
        int denied = 0;
        foreach (var d in dirs)
        {
            var res = ProbeHelpers.Walk(ctx, d);
            if (res.Count == 0) continue;
            paths.AddRange(res.Files);
            denied += res.AccessDenied;
            evidence.Add(ProbeHelpers.Ev(d, res.Bytes, res.Count, "symbol cache"));
        }

        // FromFiles builds the totals from the collected files. Its evidence is then replaced by
        // one entry per folder when any folder had files, and the -5 adjustment applies when a
        // walk that found files also hit denied entries.
        var d0 = ProbeHelpers.FromFiles(ctx, paths, paths.Count == 0 ? null : "symbol caches; debuggers re-download what they need", true);
        return Task.FromResult(d0 with
        {
            Evidence = evidence.Count > 0 ? ProbeHelpers.Top(ctx, evidence) : d0.Evidence,
            ConfidenceDelta = denied > 0 ? -5 : 0
        });
    }
}
