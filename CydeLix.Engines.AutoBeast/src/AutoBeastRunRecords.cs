using CydeLix.Core;
using CydeLix.Core.Settings;
using CydeLix.Engines;

namespace CydeLix.Engines.AutoBeast;

/// <summary>The outcome of one performed step.</summary>
/// <remarks>
///   <see cref="Reversible"/> is true only when the step has a genuine undo. A purge or
///   destructive action carries no undo and reports false.
/// </remarks>
public sealed record AutoBeastStepResult
{
    /// <summary>The ScanVector this step acted on.</summary>
    public required string VectorId { get; init; }

    /// <summary>Human-readable name of the step.</summary>
    public required string Name { get; init; }

    /// <summary>How the step concluded.</summary>
    public StepOutcome Outcome { get; init; }

    /// <summary>How the step was carried out.</summary>
    public BloatRemediation Method { get; init; }

    /// <summary>The auditable command line the step ran.</summary>
    public string? Command { get; init; }

    /// <summary>Estimated bytes before the step.</summary>
    public long BytesBefore { get; init; }

    /// <summary>Estimated bytes after the step.</summary>
    public long BytesAfter { get; init; }

    /// <summary>Bytes actually returned to the drive, from the pre/post free-space figures.</summary>
    public long BytesReclaimed { get; init; }

    /// <summary>The count the step acted on.</summary>
    public long Count { get; init; }

    /// <summary>A short, operator-facing note.</summary>
    public string? Message { get; init; }

    /// <summary>
    ///   True only when the step owns a reverse. A purge or destructive action leaves this false.
    /// </summary>
    public bool Reversible { get; init; }

    /// <summary>Wall-clock time the step took, in milliseconds.</summary>
    public long ElapsedMs { get; init; }
}

/// <summary>The restore point girding the run.</summary>
public sealed record RunRestorePoint(int Sequence, string Description, DateTime CreatedUtc);

/// <summary>The free space on one drive at a measured instant.</summary>
public sealed record DriveFree(string Drive, long FreeBytes, long TotalBytes);

/// <summary>Space returned for one named, action-list block.</summary>
public sealed record RunAction(string Label, long Count, long Bytes, string? Outcome);

/// <summary>The record of one band-driven maintenance run.</summary>
public sealed record AutoBeastRunData
{
    /// <summary>
    /// Identifies the plan that was executed. It is required, so an object initializer that omits
    /// it fails to compile.
    /// </summary>
    public required string PlanId { get; init; }
    /// <summary>
    /// Identifies the scan the plan was built from. It is required in the same way as PlanId.
    /// </summary>
    public required string ScanId { get; init; }

    /// <summary>The tier the session used.</summary>
    public SafetyTier Aggressiveness { get; init; }

    /// <summary>The declarative system profile the steps were sequenced under.</summary>
    public string? ProfileId { get; init; }

    /// <summary>The restore point, when one was created.</summary>
    public RunRestorePoint? RestorePoint { get; init; }

    /// <summary>Why the restore point could not be created; null when no point was attempted.</summary>
    public string? RestorePointError { get; init; }

    /// <summary>
    /// Recorded per step in run order. An empty list means no step ran, and is never null unless an
    /// initializer sets it so.
    /// </summary>
    public IReadOnlyList<AutoBeastStepResult> Steps { get; init; } = Array.Empty<AutoBeastStepResult>();
    /// <summary>
    /// Free space per drive measured before the first step. Compare with After by drive name, not
    /// by position.
    /// </summary>
    public IReadOnlyList<DriveFree> Before { get; init; } = Array.Empty<DriveFree>();
    /// <summary>
    /// Free space per drive measured after the last step. For a drive present in both lists,
    /// subtracting its Before FreeBytes from its After FreeBytes gives the run's net gain. For
    /// example, 40 GB free before and 52 GB free after is 12 GB gained.
    /// </summary>
    public IReadOnlyList<DriveFree> After { get; init; } = Array.Empty<DriveFree>();
    /// <summary>
    /// Per-block totals of count and bytes. These are kept apart from Steps, so their sums need not
    /// match the step figures.
    /// </summary>
    public IReadOnlyList<RunAction> Actions { get; init; } = Array.Empty<RunAction>();

    /// <summary>
    ///   Destructive adapters the selected tier surfaced but that the operator did not
    ///   separately acknowledge.
    /// </summary>
    public IReadOnlyList<string> NeedsAcknowledgement { get; init; } = Array.Empty<string>();
}
