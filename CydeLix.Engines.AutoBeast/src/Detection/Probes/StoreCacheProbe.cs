/*
 * Measures the Store app's LocalCache folder with a single walk. It reports the bytes, file count,
 * evidence passed through Top, and the drive. A walk that finds no files gives Nothing.
 */
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// The Store app cache: %LOCALAPPDATA%\Packages\Microsoft.WindowsStore_8wekyb3d8bbwe\LocalCache.
/// </summary>
internal sealed class StoreCacheProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var cache = ProbeHelpers.Sub(ctx, "LOCALAPPDATA", ["Packages", "Microsoft.WindowsStore_8wekyb3d8bbwe", "LocalCache"]);
        var walk = ProbeHelpers.Walk(ctx, cache);
        // The check is on file count, not bytes, so a folder of zero-length files still counts as
        // a finding.
        if (walk.Count == 0)
        {
            return Task.FromResult(DetectionResult.Nothing);
        }
        return Task.FromResult(new DetectionResult
        {
            Bytes = walk.Bytes,
            Count = walk.Count,
            Evidence = ProbeHelpers.Top(ctx, walk.Evidence),
            Drive = ProbeHelpers.DriveOf(cache),
            Detail = "Store cache is " + ByteSize.Format(walk.Bytes, 1) + " in " + Words.Count(walk.Count, "file"),
        });
    }
}
