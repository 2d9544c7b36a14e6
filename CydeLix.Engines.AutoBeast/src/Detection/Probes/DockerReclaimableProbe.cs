/*
 * Measures how much space Docker says it could reclaim. It first checks the process list for the
 * Docker backend or Desktop. It then runs docker system df with a pipe-separated format and a
 * 60-second limit, and sums the parsed amount for each reported type. A timeout returns only a
 * Reason, a non-zero exit returns a Nothing result with both Detail and Reason, and output with no
 * readable line returns a plain Nothing result.
 */
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection.Parsers;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>Docker's reclaimable space, from <c>docker system df --format</c>.</summary>
/// <remarks>
/// docker system df --format
/// reports "TYPE|RECLAIMABLE" per line ("Images|N (N%)", humanized). Reclaiming runs
/// docker system prune later, so this probe only measures and never deletes.
/// </remarks>
internal sealed class DockerReclaimableProbe : ProbeBase
{
    protected override async Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec,
        DetectorContext ctx)
    {
        var running = ctx.Probe.RunningProcesses();
        if (!running.Contains("com.docker.backend") &&
            !running.Contains("docker desktop"))
            return DetectionResult.Nothing with {Detail = "Docker is not running."};

        // The format asks for one Type|Reclaimable pair per line, which the loop below splits at
        // the first bar.
        var result = await ctx.Runner.RunAsync("docker", "system df --format {{.Type}}|{{.Reclaimable}}",
            TimeSpan.FromSeconds(60), ctx.CancellationToken).ConfigureAwait(false);

        if (result.TimedOut)
            return new DetectionResult {Reason = "docker system df did not answer within 60 seconds."};
        if (result.ExitCode != 0)
            return DetectionResult.Nothing with
            {
                Detail = "Docker is running but did not report disk usage.",
                Reason = $"docker exited with code {result.ExitCode}.",
            };

        long total = 0;
        var evidence = new List<BloatEvidence>();
        foreach (var line in DismParser.Lines(result.Output ?? ""))
        {
            var bar = line.IndexOf('|');
            // A line with no bar (-1), or with the bar at position 0 and so an empty type, is
            // skipped.
            if (bar <= 0) continue;
            var type = line[..bar].Trim();
            var amount = line[(bar + 1)..].Trim();
            var bytes = ByteParsing.ParseHumanBytes(amount);
            // Amounts the parser cannot read are dropped rather than counted as zero.
            if (bytes == null) continue;
            total += bytes.Value;
            evidence.Add(new BloatEvidence($"docker: {type}", bytes.Value, null, null,
                "reclaimable per docker system df"));
        }

        if (evidence.Count == 0)
            return DetectionResult.Nothing with {Detail = "Docker reported nothing reclaimable."};

        // Count is the number of Docker types with a readable amount, not a file count, and no
        // paths or drive are set.
        return new DetectionResult
        {
            Bytes = total, Count = evidence.Count, Estimated = true,
            Evidence = ProbeHelpers.Top(ctx, evidence),
            Detail = $"Docker reports {ByteSize.Format(total)} reclaimable (docker system prune)",
        };
    }
}
