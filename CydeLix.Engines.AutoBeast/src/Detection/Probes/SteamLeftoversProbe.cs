/*
 * Measures Steam files that can be cleared without touching installed games. It walks fixed cache
 * folders under the Steam root, chosen by the scope argument. It then reads libraryfolders.vdf to
 * find every library, collects installed app ids from the appmanifest files, and sizes workshop
 * content folders whose numeric name matches none of them. Totals, paths and evidence build up
 * across both passes.
 */
using System.Text.RegularExpressions;
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>Steam leftovers: depotcache, an interrupted download's leftovers, and workshop
/// content for an app no library holds.</summary>
/// <remarks>
/// Workshop content left behind by an UNINSTALLED game is recognised by its app id: every
/// library folder is enumerated, every appmanifest_*.acf read, and content directories whose
/// number matches no installed app are counted. Free space freed → caches re-download;
/// installed games stay. Locked while Steam runs, because the client holds those folders.
/// </remarks>
internal sealed class SteamLeftoversProbe : ProbeBase
{
    /// <summary>One backslash-escaped library path as libraryfolders.vdf writes it.</summary>
    private static readonly Regex PathEntry = new(
        @"""path""\s+""(?<p>[^""]+)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec,
        DetectorContext ctx)
    {
        // The Steam root comes from the context's STEAM variable; if it is missing or its folder
        // does not exist, there is nothing to measure.
        var steam = ProbeHelpers.Var(ctx, "STEAM");
        if (steam == null || !Directory.Exists(steam))
            return Task.FromResult(DetectionResult.Nothing with
                {Detail = "Steam is not installed."});

        var scope = (spec.Argument ?? "").Trim().ToLowerInvariant();
        // The scope is compared after trimming and lowercasing, so " Workshop " is accepted; any
        // other value gives an error Reason, not an empty result.
        if (scope is not ("" or "downloading" or "workshop"))
            return Task.FromResult(new DetectionResult
                {Reason = $"Unknown Steam scope \"{spec.Argument}\"; expected downloading or workshop."});

        var wantWorkshop = scope is "" or "workshop";
        // An empty scope covers everything: depotcache, downloading and temp, plus workshop
        // content. The downloading scope skips workshop content, and the workshop scope walks no
        // fixed folders.
        var templates = scope switch
        {
            "downloading" => new[] {@"steamapps\downloading", @"steamapps\temp"},
            "workshop"    => Array.Empty<string>(),
            _             => new[] {"depotcache", @"steamapps\downloading", @"steamapps\temp"},
        };

        long bytes = 0;
        long count = 0;
        var paths = new List<string>();
        var evidence = new List<BloatEvidence>();
        int denied = 0;

        foreach (var template in templates)
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            var dir = Path.Combine(steam, template);
            var walked = ProbeHelpers.Walk(ctx, dir);
            denied += walked.AccessDenied;
            if (walked.Count == 0) continue;

            bytes += walked.Bytes; count += walked.Count;
            paths.AddRange(walked.Files);
            evidence.Add(ProbeHelpers.Ev(dir, walked.Bytes, walked.Count,
                template == "depotcache" ? "download chunk cache" : "interrupted download leftovers"));
        }

        // Library folders: the main install plus every drive's library (libraryfolders.vdf).
        var libraries = new List<string> {steam};
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        // A read failure is only logged, and the scan continues with the libraries found so far,
        // which always include the Steam root.
        try
        {
            if (File.Exists(vdf))
                foreach (Match m in PathEntry.Matches(File.ReadAllText(vdf)))
                {
                    // The vdf doubles each backslash, so D:\\SteamLibrary becomes D:\SteamLibrary.
                    // Paths that do not exist, or that repeat one already listed (ignoring case),
                    // are skipped.
                    var library = m.Groups["p"].Value.Replace(@"\\", @"\").TrimEnd('\\');
                    if (Directory.Exists(library) && !libraries.Contains(library, StringComparer.OrdinalIgnoreCase))
                        libraries.Add(library);
                }
        }
        catch (Exception ex) { ctx.Log?.Invoke("libraryfolders.vdf unreadable: " + ex.Message); }

        // Installed app ids across every library.
        var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Libraries and installed ids are gathered for every scope, and the library count appears
        // in Detail. For example, appmanifest_730.acf yields id 730.
        foreach (var library in libraries)
            foreach (var manifest in ProbeHelpers.Files(Path.Combine(library, "steamapps"), "appmanifest_*.acf"))
                installed.Add(Path.GetFileNameWithoutExtension(manifest)["appmanifest_".Length..]);

        if (wantWorkshop)
            foreach (var library in libraries)
                foreach (var dir in ProbeHelpers.SubDirs(
                             Path.Combine(library, "steamapps", "workshop", "content"), "*"))
                {
                    ctx.CancellationToken.ThrowIfCancellationRequested();
                    var app = Path.GetFileName(dir);
                    // Only all-digit folder names are treated as app ids, and content for an app
                    // installed in any library is kept.
                    if (!app.All(char.IsDigit) || installed.Contains(app)) continue;
                    var size = ProbeHelpers.DirSize(ctx, dir, out var denied2) ?? 0;
                    // A folder that could not be fully read is left out of the totals, and counts
                    // toward the confidence penalty of 5.
                    if (denied2) { denied++; continue; }
                    bytes += size; count++;
                    // Deletable under every scope that includes workshop content.
                    paths.Add(dir);
                    evidence.Add(ProbeHelpers.Ev(dir, size,
                        detail: $"workshop content for app {app}, which is not installed in any library"));
                }

        if (count == 0)
            return Task.FromResult(DetectionResult.Nothing with {Detail = "No Steam leftovers."});

        // A running Steam does not hide the findings; they are still reported, but marked Locked
        // with a Reason.
        var running = ctx.Probe.RunningProcesses().Contains("steam");
        // When count is above zero, at least one evidence entry exists, so evidence[0] is always
        // present for the drive.
        return Task.FromResult(new DetectionResult
        {
            Bytes = bytes, Count = count, Paths = paths,
            Evidence = ProbeHelpers.Top(ctx, evidence), Drive = ProbeHelpers.DriveOf(evidence[0].Path),
            Detail = $"{Words.Count(evidence.Count, "location")} across " +
                     $"{Words.Count(libraries.Count, "library", "libraries")}",
            Locked = running,
            Reason = running ? "Steam is running; close it so its cache folders can be moved." : null,
            ConfidenceDelta = denied > 0 ? -5 : 0,
        });
    }
}
