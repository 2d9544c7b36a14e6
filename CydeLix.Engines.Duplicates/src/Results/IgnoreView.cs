using System.Collections.Generic;
using CydeLix.Core.Ignore;

namespace CydeLix.Engines.Duplicates.Results;

/// <summary>
/// Folds persisted <see cref="IIgnoreList"/> state into the classification a stored result was built
/// with, applied at read time by <see cref="DuplicatesModule"/> and drives, so a rule added,
/// removed, or toggled between scans changes what these calls show without re-running the scan.
/// A skipped file leaves its parent group; a file's protected flag follows the current rules.
/// Groups whose membership is unchanged come back untouched.
/// </summary>
internal static class IgnoreView
{
    /// <summary>
    /// Applies <paramref name="ignore"/> to every group — the same instances when nothing matches,
    /// so callers can feed the result straight back into the engine as fresh input.
    /// </summary>
    public static IReadOnlyList<DuplicateGroup> Apply(IReadOnlyList<DuplicateGroup> groups, IIgnoreList? ignore)
    {
        // No list means nothing can skip or protect a file, so the input list is returned as is
        // without walking it. An empty list is still walked so stored protected flags are cleared.
        if (ignore is null) return groups;

        var withoutAny = new List<DuplicateGroup>(groups.Count);
        var touched = false;
        foreach (var group in groups)
        {
            var rebuilt = ApplyTo(group, ignore);
            // Any group that was rebuilt or dropped marks the list as changed; a dropped group
            // comes back null and differs from its original.
            if (!ReferenceEquals(rebuilt, group)) touched = true;
            if (rebuilt is not null) withoutAny.Add(rebuilt);
        }

        // When every group came back as the same instance, the original list is returned so
        // callers can compare by reference.
        return touched ? withoutAny : groups;
    }

    /// <summary>
    /// Fresh copy of <paramref name="group"/> under <paramref name="ignore"/>, or the same instance
    /// when nothing changed. A changed group is rebuilt by <see cref="GroupBuilder"/>, which may
    /// drop it altogether.
    /// </summary>
    public static DuplicateGroup? ApplyTo(DuplicateGroup group, IIgnoreList ignore)
    {
        var kept = new List<DuplicateFile>(group.Files.Count);
        var changed = false;
        foreach (var file in group.Files)
        {
            // Skip rules win over protect rules: a skipped file leaves the group even if it is
            // also protected.
            if (ignore.ShouldSkipPath(file.Path, isDirectory: false))
            {
                changed = true;
                continue;
            }

            var guarded = ignore.IsProtectedPath(file.Path, isDirectory: false);
            // A missing flag counts as unprotected, so null and false never trigger a rebuild on
            // their own.
            if (guarded != (file.Protected ?? false))
            {
                changed = true;
                // Unprotected is stored as null rather than false, keeping rebuilt files in the
                // same shape as unflagged ones.
                kept.Add(file with { Protected = guarded ? true : null });
                continue;
            }

            kept.Add(file);
        }

        if (!changed) return group;

        return GroupBuilder.Rebuild(group, kept);
    }
}
