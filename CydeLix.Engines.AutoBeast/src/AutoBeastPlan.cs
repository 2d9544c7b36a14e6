using System.Text.Json;
using System.Text.Json.Serialization;
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast;

/// <summary>
/// An Auto Beast request: the scan id, aggressiveness, includes/excludes and options.
/// </summary>
public sealed record AutoBeastPlanRequest
{
    /// <summary>The scan to plan from.</summary>
    public string ScanId { get; init; } = "";

    /// <summary>The tier ceiling for auto-selection in Apply.</summary>
    public SafetyTier Aggressiveness { get; init; } = SafetyTier.Conservative;

    /// <summary>Explicit allow-list (beyond max Safe, still requires acknowledgement).</summary>
    public string[]? Include { get; init; }

    /// <summary>Deny-list by vector id or path prefix.</summary>
    public string[]? Exclude { get; init; }

    /// <summary>Auto Beast options.</summary>
    public AutoBeastOptions? Options { get; init; }
}

/// <summary>
/// One item in an Auto Beast plan: human decision facts plus an execution block.
/// </summary>
public sealed record PlanStep
{
    /// <summary>
    /// The execution order within the persisted plan. Apply walks steps by ascending <see cref="Order"/>
    /// regardless of any client-side ordering and never re-derives the set.
    /// </summary>
    public int Order { get; init; }

    /// <summary>The finding's <see cref="Finding.Vector"/> id.</summary>
    public required string VectorId { get; init; }

    /// <summary>The finding's display name.</summary>
    public required string Name { get; init; }

    /// <summary>The finding's plain-language action text.</summary>
    public required string Action { get; init; }

    /// <summary>
    /// For the <see cref="CleanupVectorId.WindowsBloat"/> finding, the chosen disposition; the default
    /// value for every other finding. Apply reads this (never the finding's
    /// <see cref="Finding.ConfigWrite"/>) to call the correct registry/DISM operation.
    /// </summary>
    public BloatRemediation Method { get; init; }

    /// <summary>
    /// The executable shell command, for <c>exec</c> steps; <see langword="null"/> for <c>store</c>
    /// steps. Taken verbatim from <see cref="Finding.CleanupAction"/> so CLI confirmation can gather
    /// it per-step and Apply can re-enter the spine with it.
    /// </summary>
    public string? Command { get; init; }

    /// <summary>The finding's <see cref="Finding.Bytes"/> for display and post-hoc accounting.</summary>
    public long Bytes { get; init; }

    /// <summary>The finding's <see cref="Finding.Count"/> for display and post-hoc accounting.</summary>
    public long Count { get; init; }

    /// <summary>
    /// Whether any part of this step's <see cref="Finding.Bytes"/> is an estimate rather than an
    /// exact measurement — either a directory that hit <code>SafetyOptions.SizingDepth</code> /
    /// <code>SizingFileCap</code>, or any estimate already carried by this step's own scan entries
    /// (e.g. a downloads resident stub, or a reparse point) during the original scan — so the
    /// persisted plan's sizes change honesty no matter how deep <see cref="Finding.Bytes"/> went.
    /// A resumed, persisted plan has no scan result object anywhere, so this is the entire honesty
    /// signal it carries (FIX-MAX-ROUTE-M5) — see <see cref="StepSizingEstimate.Measure"/>.
    /// </summary>
    public bool Estimated { get; init; }

    /// <summary>The finding's <see cref="Finding.Tier"/>: the maximum risk of its entries.</summary>
    public RiskTier Tier { get; init; }

    /// <summary>The finding's <see cref="Finding.RequiresElevation"/>.</summary>
    public bool RequiresElevation { get; init; }

    /// <summary>
    /// This step's specific restore-point mode: <see cref="RestorePointMode.Always"/> for
    /// cleanup/optimize/registry-tweak-style execution, <see cref="RestorePointMode.WhenElevated"/>
    /// for Windows Bloat removal, or <see cref="RestorePointMode.None"/> for an unreversible,
    /// read-only, or outdated-driver card where "restore point ready" is not true
    /// (FIX-ORCHESTRATOR-INTEGRATION-ROUND3-M2). Taken verbatim from
    /// <see cref="Finding.RestorePoint"/> — Apply reads this for a per-step creation decision and
    /// never consults the shared <c>request.Execute.RestorePoint</c> default for capable steps
    /// (deterministic: the same plan halts or proceeds regardless of that default).
    /// </summary>
    public RestorePointMode RestorePoint { get; init; }

    /// <summary>The finding's <see cref="Finding.Reversible"/>.</summary>
    public bool Reversible { get; init; }

    /// <summary>
    /// The plan-wide undo summary, carried (repeated) on every step so a persisted plan's
    /// <c>steps</c> array is self-sufficient — see <see cref="AutoBeastPlan.UndoAvailable"/>.
    /// </summary>
    public required string Undo { get; init; }

    /// <summary>
    /// A description of the system change in terms the user can see and refuse.
    /// <c>WinTempResidue</c> mandates this literal verbatim.
    /// </summary>
    public required string Consent { get; init; }

    /// <summary>
    /// Set (across the whole per-request plan, not just one step) when either:
    /// Include named a Caution-or-Warning item, or any selected step has
    /// <see cref="Warnings"/> on it.
    /// </summary>
    public bool RequiresAcknowledgement { get; init; }

    /// <summary>
    /// The step's own <see cref="Finding.Warnings"/>, verbatim. Warnings are no longer a
    /// universal gate — a serviceable, detection-verified outdated driver can be a user's
    /// intended update (FIX-ORCHESTRATOR-INTEGRATION-ROUND3-M3) — so the persisted plan now has a
    /// dedicated, explainable field agents can read when judging whether a warning-bearing
    /// selection needs explicit acknowledgement, instead of only seeing it fold silently into
    /// the request-level <see cref="RequiresAcknowledgement"/>.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// The drive-root this step frees space on, resolved from the finding's scan entries
    /// (see <see cref="AutoBeastOrchestrator.DriveRootOf"/>), or <see langword="null"/> when no
    /// entry yields a recognizable drive root (observational findings). <see cref="ImpactReport.DriveFreeAfter"/>
    /// is rebuilt from a resumed plan's <c>steps</c> array alone via this field, so a persisted
    /// plan's drive-free change simulates the same as a live Apply's (FIX-MAX-ROUTE-M5).
    /// </summary>
    public string? Drive { get; init; }
}

/// <summary>Impact rolled up per cleanup category.</summary>
/// <param name="CategoryId">The category id.</param>
/// <param name="Name">The category display name.</param>
/// <param name="Bytes">Total bytes.</param>
/// <param name="Count">Total items.</param>
public sealed record ImpactByCategory(string CategoryId, string Name, long Bytes, long Count);

/// <summary>
/// Per-drive free-space projection across an Auto Beast plan: a pure SIMULATION for
/// <c>--dry-run</c>, never an actual free-space measurement, using each step's
/// <see cref="PlanStep.Drive"/> resolved from its finding's scan entries
/// (see <see cref="AutoBeastOrchestrator.DriveRootOf"/>).
/// </summary>
/// <param name="Drive">The normalized drive root.</param>
/// <param name="FreeBefore">Free bytes on the drive before the plan.</param>
/// <param name="FreeAfter">Projected free bytes after the plan: <c>FreeBefore + bytes freed on this drive</c>.</param>
/// <param name="TotalBytes">Total bytes on the drive (<see cref="DriveInfo.TotalSize"/>).</param>
public sealed record DriveFreeAfter(string Drive, long FreeBefore, long FreeAfter, long TotalBytes);
