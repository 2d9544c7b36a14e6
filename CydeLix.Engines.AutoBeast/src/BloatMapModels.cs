namespace CydeLix.Engines.AutoBeast;

// ────────────────────────────────────────────────────────────────────────
// Models shared across the AutoBeast scanner/planner.
//
// All types are immutable records; collections are IReadOnlyList.
// ────────────────────────────────────────────────────────────────────────

/// <summary>Per-class byte rollup over a complete map.</summary>
public sealed record BloatMapTotals
{
    /// <summary>
    /// Defaults to three zeroes so a totals object is never null; the meaning of each AutoBytes
    /// argument is not shown here.
    /// </summary>
    public AutoBytes AutoBytes { get; init; } = new AutoBytes(0, 0, 0);
    public long ElevationBytes { get; init; }
    public long GuidedBytes { get; init; }
    public long InformationalBytes { get; init; }
    public long UnaccountedBytes { get; init; }
    public int VectorsChecked { get; init; }
    public int VectorsFound { get; init; }
}

/// <summary>Immutable result of one bounded AutoBeast scan pass.</summary>
public sealed record BloatMap
{
    public required string ScanId { get; init; }
    public DateTime StartedUtc { get; init; }
    public DateTime CompletedUtc { get; init; }
    public long ElapsedMs { get; init; }
    public bool IsElevated { get; init; }
    public bool Quick { get; init; }
    public bool Background { get; init; }
    /// <summary>
    /// Empty arrays rather than null let readers of a map enumerate drives, findings and warnings
    /// without null checks.
    /// </summary>
    public IReadOnlyList<DriveAttribution> Drives { get; init; } = Array.Empty<DriveAttribution>();
    public IReadOnlyList<BloatFinding> Findings { get; init; } = Array.Empty<BloatFinding>();
    public BloatMapTotals Totals { get; init; } = new BloatMapTotals();
    public int Score { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>Immutable IPC-friendly scan request.</summary>
public sealed record AutoBeastScanRequest
{
    /// <summary>
    /// Null leaves vector selection to the scanner rather than meaning an empty selection.
    /// </summary>
    public string[]? VectorIds { get; init; }
    public string? ProfileId { get; init; }
    /// <summary>
    /// Nullable flags let the caller leave a setting unset, which is distinct from an explicit
    /// false.
    /// </summary>
    public bool? Quick { get; init; }
    public bool? Background { get; init; }
}

/// <summary>Immutable IPC-friendly scan handle.</summary>
public sealed record AutoBeastScanHandle
{
    /// <summary>
    /// Defaults to an empty string rather than being required, so a handle can be created before an
    /// id is known.
    /// </summary>
    public string ScanId { get; init; } = "";
}

/// <summary>Immutable IPC-friendly progress event.</summary>
public sealed record AutoBeastScanProgress
{
    public required string ScanId { get; init; }
    public ScanPhase Phase { get; init; }
    public string? VectorId { get; init; }
    public int VectorsDone { get; init; }
    public int VectorsTotal { get; init; }
    public long BytesFound { get; init; }
    public long ElapsedMs { get; init; }
}

/// <summary>
/// User options for the cleanup stage of AutoBeast (quarantine vs delete, restore point).
/// </summary>
public sealed record AutoBeastOptions
{
    /// <summary>
    /// Nullable, so an unset option can be told apart from an explicit choice.
    /// </summary>
    public bool? Quarantine { get; init; }
    public bool? CreateRestorePoint { get; init; }
}

/// <summary>What one vector found on this machine, as the map and the plan see it.</summary>
public sealed record BloatFinding
{
    public required string VectorId { get; init; }
    public FindingStatus Status { get; init; }
    public long Bytes { get; init; }
    public long Count { get; init; }
    public bool Estimated { get; init; }
    /// <summary>0-100: the vector's base confidence moved by what the detector saw.</summary>
    public int Confidence { get; init; }
    public string? Reason { get; init; }
    public string? Detail { get; init; }
    public string? Drive { get; init; }
    public IReadOnlyList<BloatEvidence> Evidence { get; init; } = Array.Empty<BloatEvidence>();
    /// <summary>Locked in the AutoBeast settings or protected by the ignore list.</summary>
    public bool LockedByUser { get; init; }
    /// <summary>True when the ignore list hides the vector; null otherwise, so it stays off the wire.</summary>
    public bool? Ignored { get; init; }
    public string? CleanerAnalysisId { get; init; }
    /// <summary>Set after construction, and only for guided vectors.</summary>
    public BloatGuide? Guide { get; set; }
}

/// <summary>Automatic bytes a plan could reclaim at each aggressiveness, cumulative upward.</summary>
public sealed record AutoBytes(long Conservative, long Balanced, long Aggressive);

/// <summary>One drive's used space split into ordered segments.</summary>
public sealed record DriveAttribution
{
    public required string Drive { get; init; }
    public required string Label { get; init; }
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    public long UsedBytes { get; init; }
    public IReadOnlyList<AttributionSegment> Segments { get; init; } = Array.Empty<AttributionSegment>();
    public long UnaccountedBytes { get; init; }
    /// <summary>The storage scan the "other files" segment comes from; null without one.</summary>
    public string? ScanId { get; init; }
    public bool IsSystemDrive { get; init; }
}

/// <summary>One bar segment of a drive's breakdown.</summary>
public sealed record AttributionSegment(string Id, string Label, long Bytes, AttributionKind Kind, string? Note = null);
