using CydeLix.Core.Files;

namespace CydeLix.Engines.Insights.Recommendations;

/// <summary>
/// The recommendation rules. Each one reads <see cref="InsightsFacts"/> and
/// returns zero or one <see cref="Recommendation"/>. None of them look at the
/// drives. The facts that drove a suggestion travel with it in <c>learned_from</c>.
/// </summary>
public static class Rules
{
    private const long GiB = 1024L * 1024 * 1024;
    private const long MiB = 1024L * 1024;

    /// <summary>Past this point a projection invites nothing but scepticism.</summary>
    public const double FillForecastMaxDays = 90;

    /// <summary>A restore point has to be older than this before it is worth repeating.</summary>
    public const int RestorePointDays = 30;

    /// <summary>An SSD trim is left alone for this long after the last one.</summary>
    public const int TrimDays = 30;

    /// <summary>No storage scan for this long means the rest of the advice is guesswork.</summary>
    public const int ScanDays = 14;

    /// <summary>AutoBeast stops <em>prompting</em> for space it could reclaim under this much.</summary>
    public const long AutoBeastMinBytes = GiB;

    /// <summary>At or above this much the suggestion picks the weekly deep profile instead of the daily light one.</summary>
    public const long AutoBeastDeepBytes = 5 * GiB;

    /// <summary>
    /// AutoBeast's scan can find space in use that <em>no category can give you back</em> — reserved storage, shadow copies,
    /// the component store, hard links counted more than once. Over this much of it, the space deserves an explanation.
    /// </summary>
    public const long AutoBeastUnaccountedMinBytes = 20 * GiB;

    /// <summary>Commit charge above this fraction of the limit is close to the ceiling.</summary>
    public const double CommitHighFraction = 0.90;

    /// <summary>Less than this fraction of the total left available is short.</summary>
    public const double LowAvailableFraction = 0.10;

    /// <summary>Non-paged pool above this size is unusual for a healthy machine and is worth a look.</summary>
    public const long NonPagedPoolHighBytes = 3L * GiB / 2;

    /// <summary>Driver packages a newer version replaced are only worth removing past this much on disk.</summary>
    public const long SupersededMinBytes = 100L * MiB;

    /// <summary>This many unplugged devices still owning their drivers is enough to mention.</summary>
    public const int HiddenDevicesMin = 10;

    /// <summary>This many graphics driver resets in a month is not a one-off.</summary>
    public const int DisplayResetsMin = 3;

    /// <summary>Driver-blamed blue screens only count this recently.</summary>
    public const int StopErrorDays = 90;

    /// <summary>
    /// Covers the dump file being larger than RAM and the page file being sized against installed rather than visible memory on machines
    /// with hardware-reserved memory.
    /// </summary>
    private const long DumpHeadroomBytes = 256L * MiB + MiB;

    /// <summary>
    /// How far back "your PC keeps getting too hot" looks. Seven days is long enough for three separate episodes and short
    /// enough that fixing the cause (blocked vents, a new GPU driver, a blanket over the laptop) shows up as the absence of the advice.
    /// </summary>
    public const int ThermalAlertDays = 7;

    /// <summary>Below this many alerts there is nothing to discern — one high reading is a spike, not a habit.</summary>
    public const int ThermalAlertsMin = 3;

    /// <summary>Every active rule, best evidence-weighted acted signal first.</summary>
    public static IReadOnlyList<Recommendation> Evaluate(InsightsFacts f)
    {
        var list = new List<Recommendation>();
        // Rules return null when they have nothing to say, and this drops those nulls so the list
        // holds only real suggestions.
        void Add(Recommendation? r) { if (r is not null) list.Add(r); }

        // Both per-drive rules skip drives whose root path the ignore list excludes. The root is
        // written as "C:\" style, the same form the scan action sends.
        foreach (var d in f.Drives.Where(d => !PathSkipped(f, d.Id + "\\"))) Add(FillRate(f, d));
        foreach (var d in f.Drives.Where(d => !PathSkipped(f, d.Id + "\\"))) Add(LowSpace(f, d));
        Add(JunkFound(f));
        Add(WindowsUpdateCache(f));
        Add(Duplicates(f));
        list.AddRange(StartupItems(f));
        Add(RestorePoint(f));
        Add(Thermal(f));
        Add(ShaderCaches(f));
        // A null volume list is treated as empty. Each volume can produce a fragmentation card, a
        // TRIM card, or neither; the kind checks inside keep the two apart.
        foreach (var v in f.Volumes ?? Array.Empty<VolumeInfo>())
        {
            Add(Fragmentation(f, v));
            Add(Trim(f, v));
        }

        Add(VaultExpiring(f));
        Add(NoRecentScan(f));
        Add(AutoBeast(f));
        Add(AutoBeastUnaccounted(f));
        list.AddRange(SystemRules(f));
        list.AddRange(ThermalRules(f));

        // Sorts by category band first and by confidence second; the result is a new array, so
        // callers never see the working list.
        return list.OrderByDescending(Priority).ThenByDescending(r => r.Confidence).ToArray();
    }

    /// <summary>
    /// Places recommendations by kind of problem first and by how large it is second. Safety outranks space,
    /// space outranks performance and gaming; within space the size lifts a card by up to one band. Confidence breaks ties.
    /// </summary>
    private static double Priority(Recommendation r)
    {
        // Space cards rise with their byte impact and cap one band up, so 5 GiB or more scores 4
        // and ties with Safety. Example: 2.5 GiB gives 3 + 0.5 = 3.5, which is above Performance
        // at 2.5. A null Bytes counts as zero and scores a flat 3.
        double band = r.Category switch
        {
            RecommendationCategory.Safety => 4,
            RecommendationCategory.Space => 3 + Math.Min(1, (r.Impact.Bytes ?? 0) / (5.0 * GiB)),
            RecommendationCategory.Performance => 2.5,
            RecommendationCategory.Gaming => 2,
            _ => 1,
        };
        // The band is the only sort key this returns; confidence is applied afterwards by
        // ThenByDescending in Evaluate.
        return band;
    }

    // ---------------------------------------------------------------- capacity

    /// <summary>
    /// Least squares over the drive's own trend points. The slope is negative when
    /// space is being used up, and the forecast falls out of it.
    /// </summary>
    public static FillForecast? Forecast(IReadOnlyList<TrendPoint> trend, string driveId, DateTime nowUtc)
    {
        // Only trend points that recorded this drive are used, sorted by time so the first and
        // last samples mark the span.
        var pts = trend.Where(p => p.FreeBytesByDrive.ContainsKey(driveId)).OrderBy(p => p.Utc).ToList();
        // At least three samples are needed, so two points cannot define a "trend" exactly.
        if (pts.Count < 3) return null;

        var t0 = pts[0].Utc;
        var span = (pts[^1].Utc - t0).TotalDays;
        if (span < 2) return null;   // two points a few hours apart is noise, not a rate

        var xs = pts.Select(p => (p.Utc - t0).TotalDays).ToArray();
        var ys = pts.Select(p => (double)p.FreeBytesByDrive[driveId]).ToArray();

        var mx = xs.Average();
        var my = ys.Average();
        double sxx = 0, sxy = 0, syy = 0;
        for (var i = 0; i < xs.Length; i++)
        {
            sxx += (xs[i] - mx) * (xs[i] - mx);
            sxy += (xs[i] - mx) * (ys[i] - my);
            syy += (ys[i] - my) * (ys[i] - my);
        }
        // All samples at one instant leave no spread in x and so no slope; the span check above
        // already rules this out for spans of two days or more.
        if (sxx <= 0) return null;

        var slope = sxy / sxx;                      // free bytes per day
        if (slope >= 0) return null;                // not consuming space, nothing to forecast

        // R² is forced to 0 when free space never changed, which also avoids dividing by zero.
        // Confidence scoring reads this value.
        var r2 = syy <= 0 ? 0 : (sxy * sxy) / (sxx * syy);

        // Fit free space over days since the first sample, evaluate now, and the
        // days left is what free space will be worth at the given slope.
        var intercept = my - slope * mx;
        var now = (nowUtc - t0).TotalDays;
        // Free space now is the fitted value at the current moment, clamped between zero and the
        // last measured sample. The fit can therefore never report more free space than was last
        // observed, nor a negative amount.
        var freeNow = Math.Max(0, Math.Min(ys[^1], intercept + slope * now));
        // The slope is negative at this point, so the result is a positive number of days.
        // Example: 50 GiB free falling 2 GiB a day gives 25 days.
        var daysToFull = freeNow / -slope;

        return new FillForecast(-slope, daysToFull, span, pts.Count, r2);
    }

    private static Recommendation? FillRate(InsightsFacts f, DriveInfoDto d)
    {
        var fc = Forecast(f.Trend, d.Id, f.NowUtc);
        // Forecasts beyond 90 days are dropped as too speculative; drives that are not losing
        // space never produce a forecast at all.
        if (fc is null || fc.DaysToFull > FillForecastMaxDays) return null;

        // Rounds to whole days and never shows fewer than one, so the title never says "0 days".
        var days = Math.Max(1, (int)Math.Round(fc.DaysToFull));
        var rate = ByteSize.Format((long)(fc.BytesPerDay * 7), 1);

        return new Recommendation
        {
            Id = "fill-rate-" + d.Letter.ToUpperInvariant(),   // one projection per drive, not one global one
            Title = $"At the current rate {d.Id} will be full in ~{days} day{(days == 1 ? "" : "s")}",
            Description = $"{d.Id} is losing about {rate} of free space a week. Map the drive to see what is growing before it runs out.",
            Category = RecommendationCategory.Space,
            Impact = new RecommendationImpact { Bytes = (long)(fc.BytesPerDay * 7) },
            // Steadier, longer, better-sampled trends earn more confidence.
            Confidence = (int)Math.Round(Math.Clamp(45 + 40 * fc.RSquared + Math.Min(15, fc.Points * 1.5), 30, 95)),
            LearnedFrom = $"{d.Id} lost {rate}/week over the last {Math.Round(fc.SpanDays)} days ({fc.Points} samples)",
            Action = new SuggestedAction
            {
                Id = "scan-" + d.Letter,
                Label = $"Map {d.Id}",
                RpcMethod = "storage.scan",
                Params = new { roots = new[] { d.Id + "\\" } },
                Risk = RiskTier.Safe,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    private static Recommendation? LowSpace(InsightsFacts f, DriveInfoDto d)
    {
        // A zero or negative total would make the fraction meaningless, so such drives are
        // skipped.
        if (d.TotalBytes <= 0) return null;
        var available = (double)d.FreeBytes / d.TotalBytes;
        // Below 10% free counts as low. Example: 40 GB free on a 500 GB drive is 8%, which
        // triggers the card.
        if (available >= LowAvailableFraction) return null;

        return new Recommendation
        {
            Id = "low-space-" + d.Letter.ToUpperInvariant(),
            Title = $"{d.Id} has only {ByteSize.Format(d.FreeBytes, 1)} free ({Math.Round(available * 100)}%)",
            Description = "Windows and apps slow down and updates can fail when a drive is nearly full. Map the drive to find what is taking the space.",
            Category = RecommendationCategory.Space,
            Impact = new RecommendationImpact { Bytes = d.FreeBytes },
            Confidence = 95,
            Action = new SuggestedAction
            {
                Id = "scan-" + d.Letter,
                Label = $"Map {d.Id}",
                RpcMethod = "storage.scan",
                Params = new { roots = new[] { d.Id + "\\" } },
                Risk = RiskTier.Safe,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    // ---------------------------------------------------------------- cleaner

    /// <summary>
    /// Safe junk the last cleaner analysis found. Only categories the cleaner rates
    /// safe, and that this account is able to clean, count.
    /// </summary>
    private static Recommendation? JunkFound(InsightsFacts f)
    {
        var last = f.LastAnalysis;
        // The 1 GiB gate is applied to the whole analysis total, before the safe-category filter
        // narrows it. The card can therefore offer less than 1 GiB.
        if (last is null || last.TotalBytes < GiB) return null;

        // Protected rows are invisible here: the user asked not to be re-pestered about them.
        var safe = last.Categories.Where(c =>
            string.Equals(c.RiskTier, "safe", StringComparison.OrdinalIgnoreCase) &&
            c.SkippedReason is null &&
            c.Bytes > 0 &&
            (f.IsElevated || !c.RequiresElevation) &&   // a standard account cannot be offered what it cannot do
            !ItemProtected(f, "cleaner", c.Id))
            .ToList();
        // Nothing in the safe categories that this account may clean means nothing is offered.
        if (safe.Count == 0) return null;

        var bytes = safe.Sum(c => c.Bytes);
        var items = safe.Sum(c => c.Count);
        // Only the three largest category names appear in the text; every matching category id
        // still goes into the action.
        var biggest = safe.OrderByDescending(c => c.Bytes).Take(3).Select(c => c.Name).ToList();

        return new Recommendation
        {
            Id = "junk-found",
            Title = $"Clean {ByteSize.Format(bytes, 1)} of safe junk",
            Description = $"The last analysis found {ByteSize.Format(last.TotalBytes, 1)} of junk; " +
                          $"{ByteSize.Format(bytes, 1)} in {items:N0} items is in safe categories " +
                          $"({string.Join(", ", biggest)}). Everything goes to the vault first.",
            Category = RecommendationCategory.Space,
            Impact = new RecommendationImpact { Bytes = bytes },
            Confidence = 90,
            LearnedFrom = f.LastAnalysisUtc is { } at ? $"Cleaner analysis {Ago(f.NowUtc, at)}" : "Last cleaner analysis",
            Action = new SuggestedAction
            {
                Id = "clean-safe",
                Label = $"Clean {ByteSize.Format(bytes, 1)}",
                RpcMethod = "cleaner.execute",
                Risk = RiskTier.Safe,
                Params = new
                {
                    analysisId = last.AnalysisId,
                    selection = new { categoryIds = safe.Select(c => c.Id).ToArray() },
                    options = new { quarantine = true },
                },
            },
            CreatedUtc = f.NowUtc,
        };
    }

    /// <summary>
    /// Windows Update's download cache is safe to clear: whatever is needed will be re-fetched.
    /// </summary>
    private static Recommendation? WindowsUpdateCache(InsightsFacts f)
    {
        var last = f.LastAnalysis;
        if (last is null) return null;

        var cat = last.Categories.Where(c =>
            string.Equals(c.Group, "windowsUpdate", StringComparison.OrdinalIgnoreCase) &&
            c.SkippedReason is null && c.Bytes > 0 &&
            !ItemProtected(f, "cleaner", c.Id)).ToList();
        if (cat.Count == 0) return null;

        var bytes = cat.Sum(c => c.Bytes);
        // The size gate is applied after protected and skipped rows are removed, so only space the
        // user could actually clear counts.
        if (bytes < GiB) return null;
        // One category that needs admin is enough to mark the whole action elevated. Otherwise the
        // flag is left null rather than false.
        var needsAdmin = cat.Any(c => c.RequiresElevation);

        return new Recommendation
        {
            Id = "windows-update-cache",
            Title = $"Windows Update is holding {ByteSize.Format(bytes, 1)} of old downloads",
            Description = "Installed update packages stay in the download cache. Removing them is safe; Windows re-downloads anything it still needs.",
            Category = RecommendationCategory.Space,
            Impact = new RecommendationImpact { Bytes = bytes },
            Confidence = 85,
            Action = new SuggestedAction
            {
                Id = "clean-windows-update",
                Label = $"Clear {ByteSize.Format(bytes, 1)}",
                RpcMethod = "cleaner.execute",
                Risk = RiskTier.Low,
                RequiresElevation = needsAdmin ? true : null,
                Params = new
                {
                    analysisId = last.AnalysisId,
                    selection = new { categoryIds = cat.Select(c => c.Id).ToArray() },
                    options = new { quarantine = true },
                },
            },
            CreatedUtc = f.NowUtc,
        };
    }

    // ---------------------------------------------------------------- duplicates

    /// <summary>
    /// The last duplicate scan left proof the files existed. The recommendation
    /// never points at one of them: it reruns the scan over the roots that were
    /// scanned, where the user still decides which copy to keep.
    /// </summary>
    private static Recommendation? Duplicates(InsightsFacts f)
    {
        var last = f.LastDuplicates;
        // A scan that wasted less than 500 MiB is not worth raising.
        if (last is null || last.WastedBytes < 500L * MiB) return null;

        // The duplicate rule owns its roots: the roots that produced LastDuplicates, kept whole, filtered
        // here not in the scanner. With none to rescan we say nothing rather than offer a scan with nothing to scan.
        var roots = f.LastDuplicateRoots is { Count: > 0 } r
            ? r.Where(x => !PathSkipped(f, x)).ToList()
            : null;
        // This also returns when every root was filtered out by the skip list, not only when no
        // roots were recorded.
        if (roots is not { Count: > 0 }) return null;

        return new Recommendation
        {
            Id = "duplicates-found",
            Title = $"{ByteSize.Format(last.WastedBytes, 1)} is taken by duplicate files",
            Description = $"The last scan found {last.TotalGroups:N0} groups of identical files in " +
                          $"{string.Join(", ", roots.Select(ShortName))}. Rescan and keep one copy of each.",
            Category = RecommendationCategory.Space,
            Impact = new RecommendationImpact { Bytes = last.WastedBytes },
            Confidence = 80,
            LearnedFrom = f.LastDuplicatesUtc is { } at ? $"Duplicate scan {Ago(f.NowUtc, at)}" : "Last duplicate scan",
            Action = new SuggestedAction
            {
                Id = "duplicates-rescan",
                Label = "Find duplicates",
                // A scan again, not a delete of whatever the old scan found: that is what a recommendation may do.
                RpcMethod = "duplicates.scan",
                Params = new { roots = roots.ToArray() },
                Risk = RiskTier.Safe,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    // ---------------------------------------------------------------- startup

    /// <summary>
    /// High-impact entries whose suggestion is a confident "disable". The
    /// <em>suggestion</em> decides; the impact number only says how big it is.
    /// Protected programs and protected rows are not advice.
    /// </summary>
    private static IEnumerable<Recommendation> StartupItems(InsightsFacts f)
    {
        // If the startup inventory was never collected, no cards are produced.
        if (f.StartupItems is null) yield break;

        // At most three startup entries are returned, each one enabled, toggleable, unprotected,
        // high impact, and carrying a "disable" suggestion with confidence of at least 60. They
        // are ordered by impact score.
        var worst = f.StartupItems
            .Where(i => i.Enabled && i.CanToggle)
            .Where(i => !ItemProtected(f, "startup", i.Id))
            .Where(i => !ProgramProtected(f, i.Path ?? i.Command))
            .Where(i => string.Equals(i.Impact, "high", StringComparison.OrdinalIgnoreCase))
            .Where(i => i.Suggestion is { } s &&
                        string.Equals(s.Action, "disable", StringComparison.OrdinalIgnoreCase) &&
                        s.Confidence >= 60)
            .OrderByDescending(i => i.ImpactScore)
            .Take(3);

        foreach (var item in worst)
        {
            yield return new Recommendation
            {
                Id = "startup-" + item.Id,
                Title = $"Stop {item.Name} from starting with Windows",
                Description = $"{item.Suggestion!.Reason} It can still be opened normally; only the automatic start is turned off.",
                Category = RecommendationCategory.Performance,
                Confidence = (int)Math.Round(Math.Clamp(item.Suggestion!.Confidence, 0, 100)),
                Impact = new RecommendationImpact
                {
                    StartupSeconds = item.CpuTimeMs is { } ms ? Math.Round(ms / 1000, 1) : null,
                    PerformanceScore = Math.Round(Math.Min(10, item.ImpactScore / 10), 1),
                },
                // No invented "learned from": the suggestion carries the real evidence in `Reason`.
                Action = new SuggestedAction
                {
                    Id = "disable-" + item.Id,
                    Label = $"Disable {item.Name} at startup",
                    RpcMethod = "startup.setEnabled",
                    Params = new { id = item.Id, enabled = false },
                    Risk = RiskTier.Low,
                },
                CreatedUtc = f.NowUtc,
            };
        }
    }

    // ---------------------------------------------------------------- safety

    private static Recommendation? RestorePoint(InsightsFacts f)
    {
        if (!f.IsElevated) return null;   // creating one needs admin, so offer nothing a standard account cannot do
        var rp = f.RestorePoints;
        if (rp is null || !rp.Enabled || !rp.CanCreate) return null;

        // No restore point at all counts as infinitely old, so it always passes the 30-day gate.
        var age = rp.LastCreatedUtc is null ? double.PositiveInfinity : (f.NowUtc - rp.LastCreatedUtc.Value).TotalDays;
        if (age < RestorePointDays) return null;

        return new Recommendation
        {
            Id = "restore-point",
            Title = "Create a fresh restore point",
            Description = (rp.LastCreatedUtc is null ? "There is no system restore point yet." : $"The newest restore point is {Math.Round(age)} days old.") +
                          " A checkpoint lets you roll back Windows if a driver, update or cleanup misbehaves.",
            Category = RecommendationCategory.Safety,
            Confidence = 85,
            Action = new SuggestedAction
            {
                Id = "create-restore-point",
                Label = "Create restore point",
                RpcMethod = "safety.createRestorePoint",
                Params = new { description = "CydeLix checkpoint" },
                Risk = RiskTier.Safe,
                RequiresElevation = true,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    // ---------------------------------------------------------------- thermal

    /// <summary>
    /// The last three monitor samples all read above 85 °C. The action lists the
    /// processes using the most CPU.
    /// </summary>
    private static Recommendation? Thermal(InsightsFacts f)
    {
        var tail = f.MonitorSamples.TakeLast(3).ToList();
        // All three of the latest samples must read above 85 °C, and a missing reading breaks the
        // streak. Fewer than three samples means nothing is reported.
        if (tail.Count < 3 || tail.Any(s => s.MaxTempC is null or <= 85)) return null;

        // Safe to take the value here, because the check above rejects samples with a null
        // temperature.
        var peak = tail.Max(s => s.MaxTempC!.Value);
        return new Recommendation
        {
            Id = "thermal",
            Title = $"Temperatures have stayed above 85 °C (peak {Math.Round(peak)} °C)",
            Description = "Sustained heat throttles the CPU and GPU and shortens hardware life. Check which processes are working hard, and make sure the vents are clear.",
            Category = RecommendationCategory.Performance,
            Confidence = 80,
            Impact = new RecommendationImpact { PerformanceScore = HiddenDevicesMin },
            LearnedFrom = $"{tail.Count} monitor samples over the last {Math.Round((tail[^1].Utc - tail[0].Utc).TotalSeconds)} s",
            Action = new SuggestedAction
            {
                Id = "hot-processes",
                Label = "See what is running hot",
                RpcMethod = "monitor.processes",
                Params = new { sort = "cpu", limit = 25 },
                Risk = RiskTier.Safe,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    // ---------------------------------------------------------------- gaming

    private static Recommendation? ShaderCaches(InsightsFacts f)
    {
        if (f.ShaderCaches is null) return null;

        var bytes = f.ShaderCaches.Sum(c => c.Bytes);
        if (bytes < 2 * GiB) return null;

        return new Recommendation
        {
            Id = "shader-cache",
            Title = "Shader caches have grown to " + ByteSize.Format(bytes, 1),
            Description = "Games and drivers rebuild shader caches automatically. Clearing them frees space and fixes stale-shader stutter after driver updates; " +
                          "the first launch of each game will be slower once.",
            Category = RecommendationCategory.Gaming,
            Impact = new RecommendationImpact { Bytes = bytes },
            Confidence = 75,
            Action = new SuggestedAction
            {
                Id = "clear-shader-caches",
                Label = "Clear " + ByteSize.Format(bytes, 1) + " of shader caches",
                RpcMethod = "gaming.clearShaderCaches",
                Params = new { ids = f.ShaderCaches.Select(c => c.Id).ToArray() },
                Risk = RiskTier.Low,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    // ---------------------------------------------------------------- performance

    private static Recommendation? Fragmentation(InsightsFacts f, VolumeInfo v)
    {
        // Only hard disks more than 10% fragmented qualify. A null percentage fails the "is not >
        // 10" test and returns null.
        if (!string.Equals(v.Kind, "hdd", StringComparison.OrdinalIgnoreCase) || v.FragmentationPercent is not > 10) return null;

        // "C:" and "c" both become "C". The bare letter is what both the ids and the action
        // parameters use.
        var letter = v.Letter.TrimEnd(':').ToUpperInvariant();
        return new Recommendation
        {
            Id = "fragmentation-" + letter,
            Title = $"{letter}: is {Math.Round(v.FragmentationPercent!.Value)}% fragmented",
            Description = "On a hard disk, fragmented files make the heads seek more. Defragmenting restores sequential reads; it is safe and can run in the background.",
            Category = RecommendationCategory.Performance,
            Confidence = 85,
            Impact = new RecommendationImpact { PerformanceScore = Math.Round(Math.Min(15, v.FragmentationPercent!.Value / 4.0), 1) },
            Action = new SuggestedAction
            {
                Id = "defrag-" + letter,
                Label = $"Defragment {letter}:",
                RpcMethod = "optimize.run",
                Params = new { letter, mode = "defrag" },
                Risk = RiskTier.Safe,
                RequiresElevation = true,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    private static Recommendation? Trim(InsightsFacts f, VolumeInfo v)
    {
        if (!string.Equals(v.Kind, "ssd", StringComparison.OrdinalIgnoreCase) || !v.TrimSupported) return null;

        // An SSD with no optimisation record counts as overdue.
        var days = v.LastOptimizedUtc is null ? double.PositiveInfinity : (f.NowUtc - v.LastOptimizedUtc.Value).TotalDays;
        if (days < TrimDays) return null;

        var letter = v.Letter.TrimEnd(':').ToUpperInvariant();
        var last = v.LastOptimizedUtc is null ? "has no record of a TRIM pass" : $"was last trimmed {Math.Round(days)} days ago";
        return new Recommendation
        {
            Id = "trim-" + letter,
            Title = $"{letter}: {last}",
            Description = "TRIM tells the SSD which blocks are free so it can erase them ahead of time, keeping writes fast. It takes seconds and touches no data.",
            Category = RecommendationCategory.Maintenance,
            Confidence = 70,
            Impact = new RecommendationImpact { PerformanceScore = 3 },
            Action = new SuggestedAction
            {
                Id = "trim-" + letter,
                Label = $"TRIM {letter}:",
                RpcMethod = "optimize.run",
                Params = new { letter, mode = "trim" },
                Risk = RiskTier.Safe,
                RequiresElevation = true,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    // ---------------------------------------------------------------- misc

    private static Recommendation? VaultExpiring(InsightsFacts f)
    {
        var q = f.Quarantine;
        // The vault must hold at least 5 GiB in total before expiring items are mentioned at all.
        if (q is null || q.TotalBytes < 5 * GiB) return null;

        // This includes items already past their expiry that have not yet been purged.
        var soon = q.Items.Where(i => i.ExpiresUtc <= f.NowUtc.AddDays(7)).ToList();
        if (soon.Count == 0) return null;

        var bytes = soon.Sum(i => i.SizeBytes);
        return new Recommendation
        {
            Id = "vault-expiring",
            Title = $"The vault holds {ByteSize.Format(q.TotalBytes, 1)}; {ByteSize.Format(bytes, 1)} expires within a week",
            Description = $"{soon.Count:N0} quarantined item{(soon.Count == 1 ? "" : "s")} will be purged automatically soon. " +
                          "If you have not needed them back, purge them now to free the space.",
            Category = RecommendationCategory.Space,
            Impact = new RecommendationImpact { Bytes = bytes },
            Confidence = 75,
            Action = new SuggestedAction
            {
                Id = "purge-vault",
                Label = $"Purge {ByteSize.Format(bytes, 1)} from the vault",
                RpcMethod = "safety.quarantine.purge",
                Params = new { ids = soon.Select(i => i.Id).ToArray() },
                Risk = RiskTier.Medium,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    private static Recommendation? NoRecentScan(InsightsFacts f)
    {
        var drive = f.SystemDrive;
        if (drive is null || PathSkipped(f, drive.Id + "\\")) return null;

        // Never having scanned counts as infinitely stale, and the title wording switches to "Map
        // your storage" in that case.
        var days = f.LastScanUtc is null ? double.PositiveInfinity : (f.NowUtc - f.LastScanUtc.Value).TotalDays;
        if (days < ScanDays) return null;

        return new Recommendation
        {
            Id = "no-recent-scan",
            Title = f.LastScanUtc is null ? "Map your storage" : $"No storage scan in {Math.Round(days)} days",
            Description = "A scan builds the storage map, finds large and old files and feeds the trends. It reads only metadata and changes nothing.",
            Category = RecommendationCategory.Maintenance,
            Confidence = 60,
            Action = new SuggestedAction
            {
                Id = "scan-" + drive.Letter,
                Label = $"Scan {drive.Id}",
                RpcMethod = "storage.scan",
                Params = new { roots = new[] { drive.Id + "\\" } },
                Risk = RiskTier.Safe,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    // ---------------------------------------------------------------- autobeast

    /// <summary>
    /// AutoBeast's reclaimable estimate, offered once it reaches a gibibyte so a real saving is never hidden. Five gibibytes or
    /// more runs the weekly deep profile, anything less the daily light one.
    /// </summary>
    private static Recommendation? AutoBeast(InsightsFacts f)
    {
        var ab = f.AutoBeast;
        // Estimates under 1 GiB are not offered.
        if (ab is null || ab.ReclaimableBytes < GiB) return null;

        var bytes = ab.ReclaimableBytes;
        // Reaching 5 GiB switches the run to the weekly deep profile and raises confidence from 80
        // to 85.
        var deep = bytes >= AutoBeastDeepBytes;
        var profile = deep ? "weekly-deep" : "daily-light";
        // "0 bloat sources" would read wrong when the scan counted none, so the sentence falls back to a plain phrase.
        var source = ab.Findings > 0 ? $"{ab.Findings:N0} bloat source{(ab.Findings == 1 ? "" : "s")}" : "the bloat sources it found";
        var words = source + " at your current aggressiveness, all reversible." +
            (ab.GuidedBytes > 0 ? $" Guided steps could free another {ByteSize.Format(ab.GuidedBytes, 1)}." : "");

        return new Recommendation
        {
            Id = "autobeast-reclaimable",
            Title = $"AutoBeast can reclaim {ByteSize.Format(bytes, 1)}",
            Description = char.ToUpperInvariant(words[0]) + words[1..],
            Category = RecommendationCategory.Space,
            Impact = new RecommendationImpact { Bytes = bytes },
            Confidence = deep ? 85 : 80,
            LearnedFrom = ab.ScannedUtc is { } at ? $"AutoBeast scan {Ago(f.NowUtc, at)}" : "Last AutoBeast scan",
            Action = new SuggestedAction
            {
                Id = "autobeast-run",
                Label = $"Reclaim {ByteSize.Format(bytes, 1)}",
                RpcMethod = "autobeast.run",
                Params = new { profileId = profile },
                Risk = RiskTier.Low,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    /// <summary>
    /// Space the drive is using that <em>nothing it can show you names</em>: hard-link double counting, reserved storage, shadow copies, the component
    /// store. It needs AutoBeast's own scan.
    /// </summary>
    private static Recommendation? AutoBeastUnaccounted(InsightsFacts f)
    {
        var ab = f.AutoBeast;
        // This test is strictly greater than, so exactly 20 GiB stays silent, unlike the "at or
        // above" thresholds elsewhere.
        if (ab is null || ab.UnaccountedBytes <= AutoBeastUnaccountedMinBytes) return null;

        var bytes = ab.UnaccountedBytes;
        return new Recommendation
        {
            Id = "autobeast-unaccounted",
            Title = $"{ByteSize.Format(bytes, 1)} on your drives is unaccounted for",
            Description = "Files you can see do not add up to the space in use. Hard links count once on disk but many times in Explorer, " +
                          "shadow copies and reserved storage are hidden from it, and the component store shares files with Windows. " +
                          "AutoBeast's map shows where that space goes and what can be trimmed safely.",
            Category = RecommendationCategory.Space,
            Impact = new RecommendationImpact { Bytes = bytes },
            Confidence = 65,
            LearnedFrom = ab.ScannedUtc is { } at ? $"AutoBeast scan {Ago(f.NowUtc, at)}" : "Last AutoBeast scan",
            Action = new SuggestedAction
            {
                Id = "autobeast-map",
                Label = "Map the unaccounted space",
                RpcMethod = "autobeast.scan",
                Params = new { background = false },
                Risk = RiskTier.Safe,
            },
            CreatedUtc = f.NowUtc,
        };
    }

    // ---------------------------------------------------------------- helpers

    private static string Ago(DateTime now, DateTime then)
    {
        var span = now - then;
        // Anything under two minutes reads "just now", which avoids "1 minutes ago". A future
        // timestamp gives a negative span and also reads "just now".
        if (span.TotalMinutes < 2) return "just now";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} minutes ago";
        if (span.TotalDays < 1) return $"{(int)span.TotalHours} hours ago";
        // Whole days are truncated, not rounded, so 1.9 days reads "1 day ago".
        return $"{(int)span.TotalDays} day{((int)span.TotalDays == 1 ? "" : "s")} ago";
    }

    private static string ShortName(string path)
    {
        // Trailing separators are trimmed first, because GetFileName would return empty for
        // "D:\Photos\". A bare drive root such as "D:" has no file name, so the trimmed path
        // itself is shown.
        var trimmed = path.TrimEnd('\\', '/');
        var name = System.IO.Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }

    // ---------------------------------------------------------------- drivers and memory

    /// <summary>
    /// The Memory and Driver rules. Each one carries the fact it was drawn from,
    /// comes with an action that goes somewhere, and stays silent
    /// when the protected list says the user asked for quiet.
    /// </summary>
    private static IEnumerable<Recommendation> SystemRules(InsightsFacts f)
    {
        // Every rule is evaluated even when an earlier one fires. Their order here only sets order
        // within equal priority, because Evaluate sorts the whole list afterwards.
        var results = new[]
        {
            MemCommit(f), MemLowAvailable(f), MemNonPagedPool(f), MemPoolLeak(f), MemProcessLeak(f),
            MemPageFile(f), MemWhea(f), MemTestFailed(f), MemStopErrors(f),
            DrvProblems(f), DrvHidden(f), DrvSuperseded(f), DrvBrokenRegistrations(f),
            DrvDisplayResets(f), DrvStopErrors(f), DrvMemoryIntegrity(f), DrvBlocklist(f),
            DrvTestSigning(f), DrvVerifier(f), DrvVulnerable(f),
        };
        foreach (var r in results)
        {
            if (r is not null) yield return r;
        }
    }

    /// <summary>A suggested action that opens a page in the app instead of calling the service.</summary>
    private static SuggestedAction Route(string page, string label, string? view = null) => new()
    {
        Id = view is null ? "open-" + page : $"open-{page}-{view}",
        Label = label,
        RpcMethod = "route:" + page,
        Params = view is null ? new { } : (object)new { view },
        Risk = RiskTier.Safe,
    };

    /// <summary>Builds a recommendation with the usual bookkeeping attached.</summary>
    private static Recommendation Make(
        InsightsFacts f, string id, string title, string text,
        RecommendationCategory category, int confidence, SuggestedAction action,
        RecommendationImpact? impact = null, string? learned = null) => new()
    {
        Id = id,
        Title = title,
        Description = text,
        Category = category,
        Confidence = confidence,
        Impact = impact ?? new RecommendationImpact(),
        LearnedFrom = learned,
        Action = action,
        CreatedUtc = f.NowUtc,
    };

    private static string Plural(int n, string one, string many) => n == 1 ? one : many;

    // ------------------------------------------------------------------ memory

    /// <summary>Commit charge near the limit is the simplest thing in this set to understand and to explain.</summary>
    private static Recommendation? MemCommit(InsightsFacts f)
    {
        var m = f.Memory;
        if (m is null || m.CommitLimitBytes <= 0) return null;
        var fraction = (double)m.CommitBytes / m.CommitLimitBytes;
        // Exactly 90% does not trigger; the charge must be above it.
        if (fraction <= CommitHighFraction) return null;

        var percent = (int)Math.Round(fraction * 100);
        return Make(f,
            "memory-commit-high",
            $"Commit charge is at {percent}% of the limit",
            $"Windows has promised {ByteSize.Format(m.CommitBytes, 1)} of a {ByteSize.Format(m.CommitLimitBytes, 1)} limit. " +
            "Past the limit, apps fail to allocate memory and can crash. A larger page file raises the limit; " +
            "closing heavy apps lowers the charge.",
            RecommendationCategory.Performance, 90,
            Route("memory", "Open page file settings", "pagefile"),
            new RecommendationImpact { PerformanceScore = 8 },
            "Memory status just now");
    }

    private static Recommendation? MemLowAvailable(InsightsFacts f)
    {
        var m = f.Memory;
        if (m is null || m.TotalBytes <= 0) return null;
        var fraction = (double)m.AvailableBytes / m.TotalBytes;
        if (fraction >= LowAvailableFraction) return null;

        return Make(f,
            "memory-low-available",
            $"Only {ByteSize.Format(m.AvailableBytes, 1)} of memory is available ({(int)Math.Round(fraction * 100)}%)",
            "When free and standby memory run out, Windows trims apps and leans on the page file, which feels like " +
            "stutter. See which apps hold the most memory and close the ones you are not using.",
            RecommendationCategory.Performance, 85,
            Route("memory", "See what uses memory", "processes"),
            new RecommendationImpact { PerformanceScore = HiddenDevicesMin - 4 },
            "Memory status just now");
    }

    private static Recommendation? MemNonPagedPool(InsightsFacts f)
    {
        var m = f.Memory;
        if (m is null || m.NonPagedPoolBytes < NonPagedPoolHighBytes) return null;

        // Pool tags are read only when the pool data is marked available. Otherwise the message
        // simply leaves out the blame sentence.
        var worst = f.Pools is { Available: true } p
            ? p.Tags.OrderByDescending(t => t.NonPagedBytes).FirstOrDefault()
            : null;
        // A largest tag with zero non-paged bytes names nothing, so it is not blamed.
        var blame = worst is { NonPagedBytes: > 0 }
            ? $" The largest tag is {worst.Tag.Trim()}{(string.IsNullOrWhiteSpace(worst.Owner) ? "" : $" ({worst.Owner})")} at {ByteSize.Format(worst.NonPagedBytes, 1)}."
            : "";

        return Make(f,
            "memory-nonpaged-pool-high",
            "Non-paged pool is " + ByteSize.Format(m.NonPagedPoolBytes, 1),
            "This is kernel memory that can never leave RAM. Several gigabytes usually means a driver is holding " +
            "on to memory it should have released." + blame,
            RecommendationCategory.Performance, 80,
            Route("memory", "Open pool tags", "pools"),
            new RecommendationImpact { PerformanceScore = HiddenDevicesMin - 3 },
            "Memory status just now");
    }

    /// <summary>
    /// A steadily growing tag never shrinks, so it can only be found out over
    /// time — which is why this rule reads the pool samples of <em>this</em> session.
    /// </summary>
    private static Recommendation? MemPoolLeak(InsightsFacts f)
    {
        var p = f.Pools;
        if (p is null || !p.Available) return null;

        // At most three suspects are named, fastest growing first. Tags with an unknown growth
        // rate sort as zero.
        var suspects = p.Tags.Where(t => t.LeakSuspect).OrderByDescending(t => t.GrowthBytesPerMin ?? 0).Take(3).ToList();
        if (suspects.Count == 0) return null;

        var names = string.Join(", ", suspects.Select(t => t.Tag.Trim()));
        return Make(f,
            "memory-pool-leak-suspect",
            $"Kernel pool tag {names} keeps growing",
            "A pool tag that grows steadily and never shrinks is the signature of a driver leak. The pool tags " +
            "view can find which driver file uses the tag, so you can update or remove that driver.",
            RecommendationCategory.Performance, ScanDays * 5,
            Route("memory", "Open pool tags", "pools"),
            learned: "Pool samples over the last few minutes");
    }

    private static Recommendation? MemProcessLeak(InsightsFacts f)
    {
        // Processes the system marks as protected, and programs on the user's protected list, are
        // never named as leaking.
        var suspects = (f.MemoryProcesses ?? Array.Empty<MemoryProcessDto>())
            .Where(p => p.LeakSuspect && !p.IsProtected && !ProgramProtected(f, p.Name))
            .OrderByDescending(p => p.GrowthBytesPerMin ?? 0)
            .Take(3)
            .ToList();
        if (suspects.Count == 0) return null;

        var first = suspects[0];
        // The growth clause appears only for a known positive rate.
        var growth = first.GrowthBytesPerMin is > 0 and { } g ? $" and has grown about {ByteSize.Format((long)g, 1)} a minute" : "";
        return Make(f,
            "memory-process-leak-suspect",
            string.Join(", ", suspects.Select(s => s.Name)) + " keeps growing",
            $"{first.Name} now holds {ByteSize.Format(first.PrivateBytes, 1)}{growth}. " +
            "Steady growth like this can be a memory leak. Restarting the app frees it.",
            RecommendationCategory.Performance, 70,
            Route("memory", "See what uses memory", "processes"),
            new RecommendationImpact { Bytes = first.PrivateBytes },
            "Process memory watched since the app started");
    }

    private static Recommendation? MemPageFile(InsightsFacts f)
    {
        var pf = f.PageFile;
        if (pf is null) return null;

        // Allocated size is the sum across every page file, so a dump can be covered by several
        // files together.
        var allocated = pf.PageFiles.Sum(p => p.AllocatedBytes);
        var dumpType = pf.CrashDump?.Type ?? "";

        // No page file at all: apps can die outright when memory runs out, and a crash leaves
        // nothing to diagnose with. Pointless while a reboot is pending, so it waits for that.
        if (pf.PageFiles.Count == 0 && !pf.PendingReboot)
        {
            return Make(f,
                "memory-no-pagefile",
                "There is no page file",
                "Without a page file, apps can crash when memory runs out and Windows cannot save a crash dump " +
                "after a blue screen. Turning on a system-managed page file is the safe default.",
                RecommendationCategory.Performance, 85,
                Route("memory", "Open page file settings", "pagefile"),
                learned: "Page file settings");
        }

        // A complete dump needs a page file at least as large as RAM, or it silently saves a small one.
        if (pf.PageFiles.Count > 0 && string.Equals(dumpType, "complete", StringComparison.OrdinalIgnoreCase) &&
            f.Memory is { TotalBytes: > 0 } m)
        {
            // Installed, not visible: when part of RAM is reserved for hardware the dump still
            // has to cover it, so the visible total would call this ample and leave a corrupt dump.
            var required = (m.InstalledBytes ?? m.TotalBytes) + DumpHeadroomBytes;
            // Example: 16 GiB installed needs 16 GiB plus 257 MiB of page file. A single 16 GiB
            // page file falls short.
            if (allocated < required)
            {
                return Make(f,
                    "memory-pagefile-too-small-for-dump",
                    "The page file is too small for a complete memory dump",
                    $"Complete dumps need a page file of at least {ByteSize.Format(required, 1)}; yours is {ByteSize.Format(allocated, 1)}. " +
                    "After a blue screen, Windows will not be able to save the dump that explains it.",
                    RecommendationCategory.Maintenance, 80,
                    Route("memory", "Open page file settings", "pagefile"),
                    learned: "Page file and crash dump settings");
            }
        }

        // Any warning reported by the crash dump settings is shown verbatim when the size check
        // above did not fire. It reuses the same id, so at most one dump card exists.
        if (pf.PageFiles.Count > 0 && !string.IsNullOrWhiteSpace(pf.CrashDump?.Warning))
        {
            return Make(f,
                "memory-pagefile-too-small-for-dump",
                "Crash dump settings need attention",
                pf.CrashDump!.Warning!,
                RecommendationCategory.Maintenance, 70,
                Route("memory", "Open page file settings", "pagefile"),
                learned: "Page file and crash dump settings");
        }

        // A missing page file with a reboot pending lands here and stays silent until after the
        // restart.
        return null;
    }

    private static Recommendation? MemWhea(InsightsFacts f)
    {
        var d = f.MemoryDiagnostics;
        if (d is null || d.WheaMemoryErrors <= 0) return null;

        var n = d.WheaMemoryErrors;
        return Make(f,
            "memory-whea-errors",
            $"Windows logged {n} hardware memory {Plural(n, "error", "errors")} in 90 days",
            "WHEA memory errors come from the hardware itself: a failing module, a loose DIMM or an unstable " +
            "memory overclock. Run the Windows memory test, and turn XMP or EXPO off to see if the errors stop.",
            RecommendationCategory.Safety, 90,
            Route("memory", "Open memory diagnostics", "diagnostics"),
            learned: "Windows event log, last 90 days");
    }

    private static Recommendation? MemTestFailed(InsightsFacts f)
    {
        var last = f.MemoryDiagnostics?.LastMemoryTest;
        if (last is null || last.Passed) return null;

        return Make(f,
            "memory-test-failed",
            "The last Windows memory test found errors",
            string.IsNullOrWhiteSpace(last.Summary)
                ? "A failed memory test means a module is bad or the memory settings are unstable. Reseat the modules, reset XMP or EXPO, and test again."
                : last.Summary!,
            RecommendationCategory.Safety, 95,
            Route("memory", "Open memory diagnostics", "diagnostics"),
            learned: "Memory test " + Ago(f.NowUtc, last.Utc));
    }

    /// <summary>
    /// Mirror crash events — the same crash logged twice — share a timestamp and code,
    /// so they are collapsed to a single count.
    /// </summary>
    private static List<BugCheckDto> RecentBugChecks(InsightsFacts f, Func<BugCheckDto, bool> pick)
    {
        // Crashes are counted from both the memory and the driver sources. An event reported by
        // both collapses to one, because they match on timestamp and code.
        var cutoff = f.NowUtc.AddDays(-StopErrorDays);
        return (f.MemoryDiagnostics?.BugChecks ?? Array.Empty<BugCheckDto>())
            .Concat(f.Drivers?.BugChecks ?? Array.Empty<BugCheckDto>())
            .Where(b => b.Utc >= cutoff && pick(b))
            .GroupBy(b => (b.Utc, b.Code))
            .Select(g => g.First())
            .OrderByDescending(b => b.Utc)
            .ToList();
    }

    /// <summary>
    /// Up to three distinct stop names are listed, and the raw code is used where no name is known.
    /// </summary>
    private static string StopList(List<BugCheckDto> list) =>
        string.Join(", ", list.Select(b => string.IsNullOrWhiteSpace(b.Name) ? b.Code : b.Name!).Distinct().Take(3));

    private static Recommendation? MemStopErrors(InsightsFacts f)
    {
        var list = RecentBugChecks(f, b => b.MemoryRelated);
        if (list.Count == 0) return null;

        return Make(f,
            "memory-stop-errors",
            $"{list.Count} memory-related blue {Plural(list.Count, "screen", "screens")} in the last {StopErrorDays} days",
            $"Windows stopped with {StopList(list)}. Memory-related stop codes point at bad RAM, an unstable " +
            "overclock or a driver corrupting memory. Check the diagnostics before changing anything else.",
            RecommendationCategory.Safety, 85,
            Route("memory", "Open memory diagnostics", "diagnostics"),
            learned: "Latest " + Ago(f.NowUtc, list[0].Utc));
    }

    // ----------------------------------------------------------------- drivers

    private static Recommendation? DrvProblems(InsightsFacts f)
    {
        var d = f.Drivers;
        if (d is null || d.ProblemDevices <= 0) return null;

        var n = d.ProblemDevices;
        return Make(f,
            "drivers-problem-devices",
            $"{n} {Plural(n, "device has", "devices have")} a driver problem",
            "Device Manager reports an error for these devices, so they may not work. The devices view explains each " +
            "error code in plain words and what fixes it.",
            RecommendationCategory.Performance, 90,
            Route("drivers", "See the problem devices", "devices"),
            new RecommendationImpact { PerformanceScore = 5 },
            "Device list just now");
    }

    private static Recommendation? DrvHidden(InsightsFacts f)
    {
        var d = f.Drivers;
        if (d is null || d.HiddenDevices < HiddenDevicesMin) return null;

        return Make(f,
            "drivers-hidden-devices",
            $"{d.HiddenDevices} old devices are still listed",
            "Devices you unplugged long ago stay registered with their drivers. They are harmless but clutter " +
            "Device Manager and can confuse troubleshooting. Review them and remove the ones you no longer use.",
            RecommendationCategory.Maintenance, 55,
            Route("drivers", "Review hidden devices", "devices"),
            learned: "Device list just now");
    }

    private static Recommendation? DrvSuperseded(InsightsFacts f)
    {
        var d = f.Drivers;
        // Both a count and a size floor are required: at least one package and 100 MiB in total.
        if (d is null || d.SupersededPackages <= 0 || d.SupersededBytes < SupersededMinBytes) return null;

        var n = d.SupersededPackages;
        return Make(f,
            "drivers-superseded",
            $"{n} older driver {Plural(n, "package", "packages")} can be removed ({ByteSize.Format(d.SupersededBytes, 1)})",
            "Windows keeps every driver version it has installed. Packages that a newer version replaced and " +
            "that no device uses can go. Packages in use are never offered.",
            RecommendationCategory.Space, 75,
            Route("drivers", "Review the driver store", "store"),
            new RecommendationImpact { Bytes = d.SupersededBytes },
            "Driver store just now");
    }

    private static Recommendation? DrvBrokenRegistrations(InsightsFacts f)
    {
        var d = f.Drivers;
        if (d is null) return null;

        var filters = d.FilterIssues.Count;
        var orphans = d.OrphanedServices;
        if (filters == 0 && orphans == 0) return null;

        var parts = new List<string>();
        if (filters > 0) parts.Add($"{filters} class {Plural(filters, "filter that points", "filters that point")} to a missing service");
        if (orphans > 0) parts.Add($"{orphans} {Plural(orphans, "driver", "drivers")} set to start without a file");

        // A filter that names a missing service can stop whole classes of devices from enumerating; that is the urgent half.
        var why = filters > 0
            ? "A filter that names a missing service can make whole device classes fail with codes 19, 31, 32, 39 " +
              "or 41. The repair view removes only the dangling entry and records an undo step."
            : "These leftovers from removed software slow nothing down but fail to load at every start and fill the event log.";
        return Make(f,
            "drivers-broken-registrations",
            "Found " + string.Join(" and ", parts),
            why,
            RecommendationCategory.Maintenance, 75,
            filters > 0 ? Route("drivers", "Open driver repair", "repair") : Route("drivers", "Review kernel drivers", "kernel"),
            learned: "Driver registry just now");
    }

    private static Recommendation? DrvDisplayResets(InsightsFacts f)
    {
        var d = f.Drivers;
        if (d is null || d.DisplayResets30d < DisplayResetsMin) return null;

        return Make(f,
            "drivers-display-resets",
            $"The graphics driver reset {d.DisplayResets30d} times in 30 days",
            "Windows restarts the graphics driver when it stops responding, which shows as a black flash or a game " +
            "freezing. Repeated resets point at an unstable driver, overheating or an overclock.",
            RecommendationCategory.Performance, 80,
            Route("drivers", "See the driver timeline", "timeline"),
            learned: "Display events, last 30 days");
    }

    private static Recommendation? DrvStopErrors(InsightsFacts f)
    {
        var list = RecentBugChecks(f, b => b.DriverRelated);
        if (list.Count == 0) return null;

        return Make(f,
            "drivers-stop-errors",
            $"{list.Count} driver-related blue {Plural(list.Count, "screen", "screens")} in the last {StopErrorDays} days",
            $"Windows stopped with {StopList(list)}. These codes usually name a faulty or outdated driver. " +
            "The timeline lines the crashes up with recent driver installs.",
            RecommendationCategory.Safety, 85,
            Route("drivers", "See the driver timeline", "timeline"),
            learned: "Latest " + Ago(f.NowUtc, list[0].Utc));
    }

    private static Recommendation? DrvMemoryIntegrity(InsightsFacts f)
    {
        var d = f.Drivers;
        // Only an explicit "off" triggers this, so unknown or unreported states say nothing. The
        // comparison is case-sensitive.
        if (d is null || d.Security.MemoryIntegrity != "off") return null;

        return Make(f,
            "drivers-memory-integrity-off",
            "Memory integrity is off",
            "Memory integrity blocks unsafe drivers from loading into the kernel. Turn it on in Windows Security " +
            "under Core isolation; if Windows lists incompatible drivers, update or remove them first.",
            RecommendationCategory.Safety, 55,
            Route("drivers", "Open driver security", "security"),
            learned: "Windows security state");
    }

    private static Recommendation? DrvBlocklist(InsightsFacts f)
    {
        var d = f.Drivers;
        if (d is null || d.Security.VulnerableDriverBlocklist != "off") return null;

        return Make(f,
            "drivers-blocklist-off",
            "The vulnerable driver blocklist is off",
            "Windows keeps a list of signed drivers that attackers abuse and refuses to load them when the blocklist " +
            "is on. Turn it on in Windows Security under Core isolation.",
            RecommendationCategory.Safety, 80,
            Route("drivers", "Open driver security", "security"),
            learned: "Windows security state");
    }

    private static Recommendation? DrvTestSigning(InsightsFacts f)
    {
        // A null drivers record or security record falls through the pattern and returns null.
        if (f.Drivers?.Security is not { TestSigning: true }) return null;

        return Make(f,
            "drivers-test-signing",
            "Test signing is on",
            "While test signing is on, Windows loads unsigned drivers. That is meant for driver developers; on a " +
            "normal PC it removes a key protection and some games with anti-cheat refuse to start.",
            RecommendationCategory.Safety, 90,
            Route("drivers", "Open driver security", "security"),
            learned: "Windows boot settings");
    }

    private static Recommendation? DrvVerifier(InsightsFacts f)
    {
        if (f.Drivers?.Security?.Verifier is not { Enabled: true }) return null;
        // The pattern above proved Drivers and Verifier are non-null, so the null-forgiving access
        // here cannot fail.
        var d = f.Drivers!;

        var scope = d.Security.Verifier.Drivers.Count > 0
            ? $" It is checking {string.Join(", ", d.Security.Verifier.Drivers.Take(3))}."
            : "";
        return Make(f,
            "drivers-verifier-on",
            "Driver Verifier is still on",
            "Verifier stresses drivers on purpose to find bugs, which slows Windows and can cause blue screens at " +
            "start-up. Reset it unless you are testing a driver." + scope,
            RecommendationCategory.Performance, 85,
            Route("drivers", "Open driver security", "security"),
            new RecommendationImpact { PerformanceScore = 5 },
            "Windows memory management settings");
    }

    private static Recommendation? DrvVulnerable(InsightsFacts f)
    {
        // One the user has chosen to run is not something to tell them about again; the protected list is the mechanism.
        var names = f.Drivers?.VulnerableNames
            ?.Where(n => !ProgramProtected(f, n))
            .ToList();
        // A null result and an empty result both mean nothing to report.
        if (names is not { Count: > 0 }) return null;

        return Make(f,
            "drivers-vulnerable-loaded",
            $"{names.Count} loaded {Plural(names.Count, "driver is", "drivers are")} on Windows' vulnerable list",
            $"{string.Join(", ", names.Take(3))} {Plural(names.Count, "is", "are")} known to be abusable to take over " +
            $"the kernel. Update or uninstall the software that installed {Plural(names.Count, "it", "them")}.",
            RecommendationCategory.Safety, 85,
            Route("drivers", "Review kernel drivers", "kernel"),
            learned: "Loaded drivers checked against Windows' list");
    }

    // ---------------------------------------------------------------- thermal

    /// <summary>
    /// The thermal rules: repeated alerts, throttling, a hot drive, and no sensors at all.
    /// </summary>
    private static IEnumerable<Recommendation> ThermalRules(InsightsFacts f)
    {
        // All four rules run. Their order only decides order within equal priority, because
        // Evaluate sorts the whole list afterwards.
        Recommendation? a = ThermalRepeatedAlerts(f), b = ThermalThrottling(f), c = ThermalDriveHot(f), d = ThermalNoSensors(f);
        foreach (var r in new[] { a, b, c, d })
        {
            if (r is not null) yield return r;
        }
    }

    /// <summary><see cref="ThermalSensorDto.Group"/> is a persisted key; the sentence names the thing.</summary>
    private static string GroupNoun(string group) => group.ToLowerInvariant() switch
    {
        "cpu" => "processor",
        "gpu" => "graphics card",
        "storage" => "drive",
        "motherboard" => "motherboard",
        "battery" => "battery",
        "memory" => "memory",
        _ => "hardware",
    };

    /// <summary>Hot and critical are the sensor statuses that count as overheating.</summary>
    private static bool IsHotStatus(string status) =>
        status.Equals("hot", StringComparison.OrdinalIgnoreCase) || status.Equals("critical", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Restates what the user already saw as <em>alerts</em>, never a fresh measurement, so the words and <c>learned_from</c>
    /// speak for the history. It counts only the last <see cref="ThermalAlertDays"/> days, and alerts for protected sensors are left out.
    /// </summary>
    private static Recommendation? ThermalRepeatedAlerts(InsightsFacts f)
    {
        var alerts = f.ThermalAlerts;
        if (alerts is null || alerts.Count == 0) return null;

        var cutoff = f.NowUtc.AddDays(-ThermalAlertDays);
        // Alerts older than seven days, and alerts from protected sensors, do not count toward the
        // minimum of three.
        var window = alerts.Where(a => a.Utc >= cutoff && !ItemProtected(f, "sensor", a.SensorId)).ToList();
        if (window.Count < ThermalAlertsMin) return null;

        // The hardware is named when every alert came from one group; "Your PC" otherwise.
        var top = window.GroupBy(a => a.Group.ToLowerInvariant()).OrderByDescending(g => g.Count()).First();
        var hottest = window.Max(a => a.Celsius);
        // Days are counted from the UTC date, so one evening's episodes can span two days for the
        // user.
        var days = window.Select(a => a.Utc.Date).Distinct().Count();
        // The hardware is named only when every alert came from the most common group. Example: 3
        // CPU alerts and 1 GPU alert give "Your PC".
        var whose = window.Count(a => a.Group.ToLowerInvariant() == top.Key) == window.Count
            ? "The " + GroupNoun(top.Key) + " "
            : "Your PC ";

        return Make(f,
            "thermal-repeated-alerts",
            $"{window.Count} temperature alerts in the last {ThermalAlertDays} days",
            $"{whose}got hot enough to alert you {window.Count} times on {days} {Plural(days, "day", "days")}, up to {Math.Round(hottest)} °C. " +
            "Repeated heat usually means blocked vents, dust or a fan that is not keeping up. History shows when it happens.",
            RecommendationCategory.Performance, 80,
            Route("temperatures", "Open alert history", "alerts"),
            new RecommendationImpact { PerformanceScore = 6 },
            $"Temperature alerts, last {ThermalAlertDays} days");
    }

    /// <summary>
    /// Storage sensors whose status is hot or critical, hottest first. Protected sensors are left out.
    /// </summary>
    private static Recommendation? ThermalDriveHot(InsightsFacts f)
    {
        var t = f.Thermal;
        if (t is null) return null;

        // Storage sensors without a reading, or not in hot or critical status, are ignored; the
        // hottest sensor becomes the headline.
        var drives = t.Sensors
            .Where(s => string.Equals(s.Group, "storage", StringComparison.OrdinalIgnoreCase) &&
                        s.Celsius is not null && IsHotStatus(s.Status) && !ItemProtected(f, "sensor", s.Id))
            .OrderByDescending(s => s.Celsius)
            .ToList();
        if (drives.Count == 0) return null;

        var worst = drives[0];
        var more = drives.Count > 1 ? $" and {drives.Count - 1} more {Plural(drives.Count - 1, "drive", "drives")}" : "";
        return Make(f, "thermal-drive-hot",
            $"{worst.Name} is running at {Math.Round(worst.Celsius!.Value)} °C",
            $"{worst.Name}{more} {Plural(drives.Count, "is", "are")} hotter than it should be. Drives slow themselves down when they overheat " +
            "and wear out sooner. Check the airflow over the drive, or move it away from the graphics card.",
            RecommendationCategory.Performance, 75,
            Route("temperatures", "See the temperatures", "dashboard"),
            learned: "Drive temperature just now");
    }

    /// <summary>
    /// Processor throttling. The reasons are the OS's own words and are printed as evidence rather than paraphrased
    /// (see <see cref="ThermalThrottlingDto"/>).
    /// </summary>
    private static Recommendation? ThermalThrottling(InsightsFacts f)
    {
        var t = f.Thermal;
        if (t?.Throttling is not { Active: true }) return null;

        // Only a limit strictly between 0 and 100 is stated, so an unknown or full-speed value
        // adds no sentence.
        var speed = t.Throttling.CpuLimitPercent is > 0 and < 100 and { } p
            ? $" It is running at {Math.Round(p)}% of its speed."
            : "";
        // At most two of the OS reasons are quoted.
        var reason = t.Throttling.Reasons.Count > 0 ? $" Windows says: {string.Join("; ", t.Throttling.Reasons.Take(2))}." : "";
        return Make(f, "thermal-throttling",
            "Windows is slowing your processor down",
            "The processor is running below its normal speed to stay cool or within its power limit, which makes everything feel slower." +
            speed + reason + " Check the vents and fans, or close what is working it hard.",
            RecommendationCategory.Performance, 85,
            Route("temperatures", "See the temperatures", "dashboard"),
            new RecommendationImpact { PerformanceScore = 8 },
            "Temperature sensors just now");
    }

    /// <summary>
    /// An honest gap: Windows reports no temperatures. The rule points at the page that lists what was tried,
    /// so the user is not left wondering whether the app is broken.
    /// </summary>
    private static Recommendation? ThermalNoSensors(InsightsFacts f)
    {
        var t = f.Thermal;
        // Any sensor with a reading rules this out.
        if (t is null || t.Sensors.Any(s => s.Celsius is not null)) return null;
        // A temperature in the monitor samples also counts as having sensors, even when the
        // thermal snapshot has none.
        if (f.MonitorSamples.Any(s => s.MaxTempC is not null)) return null;

        return Make(f,
            "thermal-no-sensors",
            "This PC does not expose temperature sensors",
            "Windows reports no temperatures here, so CydeLix cannot warn you about heat. Many " +
            "laptops and some desktop boards hide them. The Temperatures page lists every source it tried and why it was not available.",
            RecommendationCategory.Maintenance, 40,
            Route("temperatures", "See why", "dashboard"),
            learned: "Every temperature source was tried");
    }

    // ---------------------------------------------------------------- protected list

    private static bool ItemProtected(InsightsFacts f, string ns, string id) =>
        f.Ignore?.IsProtectedItem(ns, id) ?? false;

    /// <summary>
    /// A blank name or path is never protected, which avoids matching against an empty string.
    /// </summary>
    private static bool ProgramProtected(InsightsFacts f, string? imageNameOrPath) =>
        f.Ignore is { } ignore && !string.IsNullOrWhiteSpace(imageNameOrPath) && ignore.IsProtectedProgram(imageNameOrPath);

    /// <summary>
    /// With no ignore list, nothing is skipped.
    /// </summary>
    private static bool PathSkipped(InsightsFacts f, string path) =>
        f.Ignore?.ShouldSkipPath(path, true) ?? false;
}
