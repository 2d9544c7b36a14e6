using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>A developer tool's download and build cache: NuGet, npm, pip, Gradle and so on.</summary>
/// <remarks>
/// Free space is recovered → builds run again. The folders are rebuilt lazily on the
/// next restore, so nothing is permanently lost. One argument names the tool
/// (<c>nuget</c>, <c>npm</c>, <c>pip</c>, <c>go</c>, <c>gradle</c>, <c>yarn</c>,
/// <c>pnpm</c>, <c>cargo</c>, <c>conda</c>); the paths live here rather than in the
/// catalog so they can use <see cref="PathTemplate"/> atoms instead of hard-coded letters.
/// </remarks>
internal sealed class DevToolCachesProbe : ProbeBase
{
    /// <summary>Cache folders per tool. Tokens are resolved through <see cref="PathTemplate"/>.</summary>
    public static IReadOnlyList<string> TemplatesFor(string tool) => tool.ToLowerInvariant() switch
    {
        "nuget" => new[]
        {
            @"%LOCALAPPDATA%\NuGet\v3-cache", @"%LOCALAPPDATA%\NuGet\http-cache",
            @"%LOCALAPPDATA%\NuGet\plugins-cache", @"%USERPROFILE%\.nuget\packages",
        },
        "npm"    => new[] {@"%LOCALAPPDATA%\npm-cache\_cacache"},
        "pip"    => new[] {@"%LOCALAPPDATA%\pip\cache"},
        "go"     => new[] {@"%USERPROFILE%\go\pkg\mod\cache"},
        "gradle" => new[] {@"%USERPROFILE%\.gradle\caches"},
        "yarn"   => new[] {@"%LOCALAPPDATA%\Yarn\Cache"},
        "pnpm"   => new[] {@"%LOCALAPPDATA%\pnpm\store"},
        "cargo"  => new[] {@"%USERPROFILE%\.cargo\registry\cache"},
        "conda"  => new[] {@"%USERPROFILE%\anaconda3\pkgs", @"%USERPROFILE%\miniconda3\pkgs"},
        _        => Array.Empty<string>(),
    };

    /// <summary>True for the stores whose packages are linked into projects (pnpm, conda),
    /// so their measured size is only an upper bound of what can be freed.</summary>
    public static bool IsLinkedStore(string tool) =>
        tool.ToLowerInvariant() is "pnpm" or "conda";

    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec,
        DetectorContext ctx)
    {
        // The tool name is trimmed but its case is kept for messages. The lookups lower-case it
        // themselves.
        var tool = (spec.Argument ?? "").Trim();
        var templates = TemplatesFor(tool);
        // An unknown or empty tool gives an empty list and is reported with a reason, not as
        // "nothing found".
        if (templates.Count == 0)
            return Task.FromResult(new DetectionResult {Reason = $"Unknown developer tool \"{spec.Argument}\"."});

        var linked = IsLinkedStore(tool);
        long bytes = 0;
        long count = 0;
        var paths = new List<string>();
        var evidence = new List<BloatEvidence>();
        int denied = 0;

        foreach (var template in templates)
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            // Every match of the template, not only the first.
            foreach (var dir in PathTemplate.Expand(template, ctx.Probe))
            {
                if (!Directory.Exists(dir)) continue; // absent on most machines
                // Whether linked files are handled specially follows IsLinkedStore. The other
                // option values are passed positionally, so their order must match WalkOptions.
                var walked = ProbeHelpers.Walk(ctx, dir, new WalkOptions(
                    true, 0, null, null, null, 0, linked, 12, null, null));
                denied += walked.AccessDenied;
                if (walked.Count == 0) continue;

                bytes += walked.Bytes; count += walked.Count;
                paths.AddRange(walked.Files);
                evidence.Add(ProbeHelpers.Ev(dir, walked.Bytes, walked.Count, tool + " cache"));
            }
        }

        if (count == 0)
            return Task.FromResult(DetectionResult.Nothing with {Detail = $"No {tool} cache found."});

        return Task.FromResult(new DetectionResult
        {
            Bytes = bytes, Count = count, Paths = paths,
            Evidence = ProbeHelpers.Top(ctx, evidence), Drive = ProbeHelpers.DriveOf(paths[0]),
            Detail = $"{tool} cache: {ByteSize.Format(bytes)} in {Words.Count(count, "file")}; " +
                     "the tool re-downloads what a build needs" +
                     (linked ? "; only packages no project still links to are freed, so this is an upper bound" : ""),
            ConfidenceDelta = denied > 0 ? -5 : 0,
            Estimated = linked,
        });
    }
}
