/*
 * Builds the pre-clean impact summary from a resolved selection plus the current drive list. Build
 * walks every selected category and item once, collecting warnings, the restore-point flag, the
 * quarantine-eligible bytes, a time estimate and the bytes reclaimed per drive root. It then adds
 * warnings that depend on item kinds. Finally it projects each drive's free space from those
 * per-drive totals. LockWarning produces the per-process lock texts that Build deduplicates, and
 * Describe gives a one-line summary of the same selection.
 */
using CydeLix.Core.Files;
using CydeLix.Engines.Cleaner.Platform;
using CydeLix.Engines.Cleaner.Rules;

namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>
/// Builds the pre-clean <see cref="ImpactPreview"/> from an already-resolved selection, using only
/// what the analysis already captured; it produces warnings and the requirements the execution
/// step enforces.
/// </summary>
public static class PreviewBuilder
{
    /// <summary>
    /// Conservative assumed cleaning throughput — about 300 MB/s plus a flat 2,000 items/s — used for
    /// the time estimate.
    /// </summary>
    public const long BytesPerSecond = 300L * 1024 * 1024;
    public const double ItemsPerSecond = 2_000;

    public static ImpactPreview Build(ResolvedSelection sel, IReadOnlyList<DriveSpace> drives, bool isElevated)
    {
        var warnings = new List<string>();
        var restorePoint = false;
        long quarantineEligible = 0;
        double seconds = 0;
        var elevatedNeeded = new List<string>();
        // Drive roots are matched case-insensitively, so "c:\" and "C:\" share one total. Lookups
        // later use DriveSpace.Root, so items must carry roots in that same form to be projected.
        var reclaimedByDrive = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        foreach (var category in sel.Categories)
        {
            var rule = category.Category.Rule;
            if (rule.RestorePointRecommended) restorePoint = true;

            foreach (var locker in category.Category.RunningLockers)
            {
                var warning = LockWarning(rule, locker);
                // Browser lock warnings omit the rule name, so one running browser that locks
                // several browser categories yields a single warning rather than one per category.
                if (!warnings.Contains(warning)) warnings.Add(warning);
            }

            // The truncation notice is shown only when the whole category was selected; picking
            // individual items from a capped category gives no such warning.
            if (category.WholeCategory && category.Category.Truncated)
            {
                warnings.Add($"{rule.Name} holds more than {category.Category.Cap:N0} items; the first {category.Category.Cap:N0} are cleaned now — run the analysis again afterwards for the rest.");
            }
            if (category.Items.Any(i => i.NeedsElevation) && !elevatedNeeded.Contains(rule.Name))
            {
                elevatedNeeded.Add(rule.Name);
            }

            foreach (var item in category.Items)
            {
                // File and directory items count as quarantine-eligible only when Quarantinable is
                // set; Recycle Bin, registry and command items never add to this total.
                if (item.Kind is CleanItemKind.File or CleanItemKind.Dir && item.Quarantinable)
                {
                    quarantineEligible += item.SizeBytes;
                }
                if (item.Kind is CleanItemKind.Registry or CleanItemKind.Command)
                {
                    restorePoint = true;
                }
                // Commands cost their rule's estimate, or 60 s when the rule has none. Other items
                // cost count time plus size time; for example, 1,000 units of 600 MiB give
                // 1000/2000 + 600/300 = 2.5 s.
                seconds += item.Kind == CleanItemKind.Command
                    ? (rule.Command?.EstimatedSeconds ?? 60)
                    : item.UnitCount / ItemsPerSecond + item.SizeBytes / (double)BytesPerSecond;
                // Items with an empty DriveRoot add to the time and byte totals but to no drive's
                // projection.
                if (item.DriveRoot.Length > 0)
                {
                    reclaimedByDrive[item.DriveRoot] = reclaimedByDrive.GetValueOrDefault(item.DriveRoot) + item.SizeBytes;
                }
            }
        }

        if (elevatedNeeded.Count > 0)
        {
            // Inserting at index 0 puts the administrator-rights warning ahead of every lock and
            // truncation warning added in the loop.
            warnings.Insert(0, elevatedNeeded.Count == 1
                ? $"{elevatedNeeded[0]} needs administrator rights — restart CydeLix as administrator to clean it."
                : $"{string.Join(", ", elevatedNeeded)} need administrator rights — restart CydeLix as administrator to clean them.");
        }
        if (sel.Items.Any(i => i.Kind == CleanItemKind.Command))
        {
            warnings.Add("Windows component store cleanup runs DISM and can take several minutes; older updates cannot be uninstalled afterwards.");
        }
        if (sel.Items.Any(i => i.Kind == CleanItemKind.Registry))
        {
            warnings.Add("Registry entries are exported to a .reg backup before they are removed.");
        }
        // This adds one warning per category that contains at least one non-quarantinable
        // directory, not one per directory.
        foreach (var category in sel.Categories.Where(c => c.Items.Any(i => i.Kind == CleanItemKind.Dir && !i.Quarantinable)))
        {
            warnings.Add($"{category.Category.Rule.Name} is removed permanently — it cannot be restored from the vault.");
        }
        if (sel.Items.Any(i => i.Kind == CleanItemKind.RecycleBin))
        {
            warnings.Add("Emptying the Recycle Bin is permanent — those files cannot be quarantined.");
        }

        var freeAfter = new List<DriveFreeAfter>();
        foreach (var drive in drives)
        {
            var reclaimed = reclaimedByDrive.GetValueOrDefault(drive.Root);
            var freeNow = drive.FreeBytes;
            // Projected free space is capped at the drive's size; for example, 10 GB free plus 5
            // GB reclaimed on a 12 GB drive projects 12 GB.
            var freeProjected = Math.Min(drive.TotalBytes, freeNow + reclaimed);
            // Trimming the trailing backslash turns "C:\" into the label "C:".
            var letter = drive.Root.TrimEnd('\\');
            freeAfter.Add(new DriveFreeAfter(letter, freeNow, freeProjected, drive.TotalBytes));
        }

        // An empty selection estimates 0 s. Otherwise the total is rounded up with a 1 s floor, so
        // 0.2 s becomes 1 and 2.5 s becomes 3. Elevation is reported as required only when the
        // selection needs it and the process is not already elevated.
        return new ImpactPreview
        {
            Bytes = sel.Bytes,
            Count = sel.Count,
            ByCategory = sel.Categories
                .Select(c => new ImpactByCategory(c.Category.Rule.Id, c.Category.Rule.Name, c.Bytes, c.Count))
                .ToArray(),
            Warnings = warnings,
            RestorePointRecommended = restorePoint,
            RequiresElevation = sel.RequiresElevation && !isElevated,
            QuarantineEligibleBytes = quarantineEligible,
            EstimatedSeconds = sel.ItemCount == 0 ? 0 : Math.Max(1, (int)Math.Ceiling(seconds)),
            FreeAfterBytesByDrive = freeAfter,
        };
    }

    /// <summary>
    /// The recommendation shown next to a category that has its target process open — closing the
    /// owner app cleans more fully.
    /// </summary>
    public static string LockWarning(CleanRule rule, string processDisplayName) =>
        rule.Group == CleanGroup.Browsers
            ? $"{processDisplayName} is running — its cache will be partially locked; close it for a complete clean."
            : $"{processDisplayName} is running — files it holds open will be skipped ({rule.Name}).";

    /// <summary>A short one-line description of a selection.</summary>
    public static string Describe(ResolvedSelection sel)
    {
        // The size is formatted to one decimal place by the shared ByteSize helper.
        var bytes = ByteSize.Format(sel.Bytes, 1);
        return $"{sel.Count:N0} items · {bytes} across {sel.Categories.Count} categories";
    }
}
