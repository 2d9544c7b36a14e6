namespace CydeLix.Engines.AutoBeast;

public sealed record ImpactPreview
{
    public long Bytes { get; init; }
    public long Count { get; init; }
    public IReadOnlyList<ImpactByCategory> ByCategory { get; init; } = Array.Empty<ImpactByCategory>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Planner sets this when any step needs a restore point, fresh or recent.
    /// </summary>
    public bool RestorePointRecommended { get; init; }
    public bool RequiresElevation { get; init; }
    public long QuarantineEligibleBytes { get; init; }
    public int EstimatedSeconds { get; init; }

    /// <summary>
    /// Per drive: free bytes after the plan.
    /// </summary>
    public IReadOnlyList<DriveFreeAfter> FreeAfterBytesByDrive { get; init; } = Array.Empty<DriveFreeAfter>();
}

public sealed record PlanSkip(string VectorId, string Reason);

public sealed record PlanRestorePoint(RestorePointMode Mode, bool Available, string? Reason = null);

public sealed record ExecutionPlan
{
    public required string PlanId { get; init; }
    public required string ScanId { get; init; }
    public DateTime CreatedUtc { get; init; }
    /// <summary>
    /// Left out of JSON, so a plan read back from storage has this list empty; Planner fills it
    /// with the candidates the request named itself.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string> ExplicitlyIncluded { get; init; } = Array.Empty<string>();
    public CydeLix.Core.Settings.SafetyTier Aggressiveness { get; init; } = CydeLix.Core.Settings.SafetyTier.Balanced;
    public IReadOnlyList<PlanStep> Steps { get; init; } = Array.Empty<PlanStep>();
    public IReadOnlyList<PlanSkip> Skipped { get; init; } = Array.Empty<PlanSkip>();
    public ImpactPreview Impact { get; init; } = new();
    public PlanRestorePoint RestorePoint { get; init; } = new(RestorePointMode.None, false);
    public IReadOnlyList<string> RequiresAcknowledgement { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Planner lists here why some planned work will not happen, such as a full vault or no restore
    /// point being creatable.
    /// </summary>
    public IReadOnlyList<string> Blockers { get; init; } = Array.Empty<string>();
    public int EstimatedSeconds { get; init; }
}

public sealed record AutoBeastExecuteRequest
{
    public string PlanId { get; init; } = "";
    public string[] Acknowledged { get; init; } = Array.Empty<string>();
    public AutoBeastOptions Options { get; init; } = new();
}
