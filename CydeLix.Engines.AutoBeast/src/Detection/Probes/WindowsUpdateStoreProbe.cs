/*
 * Sizes SoftwareDistribution's DataStore and Download folders in one result. The gates are checked
 * only when something was found, and a pending reboot or running setup blocks the result.
 * Otherwise the detail is rewritten with per-folder sizes, and both folder paths go into the
 * state.
 */
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// SoftwareDistribution\DataStore (update history) and \Download (payloads).
/// Blocked while a reboot is pending or setup is in progress.
/// </summary>
internal sealed class WindowsUpdateStoreProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var sd = Path.Combine(ProbeHelpers.WinDir(ctx), "SoftwareDistribution");
        var sized = ProbeHelpers.SizeDirs(ctx, [
            (Path.Combine(sd, "DataStore"), "update history database"),
            (Path.Combine(sd, "Download"), "downloaded update payloads"),
        ]);
        // When nothing was found, the SizeDirs result is returned unchanged and no gate is
        // consulted.
        if (sized.Count == 0)
        {
            return Task.FromResult(sized);
        }

        var gates = SystemGates.For(ctx);
        var reboot = gates.RebootPending();
        // Reboot is checked before setup, so when both block, the reboot reason is the one
        // reported.
        if (reboot.Blocked)
        {
            return Task.FromResult(sized with { Blocked = true, Reason = reboot.Blocker! });
        }
        var setup = gates.SetupInProgress();
        if (setup.Blocked)
        {
            return Task.FromResult(sized with { Blocked = true, Reason = setup.Blocker! });
        }
        // Per-folder bytes are found in the evidence by path suffix. A folder with no evidence
        // entry reads as 0, so when only Download is present, the detail says DataStore 0 bytes.
        var dataStoreBytes = sized.Evidence.FirstOrDefault(e => e.Path.EndsWith("DataStore", StringComparison.OrdinalIgnoreCase))?.Bytes ?? 0;
        var downloadBytes = sized.Evidence.FirstOrDefault(e => e.Path.EndsWith("Download", StringComparison.OrdinalIgnoreCase))?.Bytes ?? 0;
        // The state records both folder paths even when one of them was not found.
        return Task.FromResult(sized with
        {
            Detail = "Windows Update store: DataStore " + ByteSize.Format(dataStoreBytes, 1) + ", Download " + ByteSize.Format(downloadBytes, 1),
            State = new Dictionary<string, string>
            {
                ["dataStore"] = Path.Combine(sd, "DataStore"),
                ["download"] = Path.Combine(sd, "Download"),
            },
        });
    }
}
