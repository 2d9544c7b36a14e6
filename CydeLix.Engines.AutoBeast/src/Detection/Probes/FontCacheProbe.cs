using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// Font cache data files — the service caches under LocalService, FNTCACHE.DAT in System32.
/// Reading them needs administrator rights; the font cache services are passed on in the state.
/// </summary>
internal sealed class FontCacheProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        // Without elevation the result asks for admin and measures nothing.
        if (!ctx.Probe.IsElevated)
        {
            return Task.FromResult(DetectionResult.NeedsAdmin("Reading the font cache needs administrator rights."));
        }
        var windir = ProbeHelpers.WinDir(ctx);
        var files = ProbeHelpers.Files(Path.Combine(windir, "ServiceProfiles", "LocalService", "AppData", "Local", "FontCache"), "*.dat").ToList();
        var sys = Path.Combine(windir, "System32", "FNTCACHE.DAT");
        // FNTCACHE.DAT is added only if it exists, so a missing file leaves just the service
        // caches.
        if (File.Exists(sys))
        {
            files.Add(sys);
        }
        var result = ProbeHelpers.FromFiles(ctx, files, "font cache files; Windows rebuilds them", needsAdmin: true);
        // The services are joined with ';' for whoever stops them before removal.
        return Task.FromResult(result with
        {
            State = new Dictionary<string, string> { ["services"] = "FontCache;FontCache3.0.0.0" },
        });
    }
}
