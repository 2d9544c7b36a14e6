using System.Globalization;
using System.Text.Json;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Safety;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Execution;

/// <summary>
/// Remediation of the system probes. Everything the OS already manages is returned through the OS:
/// settings changed one value at a time with their previous values recorded, Windows databases
/// trimmed through the command the OS ships, and drivers, updates and dependencies only moved into
/// the vault where the owning component rebuilds them on demand.
/// </summary>
internal sealed class ProbeAction : IRemediator
{
    /// <summary>The Storage Sense policy values the vector sets.</summary>
    public static readonly IReadOnlyList<RegistryWrite> StorageSenseWrites =
    [
        new(StorageSenseKey, "01",   1, "DWord"),
        new(StorageSenseKey, "2048", 7, "DWord"),
        new(StorageSenseKey, "04",   1, "DWord"),
        new(StorageSenseKey, "08",   0, "DWord"),
        new(StorageSenseKey, "32",   0, "DWord"),
        new(StorageSenseKey, "512",  0, "DWord")
    ];

    public const string StorageSenseKey =
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy";

    private static readonly ProbeKind[] RebootGatedKinds =
    [
        ProbeKind.ReservedStorage, ProbeKind.Hiberfil, ProbeKind.ComponentStore,
        ProbeKind.WindowsOld, ProbeKind.DriverStore
    ];

    private readonly ProbeRemediator _spec;

    public ProbeAction(ProbeRemediator spec) => _spec = spec;

    public Task<RemediationResult> RemediateAsync(RemediationContext ctx)
    {
        // The ignore list outranks the generic actions: a probe whose result carries its own
        // target paths checks those targets, and the driver store checks the package names it carries.
        var ignoredTarget = IgnoredTargetReason(ctx.Services.Ignore, _spec.Kind, ctx.Detection.State, ctx.Probe.SystemDrive);
        // The ignore check runs before the restart and setup gates, so a protected target is
        // reported as ignored even while a restart is pending.
        if (ignoredTarget != null)
            return Task.FromResult(RemediationResult.Skipped(ignoredTarget));

        // Some results are the OS's own unfinished work: they are left alone while a restart is
        // pending, and the previous installation also while setup is still in progress.
        if (RebootGatedKinds.Contains(_spec.Kind))
        {
            // Only the reboot-gated kinds query the system gates; every other kind dispatches
            // straight away.
            var gates = SystemGates.For(ctx);
            var (pending, pendingWhy) = gates.RebootPending();
            if (pending)
                return Task.FromResult(RemediationResult.Skipped(pendingWhy));
            // The previous installation is additionally held back while setup runs, since setup
            // may still be using those folders.
            if (_spec.Kind == ProbeKind.WindowsOld)
            {
                var (setup, setupWhy) = gates.SetupInProgress();
                if (setup)
                    return Task.FromResult(RemediationResult.Skipped(setupWhy));
            }
        }

        return DispatchAsync(ctx);
    }

    /// <summary>
    /// Names the protected target a probe result is carrying, or null. Every ignore entry is
    /// re-checked against what the detector reported, because detection can lag an edit.
    /// </summary>
    internal static string? IgnoredTargetReason(Core.Ignore.IIgnoreList ignore, ProbeKind kind,
        IReadOnlyDictionary<string, string> state, string systemDrive)
    {
        // With no ignore list nothing can be protected, so no refusal is possible. An empty one is
        // still asked, since a list that could not be read protects everything.
        if (ignore is null) return null;
        switch (kind)
        {
            case ProbeKind.Hiberfil:
            {
                // hiberfil.sys is always the root of the drive the OS boots from, so the check is
                // against its fixed path and not the trimmed volume root.
                var path = state.TryGetValue("path", out var p) && !string.IsNullOrWhiteSpace(p) ? p : systemDrive.TrimEnd('\\') + "\\hiberfil.sys";
                return IgnoreGuard.Refusal(ignore, path);
            }
            case ProbeKind.DriverStore:
                return DriverPackageRefusal(ignore, state);
            case ProbeKind.WindowsOld:
            {
                // Only folders that exist get checked: a protected path that is not there refuses nothing.
                var folders = new List<string>();
                // Folders reported by the detector are joined with the fixed folder names under
                // the system drive. Distinct is case-insensitive because Windows paths are, so one
                // folder is never checked twice.
                if (state.TryGetValue("folders", out var f))
                    folders.AddRange(f.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                var root = systemDrive.TrimEnd('\\');
                foreach (var name in Detection.Probes.WindowsOldProbe.Folders)
                    folders.Add(root + "\\" + name);
                foreach (var path in folders.Distinct(StringComparer.OrdinalIgnoreCase))
                    if (Directory.Exists(path) && IgnoreGuard.Refusal(ignore, path, isDirectory: true) is { } why)
                        return why;
                return null;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// The names of the superseded driver packages on the ignore list, or null when none of them is
    /// (Disk Cleanup removes every superseded package and cannot be told to leave one out).
    /// </summary>
    internal static string? DriverPackageRefusal(Core.Ignore.IIgnoreList ignore,
        IReadOnlyDictionary<string, string> state)
    {
        // Without a packages entry in the state there is nothing to match against the ignore list.
        if (ignore is null || !state.TryGetValue("packages", out var packages))
            return null;
        // The first protected package refuses the whole step, since the cleanup cannot exclude a
        // single package.
        foreach (var package in packages.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (ignore.IsProtectedItem("driverPackage", package))
                return $"Skipped: it is on your ignore list. ({package}: Disk Cleanup removes every superseded driver package and cannot leave one out)";
        return null;
    }

    /// <summary>
    /// Kinds without a case here are skipped with a pointer to the guide instead of failing.
    /// </summary>
    private Task<RemediationResult> DispatchAsync(RemediationContext ctx) => _spec.Kind switch
    {
        ProbeKind.Hiberfil => HiberfilAsync(ctx),
        ProbeKind.ReservedStorage => ReservedStorageAsync(ctx),
        ProbeKind.ShadowStorage => ShadowStorageAsync(ctx),
        ProbeKind.StoreCache => StoreCacheAsync(ctx),
        ProbeKind.FontCache => FontCacheAsync(ctx),
        ProbeKind.CapabilityAccessManager =>
            QuarantineAction.RunAsync(ctx, ["camsvc"], stopServices: false, quarantineRootEntries: false, restartServices: false),
        ProbeKind.WindowsUpdateStore =>
            QuarantineAction.RunAsync(ctx, ["wuauserv", "bits"], stopServices: false, quarantineRootEntries: false, restartServices: false),
        ProbeKind.StorageSense => StorageSenseAsync(ctx),
        ProbeKind.DeliveryOptimization => ToolAsync(ctx, "powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Delete-DeliveryOptimizationCache -Force\"",
            600, true, "Delivery Optimization cache cleared; it fills again as updates download."),
        ProbeKind.ClickOnce => ToolAsync(ctx, "rundll32.exe", "dfshim.dll,CleanOnlineAppCache",
            300, false, "ClickOnce online application cache cleared; apps download again on next launch."),
        ProbeKind.DriverStore => CleanmgrAction.RunAsync(ctx,
            new CleanmgrRemediator(["Device Driver Packages"], 2400)),
        ProbeKind.WindowsOld => CleanmgrAction.RunAsync(ctx,
            new CleanmgrRemediator(["Previous Installations", "Temporary Setup Files", "Windows Upgrade Log Files"], 2400)),
        ProbeKind.ComponentStore => CommandAction.RunAsync(ctx,
            new CommandRemediator("DISM.exe", "/Online /Cleanup-Image /StartComponentCleanup /English", [0], 1800)),
        ProbeKind.DevToolCaches => DevToolCachesAsync(ctx),
        // These kinds drain folders whose owning component rebuilds them; the vault takes
        // the bytes and a restart returns the folder.
        ProbeKind.SquirrelVersions or ProbeKind.AppxCaches or ProbeKind.CbsCabLoop or ProbeKind.SteamLeftovers
            or ProbeKind.DefenderLogs or ProbeKind.DatabaseSidecars or ProbeKind.OemSupportDownloads
            or ProbeKind.SymbolCaches =>
            QuarantineAction.RunAsync(ctx, [], stopServices: false, quarantineRootEntries: true),
        _ => Task.FromResult(RemediationResult.Skipped($"{ctx.Vector.Name} has no automatic remediation; follow the guide instead."))
    };

    // -------- Hiberfil.sys --------

    private static async Task<RemediationResult> HiberfilAsync(RemediationContext ctx)
    {
        if (!ctx.Probe.IsElevated)
            return RemediationSupport.NeedsAdmin(ctx);
        // powercfg deletes hiberfil.sys itself and keeps Fast Startup consistent with that.
        const string arguments = "/hibernate off";
        var command = RemediationSupport.CommandLine("powercfg.exe", arguments);
        // The same 60-second timeout is passed to the failure report, so its message matches the
        // limit actually applied.
        var run = await RemediationSupport.RunToolAsync(ctx, "powercfg.exe", arguments, 60).ConfigureAwait(false);
        if (!run.Ok)
            return RemediationSupport.ToolFailure(ctx, run, command, 60);

        var previousType = PreviousHiberfilType(ctx.Detection);
        // The size percentage is kept only when it parses as a positive integer; otherwise an
        // empty string is recorded and undo has no size to restore.
        var previousSize = ctx.Detection.State.TryGetValue("sizePercent", out var size) && int.TryParse(size, out var percent) && percent > 0
            ? percent.ToString(CultureInfo.InvariantCulture) : "";
        return new RemediationResult
        {
            Outcome = StepOutcome.Success,
            BytesReclaimed = Math.Max(0L, ctx.Step.Bytes),
            EstimatedBytes = true,
            Count = 1,
            Command = command,
            Message = "Hibernation turned off; hiberfil.sys (" + ByteSize.Format(ctx.Step.Bytes, 1) +
                      ") is removed by Windows. Fast Startup is off until hibernation is turned on again.",
            UndoSteps =
            [
                new UndoStep("autobeast", "hibernate.off", Target: "hibernate", PreviousValue: previousType,
                    Extra: previousSize)
            ]
        };
    }

    /// <summary>The hiberfil.sys type before powercfg ran, as its /type argument names it.</summary>
    internal static string PreviousHiberfilType(Detection.DetectionResult detection)
    {
        // Prefer the named form the detector already normalised.
        if (detection.State.TryGetValue("typeName", out var named) && named is "reduced" or "full")
            return named;
        // The raw type may be numeric or already a name; both spellings map to the same /type
        // argument.
        if (detection.State.TryGetValue("type", out var raw))
            switch (raw?.Trim().ToLowerInvariant())
            {
                case "1" or "reduced": return "reduced";
                case "2" or "full": return "full";
            }
        // An undecodable type falls back to the full type.
        return "full";
    }

    // -------- Reserved storage --------

    private static async Task<RemediationResult> ReservedStorageAsync(RemediationContext ctx)
    {
        if (!ctx.Probe.IsElevated)
            return RemediationSupport.NeedsAdmin(ctx);
        const string arguments = "/Online /Set-ReservedStorageState /State:Disabled /English";
        var command = RemediationSupport.CommandLine("DISM.exe", arguments);
        var run = await RemediationSupport.RunToolAsync(ctx, "DISM.exe", arguments, 300).ConfigureAwait(false);
        if (!run.Ok)
        {
            // DISM refuses while a Windows update owns the reserve.
            if (run.Output.Contains("pending", StringComparison.OrdinalIgnoreCase))
                return RemediationResult.Skipped("Reserved storage cannot be changed while a Windows update is pending. Restart to finish the update and run again.");
            return RemediationSupport.ToolFailure(ctx, run, command, 300);
        }
        return new RemediationResult
        {
            Outcome = StepOutcome.Success,
            BytesReclaimed = Math.Max(0L, ctx.Step.Bytes),
            EstimatedBytes = true,
            Count = 1,
            Command = command,
            Message = "Reserved storage disabled; Windows releases the reserve over the next hours.",
            UndoSteps = [new UndoStep("autobeast", "reservedStorage.disabled", Target: "reservedStorage")]
        };
    }

    /// <summary>The deletable shadow ids in state, normalising the empty-volume marker.</summary>
    internal static IReadOnlyList<string> ParseShadowIds(string? state) =>
        ParseShadows(state).Select(s => s.Id).ToArray();

    internal static IReadOnlyList<(string Id, string Volume)> ParseShadows(string? state)
    {
        if (string.IsNullOrWhiteSpace(state)) return Array.Empty<(string, string)>();
        // Entries are separated by ';' or line breaks and have the form id|...|volume. The volume
        // is the third field and becomes empty when absent. Entries with an empty id are dropped,
        // so blank or malformed lines never produce a delete.
        return state.Split([';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => entry.Split('|'))
            .Select(parts => (Id: parts[0].Trim(), Volume: parts.Length > 2 ? parts[2].Trim() : ""))
            .Where(s => s.Id.Length > 0).ToArray();
    }

    private static async Task<RemediationResult> ShadowStorageAsync(RemediationContext ctx)
    {
        if (!ctx.Probe.IsElevated)
            return RemediationSupport.NeedsAdmin(ctx);
        // The shadow list is read again just before deleting, because copies can be created or
        // removed by Windows between the scan and this step. Acting on stale ids would target the
        // wrong copies.
        var fresh = await RemediationSupport.RedetectAsync(ctx).ConfigureAwait(false);
        var stale = RemediationSupport.WhyNotActionable(ctx, fresh);
        if (stale != null) return RemediationResult.Skipped(stale);
        fresh.State.TryGetValue("shadows", out var fresherState);
        var freshShadows = ParseShadows(fresherState);
        if (freshShadows.Count == 0) return RemediationResult.Skipped("No shadow copies to trim.");

        // Delete the OLDEST copies only. The newest KeepRestorePoints copies of each drive stay:
        // restore points are the one part of this folder that can save a non-booting Windows.
        var keep = Math.Max(1, ctx.KeepRestorePoints);
        // Take relies on each drive's copies arriving oldest first. Keep is at least 1, so every
        // drive always retains one copy. For example, with keep 2 and five copies on C:, the first
        // three are deleted and a drive with two copies loses none.
        var victims = freshShadows.GroupBy(s => s.Volume, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g.Take(Math.Max(0, g.Count() - keep)))
            .ToArray();
        if (victims.Length == 0)
            return RemediationResult.Skipped(
                $"Only {freshShadows.Count} shadow cop{(freshShadows.Count == 1 ? "y" : "ies")} exist; keeping the newest {keep} per drive.");
        var deleted = 0;
        var errors = new List<JobError>();
        string? lastCommand = null;
        for (var i = 0; i < victims.Length; i++)
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            ctx.Progress?.Invoke((double)i / victims.Length, $"deleting shadow copy {i + 1} of {victims.Length}");
            // A copy with no recorded volume gets no /for= switch, and the trailing space keeps
            // the arguments separated when the switch is present.
            var volume = string.IsNullOrEmpty(victims[i].Volume) ? "" : "/for=" + victims[i].Volume.TrimEnd('\\') + " ";
            var arguments = $"delete shadows {volume}/shadow={victims[i].Id} /quiet";
            lastCommand = RemediationSupport.CommandLine("vssadmin.exe", arguments);
            var run = await RemediationSupport.RunToolAsync(ctx, "vssadmin.exe", arguments, 300).ConfigureAwait(false);
            if (run.Ok) deleted++;
            else errors.Add(new JobError(victims[i].Id, $"Shadow copy {victims[i].Id} was not deleted: {RemediationSupport.Tail(run.Output)}",
                run.TimedOut ? "timeout" : "exitCode"));
        }
        // The reclaimed figure is the deleted fraction of the estimated total.
        var reclaimed = victims.Length == 0 ? 0L : (long)(Math.Max(0L, ctx.Step.Bytes) * ((double)deleted / victims.Length));
        // If every deletion succeeded the outcome is Success, if none did it is Failed, and
        // otherwise Partial. With 3 of 4 deleted against an 800 MB estimate, the reclaimed figure
        // is 600 MB.
        return new RemediationResult
        {
            Outcome = errors.Count == 0 ? StepOutcome.Success : deleted == 0 ? StepOutcome.Failed : StepOutcome.Partial,
            BytesReclaimed = reclaimed,
            Count = deleted,
            Command = lastCommand,
            Message = $"Deleted {deleted} of {victims.Length} older shadow cop{(victims.Length == 1 ? "y" : "ies")}; " +
                      $"the newest {keep} kept." + (errors.Count > 0 ? " " + errors[0].Message : ""),
            Errors = errors.Take(50).ToArray(),
            UndoSteps = [RemediationSupport.IrreversibleStep(ctx)]
        };
    }

    // -------- Store / font / ClickOnce style probes --------

    private static Task<RemediationResult> StoreCacheAsync(RemediationContext ctx) =>
        ToolAsync(ctx, "wsreset.exe", "", 120, false,
            "Microsoft Store cache reset; the Store window opens once afterwards and can be closed.");

    private static Task<RemediationResult> FontCacheAsync(RemediationContext ctx)
    {
        // FontCache3.0.0.0 is named too where it exists, so neither service keeps the drained folder locked.
        var services = new List<string> { "FontCache" };
        // The second font cache service is added only when it exists, so the quarantine step never
        // names a service that is not present.
        if (ctx.Probe.Service("FontCache3.0.0.0") is not null)
            services.Add("FontCache3.0.0.0");
        return QuarantineAction.RunAsync(ctx, services, stopServices: true, quarantineRootEntries: false);
    }

    private static async Task<RemediationResult> ToolAsync(RemediationContext ctx, string file,
        string args, int timeoutSeconds, bool needsElevation, string successMessage)
    {
        // Elevation is required when either the call or the vector asks for it.
        if (needsElevation || ctx.Vector.RequiresElevation)
            if (!ctx.Probe.IsElevated)
                return RemediationSupport.NeedsAdmin(ctx);
        var command = RemediationSupport.CommandLine(file, args);
        var run = await RemediationSupport.RunToolAsync(ctx, file, args, timeoutSeconds).ConfigureAwait(false);
        if (!run.Ok)
            return RemediationSupport.ToolFailure(ctx, run, command, timeoutSeconds);
        return new RemediationResult
        {
            Outcome = StepOutcome.Success,
            BytesReclaimed = Math.Max(0L, ctx.Step.Bytes),
            EstimatedBytes = true,
            Count = 1,
            Command = command,
            Message = successMessage,
            UndoSteps = [RemediationSupport.IrreversibleStep(ctx)]
        };
    }

    // -------- Storage Sense --------

    private static Task<RemediationResult> StorageSenseAsync(RemediationContext ctx)
    {
        var refusal = RegistryAction.WhyRefused(ctx, StorageSenseWrites);
        if (refusal != null) return Task.FromResult(RemediationResult.Skipped(refusal));

        // Previous values are read before any write so undo can restore them. A missing value is
        // recorded as null, and the map is stored as JSON keyed by value name.
        var originals = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var write in StorageSenseWrites)
            originals[write.ValueName] = ctx.Probe.RegistryRead(write.Key, write.ValueName)?.ToString();
        var result = RegistryAction.Run(ctx, StorageSenseWrites);
        // Only Failed and Skipped return as they are; any other outcome, Partial included, carries
        // the undo step because some values may already be written.
        switch (result.Outcome)
        {
            case StepOutcome.Failed or StepOutcome.Skipped:
                return Task.FromResult(result);
        }
        var undo = new UndoStep("autobeast", "storageSense.enabled", Target: "storageSense",
            PreviousValue: null, Extra: JsonSerializer.Serialize(originals));
        return Task.FromResult(result with
        {
            Message = "Storage Sense turned on: runs weekly and clears temporary files apps are not using; " +
                      "the Recycle Bin, Downloads and cloud files are never touched. Previous values recorded for undo.",
            UndoSteps = [undo]
        });
    }

    // -------- Development tool cache styles --------

    /// <summary>The tool argument carried by the vector's probe detector.</summary>
    private static string? ToolArgument(RemediationContext ctx) =>
        (ctx.Vector.Detector as ProbeDetector)?.Argument
        ?? (ctx.Detection.State.TryGetValue("tool", out var t) ? t : null);

    /// <summary>
    /// Each tool's own cache-clearing command where it has one, and the vault route where the tool
    /// has no such command or is not installed.
    /// </summary>
    private static async Task<RemediationResult> DevToolCachesAsync(RemediationContext ctx)
    {
        // A missing tool argument becomes an empty string, which matches no known tool and is
        // skipped below.
        var tool = (ToolArgument(ctx) ?? "").Trim().ToLowerInvariant();
        (string File, string Args)? command = tool switch
        {
            "nuget" => ("dotnet", "nuget locals all --clear"),
            "npm" => ("cmd.exe", "/c npm cache clean --force"),
            "pip" => ("python", "-m pip cache purge"),
            "go" => ("go", "clean -modcache"),
            "yarn" => ("cmd.exe", "/c yarn cache clean"),
            "pnpm" => ("cmd.exe", "/c pnpm store prune"),
            // Cargo, conda and Gradle go through the vault.
            _ => null
        };
        // This list also holds the vault-only tools, so an unknown tool is refused before any
        // command or folder move happens.
        if (tool is not ("nuget" or "cargo" or "conda" or "npm" or "pip" or "go" or "yarn" or "pnpm" or "gradle"))
            return RemediationResult.Skipped($"{ctx.Vector.Name}: no cache-clearing command is known for \"{tool}\".");

        if (command is { } known)
        {
            var commandLine = RemediationSupport.CommandLine(known.File, known.Args);
            var run = await RemediationSupport.RunToolAsync(ctx, known.File, known.Args, 600).ConfigureAwait(false);
            // The estimate is reported as reclaimed because the tool does not say how much it
            // freed.
            if (run.Ok)
                return new RemediationResult
                {
                    Outcome = StepOutcome.Success,
                    BytesReclaimed = Math.Max(0L, ctx.Step.Bytes),
                    EstimatedBytes = true,
                    Count = 1,
                    Command = commandLine,
                    Message = $"{tool} cache cleared with its own tool; packages download again when a build needs them.",
                    UndoSteps = [RemediationSupport.IrreversibleStep(ctx)]
                };
            // Exit code -1 without a timeout means the tool could not be started at all.
            if (run.ExitCode != -1 || run.TimedOut)
                return RemediationSupport.ToolFailure(ctx, run, commandLine, 600);

            // The tool itself is not installed: its cache is ordinary folders under the user profile,
            // which the vault can carry.
            ctx.Log?.Invoke($"{tool} is not available; moving its cache folders to the vault instead");
        }

        // Reached both for vault-only tools and for a known tool that could not be started;
        // allowMissingProcess lets the move go ahead without the tool present.
        var result = await QuarantineAction.RunAsync(ctx, [], stopServices: false, quarantineRootEntries: true,
            allowMissingProcess: true).ConfigureAwait(false);
        // The message is rewritten only when a known command fell back to the vault.
        return command is null
            ? result
            : result with { Message = $"{tool} is not installed, so its cache folders were moved to the vault. {result.Message}" };
    }
}
