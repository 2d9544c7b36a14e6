/*
 * Asks compact.exe for the Compact OS state and turns its English text output into a detection
 * result. The query runs through a cached helper under CacheKey. A "not compact" answer yields an
 * estimated saving, unless the output also says compaction is not beneficial. A "compact" answer,
 * or output matching neither marker, yields no saving. State "compact" records "0" or "1" only
 * when one of the two markers was recognised.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

internal sealed class CompactOsProbe : ProbeBase
{
    /// <summary>Process-cache key, shared with the executor so the 30-second query runs
    /// once for the whole scan rather than once per phase.</summary>
    public const string CacheKey = "compact.compactos";

    /// <summary>Markers taken from compact.exe's own English output. Compare
    /// case-insensitively and ordinally; never parse the number in "Value is N".</summary>
    public const string CompactMarker = "is in the compact state";
    public const string NotCompactMarker = "is not in the compact state";
    public const string NotBeneficialMarker = "not beneficial";

    /// <summary>Typical Compact OS saving (1.5 GiB), used as the estimate; a
    /// vector-declared TypicalMinBytes takes precedence.</summary>
    public const long DefaultEstimateBytes = 1_610_612_736L;

    protected override async Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // The 30-second limit passed here is what the timed-out message below reports. A cached
        // result from an earlier phase is reused instead of starting the process again.
        var result = await ProbeHelpers.RunCachedAsync(ctx, CacheKey, "compact.exe", "/CompactOS:query", TimeSpan.FromSeconds(30))
            .ConfigureAwait(false);
        if (result.TimedOut)
        {
            return new DetectionResult { Reason = "compact.exe did not report the Compact OS state within 30 seconds." };
        }

        // Null output becomes empty, so every marker check fails and control reaches the
        // unknown-state result at the end.
        var output = result.Output ?? "";
        var system = ProbeHelpers.SystemDrive(ctx);
        // The not-compact branch is tested first. Inside it, a "not beneficial" note suppresses
        // the offer entirely rather than reporting a saving.
        if (output.Contains(NotCompactMarker, StringComparison.OrdinalIgnoreCase))
        {
            if (output.Contains(NotBeneficialMarker, StringComparison.OrdinalIgnoreCase))
            {
                return DetectionResult.Nothing with
                {
                    Detail = "Windows is not compact and judged compaction not beneficial for this PC; Compact OS is not offered.",
                    Drive = system,
                };
            }

            // A positive TypicalMinBytes from the vector wins. With 0 or a negative value the
            // estimate is 1,610,612,736 bytes, which is 1.5 × 1024³.
            var bytes = vector.TypicalMinBytes > 0 ? vector.TypicalMinBytes : DefaultEstimateBytes;
            // The result is flagged Estimated because nothing was measured. State "compact" = "0"
            // records the state seen at detection time.
            return new DetectionResult
            {
                Bytes = bytes,
                Count = 1,
                Estimated = true,
                Drive = system,
                Detail = $"Windows is not compact; Compact OS typically frees about {ByteSize.Format(bytes, 1)} on the system drive (estimated, not measured).",
                Evidence = new[]
                {
                    new BloatEvidence("Compact OS", bytes, null, null, "typical saving when the system files are compressed"),
                },
                State = new Dictionary<string, string> { ["compact"] = "0" },
            };
        }

        if (output.Contains(CompactMarker, StringComparison.OrdinalIgnoreCase))
        {
            return DetectionResult.Nothing with
            {
                Detail = "Windows is already compact.",
                Drive = system,
                State = new Dictionary<string, string> { ["compact"] = "1" },
            };
        }

        // Neither marker matched, so the exit code picks the reason. For example, exit code 1
        // gives "exited with code 1", while 0 gives the generic message.
        var reason = result.ExitCode != 0
            ? $"compact.exe exited with code {result.ExitCode} without reporting the Compact OS state."
            : "compact.exe did not report the Compact OS state.";
        return DetectionResult.Nothing with { Detail = "Compact OS state unknown", Reason = reason, Drive = system };
    }
}
