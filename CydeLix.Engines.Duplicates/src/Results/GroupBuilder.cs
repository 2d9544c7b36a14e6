using System.Linq;
using CydeLix.Engines.Duplicates.Hashing;

namespace CydeLix.Engines.Duplicates.Results;

/// <summary>
/// Assembles <see cref="DuplicateGroup"/>s from scored members: picks the suggested keep, orders the
/// members (keep first / best first), and computes wasted bytes. Shared by the pipeline and the UI's
/// post-delete refresh so the two never drift apart.
/// </summary>
internal static class GroupBuilder
{
    /// <summary>An exact group — every member is byte-identical, so nothing gets a similarity score.</summary>
    public static DuplicateGroup Exact(string id, long sizeBytes, string hashHex, IReadOnlyList<DuplicateFile> files)
    {
        DuplicateFile keep = KeepSelector.Suggest(files);

        // Set the flag from the already-chosen keep — rather than re-running the selector in a Select.
        IReadOnlyList<DuplicateFile> ordered = Order(files.Select(f => f with { SuggestedKeep = ReferenceEquals(f, keep) || f.Path == keep.Path, Similarity = null }));

        return new DuplicateGroup
        {
            Id = id,
            Kind = DuplicateKind.Exact,
            SizeBytes = sizeBytes,
            WastedBytes = ExactWasted(files.Count, sizeBytes),
            Hash = hashHex,
            Files = ordered,
        };
    }

    /// <summary>A near-duplicate group — every member is scored against the suggested keep's dHash.</summary>
    public static DuplicateGroup Near(string id, IReadOnlyList<(DuplicateFile File, ulong Hash)> members)
    {
        List<DuplicateFile> files = members.Select(m => m.File).ToList();
        DuplicateFile keep = KeepSelector.Suggest(files);
        // Matched by path, not reference, since Suggest may return a different instance; First
        // throws if no member has the keep's path.
        ulong keepHash = members.First(m => m.File.Path == keep.Path).Hash;

        IReadOnlyList<DuplicateFile> ordered = Order(members.Select(m =>
        {
            bool isKeep = m.File.Path == keep.Path;
            return m.File with { SuggestedKeep = isKeep, Similarity = isKeep ? 100 : DHash.Similarity(DHash.Distance(keepHash, m.Hash)) };
        }));

        return new DuplicateGroup
        {
            Id = id,
            Kind = DuplicateKind.Near,
            SizeBytes = files.Max(f => f.SizeBytes),
            WastedBytes = NearWasted(files, keep),
            Hash = DHash.ToHex(keepHash),
            Files = ordered,
        };
    }

    /// <summary>Exact duplicates all weigh the same, so recoverable space = copies beyond the keep.</summary>
    public static long ExactWasted(int count, long sizeBytes) => count > 1 ? (long)(count - 1) * sizeBytes : 0L;

    /// <summary>Near-duplicates differ in content, so recoverable space = everything except the kept file.</summary>
    public static long NearWasted(IEnumerable<DuplicateFile> files, DuplicateFile keep) => files.Where(f => f.Path != keep.Path).Sum(f => f.SizeBytes);

    /// <summary>
    /// Rebuilds a group from its surviving members — used after the review view deletes files, so the
    /// remaining members get a fresh keep suggestion and wasted-bytes figure. Null when it drops below two.
    /// </summary>
    public static DuplicateGroup? Rebuild(DuplicateGroup group, IReadOnlyList<DuplicateFile> remaining)
    {
        // A single survivor is no longer a duplicate, so the group is dropped rather than rebuilt.
        if (remaining.Count < 2)
        {
            return null;
        }

        if (group.Kind == DuplicateKind.Exact)
        {
            // Exact groups reuse the original size and hash, since deleting byte-identical copies
            // changes neither.
            return Exact(group.Id, group.SizeBytes, group.Hash ?? string.Empty, remaining);
        }

        DuplicateFile keep = KeepSelector.Suggest(remaining);
        // Similarity is kept from the earlier scoring against the old keep; only the new keep is
        // reset to 100, so when the keep changes the other scores still refer to the deleted or
        // demoted file.
        IReadOnlyList<DuplicateFile> ordered = Order(remaining.Select(f => f with { SuggestedKeep = f.Path == keep.Path, Similarity = f.Path == keep.Path ? 100 : f.Similarity }));

        return group with
        {
            SizeBytes = remaining.Max(f => f.SizeBytes),
            WastedBytes = NearWasted(remaining, keep),
            Files = ordered,
        };
    }

    /// <summary>
    /// True sorts after false, so descending puts the keep first; the rest follow by path ignoring
    /// case, giving a stable order across refreshes.
    /// </summary>
    private static IReadOnlyList<DuplicateFile> Order(IEnumerable<DuplicateFile> files) => files.OrderByDescending(f => f.SuggestedKeep).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToArray();
}
