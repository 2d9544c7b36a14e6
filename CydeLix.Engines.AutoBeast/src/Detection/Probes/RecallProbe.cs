using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// Recall snapshots and index under %LOCALAPPDATA%\CoreAIPlatform.00\UKP. The probe only
/// reports the size so the attribution chain can say what is on the drive.
/// </summary>
internal sealed class RecallProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // A missing folder path is passed through for SizeDirs to handle.
        return Task.FromResult(ProbeHelpers.SizeDirs(ctx,
            [(ProbeHelpers.Sub(ctx, "LOCALAPPDATA", ["CoreAIPlatform.00", "UKP"]), "Recall snapshots and index")]));
    }
}
