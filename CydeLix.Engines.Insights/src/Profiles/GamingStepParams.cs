/*
 * Init-only gaming step options; ClearShaderCaches stays off unless set.
 */
namespace CydeLix.Engines.Insights.Profiles;

public sealed record GamingStepParams
{
    public string ProfileId { get; init; } = "";

    public bool ClearShaderCaches { get; init; }
}
