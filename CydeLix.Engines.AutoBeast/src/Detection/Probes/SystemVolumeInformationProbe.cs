using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// <c>System Volume Information</c> on every fixed drive — the home of shadow copies and
/// System Restore. The probe only measures it.
/// </summary>
internal sealed class SystemVolumeInformationProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // System Volume Information is readable by administrators only.
        if (!ctx.Probe.IsElevated)
        {
            return Task.FromResult(DetectionResult.NeedsAdmin("Reading System Volume Information needs administrator rights."));
        }
        // Letters are trimmed of '\\' so the path builds to "C:\\System Volume Information".
        var targets = ctx.Probe.Drives()
            .Where(d => d.IsFixed)
            .Select(d => d.Letter.TrimEnd('\\'))
            .ToList();
        // If no fixed drive is reported, the system drive is measured anyway.
        if (targets.Count == 0)
        {
            targets.Add(ProbeHelpers.SystemDrive(ctx));
        }
        return Task.FromResult(ProbeHelpers.SizeDirs(ctx,
            targets.Select(d => (d + "\\System Volume Information", "restore points and volume metadata"))));
    }
}
