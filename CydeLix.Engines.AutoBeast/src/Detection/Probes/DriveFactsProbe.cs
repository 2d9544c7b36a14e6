using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// Drive facts are read by the attribution step; this probe itself reports nothing.
/// </summary>
internal sealed class DriveFactsProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // This probe always returns Nothing, so it can never block or size anything.
        return Task.FromResult(DetectionResult.Nothing with { Detail = "drive facts are read by the attribution step" });
    }
}
