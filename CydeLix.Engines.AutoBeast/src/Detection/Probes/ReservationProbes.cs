/*
 * Three probes, each of which runs one elevated Windows tool through ProbeHelpers.RunCachedAsync
 * under its own cache key, parses the output and turns it into a DetectionResult. Each first
 * returns NeedsAdmin when the process is not elevated. A timeout, or output that does not parse,
 * yields a result that carries only a Reason. Figures the remediation side needs later travel in
 * the State dictionary as invariant-culture strings. The component store probe also leaves its
 * parsed facts in ctx.Cache under Scanner.ComponentStoreCacheKey.
 */
using System.Globalization;
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection.Parsers;
using CydeLix.Engines.AutoBeast.Platform;
using CydeLix.Engines.AutoBeast.Scanning;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// Shadow copy storage from <c>vssadmin list shadowstorage</c>, with the shadow copies from
/// <c>vssadmin list shadows</c> carried in the state as <c>id|createdUtc|volume</c>, oldest first,
/// for the step that trims them.
/// </summary>
internal sealed class ShadowStorageProbe : ProbeBase
{
    /// <summary>
    /// These are the keys under which RunCachedAsync holds the two vssadmin runs, one for each
    /// command line.
    /// </summary>
    public const string StorageCacheKey = "vssadmin.shadowstorage";
    public const string ShadowsCacheKey = "vssadmin.shadows";

    protected override async Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // The elevation check comes before any tool is started, so a non-elevated scan never runs
        // vssadmin.
        if (!ctx.Probe.IsElevated) return DetectionResult.NeedsAdmin("Reading shadow copy storage needs administrator rights.");

        var storageRun = await ProbeHelpers.RunCachedAsync(ctx, StorageCacheKey, "vssadmin.exe", "list shadowstorage", TimeSpan.FromSeconds(60)).ConfigureAwait(false);
        // A timeout returns a result with nothing measured, only the reason, rather than a
        // zero-byte finding.
        if (storageRun.TimedOut) return new DetectionResult { Reason = "vssadmin did not answer within 60 seconds." };
        var pairs = VssadminParser.ParseShadowStorage(storageRun.Output);
        // No storage pairs counts as nothing found. Reason is filled in only when the exit code is
        // nonzero, so an empty list from a vssadmin that failed is not reported as a clean
        // "nothing".
        if (pairs.Count == 0)
            return DetectionResult.Nothing with
            {
                Detail = "No shadow copy storage is set up.",
                Reason = storageRun.ExitCode == 0 ? null : $"vssadmin exited with code {storageRun.ExitCode}.",
            };

        // The shadow list is only fetched once storage exists. If that run times out, the list is
        // empty, so the bytes are still reported but Count is 0 and State holds an empty "shadows"
        // string.
        var shadowsRun = await ProbeHelpers.RunCachedAsync(ctx, ShadowsCacheKey, "vssadmin.exe", "list shadows", TimeSpan.FromSeconds(60)).ConfigureAwait(false);
        var shadows = shadowsRun.TimedOut ? [] : VssadminParser.ParseShadows(shadowsRun.Output);

        // The used bytes are summed over every storage pair; for example, 3 GiB on one volume and
        // 1 GiB on another gives Bytes of 4 GiB.
        var used = pairs.Sum(p => p.UsedBytes);
        // Drive is set only when all the storage sits on one volume (compared without regard to
        // case); with two or more volumes it stays null.
        var volumes = pairs.Select(p => p.OnVolume).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return new DetectionResult
        {
            Bytes = used,
            Count = shadows.Count,
            Drive = volumes.Length == 1 ? ProbeHelpers.DriveOf(volumes[0]) : null,
            Evidence = ProbeHelpers.Top(ctx, pairs.Select(p => new BloatEvidence(
                p.OnVolume + "\\System Volume Information", p.UsedBytes, null, null,
                $"shadow storage for {p.ForVolume}: {ByteSize.Format(p.UsedBytes, 1)} used, maximum "
                + (p.Unbounded ? "unbounded" : ByteSize.Format(p.MaxBytes, 1))))),
            Detail = $"{Words.Count(shadows.Count, "shadow copy")} using {ByteSize.Format(used, 1)}",
            State = new Dictionary<string, string>
            {
                ["usedBytes"] = used.ToString(CultureInfo.InvariantCulture),
                ["shadows"] = string.Join(";", shadows.OrderBy(s => s.CreatedUtc)
                    .Select(s => $"{s.Id}|{s.CreatedUtc.ToString("o", CultureInfo.InvariantCulture)}|{s.ForVolume}")),
            },
        };
    }
}

/// <summary>
/// Whether Windows holds its update reserve (<c>DISM /Get-ReservedStorageState</c>). DISM reports
/// no size, so the reserve is shown at the vector's typical size and marked estimated.
/// </summary>
internal sealed class ReservedStorageProbe : ProbeBase
{
    /// <summary>
    /// ReserveManagerKey is read for its ActiveScenario value, which tells whether the reserve is
    /// in use right now.
    /// </summary>
    public const string CacheKey = "dism.reservedstorage";
    public const string ReserveManagerKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\ReserveManager";

    protected override async Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        if (!ctx.Probe.IsElevated) return DetectionResult.NeedsAdmin("Reading the reserved storage state needs administrator rights.");

        // The timeout here is 120 seconds. The /English switch asks DISM for English output,
        // whatever the system language, so the parser sees one wording.
        var run = await ProbeHelpers.RunCachedAsync(ctx, CacheKey, "DISM.exe", "/Online /Get-ReservedStorageState /English", TimeSpan.FromSeconds(120)).ConfigureAwait(false);
        if (run.TimedOut) return new DetectionResult { Reason = "DISM did not answer within 120 seconds." };
        var state = DismParser.ParseReservedStorageState(run.Output);
        // A null state means the output held no recognisable state line; the exit code is put in
        // the reason.
        if (state is null)
            return new DetectionResult { Reason = $"DISM did not report the reserved storage state (exit code {run.ExitCode})." };
        // The drive is the system drive; it is attached to the "already off" result and the
        // blocked result as well.
        var drive = ProbeHelpers.DriveOf(ProbeHelpers.SystemDrive(ctx));
        if (!state.Enabled) return DetectionResult.Nothing with { Detail = "Reserved storage is already off.", Drive = drive };

        // Windows is using the reserve for an update right now; DISM refuses to change it then.
        if (ProbeHelpers.RegInt(ctx, ReserveManagerKey, "ActiveScenario") is > 0)
            return DetectionResult.BlockedBy("Windows is using the update reserve right now; try again after the update finishes.") with { Drive = drive };

        // DISM gives no size, so Bytes is the vector's TypicalMinBytes (its lower bound), and
        // Estimated is set to true. Count is 1 because there is a single reserve.
        return new DetectionResult
        {
            Bytes = vector.TypicalMinBytes,
            Count = 1,
            Estimated = true,
            Drive = drive,
            Detail = $"Reserved storage is on; Windows holds about {ByteSize.Format(vector.TypicalMinBytes, 1)} for updates",
            State = new Dictionary<string, string> { ["enabled"] = "1" },
        };
    }
}

/// <summary>
/// The component store as <c>DISM /AnalyzeComponentStore</c> reports it. The facts are left in
/// the scan's cache for the drive attribution. The argument "backups" reports the backups and
/// disabled features; anything else what a plain cleanup releases (that plus cache and
/// temporary data).
/// </summary>
internal sealed class ComponentStoreProbe : ProbeBase
{
    /// <summary>
    /// This key holds the analyze run, which can take as long as Scanner.ComponentStoreTimeout.
    /// </summary>
    public const string AnalyzeCacheKey = "dism.analyzecomponentstore";

    protected override async Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        if (!ctx.Probe.IsElevated) return DetectionResult.NeedsAdmin("Analyzing the component store needs administrator rights.");

        var run = await ProbeHelpers.RunCachedAsync(ctx, AnalyzeCacheKey, "DISM.exe",
            "/Online /Cleanup-Image /AnalyzeComponentStore /English", Scanner.ComponentStoreTimeout).ConfigureAwait(false);
        if (run.TimedOut) return new DetectionResult { Reason = "DISM did not finish analyzing the component store." };
        var facts = DismParser.ParseAnalyzeComponentStore(run.Output);
        if (facts is null)
            return new DetectionResult { Reason = $"DISM did not report the component store (exit code {run.ExitCode})." };
        // The parsed facts are stored only after a successful parse, so the cache entry is never
        // null. A failed parse or a timeout leaves it unset.
        ctx.Cache[Scanner.ComponentStoreCacheKey] = facts;

        // The argument is trimmed and compared without regard to case, and a missing argument
        // counts as "not backups". For example, with 1.2 GB of backups and 0.3 GB of cache,
        // "backups" gives 1.2 GB and anything else gives 1.5 GB.
        var backupsOnly = string.Equals(spec.Argument?.Trim(), "backups", StringComparison.OrdinalIgnoreCase);
        var bytes = backupsOnly ? facts.BackupsAndDisabledBytes : facts.BackupsAndDisabledBytes + facts.CacheAndTemporaryBytes;
        var winSxS = Path.Combine(ProbeHelpers.WinDir(ctx), "WinSxS");
        var state = new Dictionary<string, string>
        {
            ["reclaimablePackages"] = facts.PackagesReclaimable.ToString(CultureInfo.InvariantCulture),
            ["cleanupRecommended"] = facts.CleanupRecommended ? "1" : "0",
        };
        // recentUpdateDays appears in State only when SystemGates returns a value; otherwise the
        // key is absent.
        if (SystemGates.For(ctx).RecentUpdateDays() is { } days)
            state["recentUpdateDays"] = days.ToString(CultureInfo.InvariantCulture);

        // The result is marked Estimated because the bytes are DISM's figures and were not
        // measured. The evidence points at the WinSxS folder under the Windows directory.
        return new DetectionResult
        {
            Bytes = bytes,
            Count = facts.PackagesReclaimable,
            Estimated = true,
            Drive = ProbeHelpers.DriveOf(winSxS),
            Evidence = [new BloatEvidence(winSxS, bytes, facts.PackagesReclaimable, facts.LastCleanupUtc, "DISM /AnalyzeComponentStore")],
            Detail = $"Component store is {ByteSize.Format(facts.ActualBytes, 1)} ({ByteSize.Format(facts.SharedWithWindowsBytes, 1)} shared with Windows); "
                     + $"{ByteSize.Format(facts.BackupsAndDisabledBytes, 1)} backups and disabled features, "
                     + $"{ByteSize.Format(facts.CacheAndTemporaryBytes, 1)} cache and temporary data"
                     + (facts.CleanupRecommended ? "; cleanup recommended" : ""),
            State = state,
        };
    }
}
