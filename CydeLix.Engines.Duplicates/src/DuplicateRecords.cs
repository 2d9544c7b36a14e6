/*
 * Immutable records for duplicate scans: requests for a scan's results and for resolving them,
 * plus the results with their groups of duplicate files.
 */
namespace CydeLix.Engines.Duplicates;

public sealed record DuplicateGroup
{
    public required string Id { get; init; }
    public DuplicateKind Kind { get; init; }
    public long SizeBytes { get; init; }
    public long WastedBytes { get; init; }
    public string? Hash { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a group built without files has no null list.
    /// </summary>
    public IReadOnlyList<DuplicateFile> Files { get; init; } = [];
}

public sealed record DuplicateResultsRequest
{
    public string ScanId { get; init; } = "";
    /// <summary>
    /// Paging, sort and kind filter are nullable, so a request can leave each unset.
    /// </summary>
    public int? Offset { get; init; }
    public int? Limit { get; init; }
    public DuplicateSort? Sort { get; init; }
    public DuplicateKindFilter? Kind { get; init; }
}

public sealed record DuplicateResults
{
    public required string ScanId { get; init; }
    public int TotalGroups { get; init; }
    public int TotalFiles { get; init; }
    public long WastedBytes { get; init; }
    public IReadOnlyList<DuplicateGroup> Groups { get; init; } = [];
    public DateTime? CompletedUtc { get; init; }
}

public sealed record DuplicateResolveRequest
{
    public string ScanId { get; init; } = "";
    public KeepStrategy Keep { get; init; }
    public IReadOnlyList<string> GroupIds { get; init; } = [];
    public IReadOnlyList<string> DeleteIds { get; init; } = [];
    /// <summary>
    /// Defaults to true unless a caller sets it false.
    /// </summary>
    public bool Quarantine { get; init; } = true;
}
