using System.Collections.Generic;

namespace CydeLix.Engines.Insights;

/// <summary>One cleanup category — a named, grouped body of files Jalvarex can reclaim.</summary>
public sealed record CleanCategory
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>Sub-grouping inside the category modal (by app, project, kind, etc).</summary>
    public string Group { get; init; } = "";
    /// <summary>
    /// Both records start from "safe", so a category built without an explicit tier reads as the
    /// lowest risk.
    /// </summary>
    public string RiskTier { get; init; } = "safe";
    public bool DefaultEnabled { get; init; }
    public bool RequiresElevation { get; init; }
}

/// <summary>Opaque token returned by CleanAnalyze; passed back to Execute/Stream.</summary>
public sealed record AnalyzeHandle(string AnalysisId);

/// <summary>Opaque token returned by CleanScan; names a shared snapshot that multiple
/// Analyze passes (category + sub-item) read from. Lets the modal open instantly.</summary>
public sealed record ScanHandle(string ScanId);

/// <summary>Per-category totals after a clean run.</summary>
public sealed record CleanCategoryResult
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    public string RiskTier { get; init; } = "safe";
    public long Bytes { get; init; }
    public long Count { get; init; }
    public double Confidence { get; init; }
    public bool RequiresElevation { get; init; }
    /// <summary>Non-empty if the category was skipped (locked, missing, etc).</summary>
    public string SkippedReason { get; init; }
}

/// <summary>Final outcome of a CleanExecute call.</summary>
public sealed record CleanResults
{
    public string AnalysisId { get; init; } = "";
    public System.DateTime CompletedUtc { get; init; }
    /// <summary>
    /// Bytes in every category is a long, so this total can hold more than 2 GiB.
    /// </summary>
    public long TotalBytes { get; init; }
    public long TotalCount { get; init; }
    public IReadOnlyList<CleanCategoryResult> Categories { get; init; } = System.Array.Empty<CleanCategoryResult>();
}

/// <summary>One input batch for CleanAnalyze / CleanExecute.</summary>
public sealed record CleanSelection
{
    /// <summary>
    /// Null and an empty list are different values here, and nothing in this record says which one
    /// means "no filter". Callers should pick one and use it the same way for all three id lists.
    /// </summary>
    public IReadOnlyList<string> CategoryIds { get; init; }
    public IReadOnlyList<string> ItemIds { get; init; }
    public IReadOnlyList<string> ExcludeItemIds { get; init; }
    /// <summary>
    /// Null means the caller set no filter. Zero is a real threshold, so it must not be used to
    /// mean "unset".
    /// </summary>
    public double? MinConfidence { get; init; }
    public int? OlderThanDays { get; init; }
}

/// <summary>Per-call safety settings passed to CleanExecute.</summary>
public sealed record CleanExecuteOptions(bool Quarantine, bool CreateRestorePoint);
