using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Engines.Duplicates.Results;

/// <summary>
/// The read API over a finished scan's groups: filter by <see cref="DuplicateKind"/>,
/// sort, and page — pulled out of <see cref="DuplicatesModule"/> so it is unit-testable and the
/// scanner stays an adapter. Default sort is wasted bytes (largest savings first), ties broken by
/// file count, matching the issue example <c>kind=exact&amp;sort=wasted&amp;limit=20</c>.
/// </summary>
internal static class ResultPager
{
    /// <summary>Default page size and the largest page allowed.</summary>
    public const int DefaultLimit = 50, MaxLimit = 500;

    /// <summary>Applies <see cref="DuplicateResultsRequest.Kind"/> — <see cref="DuplicateKindFilter.All"/> is identity.</summary>
    public static IReadOnlyList<DuplicateGroup> Filter(IEnumerable<DuplicateGroup> groups, DuplicateKindFilter kind) => kind switch
    {
        DuplicateKindFilter.Exact => groups.Where(g => g.Kind is DuplicateKind.Exact).ToArray(),
        DuplicateKindFilter.Near => groups.Where(g => g.Kind is DuplicateKind.Near).ToArray(),
        _ => groups.ToArray()
    };

    /// <summary>
    /// Sorts on <paramref name="sort"/> (descending — the biggest saving, the biggest group, first —
    /// except <see cref="DuplicateSort.Path"/>, which ascends), then by wasted bytes (by file count
    /// for the default sort), then <see cref="DuplicateGroup.Id"/> ordinally for a total order that
    /// is stable across runs.
    /// </summary>
    public static IReadOnlyList<DuplicateGroup> Sort(IEnumerable<DuplicateGroup> groups, DuplicateSort sort) => (sort switch
    {
        DuplicateSort.Count => groups.OrderByDescending(g => g.Files.Count).ThenByDescending(g => g.WastedBytes),
        DuplicateSort.Size => groups.OrderByDescending(g => g.SizeBytes).ThenByDescending(g => g.WastedBytes),
        DuplicateSort.Path => groups.OrderBy(g => FirstPath(g), StringComparer.OrdinalIgnoreCase).ThenByDescending(g => g.WastedBytes),
        _ => groups.OrderByDescending(g => g.WastedBytes).ThenByDescending(g => g.Files.Count)
    }).ThenBy(g => g.Id, StringComparer.Ordinal).ToArray();

    /// <summary>Filters, sorts, and pages the groups; the totals always describe the filtered set, not the page.</summary>
    public static DuplicateResults Page(string scanId, IReadOnlyList<DuplicateGroup> all, DuplicateResultsRequest req, DateTime? completedUtc)
    {
        // A null kind means no filtering.
        var filtered = Filter(all, req.Kind ?? DuplicateKindFilter.All);
        // A null sort falls back to the enum's zero value, which reaches the wasted-bytes arm of
        // Sort unless that value is named there.
        var ordered = Sort(filtered, req.Sort ?? default);
        // A negative offset is treated as zero, and one past the end yields an empty page rather
        // than an error.
        var offset = Math.Max(0, req.Offset ?? 0);
        // A limit of zero or less becomes 1 and anything above 500 becomes 500; for example, 0
        // gives one group and 10000 gives 500.
        var limit = Math.Clamp(req.Limit ?? DefaultLimit, 1, MaxLimit);
        var page = ordered.Skip(offset).Take(limit).ToArray();

        // The totals come from the filtered list rather than the page, so they stay the same while
        // paging through.
        return new DuplicateResults
        {
            ScanId = scanId,
            TotalGroups = filtered.Count,
            TotalFiles = filtered.Sum(g => g.Files.Count),
            WastedBytes = filtered.Sum(g => g.WastedBytes),
            Groups = page,
            CompletedUtc = completedUtc
        };
    }

    /// <summary>The group's lexicographically smallest path — the <see cref="DuplicateSort.Path"/> sort key.</summary>
    private static string FirstPath(DuplicateGroup g)
    {
        string? first = null;
        foreach (var f in g.Files)
            if (first is null || string.Compare(f.Path, first, StringComparison.OrdinalIgnoreCase) < 0)
                first = f.Path;
        // A group with no files sorts under the empty string, ahead of every real path.
        return first ?? "";
    }
}
