/*
 * Collects Defender support logs in the Support folder, but only when elevated. Rotated
 * MpLog-*.log files at least seven days old and MpCmdRun*.log files with a minimum size of 100 ×
 * 1048576 bytes come from two walks. The file lists are merged without case-insensitive duplicates
 * and passed to FromFiles. A denial in either walk lowers confidence by 5.
 */
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// Defender support logs: rotated MpLog-*.log and oversized diagnostic MpCmdRun.log.
/// </summary>
internal sealed class DefenderLogsProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // Without elevation, a needs-admin result is returned before the folder is read.
        if (!ctx.Probe.IsElevated)
        {
            return Task.FromResult(DetectionResult.NeedsAdmin("Reading Defender support logs needs administrator rights."));
        }
        var dir = ProbeHelpers.Sub(ctx, "PROGRAMDATA", ["Microsoft", "Windows Defender", "Support"]);
        // MpLog-*.log must not be active: a fresh engine log in use is left alone.
        var rotated = ProbeHelpers.Walk(ctx, dir,
            new WalkOptions(IncludeSystem: false, MinAgeDays: 7, IncludePatterns: ["MpLog-*.log"]));
        // There is no age limit here, so a diagnostic log qualifies on size alone, however recent
        // it is.
        var diagnostic = ProbeHelpers.Walk(ctx, dir,
            new WalkOptions(IncludeSystem: false, IncludePatterns: ["MpCmdRun*.log"], MinSizeBytes: 100L * 1048576));
        var files = rotated.Files.Concat(diagnostic.Files).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The counts in the detail come from each walk separately, not from the merged list.
        return Task.FromResult(ProbeHelpers.FromFiles(ctx, files,
            detail: files.Count == 0 ? null
                : Words.Count(rotated.Count, "old MpLog file") + ", " + Words.Count(diagnostic.Count, "oversized MpCmdRun log"),
            needsAdmin: true) with
        {
            ConfidenceDelta = rotated.AccessDenied + diagnostic.AccessDenied > 0 ? -5 : 0,
        });
    }
}
