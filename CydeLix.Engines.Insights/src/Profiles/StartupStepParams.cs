/*
 * Startup step options: suggestions apply by default, with MinConfidence defaulting to 70.
 */
namespace CydeLix.Engines.Insights.Profiles;

public sealed record StartupStepParams
{
    public bool ApplySuggestions { get; init; } = true;

    public double MinConfidence { get; init; } = 70;
}
