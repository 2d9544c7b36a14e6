using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection.Parsers;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

// hiberfil.sys next to the power registry: existence, sizing and type, plus the Fast Startup coupling.
internal sealed class HiberfilProbe : ProbeBase
{
    public const string PowerKey = @"HKLM\SYSTEM\CurrentControlSet\Control\Power";
    public const string SessionPowerKey = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Power";
    public const string PowercfgCacheKey = "powercfg.a";

    public const string BatteryReason = "this is a portable PC: hibernation saves your session when the battery runs out; turn it off yourself with powercfg /hibernate off if you are sure";

    protected override async Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var systemDrive = ProbeHelpers.SystemDrive(ctx);
        var path = systemDrive + "\\hiberfil.sys";
        var size = ctx.Probe.FileSize(path);
        if (size is null)
            return DetectionResult.BlockedBy("Hibernation is already off: hiberfil.sys is not present on the system drive.") with
            {
                Drive = ProbeHelpers.DriveOf(path)
            };

        var ignored = IgnoreGuard.Refusal(ctx.Ignore, path);
        if (ignored is not null) return DetectionResult.BlockedBy(ignored) with { Drive = ProbeHelpers.DriveOf(path) };

        // HibernateEnabled equals 1 is fine; only 0 (already off, the system will delete it itself) or an explicit availability refusal blocks.
        var hiberFileType = ProbeHelpers.RegInt(ctx, PowerKey, "HiberFileType");
        var hibernateEnabled = ProbeHelpers.RegInt(ctx, PowerKey, "HibernateEnabled");
        // Only the exact value 1 counts as on; a missing or unreadable value is treated as Fast
        // Startup off.
        var fastStartup = ProbeHelpers.RegInt(ctx, SessionPowerKey, "HiberbootEnabled") == 1;
        // Any value other than 1 or 2, including a missing one, is shown as "unknown"; the raw
        // value is still kept in state.
        var typeName = hiberFileType switch { 1 => "reduced", 2 => "full", _ => "unknown" };
        var sizePercent = ProbeHelpers.RegInt(ctx, PowerKey, "HiberFileSizePercent");

        var state = new Dictionary<string, string>
        {
            ["path"] = path,
            ["type"] = hiberFileType?.ToString() ?? "",
            ["typeName"] = typeName,
            ["sizePercent"] = sizePercent is > 0 ? sizePercent.ToString()! : "",
            ["enabled"] = hibernateEnabled?.ToString() ?? "",
            ["fastStartup"] = fastStartup ? "1" : "0"
        };

        // Portable or battery-first PCs: turning hibernation off is not recommended by this tool.
        if (SystemGates.For(ctx).HasBattery)
            return DetectionResult.BlockedBy(BatteryReason) with { State = state, Drive = ProbeHelpers.DriveOf(path), Detail = $"hiberfil.sys is {ByteSize.Format(size.Value, 1)}" };

        // A hibernation file Windows already stopped reserving (HibernateEnabled 0) is removed by Windows itself.
        if (hibernateEnabled is 0)
            return DetectionResult.Nothing with
            {
                State = state,
                Drive = ProbeHelpers.DriveOf(path),
                Detail = $"Hibernation is already off (HibernateEnabled = 0); Windows removes the {ByteSize.Format(size.Value, 1)} hiberfil.sys itself."
            };

        // powercfg /a runs once per scan; only a clean parse can report hibernation as unavailable.
        var powercfgRun = await ProbeHelpers.RunCachedAsync(ctx, PowercfgCacheKey, "powercfg.exe", "/a", TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        var powercfg = PowercfgParser.ParseAvailableSleepStates(powercfgRun.Output);
        // Three states: "1", "0", or empty when the output did not parse. Downstream code must not
        // read empty as unavailable.
        state["hibernateAvailable"] = powercfg.Parsed ? powercfg.HibernateAvailable ? "1" : "0" : "";
        state["fastStartupAvailable"] = powercfg.Parsed ? powercfg.FastStartupAvailable ? "1" : "0" : "";

        // Blocks only when both are unavailable; if Fast Startup alone is available, the file is
        // still in use and gets reported.
        if (powercfg.Parsed && !powercfg.HibernateAvailable && !powercfg.FastStartupAvailable)
            return DetectionResult.BlockedBy("Hibernation is not available on this PC (powercfg /a).") with { State = state, Drive = ProbeHelpers.DriveOf(path), Detail = $"hiberfil.sys is {ByteSize.Format(size.Value, 1)}" };

        var detail = new List<string> { $"hiberfil.sys is {ByteSize.Format(size.Value, 1)} ({typeName} hibernation file)" };
        if (powercfg.Parsed && !powercfg.HibernateAvailable) detail.Add("reduced hibernation file: hibernation itself is unavailable, only Fast Startup uses this file");
        // Fast Startup relies on hibernation: turning hibernation off turns it off, so the confidence drops and the detail says why.
        var fastStartupDrop = fastStartup ? -20 : 0;
        if (fastStartupDrop != 0) detail.Add("Fast Startup is on and uses hibernation: turning hibernation off also turns Fast Startup off");

        return new DetectionResult
        {
            Bytes = size.Value,
            Count = 1,
            Drive = ProbeHelpers.DriveOf(path),
            Evidence = new[] { ProbeHelpers.Ev(path, size.Value, detail: $"{typeName} hibernation file") },
            Detail = string.Join("; ", detail),
            State = state,
            ConfidenceDelta = fastStartupDrop
        };
    }
}
