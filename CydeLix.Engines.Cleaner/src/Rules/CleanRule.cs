using CydeLix.Core;
using CydeLix.Core.Settings;

namespace CydeLix.Engines.Cleaner.Rules;

/// <summary>
/// An external cleanup tool invocation. Pure data — no behavior.
/// </summary>
/// <param name="FileName">Tool executable.</param>
/// <param name="Arguments">Clean-mode command line.</param>
/// <param name="EstimatedSeconds">Rough wall-clock hint for the UI.</param>
/// <param name="SuccessExitCodes">Exit codes treated as success.</param>
/// <param name="AnalyzeArguments">Size-report-only command line; null when the tool has no analyze mode.</param>
public sealed record CommandSpec(
    string FileName,
    string Arguments,
    int EstimatedSeconds,
    int[]? SuccessExitCodes,
    string? AnalyzeArguments = null);

/// <summary>
/// One cleanup rule, with an optional <see cref="CommandSpec"/> for rules that run an external tool.
/// </summary>
public sealed record CleanRule
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public CleanGroup Group { get; init; }
    public RiskTier RiskTier { get; init; }
    /// <summary>
    /// Rules start enabled unless a rule sets this to false.
    /// </summary>
    public bool DefaultEnabled { get; init; } = true;
    public bool RequiresElevation { get; init; }
    /// <summary>
    /// A rule can set a lowest SafetyTier for itself; when unset it takes the enum's default value.
    /// </summary>
    public SafetyTier MinSafetyTier { get; init; }

    /// <summary>
    /// Empty by default, so a rule with no locations sweeps nothing on its own; a rule with a
    /// Command runs that tool instead.
    /// </summary>
    public IReadOnlyList<CleanLocation> Locations { get; init; } = Array.Empty<CleanLocation>();
    public ItemGranularity Granularity { get; init; }
    public RuleFilters Filters { get; init; } = new();
    /// <summary>
    /// Empty by default, meaning no process is listed as holding this rule's files open.
    /// </summary>
    public string[] LockingProcesses { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Starting confidence for the rule's findings when nothing else adjusts it; defaults to 70.
    /// </summary>
    public int BaseConfidence { get; init; } = 70;

    /// <summary>
    /// Icon glyph shown for the rule. Null when none is set.
    /// </summary>
    public string? Icon { get; init; }

    /// <summary>
    /// Singular noun used in progress counters.
    /// </summary>
    public string ItemNoun { get; init; } = "file";

    public bool ExpectHidden { get; init; }

    public bool ExpectSystem { get; init; }

    public bool TakeOwnershipOnDenied { get; init; }

    /// <summary>
    /// Reason this rule surfaces visibly but cannot be cleaned (<see cref="ItemGranularity.Informational"/>).
    /// Null when the rule is cleanable.
    /// </summary>
    public string? SkipReason { get; init; }

    /// <summary>
    /// External tool to run. Null = built-in sweep.
    /// </summary>
    public CommandSpec? Command { get; init; }

    /// <summary>
    /// Only Informational granularity marks a rule as not cleanable; every other granularity counts
    /// as cleanable, whether or not SkipReason is set.
    /// </summary>
    public bool IsCleanable => Granularity != ItemGranularity.Informational;

    /// <summary>
    /// True when a restore point should be created before this rule runs.
    /// </summary>
    public bool RestorePointRecommended => RiskTier >= RiskTier.Medium;
}
