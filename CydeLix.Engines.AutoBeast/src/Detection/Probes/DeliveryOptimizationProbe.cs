/*
 * Sizes both Delivery Optimization cache folders together through SizeDirs: the one under
 * SoftwareDistribution and the NetworkService profile copy. It does this only when the process is
 * elevated.
 */
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// The Delivery Optimization cache: %SystemRoot%\SoftwareDistribution\DeliveryOptimization\Cache
/// and the NetworkService copy.
/// </summary>
internal sealed class DeliveryOptimizationProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // The system copy under ServiceProfiles is readable by administrators only.
        if (!ctx.Probe.IsElevated)
        {
            // Non-elevated runs stop here with a needs-admin result instead of a partial size.
            return Task.FromResult(DetectionResult.NeedsAdmin("Measuring the Delivery Optimization cache needs administrator rights."));
        }
        var windir = ProbeHelpers.WinDir(ctx);
        // Both entries carry the same label, so only their paths tell the two caches apart in the
        // evidence.
        var result = ProbeHelpers.SizeDirs(ctx, [
            (Path.Combine(windir, "SoftwareDistribution", "DeliveryOptimization", "Cache"), "Delivery Optimization cache"),
            (Path.Combine(windir, "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache"), "Delivery Optimization cache"),
        ], detailPrefix: "Delivery Optimization cache");
        return Task.FromResult(result);
    }
}
