using System.Globalization;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;
using CydeLix.Core.Files;
using Words = CydeLix.Core.Files.Words;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// The CBS log compression loop: Windows keeps writing compressed copies of CBS.log as
/// C:\Windows\Temp\cab_* and C:\Windows\Logs\CBS\CbsPersist_*.cab, and can exhaust the
/// system drive over months. Both families are reported, an oversized CBS.log is noted,
/// and the probe stops while servicing activity is active.
/// </summary>
internal sealed class CbsCabLoopProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var windir = ProbeHelpers.WinDir(ctx);
        // Servicing is checked before any walk, so nothing is measured while it is busy.
        var servicing = SystemGates.For(ctx).ServicingBusy();
        if (servicing.Blocked)
        {
            // A servicing install may currently be writing these files; touching them now
            // would race it.
            return Task.FromResult(DetectionResult.BlockedBy(servicing.Blocker!));
        }

        // Files younger than a day are skipped because they may still be in the middle of being
        // written.
        var temp = ProbeHelpers.Walk(ctx, Path.Combine(windir, "Temp"),
            new WalkOptions(IncludeSystem: false, MinAgeDays: 1, IncludePatterns: ["cab_*"]));
        var logs = ProbeHelpers.Walk(ctx, Path.Combine(windir, "Logs", "CBS"),
            new WalkOptions(IncludeSystem: false, MinAgeDays: 1, IncludePatterns: ["CbsPersist_*.cab"]));
        // Duplicates are removed case-insensitively in case both walks return the same path.
        var files = temp.Files.Concat(logs.Files).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var result = ProbeHelpers.FromFiles(ctx, files, needsAdmin: true);

        var detail = new List<string>();
        if (result.Count > 0)
        {
            detail.Add(Words.Count(result.Count, "cab file") + " from the CBS log compression loop (" + ByteSize.Format(result.Bytes, 1) + ")");
        }
        var cbsLog = Path.Combine(windir, "Logs", "CBS", "CBS.log");
        var cbsLogBytes = ctx.Probe.FileSize(cbsLog);
        // The 1 GiB bound (1,073,741,824 bytes) is exclusive. The oversized log is only noted, and
        // is never added to Bytes or Paths.
        if (cbsLogBytes is > 1_073_741_824)
        {
            // Over 1 GB: moving it needs the TrustedInstaller service stopped first.
            detail.Add("CBS.log is " + ByteSize.Format(cbsLogBytes.Value, 1) + " (over 1 GB; the TrustedInstaller service must be stopped before it can be moved)");
        }

        // A large CBS.log alone is enough to return a result, even one with zero cab files.
        if (result.Count == 0 && cbsLogBytes is not > 1_073_741_824)
        {
            return Task.FromResult(DetectionResult.Nothing);
        }
        var denied = temp.AccessDenied + logs.AccessDenied;
        // Elevation is requested only when nothing was found and something was denied. A denial
        // lowers confidence by 5.
        return Task.FromResult(result with
        {
            Detail = string.Join("; ", detail),
            NeedsElevation = result.Count == 0 && denied > 0 && !ctx.Probe.IsElevated,
            ConfidenceDelta = denied > 0 ? -5 : 0,
            Drive = result.Drive ?? ProbeHelpers.DriveOf(windir),
            State = new Dictionary<string, string> { ["cbsLogBytes"] = (cbsLogBytes ?? 0).ToString(CultureInfo.InvariantCulture) },
        });
    }
}
