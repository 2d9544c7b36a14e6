using CydeLix.Core.Ignore;
using CydeLix.Core.Safety;
using CydeLix.Core.Settings;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Execution;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Planning;

/// <summary>What the planner knows about the machine at planning time; each fact degrades to null/false.</summary>
public sealed record PlannerFacts(
    bool IsElevated,
    bool IsCrossUser,
    RestorePointStatus? Restore,
    IReadOnlyList<DriveFacts> Drives,
    bool VaultOverBudget,
    DateTime Now,
    int? RecentUpdateDays);

/// <summary>
/// Reduces a completed map to an execution plan: which automatic findings run, in which order,
/// what each needs (acknowledgement, a restore point, elevation) and why every other candidate was
/// left out. Pure: the same map, request, settings and facts give the same plan.
/// </summary>
public static class Planner
{
    /// <summary>Component cleanup waits this many days after an update, so the update can still be uninstalled.</summary>
    public const int UpdateRollbackDays = 10;

    /// <summary>
    /// Path templates starting with any of these resolve under the signed-in user's profile.
    /// IsPerUser compares them as prefixes, ignoring case.
    /// </summary>
    private static readonly string[] PerUserVariables =
    [
        "%LOCALAPPDATA%", "%APPDATA%", "%LOCALAPPDATALOW%", "%USERPROFILE%", "%TEMP%", "%ONEDRIVE%",
        "%DOWNLOADS%", "%DOCUMENTS%", "%PICTURES%", "%VIDEOS%",
    ];

    /// <summary>
    /// These probes read the signed-in user's data whatever their argument, so any of them makes
    /// the vector per-user.
    /// </summary>
    private static readonly HashSet<ProbeKind> PerUserProbes =
    [
        ProbeKind.AppxCaches, ProbeKind.StoreCache, ProbeKind.DevToolCaches, ProbeKind.OrphanAppData,
        ProbeKind.SquirrelVersions, ProbeKind.StorageSense, ProbeKind.DownloadsAging, ProbeKind.MobileSyncBackups,
        ProbeKind.GameCaptures, ProbeKind.MailStores, ProbeKind.OneDriveOnDemand,
    ];

    public static ExecutionPlan Build(BloatMap map, IReadOnlyList<VectorDefinition> catalog,
        IReadOnlyDictionary<string, DetectionResult> detections, AutoBeastPlanRequest request,
        AutoBeastSettings settings, PlannerFacts facts, string planId, IIgnoreList ignore)
    {
        // ToDictionary throws on two catalog ids that differ only by case, so the catalog must
        // keep ids unique ignoring case.
        var byId = catalog.ToDictionary(v => v.Id, StringComparer.OrdinalIgnoreCase);
        var include = new HashSet<string>(request.Include ?? [], StringComparer.OrdinalIgnoreCase);
        // A null Include or Exclude reads as empty. Blank exclude entries are dropped so they
        // cannot exclude findings by path prefix.
        var exclude = (request.Exclude ?? []).Where(e => !string.IsNullOrWhiteSpace(e)).ToArray();
        var level = VectorDefinition.Rank(request.Aggressiveness);
        // Quarantine defaults to on when the request gives no options.
        var quarantine = request.Options?.Quarantine ?? true;
        var candidates = new List<(VectorDefinition Vector, BloatFinding Finding, bool AboveTier)>();
        var skipped = new List<PlanSkip>();
        var vaultSkips = 0;

        foreach (var f in map.Findings)
        {
            // Findings for vectors missing from the catalog are dropped without a skip line.
            if (!byId.TryGetValue(f.VectorId, out var v)) continue;
            var included = include.Contains(v.Id);
            if (!v.IsAutomatic)
            {
                // A guided-only vector gets a skip line only when the request named it. Otherwise
                // it is passed over without one.
                if (included) skipped.Add(new PlanSkip(v.Id, "Only guidance is offered for this one; follow its guide."));
                continue;
            }
            // Nothing found is not a candidate and not worth a line.
            if (f.Status == FindingStatus.Clear) continue;

            var reason = WhyLeftOut(v, f, detections.GetValueOrDefault(v.Id), included, exclude, settings, facts, ignore, level,
                request.Aggressiveness, quarantine);
            if (reason is not null)
            {
                if (reason == VaultFullReason) vaultSkips++;
                skipped.Add(new PlanSkip(v.Id, reason));
                continue;
            }
            // AboveTier marks a candidate that got past the level check only because it was named.
            // Automatic vectors must carry MinAggressiveness, or Value throws.
            candidates.Add((v, f, VectorDefinition.Rank(v.MinAggressiveness!.Value) > level));
        }

        // Null when the restore status is unknown or a point can be created. A missing reason gets
        // a generic one.
        var restoreUnavailable = facts.Restore is { CanCreate: false } r ? r.Reason ?? "System Restore cannot create a point now." : null;
        // Reversible work first, so a run stopped midway has done the part that can be taken back;
        // then the largest first.
        var ordered = candidates.OrderBy(c => c.Vector.Reversible ? 0 : 1).ThenByDescending(c => c.Finding.Bytes)
            .ThenBy(c => c.Vector.Id, StringComparer.OrdinalIgnoreCase).ToList();
        var steps = new List<PlanStep>(ordered.Count);
        // The final Id tie-break keeps the order, and so the Order numbers, identical for
        // identical input.
        foreach (var (v, f, aboveTier) in ordered)
        {
            var warnings = new List<string>();
            if (!v.Reversible) warnings.Add($"{v.Name} cannot be undone once it has run.");
            if (v.RestorePoint == RestorePointMode.Fresh && restoreUnavailable is not null)
                warnings.Add($"{v.Name} needs a new restore point, and none can be created: {restoreUnavailable}");
            // Order counts from 1 in sorted order. Command stays null for vault moves and Cleaner
            // rules. Other remediators show Tool, which may itself be null.
            steps.Add(new PlanStep
            {
                Order = steps.Count + 1,
                VectorId = v.Id,
                Name = v.Name,
                Action = ActionText(v, f),
                Method = v.Remediation,
                Command = v.Remediator is QuarantineRemediator or CleanerRuleRemediator ? null : v.Tool,
                Bytes = f.Bytes,
                Count = f.Count,
                Estimated = f.Estimated,
                Tier = v.Tier,
                RequiresElevation = v.RequiresElevation,
                RestorePoint = v.RestorePoint,
                Reversible = v.Reversible,
                Undo = v.Undo,
                Consent = v.Consent,
                // Anything named by hand above the chosen level is confirmed on its own.
                RequiresAcknowledgement = v.RequiresAcknowledgement || aboveTier,
                Warnings = warnings,
                Drive = f.Drive,
            });
        }

        var blockers = new List<string>();
        // One blocker line, however many vault moves were left out.
        if (vaultSkips > 0) blockers.Add(VaultFullReason);
        // Raised only when a planned step actually needs a fresh point.
        if (restoreUnavailable is not null && steps.Any(s => s.RestorePoint == RestorePointMode.Fresh))
            blockers.Add("Steps that need a new restore point will be skipped: " + restoreUnavailable);

        var seconds = EstimateSeconds(steps, byId);
        // Fresh wins whenever any step needs it, whatever CreateRestorePoint says. Recent becomes
        // None when the request turns restore points off.
        var mode = steps.Any(s => s.RestorePoint == RestorePointMode.Fresh) ? RestorePointMode.Fresh
            : steps.Any(s => s.RestorePoint == RestorePointMode.Recent) && (request.Options?.CreateRestorePoint ?? true) ? RestorePointMode.Recent
            : RestorePointMode.None;
        return new ExecutionPlan
        {
            PlanId = planId,
            ScanId = map.ScanId,
            CreatedUtc = facts.Now,
            ExplicitlyIncluded = candidates.Where(c => include.Contains(c.Vector.Id)).Select(c => c.Vector.Id).ToArray(),
            Aggressiveness = request.Aggressiveness,
            Steps = steps,
            Skipped = skipped,
            Impact = Impact(steps, byId, facts, blockers, seconds),
            RestorePoint = new PlanRestorePoint(mode, facts.Restore?.CanCreate ?? false,
                facts.Restore is null ? "The System Restore status could not be read." : facts.Restore.Reason),
            RequiresAcknowledgement = steps.Where(s => s.RequiresAcknowledgement).Select(s => s.VectorId).ToArray(),
            Blockers = blockers,
            EstimatedSeconds = seconds,
        };
    }

    private const string VaultFullReason = "The vault is over its size budget; empty old vault items or turn the vault off to include file moves.";

    /// <summary>Why one automatic finding stays out of the plan, or null when it goes in. The first rule that applies wins.</summary>
    internal static string? WhyLeftOut(VectorDefinition v, BloatFinding f, DetectionResult? detection, bool included,
        IReadOnlyList<string> exclude, AutoBeastSettings settings, PlannerFacts facts, IIgnoreList? ignore, int level,
        SafetyTier tier, bool quarantine)
    {
        // An exclude entry matches the vector id ignoring case, or a prefix of any evidence path.
        if (exclude.Any(e => e.Equals(v.Id, StringComparison.OrdinalIgnoreCase)
                             || f.Evidence.Any(ev => ev.Path.StartsWith(e, StringComparison.OrdinalIgnoreCase))))
            return "Excluded from this plan.";
        if (settings.LockedVectorIds.Contains(v.Id, StringComparer.OrdinalIgnoreCase))
            return "Locked in your AutoBeast settings.";
        // A null ignore list leaves only the finding's own Ignored flag to check.
        if (ignore?.IsProtectedItem("autobeast", v.Id) == true || ignore?.IsIgnoredItem("autobeast", v.Id) == true || f.Ignored == true)
            return "Skipped: it is on your ignore list.";
        // A finding that is not Ready keeps its own reason when it has one.
        if (f.Status != FindingStatus.Ready)
            return f.Reason ?? f.Status switch
            {
                FindingStatus.NeedsElevation => "Needs administrator rights.",
                FindingStatus.Locked => "In use right now.",
                _ => "Could not be measured.",
            };
        // Naming a vector lifts only this level check. Every later rule still applies to it.
        if (!included && VectorDefinition.Rank(v.MinAggressiveness!.Value) > level)
            return $"Runs only at {VectorDefinition.Wire(v.MinAggressiveness.Value)} (this plan is {VectorDefinition.Wire(tier)}).";
        if (v.RequiresElevation && !facts.IsElevated)
            return "Needs administrator rights.";
        if (facts.IsCrossUser && IsPerUser(v))
            return "refused in a cross-user elevated session";
        if (f.Confidence < settings.MinConfidence)
            return $"Confidence {f.Confidence} is below your minimum of {settings.MinConfidence}.";
        // Held back unless named or the plan is Aggressive. The machine fact wins over the
        // detector's recentUpdateDays, and with neither known the rule does not apply. Example: an
        // update 3 days ago gives 3 < 10, so the vector waits.
        if (Executor.IsComponentCleanup(v) && !included && tier != SafetyTier.Aggressive
            && (facts.RecentUpdateDays ?? RecentDaysOf(detection)) is { } days && days < UpdateRollbackDays)
            return RecentUpdateReason(days);
        // Only vault moves are held back, and only while quarantine is on.
        if (quarantine && facts.VaultOverBudget && v.Remediator is QuarantineRemediator)
            return VaultFullReason;
        return null;
    }

    /// <summary>
    /// A missing or non-numeric value gives null.
    /// </summary>
    private static int? RecentDaysOf(DetectionResult? d) =>
        d?.State.TryGetValue("recentUpdateDays", out var s) == true && int.TryParse(s, out var n) ? n : null;

    /// <summary>True when the vector acts on the signed-in user's own files or settings.</summary>
    public static bool IsPerUser(VectorDefinition vector)
    {
        bool PerUserPath(string? template) =>
            template is not null && PerUserVariables.Any(p => template.StartsWith(p, StringComparison.OrdinalIgnoreCase));

        // Any detector that touches a per-user path or probe makes the whole vector per-user.
        foreach (var spec in CatalogRules.Detectors(vector.Detector))
        {
            switch (spec)
            {
                case PathsDetector paths when paths.Paths.Any(p => PerUserPath(p.Template)):
                    return true;
                case ProbeDetector probe when PerUserProbes.Contains(probe.Kind) || PerUserPath(probe.Argument):
                    return true;
            }
        }
        // Otherwise per-user only when a registry remediator writes a user-hive key.
        return vector.Remediator is RegistryRemediator registry && registry.Writes.Any(w => RegistryAction.IsUserHive(w.Key));
    }

    /// <summary>
    /// Example: 0 gives "today", 1 gives "1 day ago", 3 gives "3 days ago".
    /// </summary>
    public static string RecentUpdateReason(int days) =>
        $"Windows installed an update {(days == 0 ? "today" : days == 1 ? "1 day ago" : $"{days} days ago")}; " +
        $"component cleanup waits until updates are {UpdateRollbackDays} days old so they can still be uninstalled.";

    /// <summary>
    /// Listed in match order; any other remediator is described by its tool, or by the vector name
    /// when Tool is null.
    /// </summary>
    private static string ActionText(VectorDefinition v, BloatFinding f) => v.Remediator switch
    {
        QuarantineRemediator => $"Move {CydeLix.Core.Files.Words.Count(f.Count, v.ItemNoun)} to the vault",
        CleanerRuleRemediator r => $"Clean with the Cleaner rule {r.RuleId}",
        RegistryRemediator => "Change the settings listed in the consent",
        _ => "Run " + (v.Tool ?? v.Name),
    };

    /// <summary>A rough duration: a few seconds a step, the time to move the bytes, and a minute per tool or restore point.</summary>
    private static int EstimateSeconds(IReadOnlyList<PlanStep> steps, IReadOnlyDictionary<string, VectorDefinition> byId)
    {
        // A fresh restore point adds a flat 60 s once per plan. Example: two tool steps, one 1 GiB
        // vault move and a fresh point give 60 + 3·3 + 60·2 + 1024/200 = 194.12, rounded up to
        // 195.
        double seconds = steps.Any(s => s.RestorePoint == RestorePointMode.Fresh) ? 60 : 0;
        foreach (var s in steps)
        {
            seconds += 3;
            // byId always holds the step's vector, since every step came from the catalog lookup
            // in Build.
            seconds += byId[s.VectorId].Remediator is QuarantineRemediator ? s.Bytes / (200.0 * 1024 * 1024) : 60;
        }
        return (int)Math.Ceiling(seconds);
    }

    private static ImpactPreview Impact(IReadOnlyList<PlanStep> steps, IReadOnlyDictionary<string, VectorDefinition> byId,
        PlannerFacts facts, IReadOnlyList<string> blockers, int seconds)
    {
        // Steps without a drive count toward the totals but toward no drive's free space.
        var byDrive = steps.Where(s => s.Drive is not null)
            .GroupBy(s => s.Drive!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Bytes), StringComparer.OrdinalIgnoreCase);
        // Warnings merge step warnings and blockers without exact duplicates. Categories are
        // sorted by bytes, largest first.
        return new ImpactPreview
        {
            Bytes = steps.Sum(s => s.Bytes),
            Count = steps.Sum(s => s.Count),
            ByCategory = steps.GroupBy(s => byId[s.VectorId].Domain)
                .Select(g => new ImpactByCategory(g.Key.ToString().ToLowerInvariant(), g.Key.ToString(), g.Sum(s => s.Bytes), g.Sum(s => s.Count)))
                .OrderByDescending(c => c.Bytes).ToArray(),
            Warnings = steps.SelectMany(s => s.Warnings).Concat(blockers).Distinct(StringComparer.Ordinal).ToArray(),
            RestorePointRecommended = steps.Any(s => s.RestorePoint != RestorePointMode.None),
            RequiresElevation = steps.Any(s => s.RequiresElevation),
            QuarantineEligibleBytes = steps.Where(s => byId[s.VectorId].Remediator is QuarantineRemediator).Sum(s => s.Bytes),
            EstimatedSeconds = seconds,
            FreeAfterBytesByDrive = facts.Drives.Select(d =>
            {
                // Letters are matched with the trailing backslash removed, ignoring case. Free
                // space after is capped at the drive total. Example: 10 GiB free plus 5 GiB freed
                // on a 12 GiB drive shows 12 GiB.
                var freed = byDrive.GetValueOrDefault(d.Letter.TrimEnd('\\'));
                return new DriveFreeAfter(d.Letter, d.FreeBytes, Math.Min(d.TotalBytes, d.FreeBytes + freed), d.TotalBytes);
            }).ToArray(),
        };
    }
}
