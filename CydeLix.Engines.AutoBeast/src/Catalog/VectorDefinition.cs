using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>One detect → remediate → guide vector, as authored in <c>Data/bloat/*.json</c>.</summary>
///
/// <remarks>
/// <para>
/// Every vector is a <c>detect → remediate → guide</c> triple, and this type carries all three —
/// detection rule, remediation operation, and the guided-action payload — as plain values.
/// </para>
/// <para>
/// <b>Automatic vs guided.</b> A vector is <b>automatic</b> exactly when its mode is automatic and it has
/// both a <see cref="MinAggressiveness"/> and a typed <see cref="Remediator"/>. Every other vector is
/// <b>guided</b>: it carries a <see cref="Guide"/> the user acts on.
/// </para>
/// </remarks>
public sealed record VectorDefinition
{
    /// <summary>Stable key, e.g. <c>wsl-vhdx-compaction</c>.</summary>
    public required string Id { get; init; }

    /// <summary>Human-readable name shown in the UI.</summary>
    public required string Name { get; init; }

    /// <summary>One-line "what this is", surfaced to the user.</summary>
    public required string Description { get; init; }

    /// <summary>Category of waste — lets the UI group vectors.</summary>
    public BloatDomain Domain { get; init; }

    /// <summary>Automatic or guided.</summary>
    public BloatMode Mode { get; init; }

    /// <summary>Risk tier — how reversible the remediation is and how privileged it needs to be.</summary>
    public RiskTier Tier { get; init; } = RiskTier.Low;

    /// <summary>
    /// The least aggressive SafetyTier this vector's remediation is eligible for (automatic entries
    /// only; null for guided).
    /// </summary>
    public SafetyTier? MinAggressiveness { get; init; } = SafetyTier.Balanced;

    /// <summary>Which remediation the engine applies.</summary>
    public BloatRemediation Remediation { get; init; }

    /// <summary>The external tool the remediation drives, surfaced on the proposal card — "what will run".</summary>
    public string? Tool { get; init; }

    /// <summary>
    /// Set when the remediation needs administrator rights; it is copied straight onto the
    /// transport shape by ToDto.
    /// </summary>
    public bool RequiresElevation { get; init; }

    /// <summary>Machine-readable undo capability.</summary>
    public bool Reversible { get; init; }

    /// <summary>Human description of how to undo it.</summary>
    public required string Undo { get; init; }

    /// <summary>Human description of why it's safe and what the user's consent means.</summary>
    public required string Consent { get; init; }

    /// <summary>Restore-point requirement before the remediation runs.</summary>
    public RestorePointMode RestorePoint { get; init; } = RestorePointMode.Recent;

    /// <summary>Whether the vector targets a protected location.</summary>
    public bool ProtectedLocation { get; init; }

    /// <summary>Typical reclaimable size range, surfaced on the proposal card.</summary>
    public long TypicalMinBytes { get; init; }

    /// <summary>
    /// Upper bound of the typical reclaimable size, paired with TypicalMinBytes. Nothing here
    /// checks that it is at least the minimum, so a range such as 0 to 0 passes through to the card
    /// unchanged.
    /// </summary>
    public long TypicalMaxBytes { get; init; }

    /// <summary>Authority URLs backing the entry, so the guidance is auditable, not asserted.</summary>
    public string[] Sources { get; init; } = System.Array.Empty<string>();

    /// <summary>The Cleaner rule this vector overlaps, if any.</summary>
    public string? CleanerRuleId { get; init; }

    /// <summary>Icon key the proposal card uses.</summary>
    public string? Icon { get; init; }

    /// <summary>The evidence-gathering behaviour the engine invokes.</summary>
    public required DetectorSpec Detector { get; init; }

    /// <summary>The typed operation AutoBeast executes; null for guided vectors.</summary>
    public RemediatorSpec? Remediator { get; init; }

    /// <summary>The plain-English step-by-step the card renders for guided vectors; null for automatic ones.</summary>
    public GuideSpec? Guide { get; init; }

    /// <summary>Processes known to hold the targets open.</summary>
    public string[] LockingProcesses { get; init; } = System.Array.Empty<string>();

    /// <summary>Base ranking signal 0..100.</summary>
    public int BaseConfidence { get; init; } = 70;

    /// <summary>How often this class of waste typically returns.</summary>
    public Frequency Frequency { get; init; } = Frequency.Common;

    /// <summary>OS range validated, e.g. "Windows 10 and 11".</summary>
    public string OsVersions { get; init; } = "Windows 10 and 11";

    /// <summary>Known gotchas surfaced on the card.</summary>
    public string[] EdgeCases { get; init; } = System.Array.Empty<string>();

    /// <summary>Whether the "only quick wins" filter shows this vector.</summary>
    public bool Quick { get; init; } = true;

    /// <summary>Noun for UI copy — installer/update files vs registry keys vs folders.</summary>
    public string ItemNoun { get; init; } = "file";

    /// <summary>Whether the vector only applies to the system drive.</summary>
    public bool SystemDriveOnly { get; init; }

    /// <summary>Whether the vector is surfaced even when its size could not be measured.</summary>
    public bool SurfaceWhenUnmeasured { get; init; }

    /// <summary>True when the trace rides the automated rail (quantified, previewed, cleaned by the engine).</summary>
    public bool IsAutomatic => Mode == BloatMode.Auto && MinAggressiveness is not null && Remediator is not null;

    /// <summary>
    /// True when an automatic trace is consequential enough to need explicit confirmation:
    /// high risk, not reversible, or requiring a fresh restore point.
    /// </summary>
    public bool RequiresAcknowledgement => IsAutomatic
        && (Tier == RiskTier.High || !Reversible || RestorePoint == RestorePointMode.Fresh);

    /// <summary>Projects to the transport/persistence shape.</summary>
    public BloatVector ToDto() => new()
    {
        Id = Id,
        Name = Name,
        Domain = Domain,
        Description = Description,
        Mode = Mode,
        Tier = Tier,
        MinAggressiveness = MinAggressiveness is { } m ? Wire(m) : "manual",
        Remediation = Remediation,
        Tool = Tool,
        RequiresElevation = RequiresElevation,
        Reversible = Reversible,
        Undo = Undo,
        Consent = Consent,
        RestorePoint = RestorePoint,
        ProtectedLocation = ProtectedLocation,
        TypicalMinBytes = TypicalMinBytes,
        TypicalMaxBytes = TypicalMaxBytes,
        Sources = Sources,
        CleanerRuleId = CleanerRuleId,
        Icon = Icon,
    };

    // The boundary's capability/minimum tokens are the lowercase UI strings.
    public static string Wire(SafetyTier tier) => tier switch
    {
        SafetyTier.Conservative => "conservative",
        SafetyTier.Balanced => "balanced",
        _ => "aggressive",
    };

    /// <summary>
    /// Least-aggressive-first rank of a safety tier (conservative &lt; balanced &lt; aggressive).
    /// </summary>
    public static int Rank(SafetyTier tier) => tier switch
    {
        SafetyTier.Conservative => 0,
        SafetyTier.Balanced => 1,
        _ => 2,
    };
}
