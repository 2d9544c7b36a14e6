namespace CydeLix.Engines.AutoBeast;

using System;
using System.Collections.Generic;

/// <summary>One catalogued form of bloat — the unit of the map.</summary>
public sealed record BloatVector
{
    /// <summary>
    /// The stable key for a vector. Guide requests and evidence are matched against it.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public BloatDomain Domain { get; init; }
    public required string Description { get; init; }
    public BloatMode Mode { get; init; }
    public RiskTier Tier { get; init; }
    /// <summary>Minimum applicability as "MODE/LEVEL", e.g. "CLEAN/BALANCED" (inclusive).</summary>
    public required string MinAggressiveness { get; init; }
    public BloatRemediation Remediation { get; init; }
    /// <summary>External deterministic cleaner executed for this vector (toolget key), never shell text.</summary>
    public string? Tool { get; init; }
    /// <summary>
    /// When true, acting on this vector needs an elevated process.
    /// </summary>
    public bool RequiresElevation { get; init; }
    /// <summary>Whether executed actions can be reversed after the fact.</summary>
    public bool Reversible { get; init; }
    /// <summary>How the action is reversed (restore point name, "re-pin", "re-enable", "none").</summary>
    public required string Undo { get; init; }
    /// <summary>How consent is sought for this vector (plain language, preview shows it).</summary>
    public required string Consent { get; init; }
    public RestorePointMode RestorePoint { get; init; }
    /// <summary>
    /// Marks vectors whose paths sit in protected locations.
    /// </summary>
    public bool ProtectedLocation { get; init; }
    /// <summary>
    /// Typical size range in bytes, with min expected to be at most max. It describes usual
    /// reclaim, not a measured amount.
    /// </summary>
    public long TypicalMinBytes { get; init; }
    public long TypicalMaxBytes { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Sources { get; init; } = System.Array.Empty<string>();
    /// <summary>CydeLix rule id acting on this vector (null when only guided).</summary>
    public string? CleanerRuleId { get; init; }
    public string? Icon { get; init; }
}

/// <summary>A finding on a vector: where, how much, how old, how much it holds to account for.</summary>
public sealed record BloatEvidence(
    string Path,
    long Bytes,
    long? Count = null,
    DateTime? ModifiedUtc = null,
    string? Detail = null);

/// <summary>The manual steps for one vector, as the guide card shows them.</summary>
public sealed record BloatGuide
{
    public required string Summary { get; init; }
    public IReadOnlyList<string> Steps { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string>? Commands { get; init; }
    public string? SettingsUri { get; init; }
    public string? DocsUrl { get; init; }
    public string? Warning { get; init; }
}
