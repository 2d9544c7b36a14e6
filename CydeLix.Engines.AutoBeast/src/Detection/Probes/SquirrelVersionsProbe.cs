/*
 * Finds superseded app-<version> folders under each configured app root. The highest parsed
 * version is kept, and every lower one is counted with its size as reclaimable. Each root adds a
 * summary to Detail. If a root's folder name matches a running process, the result is marked
 * locked and the reason names that app.
 */
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;
namespace CydeLix.Engines.AutoBeast.Detection.Probes;
internal sealed class SquirrelVersionsProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        if (string.IsNullOrWhiteSpace(spec.Argument))
            return Task.FromResult(new DetectionResult { Reason = "No app folder is configured for this vector." });
        // Expanding the template can produce several candidate roots, and only those that exist
        // are scanned.
        var roots = PathTemplate.Expand(spec.Argument, ctx.Probe).Where(Directory.Exists).ToList();
        if (roots.Count == 0)
            return Task.FromResult(DetectionResult.Nothing with { Detail = "App is not installed." });
        long bytes = 0;
        var collected = new List<string>();
        var evidence = new List<BloatEvidence>();
        var per = new List<string>();
        bool locked = false;
        string? lockedBy = null;
        var running = ctx.Probe.RunningProcesses();
        foreach (var root in roots)
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            var versions = new List<(string Path, Version Ver)>();
            foreach (var dir in ProbeHelpers.SubDirs(root, "app-*"))
            {
                var name = Path.GetFileName(dir);
                // Drops the four-character prefix and anything after the next dash, so
                // app-1.2.3-beta gives 1.2.3. A single number such as app-5 fails
                // Version.TryParse, which needs at least major and minor, and that folder is
                // skipped.
                var token = name[4..].Split('-')[0];
                if (Version.TryParse(token, out var v))
                    versions.Add((dir, v));
            }
            // With zero or one parsed version there is nothing older to remove, so the root only
            // adds a summary line.
            if (versions.Count < 2)
            {
                per.Add($"{Path.GetFileName(root)}: {(versions.Count == 0 ? "no versioned folders" : $"only version {versions[0].Ver}")}");
                continue;
            }
            var current = versions.MaxBy(v => v.Ver);
            // Takes strictly lower versions only, newest first. For app-1.0.0, app-1.2.0 and
            // app-1.1.5 the list is 1.1.5, then 1.0.0. Folders that parse to the same top version
            // are all kept.
            var remove = versions.Where(v => v.Ver < current.Ver).OrderByDescending(v => v.Ver).ToList();
            foreach (var (path, ver) in remove)
            {
                var size = ProbeHelpers.DirSize(ctx, path, out _) ?? 0;
                bytes += size;
                collected.Add(path);
                evidence.Add(ProbeHelpers.Ev(path, size, null, $"version {ver}; current is {current.Ver}"));
            }
            per.Add($"{Path.GetFileName(root)}: current version {current.Ver}, {Words.Count(remove.Count, "older version")}");
            // When several roots are running, lockedBy ends up naming the last one.
            var exe = Path.GetFileName(root).ToLowerInvariant();
            if (running.Contains(exe))
            {
                locked = true;
                lockedBy = Path.GetFileName(root);
            }
        }
        if (collected.Count == 0)
            return Task.FromResult(DetectionResult.Nothing with { Detail = string.Join("; ", per) });
        return Task.FromResult(new DetectionResult
        {
            Bytes = bytes, Count = collected.Count, Paths = collected,
            Evidence = ProbeHelpers.Top(ctx, evidence),
            Detail = string.Join("; ", per),
            Locked = locked,
            Reason = locked ? $"{lockedBy} is running; close it so its old version folders can be moved." : null,
            Drive = ProbeHelpers.DriveOf(collected[0]),
        });
    }
}
