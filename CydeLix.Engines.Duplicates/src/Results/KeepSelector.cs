using System;
using System.Collections.Generic;
using System.Linq;
using CydeLix.Engines.Duplicates.Internal;

namespace CydeLix.Engines.Duplicates.Results;

/// <summary>Picks which file of a group survives, per <see cref="KeepStrategy"/>.</summary>
/// <remarks>
/// The default strategy honours a file already flagged <see cref="DuplicateFile.SuggestedKeep"/>.
/// The shared tie-break prefers stable locations over transient scratch ones, then the shorter
/// path, then a case-insensitive ordinal comparison of the path itself for a stable pick between
/// otherwise-equivalent candidates.
/// </remarks>
internal static class KeepSelector
{
    /// <summary>Modification times within this bucket are treated as equal (EXIF, FAT timestamp granularity).</summary>
    public static readonly TimeSpan MtimeTolerance = TimeSpan.FromSeconds(2);

    /// <summary>The default "which copy to keep" suggestion (when nothing is chosen): newest copy first, then non-transient, shorter/ordinal path.</summary>
    public static readonly IComparer<DuplicateFile> SuggestedOrder = Comparer<DuplicateFile>.Create((a, b) =>
    {
        // Newest comes first: the operands are swapped in CompareMtimeDesc, so a later bucket
        // sorts ahead.
        var byNewest = CompareMtimeDesc(a, b);
        return byNewest != 0 ? byNewest : TieBreak(a, b);
    });

    /// <summary>Negative when <paramref name="a"/> belongs where a "keep this" pick is more likely to be wanted.</summary>
    public static int TieBreak(DuplicateFile a, DuplicateFile b)
    {
        var aTransient = PathFilter.IsTransientLocation(a.Path);
        var bTransient = PathFilter.IsTransientLocation(b.Path);
        // A transient path sorts after a stable one whatever its length.
        if (aTransient != bTransient) return aTransient ? 1 : -1;

        var byLength = a.Path.Length.CompareTo(b.Path.Length);
        // Equal-length paths fall back to a case-insensitive ordinal compare, so the pick does not
        // depend on input order.
        return byLength != 0 ? byLength : string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Quantises modification time by <see cref="MtimeTolerance"/> for stable ordering.</summary>
    private static long MtimeBucket(DuplicateFile f) => f.ModifiedUtc.Ticks / MtimeTolerance.Ticks;

    /// <summary>Comparer value: newest mtime first, compared in tolerance buckets.</summary>
    private static int CompareMtimeDesc(DuplicateFile a, DuplicateFile b) =>
        MtimeBucket(b).CompareTo(MtimeBucket(a));

    /// <summary>
    /// The keeper a strategy "as suggested" falls back to when nothing has scored the group yet —
    /// the front of <see cref="SuggestedOrder"/>, so the suggestion a file carries is the same one
    /// <see cref="Choose"/> would make under that name.
    /// </summary>
    public static DuplicateFile Suggest(IEnumerable<DuplicateFile> files) =>
        Pool(files as IReadOnlyList<DuplicateFile> ?? files.ToList()).OrderBy(f => f, SuggestedOrder).First();

    /// <summary>
    /// The files a group's keeper is chosen from. When any file is protected, the keeper is
    /// chosen among the protected ones, so a protected copy is never the one picked for removal;
    /// otherwise every file is a candidate.
    /// </summary>
    private static IReadOnlyList<DuplicateFile> Pool(IReadOnlyList<DuplicateFile> files)
    {
        // A null protected flag counts as unprotected here too.
        var pool = files.Where(f => f.Protected ?? false).ToList();
        // With no protected file the whole list is the pool, so the pool is never empty for a
        // non-empty group.
        return pool.Count > 0 ? pool : files;
    }

    /// <summary>The file of <paramref name="files"/> the strategy singles out to survive.</summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="files"/> is empty — an empty group is a bug upstream, not a choice to map
    /// to null or to <c>default</c>.
    /// </exception>
    public static DuplicateFile Choose(IReadOnlyList<DuplicateFile> files, KeepStrategy strategy)
    {
        // The check comes before Pool, which would pass an empty list through and make First throw
        // a less helpful exception.
        if (files.Count == 0)
            throw new ArgumentException("A group needs at least one file.", nameof(files));

        // Every strategy, including the default, chooses only among protected files when any
        // exist.
        files = Pool(files);
        return strategy switch
        {
            KeepStrategy.Newest => files.OrderBy(f => f, SuggestedOrder).First(),
            KeepStrategy.Oldest => files.OrderBy(f => f, Comparer<DuplicateFile>.Create((a, b) =>
            {
                // Negate newest, not compare ModifiedUtc directly — ascending mtime (oldest kept).
                var byOldest = -CompareMtimeDesc(a, b);
                // Times within the same two-second bucket are equal here, so tie-breaking still
                // prefers the stable, shorter path.
                return byOldest != 0 ? byOldest : TieBreak(a, b);
            })).First(),
            KeepStrategy.ShortestPath => files.OrderBy(f => f, Comparer<DuplicateFile>.Create((a, b) =>
            {
                var byLength = a.Path.Length.CompareTo(b.Path.Length);
                return byLength != 0 ? byLength : TieBreak(a, b);
            })).First(),
            KeepStrategy.LongestPath => files.OrderBy(f => f, Comparer<DuplicateFile>.Create((a, b) =>
            {
                // The operands are swapped so that the longest path sorts first.
                var byLength = b.Path.Length.CompareTo(a.Path.Length);
                return byLength != 0 ? byLength : TieBreak(a, b);
            })).First(),
            _ => files.FirstOrDefault(f => f.SuggestedKeep) ?? Suggest(files)
        };
    }
}
