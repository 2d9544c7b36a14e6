using CydeLix.Core;

namespace CydeLix.Engines.Cleaner;

/// <summary>Options a caller can pass when executing a clean.</summary>
public sealed record CleanExecuteOptions
{
    /// <summary>
    /// When true, selected items are moved into quarantine instead of being
    /// permanently deleted.
    /// </summary>
    public bool Quarantine { get; init; } = true;

    /// <summary>
    /// Best-effort System Restore point before cleaning.
    /// </summary>
    public bool CreateRestorePoint { get; init; } = false;
}

/// <summary>What to clean and how, referencing a cached analysis.</summary>
public sealed record CleanExecuteRequest
{
    /// <summary>The AnalysisId returned by the Analyze job.</summary>
    public string AnalysisId { get; init; } = "";

    /// <summary>Everything to remove.</summary>
    public CleanSelection? Selection { get; init; }

    /// <summary>
    /// When null, callers get the defaults above: quarantine on, no restore point.
    /// </summary>
    public CleanExecuteOptions? Options { get; init; }

    /// <summary>Id of the user-visible job to publish progress under.</summary>
    public string? ParentJobId { get; init; }
}
