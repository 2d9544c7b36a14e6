using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// The Windows Installer cache: its total size, which is needed to repair and uninstall
/// programs.
/// </summary>
internal sealed class WindowsInstallerProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var dir = System.IO.Path.Combine(ProbeHelpers.WinDir(ctx), "Installer");
        long? total = ProbeHelpers.DirSize(ctx, dir, out bool locked, false);
        // A locked cache returns an estimated result with no bytes; elevation is asked for only
        // when not already elevated.
        if (locked)
            return Task.FromResult(new DetectionResult
            {
                NeedsElevation = !ctx.Probe.IsElevated,
                Reason = "The Windows Installer cache could not be read.",
                Estimated = true
            });
        // No size and no lock means the folder is absent, so nothing is reported.
        if (total is null) return Task.FromResult(DetectionResult.Nothing);

        return Task.FromResult(new DetectionResult
        {
            Bytes = total.Value,
            Count = 1,
            Evidence = [ProbeHelpers.Ev(dir, total.Value, detail: "Windows Installer cache (.msi / .msp)")],
            Drive = ProbeHelpers.DriveOf(dir),
            Detail = $"Windows Installer cache is {ByteSize.Format(total.Value, 1)}; it is needed to repair and uninstall programs"
        });
    }
}

/// <summary>
/// The installer bundle cache kept for repair and uninstall
/// (<c>ProgramData\Package Cache</c>).
/// </summary>
internal sealed class PackageCacheProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx) =>
        Task.FromResult(ProbeHelpers.SizeDirs(ctx, [
            (ProbeHelpers.Sub(ctx, "PROGRAMDATA", "Package Cache"), "installer bundle cache")]));
}

/// <summary>
/// The .NET ClickOnce application cache.
/// </summary>
internal sealed class ClickOnceProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx) =>
        Task.FromResult(ProbeHelpers.SizeDirs(ctx, [
            (ProbeHelpers.Sub(ctx, "LOCALAPPDATA", "Apps", "2.0"), "ClickOnce application cache")]));
}

/// <summary>
/// The Recycle Bin; this probe measures nothing itself, the cleaner rule handles it.
/// </summary>
internal sealed class RecycleBinProbe : ProbeBase
{
    protected override Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx) =>
        Task.FromResult(DetectionResult.Nothing with { Detail = "handled by the cleaner rule" });
}
