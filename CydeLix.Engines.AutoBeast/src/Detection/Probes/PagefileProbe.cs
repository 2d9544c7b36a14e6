/*
 * Reports the page files on fixed drives and the swap file on the system drive, measuring their
 * sizes without touching them. PagefileProbe sums pagefile.sys across drives, then reads the
 * PagingFiles registry value to label the sizing as system managed or fixed. SwapfileProbe checks
 * one path. Both return already-completed tasks because no step awaits anything.
 */
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

// pagefile.sys per fixed drive plus the memory-management sizing policy. The file is locked by the Windows Memory Manager,
// so this probe only reports it.
internal sealed class PagefileProbe : ProbeBase
{
    public const string MemoryKey = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";

    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var evidence = new List<BloatEvidence>();
        long bytes = 0;
        // Trimming turns "C:\" into "C:", so the path built below has exactly one separator.
        var drives = ctx.Probe.Drives().Where(d => d.IsFixed).Select(d => d.Letter.TrimEnd('\\')).ToList();
        // If no fixed drive is reported, the system drive is still checked rather than giving up.
        if (drives.Count == 0) drives.Add(ProbeHelpers.SystemDrive(ctx));
        foreach (var drive in drives)
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            var path = drive + "\\pagefile.sys";
            var size = ctx.Probe.FileSize(path);
            // A drive without a page file adds neither bytes nor evidence.
            if (size is null) continue;
            bytes += size.Value;
            evidence.Add(new BloatEvidence(path, size.Value, Detail: "page file"));
        }
        // Nothing is returned only when no drive held a page file at all.
        if (evidence.Count == 0) return Task.FromResult(DetectionResult.Nothing with { Detail = "No page file found on any fixed drive." });

        // "?:\pagefile.sys 0 0" (or an empty value) means the system manages the size itself.
        var paging = ProbeHelpers.RegText(ctx.Probe.RegistryRead(MemoryKey, "PagingFiles"));
        var normalized = paging ?? "";
        // A missing value becomes "" and counts as system managed. "C:\pagefile.sys 0 0" matches "
        // 0 0" and is system managed, while "C:\pagefile.sys 4096 8192" matches neither test and
        // is reported as fixed size.
        var systemManaged = normalized.Length == 0 || normalized.Contains(@"?:\", StringComparison.OrdinalIgnoreCase) || normalized.Contains(" 0 0", StringComparison.Ordinal);
        var sizing = systemManaged
            ? $"System managed page file ({ByteSize.Format(bytes, 1)} on {Words.Count(evidence.Count, "drive")})"
            : $"Fixed-size page file ({ByteSize.Format(bytes, 1)}; PagingFiles = {normalized})";
        // Drive is set only when exactly one page file was found; with several drives it stays
        // null.
        return Task.FromResult(new DetectionResult
        {
            Bytes = bytes,
            Count = evidence.Count,
            Evidence = ProbeHelpers.Top(ctx, evidence),
            Detail = sizing,
            Drive = evidence.Count == 1 ? ProbeHelpers.DriveOf(evidence[0].Path) : null,
            State = new Dictionary<string, string> { ["pagingFiles"] = normalized, ["systemManaged"] = systemManaged ? "1" : "0" }
        });
    }
}

// swapfile.sys on the system drive: the file exists for packaged-app suspension.
internal sealed class SwapfileProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var path = ProbeHelpers.SystemDrive(ctx) + "\\swapfile.sys";
        var size = ctx.Probe.FileSize(path);
        // An absent swapfile.sys yields Nothing with a detail rather than a zero-byte result.
        if (size is null) return Task.FromResult(DetectionResult.Nothing with { Detail = "swapfile.sys is not present." });
        return Task.FromResult(new DetectionResult
        {
            Bytes = size.Value,
            Count = 1,
            Drive = ProbeHelpers.DriveOf(path),
            Evidence = new[] { new BloatEvidence(path, size.Value, Detail: "swap file for packaged apps") },
            Detail = $"swapfile.sys is {ByteSize.Format(size.Value, 1)}"
        });
    }
}
