/*
 * Init-only debloat step options, defaulting to the "conservative" tier with a restore point.
 */
namespace CydeLix.Engines.Insights.Profiles;

public sealed record DebloatStepParams
{
    public string Tier { get; init; } = "conservative";

    public bool CreateRestorePoint { get; init; } = true;
}
