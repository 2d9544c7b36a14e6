/*
 * Adds up the disk space held by virtual disk files found through one or more '|'-separated path
 * templates. Each existing .vhdx, .vhd or .avhdx file is counted at its allocated size.
 */
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;
namespace CydeLix.Engines.AutoBeast.Detection.Probes;
internal sealed class VhdxProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        if (string.IsNullOrWhiteSpace(spec.Argument))
            return Task.FromResult(new DetectionResult { Reason = "No virtual disk templates are configured for this vector." });
        long bytes = 0;
        var evidence = new List<BloatEvidence>();
        var labels = new List<string>();
        // Entries are trimmed and blank ones dropped, so "a.vhdx | |b.vhdx" yields two templates.
        foreach (var template in spec.Argument.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            foreach (var path in PathTemplate.Expand(template, ctx.Probe))
            {
                if (!File.Exists(path)) continue;
                var ext = Path.GetExtension(path).ToLowerInvariant();
                // The extension is lowercased first, so .VHDX matches too. Any other file a
                // template matches is ignored.
                if (ext is not (".vhdx" or ".vhd" or ".avhdx")) continue;
                var logical = ctx.Probe.FileSize(path) ?? 0;
                // Allocated size is the space the file takes on disk, which can differ from its
                // logical size. If it cannot be read, the logical size is used, and an unreadable
                // logical size counts as zero.
                var alloc = ctx.Probe.AllocatedSize(path) ?? logical;
                bytes += alloc;
                var note = $"{ByteSize.Format(alloc, 1)} allocated of {ByteSize.Format(logical, 1)} logical";
                evidence.Add(ProbeHelpers.Ev(path, alloc, null, note));
                labels.Add($"{Path.GetFileName(path)}: {note}");
            }
        }
        if (evidence.Count == 0)
            return Task.FromResult(DetectionResult.Nothing);
        return Task.FromResult(new DetectionResult
        {
            Bytes = bytes, Count = evidence.Count, Evidence = ProbeHelpers.Top(ctx, evidence),
            Detail = string.Join("; ", labels),
            Drive = ProbeHelpers.DriveOf(evidence[0].Path),
        });
    }
}
