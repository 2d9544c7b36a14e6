/*
 * Immutable records that carry requests for a paged item listing and for an impact preview of a
 * selection, and the results those requests return; they hold data only and contain no logic.
 */
using System.Collections.Generic;
using CydeLix.Engines.Cleaner;

namespace CydeLix.Engines.Cleaner;

public sealed record CleanItemsRequest
{
    /// <summary>
    /// An unset id defaults to an empty string, not null.
    /// </summary>
    public string AnalysisId { get; init; } = "";
    public string CategoryId { get; init; } = "";
    /// <summary>
    /// Both paging values are nullable with no default, so an omitted value stays null.
    /// </summary>
    public int? Offset { get; init; }
    public int? Limit { get; init; }
}

/// <summary>
/// Total is stored apart from Items, and nothing here ties it to Items.Count.
/// </summary>
public sealed record CleanItemsPage(
    IReadOnlyList<CleanItem> Items,
    int Total
);

public sealed record CleanSelection
{
    /// <summary>
    /// Each filter is nullable with no default, so an unset filter is null.
    /// </summary>
    public string[]? CategoryIds { get; init; }
    public string[]? ItemIds { get; init; }
    public string[]? ExcludeItemIds { get; init; }
    public int? MinConfidence { get; init; }
    public int? OlderThanDays { get; init; }
}

public sealed record ImpactByCategory(
    string CategoryId,
    string Name,
    long Bytes,
    long Count
);

public sealed record DriveFreeAfter(
    string Drive,
    long FreeBefore,
    long FreeAfter,
    long TotalBytes
);

public sealed record ImpactPreview
{
    public long Bytes { get; init; }
    public long Count { get; init; }
    /// <summary>
    /// Lists start as empty arrays, so they are not null unless null is assigned.
    /// </summary>
    public IReadOnlyList<ImpactByCategory> ByCategory { get; init; } = System.Array.Empty<ImpactByCategory>();
    public IReadOnlyList<string> Warnings { get; init; } = System.Array.Empty<string>();
    public bool RestorePointRecommended { get; init; }
    public bool RequiresElevation { get; init; }
    public long QuarantineEligibleBytes { get; init; }
    public int EstimatedSeconds { get; init; }
    public IReadOnlyList<DriveFreeAfter> FreeAfterBytesByDrive { get; init; } = System.Array.Empty<DriveFreeAfter>();
}

public sealed record PreviewRequest
{
    public string AnalysisId { get; init; } = "";
    /// <summary>
    /// The default! only silences the nullable warning, so Selection is still null until an
    /// initializer sets it.
    /// </summary>
    public CleanSelection Selection { get; init; } = default!;
}
