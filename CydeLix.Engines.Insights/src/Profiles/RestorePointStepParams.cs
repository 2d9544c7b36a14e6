/*
 * Restore point step options holding a description, with a fixed default text.
 */
namespace CydeLix.Engines.Insights.Profiles;

public sealed record RestorePointStepParams
{
    public string Description { get; init; } = "CydeLix profile run";
}
