/*
 * Sizes two kinds of Windows system data. EventLogsProbe walks the event log folder under the
 * Windows directory, keeping only .evtx files and totalling them. SearchIndexProbe checks two
 * fixed database file names in the search data folder. Both probes return Nothing when nothing is
 * found. Otherwise they report the bytes, the count, the top evidence and the drive of the folder.
 */
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// The Windows event log files (.evtx) under <c>System32\winevt\Logs</c>, taken together.
/// </summary>
internal sealed class EventLogsProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var logs = System.IO.Path.Combine(ProbeHelpers.WinDir(ctx), "System32", "winevt", "Logs");
        var r = ProbeHelpers.Walk(ctx, logs, new WalkOptions(Extensions: ["evtx"]));
        // When no log file is counted, elevation is requested only if the walk hit access-denied
        // entries and the process is not already elevated. An empty, readable folder simply
        // reports nothing.
        if (r.Count == 0)
            return Task.FromResult(DetectionResult.Nothing with
            {
                NeedsElevation = r.AccessDenied > 0 && !ctx.Probe.IsElevated
            });
        // The total may be partial when some entries were denied, so confidence is lowered by 5 in
        // that case.
        return Task.FromResult(new DetectionResult
        {
            Bytes = r.Bytes,
            Count = r.Count,
            Evidence = ProbeHelpers.Top(ctx, r.Evidence),
            Drive = ProbeHelpers.DriveOf(logs),
            Detail = $"{Words.Count(r.Count, "event log")} totalling {ByteSize.Format(r.Bytes, 1)}",
            ConfidenceDelta = r.AccessDenied > 0 ? -5 : 0
        });
    }
}

/// <summary>
/// Windows Search's index database (Windows.edb or Windows.db).
/// </summary>
internal sealed class SearchIndexProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var dir = ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Microsoft", "Search", "Data", "Applications", "Windows");
        if (dir is null) return Task.FromResult(DetectionResult.Nothing);
        var ev = new List<BloatEvidence>();
        foreach (var name in new[] { "Windows.edb", "Windows.db" })
        {
            var f = System.IO.Path.Combine(dir, name);
            // Each name is checked on its own, so both files count when both exist. A name whose
            // size can't be read is skipped.
            if (ctx.Probe.FileSize(f) is { } l) ev.Add(new BloatEvidence(f, l, null, null, "search index database"));
        }
        if (ev.Count == 0) return Task.FromResult(DetectionResult.Nothing with { Detail = "No search index database found." });
        var b = ev.Sum(e => e.Bytes);
        return Task.FromResult(new DetectionResult
        {
            Bytes = b,
            Count = ev.Count,
            Evidence = ProbeHelpers.Top(ctx, ev),
            Drive = ProbeHelpers.DriveOf(dir),
            Detail = $"Search index is {ByteSize.Format(b, 1)}"
        });
    }
}
