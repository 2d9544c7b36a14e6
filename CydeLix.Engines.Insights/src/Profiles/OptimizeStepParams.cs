/*
 * Optimize step options; Letters is nullable, and Mode defaults to "auto".
 */
namespace CydeLix.Engines.Insights.Profiles;

public sealed record OptimizeStepParams
{
    public IReadOnlyList<string>? Letters { get; init; }

    public string Mode { get; init; } = "auto";
}
