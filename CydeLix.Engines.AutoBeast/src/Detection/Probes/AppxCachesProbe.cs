using System.IO;
using System.Text.RegularExpressions;
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;
namespace CydeLix.Engines.AutoBeast.Detection.Probes;
/// <summary>
/// Finds reclaimable files inside Store app package folders: either scratch files older than a day,
/// or Chromium cache folders when the argument is "chromium".
/// </summary>
internal sealed class AppxCachesProbe : ProbeBase
{
    public static readonly string[] ScratchFolders =
    {
        @"TempState",
        @"AC\Temp",
        @"AC\INetCache",
        @"LocalCache\Local\Temp",
    };
    // Names CEF/Chromium uses for caches.
    public static readonly IReadOnlySet<string> ChromiumCacheNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache",
            "DawnWebGPUCache", "GrShaderCache", "ShaderCache",
        };
    // Packages that hold app data: never touch anything inside, regardless of argument.
    public static readonly string[] DenylistPrefixes =
    {
        "Microsoft.YourPhone_", "Microsoft.WindowsStore_", "Microsoft.StorePurchaseApp_",
        "MSTeams_", "MicrosoftTeams_", "microsoft.windowscommunicationsapps_",
        "TelegramMessengerLLP.", "Mozilla.", "PythonSoftwareFoundation.",
        "5319275A.WhatsAppDesktop", "Microsoft.Windows.Photos_", "Microsoft.ScreenSketch_",
        "Microsoft.WindowsNotepad_", "CydeLix", "CleanStrike",
    };
    public const string ChromiumArgument = "chromium";
    public const double MinAgeDays = 1;
    /// <summary>
    /// Accepts only names shaped like a package family name, a name part then "_" and a
    /// 13-character publisher id, so stray folders under Packages are never scanned.
    /// </summary>
    private static readonly Regex PackageFamilyName =
        new(@"^[A-Za-z0-9][A-Za-z0-9.\-]{0,49}_[a-hjkmnp-tv-z0-9]{13}$", RegexOptions.CultureInvariant);
    // Bookkeeping written by the HTTP engine itself.
    private static readonly string[] InetCacheExcludes = { "container.dat", "index.dat", "desktop.ini" };
    public static bool IsPackageFamilyName(string name) => PackageFamilyName.IsMatch(name);
    public static bool IsDenylisted(string name) =>
        DenylistPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var packages = ProbeHelpers.Sub(ctx, "LOCALAPPDATA", "Packages");
        if (packages == null || !Directory.Exists(packages))
            return Task.FromResult(DetectionResult.Nothing with { Detail = "No packaged apps folder." });
        bool chromium = string.Equals(spec.Argument?.Trim(), ChromiumArgument, StringComparison.OrdinalIgnoreCase);
        long bytes = 0; long count = 0; int denied = 0; int skipped = 0;
        var evidence = new List<BloatEvidence>();
        var collected = new List<string>();
        foreach (var pkg in ProbeHelpers.SubDirs(packages, "*"))
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileName(pkg);
            // Non-family names are skipped silently and are not counted in the "skipped" total,
            // which covers denylisted packages only.
            if (string.IsNullOrEmpty(name) || !IsPackageFamilyName(name)) continue;
            if (IsDenylisted(name)) { skipped++; continue; }
            try
            {
                // Reparse-point packages are skipped so the scan never follows a link out of the
                // Packages folder; if the attributes cannot be read, the package is skipped too.
                if ((new DirectoryInfo(pkg).Attributes & FileAttributes.ReparsePoint) != 0) continue;
            }
            catch { continue; }
            long pkgBytes = 0, pkgCount = 0;
            if (chromium)
            {
                foreach (var cdir in ChromiumCacheDirs(pkg))
                {
                    ctx.CancellationToken.ThrowIfCancellationRequested();
                    // A cache folder with any unreadable part is left out whole rather than
                    // counted partly.
                    var size = ProbeHelpers.DirSize(ctx, cdir, out var unreadable, true);
                    if (unreadable) { denied++; continue; }
                    // Any write within the last day keeps the whole cache folder, since the app
                    // may be using it.
                    if (size is null or 0 || NewestWriteAgeDays(ctx, cdir) < MinAgeDays) continue;
                    pkgBytes += size.Value;
                    pkgCount++;
                    collected.Add(cdir);
                }
            }
            else
            {
                foreach (var folder in ScratchFolders)
                {
                    var dir = Path.Combine(pkg, folder);
                    if (!Directory.Exists(dir)) continue;
                    // Bookkeeping files kept by the HTTP engine are excluded only under INetCache;
                    // other scratch folders are walked in full.
                    var exclude = folder.EndsWith("INetCache", StringComparison.OrdinalIgnoreCase)
                        ? InetCacheExcludes : null;
                    var walk = ProbeHelpers.Walk(ctx, dir, new(Recursive: true, MinAgeDays: MinAgeDays, ExcludePatterns: exclude));
                    pkgBytes += walk.Bytes; pkgCount += walk.Count; denied += walk.AccessDenied;
                    collected.AddRange(walk.Files);
                }
            }
            // Packages that contribute nothing produce no evidence row.
            if (pkgCount == 0) continue;
            bytes += pkgBytes; count += pkgCount;
            evidence.Add(ProbeHelpers.Ev(pkg, pkgBytes, pkgCount, name));
        }
        if (count == 0)
            return Task.FromResult(DetectionResult.Nothing);
        var detail = $"{Words.Count(evidence.Count, "package")} with " +
                     (chromium ? "Chromium cache folders" : $"scratch files older than a day") +
                     (skipped > 0 ? $"; {Words.Count(skipped, "package")} skipped (holds app data)" : "") +
                     (denied > 0 ? $"; {Words.Count(denied, "location")} could not be read" : "");
        return Task.FromResult(new DetectionResult
        {
            Bytes = bytes, Count = count, Paths = collected,
            Evidence = ProbeHelpers.Top(ctx, evidence),
            Drive = ProbeHelpers.DriveOf(packages), Detail = detail,
            ConfidenceDelta = denied > 0 ? -5 : 0,
        });
    }
    /// <summary>
    /// Yields cache folders only under LocalCache\Local or LocalCache\Roaming app folders that look
    /// like a Chromium profile.
    /// </summary>
    internal static IEnumerable<string> ChromiumCacheDirs(string package)
    {
        foreach (var sub in new[] { "Local", "Roaming" })
        {
            var root = Path.Combine(package, "LocalCache", sub);
            foreach (var app in ProbeHelpers.SubDirs(root, "*"))
            {
                if (!HasChromiumSiblings(app)) continue;
                foreach (var child in ProbeHelpers.SubDirs(app, "*"))
                {
                    var leaf = Path.GetFileName(child);
                    if (leaf != null && ChromiumCacheNames.Contains(leaf))
                        yield return child;
                }
            }
        }
    }
    private static bool HasChromiumSiblings(string app)
    {
        try
        {
            // A Preferences file, a Local State file or a Network folder marks a Chromium profile;
            // a bare "Cache" folder on its own never qualifies.
            return File.Exists(Path.Combine(app, "Preferences")) || File.Exists(Path.Combine(app, "Local State")) ||
                   Directory.Exists(Path.Combine(app, "Network"));
        }
        catch { return false; }
    }
    private static double NewestWriteAgeDays(DetectorContext ctx, string dir)
    {
        ProbeHelpers.DirSize(ctx, dir, out _, false, out var newest);
        // With no timestamp found the age is 0, which is below MinAgeDays, so such folders are
        // never collected.
        return newest is { } n ? (ctx.Probe.UtcNow - n).TotalDays : 0;
    }
}
