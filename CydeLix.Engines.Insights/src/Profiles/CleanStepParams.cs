/*
 * Immutable init-only options for a clean step; every filter is nullable, so null means that
 * filter was left unset.
 */
namespace CydeLix.Engines.Insights.Profiles;

public sealed record CleanStepParams
{
    public IReadOnlyList<string>? CategoryIds { get; init; }

    public string? MaxRisk { get; init; }

    public IReadOnlyList<string>? Groups { get; init; }

    public IReadOnlyList<string>? ExcludeGroups { get; init; }

    public double? MinConfidence { get; init; }

    public int? OlderThanDays { get; init; }

    /// <summary>
    /// Both this and CreateRestorePoint default to true unless set false.
    /// </summary>
    public bool Quarantine { get; init; } = true;

    public bool CreateRestorePoint { get; init; } = true;
}
