/*
 * Immutable records describe quarantined items and their totals, saved scan history, a scan's
 * summary and individual scanned files. Unset strings default to empty and unset lists to empty
 * arrays, so readers see no null in those members.
 */
namespace CydeLix.Engines.Insights;

public sealed record QuarantineItemDto
{
    public string Id { get; init; } = "";
    public long SizeBytes { get; init; }
    public DateTime QuarantinedUtc { get; init; }
    public DateTime ExpiresUtc { get; init; }
}

public sealed record QuarantineSummaryDto
{
    public IReadOnlyList<QuarantineItemDto> Items { get; init; } = Array.Empty<QuarantineItemDto>();
    /// <summary>
    /// TotalBytes and Count are set apart from Items; nothing here derives them, so the producer
    /// keeps them consistent.
    /// </summary>
    public long TotalBytes { get; init; }
    public int Count { get; init; }
}

public sealed record ScanHistoryEntry
{
    public string ScanId { get; init; } = "";
    public IReadOnlyList<string> Roots { get; init; } = Array.Empty<string>();
    public DateTime StartedUtc { get; init; }
    public long TotalBytes { get; init; }
    public long FileCount { get; init; }
    public bool IsLoaded { get; init; }
}

public sealed record ScanSummaryDto
{
    public string ScanId { get; init; } = "";
    public IReadOnlyList<string> Roots { get; init; } = Array.Empty<string>();
    public DateTime StartedUtc { get; init; }
    /// <summary>
    /// Null when no completion time is set, unlike StartedUtc.
    /// </summary>
    public DateTime? CompletedUtc { get; init; }
    public long TotalBytes { get; init; }
    public long FileCount { get; init; }
}

public sealed record FileEntryDto
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public long SizeBytes { get; init; }
    public DateTime ModifiedUtc { get; init; }
    /// <summary>
    /// Nullable, unlike ModifiedUtc, so a missing access time is not read as a default DateTime.
    /// </summary>
    public DateTime? AccessedUtc { get; init; }
}
