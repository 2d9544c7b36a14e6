using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Ignore;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// drivers.devices / deviceAction / scanHardware / store / deletePackages / backup / restoreBackup /
/// kernel / health / timeline / fixFilter / resetVerifier / minifilters / bootImpact / knownUpdates /
/// enableVerifier / exportInventory.
/// </summary>
/// <remarks>
/// Cross-method dependencies within this module:
/// - drivers.devices and drivers.kernel feed drivers.store and the health score; drivers.store feeds
///   drivers.exportInventory.
/// - drivers.deletePackages, drivers.restoreBackup, drivers.enableVerifier and the uninstall and roll back
///   device actions take a restore point first.
/// - Undo of drivers.enableVerifier runs verifier /reset; turning the verifier back on from undo is refused.
/// - drivers.scanHardware and drivers.resetVerifier invalidate every cache, because both change what the
///   pages under them report.
/// - drivers.exportInventory asks app.exportFile for the destination.
/// </remarks>
public sealed class DriversModule : IRpcModule
{
    private readonly AppServices _services;
    /// <summary>
    /// The handler can be registered from both Register and StartAsync, because Undo may not exist
    /// yet at Register time. This flag keeps the handler from being added twice.
    /// </summary>
    private bool _undoRegistered;

    /// <summary>The one answer every driver surface gives for an item on the ignore list (spec §9.2).</summary>
    internal const string IgnoreRefusal = "Skipped: it is on your ignore list.";

    internal const string VerifierRestoreRefusal = "Turning Driver Verifier back on can stop Windows from starting, so it is not done from undo. Choose the drivers again in the Driver Verifier dialog, which makes a restore point first.";

    // Each scan gets its own cache, so a reading is not repeated on every page load.
    private readonly TtlCache<List<DeviceInfo>> _devicesPresent = new(TimeSpan.FromSeconds(10));
    private readonly TtlCache<List<DeviceInfo>> _devicesAll = new(TimeSpan.FromSeconds(10));
    private readonly TtlCache<DriverStoreInfo> _store = new(TimeSpan.FromSeconds(30));
    private readonly TtlCache<List<KernelDriverInfo>> _kernel = new(TimeSpan.FromSeconds(60));
    private readonly TtlCache<DriverHealth> _health = new(TimeSpan.FromSeconds(30));
    private readonly ConcurrentDictionary<int, TtlCache<List<DriverTimelineEntry>>> _timeline = new();
    // The file system filters, the boot timing and the known driver updates.
    private readonly TtlCache<MinifiltersResult> _minifilters = new(TimeSpan.FromSeconds(20));
    private readonly TtlCache<BootImpactResult> _bootImpact = new(TimeSpan.FromMinutes(2));
    private readonly TtlCache<KnownUpdatesResult> _knownUpdates = new(TimeSpan.FromMinutes(5));

    public DriversModule(AppServices services)
    {
        _services = services;
    }

    public string Name => "drivers";

    public void Register(RpcRouter router)
    {
        router.Register<DevicesRequest, DeviceInfo[]>("drivers.devices", async (req, ct) =>
        {
            var devices = await DevicesAsync(req?.IncludeHidden ?? false, ct).ConfigureAwait(false);
            // Ignored devices are filtered out after the cache read, so both settings share one
            // cached list.
            return (req?.ShowIgnored ?? false) ? devices.ToArray() : VisibleDevices(devices).ToArray();
        });
        router.Register<DeviceActionRequest, SystemChangeResult>("drivers.deviceAction", DeviceActionAsync);
        router.Register<SystemChangeResult>("drivers.scanHardware", ScanHardwareAsync);
        router.Register<DriverStoreInfo>("drivers.store", async ct => VisibleStore(await StoreAsync(ct).ConfigureAwait(false)));
        router.Register<DeletePackagesRequest, JobHandle>("drivers.deletePackages", DeletePackagesAsync);
        router.Register<FolderRequest, JobHandle>("drivers.backup", (req, ct) =>
            Task.FromResult(StartBackup(req?.Folder)));
        router.Register<FolderRequest, JobHandle>("drivers.restoreBackup", (req, ct) =>
            Task.FromResult(StartRestore(req?.Folder, req?.AcknowledgeNoRestorePoint ?? false)));
        router.Register<KernelDriverInfo[]>("drivers.kernel", async ct =>
            (await _kernel.GetAsync(() => KernelScanner.Scan(true, default)).WaitAsync(ct).ConfigureAwait(false)).ToArray());
        router.Register<DriverHealth>("drivers.health", ct => _health.GetAsync(BuildHealth).WaitAsync(ct));
        router.Register<TimelineRequest, DriverTimelineEntry[]>("drivers.timeline", TimelineAsync);
        router.Register<FixFilterRequest, SystemChangeResult>("drivers.fixFilter", FixFilterAsync);
        router.Register<SystemChangeResult>("drivers.resetVerifier", ResetVerifierAsync);
        router.Register<MinifiltersResult>("drivers.minifilters", ct =>
            _minifilters.GetAsync(MinifilterReader.Read).WaitAsync(ct));
        router.Register<BootImpactResult>("drivers.bootImpact", ct =>
            _bootImpact.GetAsync(() => EventQueries.BootImpact(90, 100, CancellationToken.None)).WaitAsync(ct));
        router.Register<KnownUpdatesResult>("drivers.knownUpdates", ct =>
            _knownUpdates.GetAsync(() => KnownUpdatesReader.Read(TimeSpan.FromSeconds(25))).WaitAsync(ct));
        router.Register<EnableVerifierRequest, SystemChangeResult>("drivers.enableVerifier", EnableVerifierAsync);
        router.Register<InventoryExportRequest, ExportFileResult>("drivers.exportInventory", ExportInventoryAsync);
        RegisterUndoHandler();
        _services.Ignore.Changed += OnIgnoreChanged;
    }

    // The health score leaves ignored items out, so a change to the ignore list drops it.
    private void OnIgnoreChanged()
    {
        // The event can fire while the module is shutting down. Losing one invalidation then does
        // no harm.
        try { _health.Invalidate(); } catch { /* shutdown races are not interesting */ }
    }

    /// <summary>
    /// The device list without what the User ignored, for the surfaces that answer a question (health,
    /// inventory). drivers.devices leaves them out unless ShowIgnored is set.
    /// </summary>
    private IEnumerable<DeviceInfo> VisibleDevices(IEnumerable<DeviceInfo> devices)
    {
        var ignore = _services.Ignore;
        return devices.Where(d => !ignore.IsIgnoredItem("device", d.InstanceId));
    }

    /// <summary>
    /// The drive store without what the User ignored: the page, the store donut and the inventory
    /// export all drop it, so the same item cannot be reported two ways.
    /// </summary>
    private DriverStoreInfo VisibleStore(DriverStoreInfo store)
    {
        var ignore = _services.Ignore;
        var packages = store.Packages.Where(p => !ignore.IsIgnoredItem("driverPackage", p.PublishedName)).ToList();
        // The totals are recomputed from the filtered list. Superseded bytes also leave out
        // protected packages, so the donut matches the page.
        return store with
        {
            Packages = packages,
            TotalBytes = packages.Sum(p => p.SizeBytes),
            SupersededBytes = packages.Where(p => p.Superseded && !ignore.IsProtectedItem("driverPackage", p.PublishedName)).Sum(p => p.SizeBytes)
        };
    }

    /// <summary>
    /// Refuse an action on an ignored device (docs/design/03 §9.2). `Skipped:` plus the shared message is
    /// the line the renderer shows; the data just makes the refusal answerable, so the
    /// renderer opens the manage-ignore dialog without parsing its own words.
    /// </summary>
    private void RequireDeviceNotProtected(string instanceId, string action, string? name)
    {
        if (!_services.Ignore.IsProtectedItem("device", instanceId))
        {
            return;
        }

        var entry = _services.Ignore.Entries.FirstOrDefault(e =>
            e.Kind == IgnoreKind.Item && e.Namespace == IgnoreNamespace.Device &&
            string.Equals(e.Value, instanceId, StringComparison.OrdinalIgnoreCase));
        // The entry's label is added in brackets when there is one. Otherwise the shared refusal
        // stands alone.
        var message = string.IsNullOrWhiteSpace(entry?.Label) ? IgnoreRefusal : $"{IgnoreRefusal} ({entry!.Label})";
        _services.Audit.Append("drivers.deviceAction", name ?? instanceId, AuditOutcome.Skipped, null,
            $"{action}: {message}");
        // Code -32004 together with { ignored = true } is how the renderer tells an ignore refusal
        // apart from other errors.
        throw new RpcException(-32004, message, new { ignored = true });
    }

    public Task StartAsync(CancellationToken ct)
    {
        RegisterUndoHandler();
        return Task.CompletedTask;
    }

    private void RegisterUndoHandler()
    {
        if (_undoRegistered || _services.Undo is null)
        {
            return;
        }

        _undoRegistered = true;
        _services.Undo.RegisterHandler(UndoKind.Drivers, UndoAsync);
    }

    private void InvalidateAll()
    {
        _devicesPresent.Invalidate();
        _devicesAll.Invalidate();
        _store.Invalidate();
        _kernel.Invalidate();
        _health.Invalidate();
        _timeline.Clear();
        _minifilters.Invalidate();
    }

    private Task<List<DeviceInfo>> DevicesAsync(bool includeHidden, CancellationToken ct) =>
        (includeHidden ? _devicesAll : _devicesPresent).GetAsync(() => DeviceReader.Enumerate(includeHidden)).WaitAsync(ct);

    /// <summary>
    /// Every action not listed, rollback included, falls through to the rollback phrase.
    /// </summary>
    private static string ActionPhrase(DeviceAction action) => action switch
    {
        DeviceAction.Enable => "Enabling a device",
        DeviceAction.Disable => "Disabling a device",
        DeviceAction.Restart => "Restarting a device",
        DeviceAction.Uninstall => "Uninstalling a device",
        _ => "Rolling back a driver"
    };

    private async Task<SystemChangeResult> DeviceActionAsync(DeviceActionRequest req, CancellationToken ct)
    {
        // Checked before the ignore lookup and before elevation, so an empty request never reaches
        // Windows.
        if (req is null || string.IsNullOrWhiteSpace(req.InstanceId))
        {
            throw RpcException.InvalidParams("A device is required.");
        }

        var instanceId = req.InstanceId;
        // docs/design/03 §9.2 and spec §9.2: an ignored device cannot be changed at all. Checked before
        // anything is opened or asked about, so a refusal costs nothing and names the ignored item.
        RequireDeviceNotProtected(instanceId, req.Action.ToString(), req.ExpectedName);
        Platform.RequireElevation(ActionPhrase(req.Action));
        using var dev = await Task.Run(() => OpenDevice.Open(req.InstanceId), ct).ConfigureAwait(false)
            ?? throw RpcException.NotFound($"Device {req.InstanceId}");
        var info = dev.Info() ?? throw RpcException.NotFound($"Device {req.InstanceId}");

        // The name the User saw has to match the device now behind the ID. This stops an action
        // landing on a different device after the list changed.
        if (!string.IsNullOrEmpty(req.ExpectedName) &&
            !string.Equals(req.ExpectedName, info.Name, StringComparison.OrdinalIgnoreCase))
        {
            throw RpcException.InvalidParams(
                $"The device list is out of date: expected {req.ExpectedName} but found {info.Name}. Refresh and try again.");
        }

        // Only disable and uninstall of a critical device need the acknowledgement. Enable,
        // restart and rollback go ahead without it.
        if ((req.Action == DeviceAction.Disable || req.Action == DeviceAction.Uninstall) &&
            info.IsCritical && req.AcknowledgeCritical != true)
        {
            throw RpcException.InvalidParams(
                $"{info.Name} is a {info.ClassName} device that Windows relies on. Confirm that you want to {req.Action.ToString().ToLowerInvariant()} it.");
        }

        SystemChangeResult changeResult;
        try
        {
            changeResult = await RunActionAsync(dev, info, req.Action, req.AcknowledgeNoRestorePoint == true, ct).ConfigureAwait(false);
        }
        catch (RpcException ex) when (ex.Code != -32001)
        {
            _services.Audit.Append("drivers.deviceAction", info.Name, AuditOutcome.Failure, null,
                $"{req.Action}: {ex.Message}");
            throw;
        }

        _services.Audit.Append("drivers.deviceAction", info.Name, changeResult.Ok ? AuditOutcome.Success : AuditOutcome.Failure, null,
            $"{req.Action} ({info.InstanceId}): {changeResult.Message}{(changeResult.RebootRequired == true ? " Restart needed." : "")}");
        // Runs only after a result was returned. A thrown error leaves the caches alone.
        InvalidateAll();
        return changeResult;
    }

    private async Task<SystemChangeResult> RunActionAsync(OpenDevice dev, DeviceInfo info, DeviceAction action, bool noRestorePointOk, CancellationToken ct)
    {
        // Any other error code becomes a message, but access denied throws instead, so a missing
        // right reaches the renderer as an elevation request rather than as a failed change.
        string WinError(int code, string verb) =>
            code == Native.ERROR_ACCESS_DENIED
                ? throw RpcException.NeedsElevation(ActionPhrase(action))
                : $"Windows could not {verb} {info.Name}: {new System.ComponentModel.Win32Exception(code).Message.TrimEnd('.')}.";

        switch (action)
        {
            case DeviceAction.Enable:
            {
                if (info.Status == DeviceStatus.Ok)
                {
                    return new SystemChangeResult { Ok = true, Message = $"{info.Name} is already enabled." };
                }
                if (!info.IsPresent)
                {
                    return new SystemChangeResult { Ok = false, Message = $"{info.Name} is not connected, so it cannot be enabled." };
                }
                var (ok, code, ended) = await Task.Run(() => dev.ChangeState(Native.DICS_ENABLE), ct).ConfigureAwait(false);
                if (!ok)
                {
                    return new SystemChangeResult { Ok = false, Message = WinError(code, "enable") };
                }
                // Enabling is reversible (spec §9.6): recorded so it shows up in Recent changes.
                var after = dev.Info();
                // A device counts as running when its readback is anything but Disabled, including
                // Problem. "ended" means Windows wants a restart, so either one is enough to
                // record the undo and report success.
                var running = after is not null && after.Status != DeviceStatus.Disabled;
                // Undo is recorded only when the enable took effect or is waiting for a restart. A
                // device that is still disabled gets no vault row, because there is nothing to
                // reverse.
                var undoId = running || ended
                    ? await RecordAsync($"Enabled device {info.Name}",
                        new UndoStep("drivers", "device.state", info.InstanceId, "disable", info.Name), ct).ConfigureAwait(false)
                    : null;
                return new SystemChangeResult
                {
                    Ok = running || ended,
                    UndoId = undoId,
                    RebootRequired = ended ? true : null,
                    Message = running
                        ? after!.Status == DeviceStatus.Problem
                            ? $"Enabled {info.Name}, but Windows still reports a problem with it (code {after.ProblemCode})."
                            : $"Enabled {info.Name}."
                        : ended ? $"Windows accepted the request. Restart to finish enabling {info.Name}."
                        : $"{info.Name} is still disabled."
                };
            }
            case DeviceAction.Disable:
            {
                if (info.Status == DeviceStatus.Disabled)
                {
                    return new SystemChangeResult { Ok = true, Message = $"{info.Name} is already disabled." };
                }
                if (!info.IsPresent)
                {
                    return new SystemChangeResult { Ok = false, Message = $"{info.Name} is not connected, so it cannot be disabled." };
                }
                var (ok, code, ended) = await Task.Run(() => dev.ChangeState(Native.DICS_DISABLE), ct).ConfigureAwait(false);
                if (!ok)
                {
                    return new SystemChangeResult { Ok = false, Message = WinError(code, "disable") };
                }
                var after = dev.Info();
                // A null readback counts as "not disabled". Without a pending restart, that case
                // is reported as a failure and no undo is recorded.
                if (after?.Status != DeviceStatus.Disabled && !ended)
                {
                    return new SystemChangeResult { Ok = false, Message = $"Windows accepted the request but {info.Name} is still running." };
                }
                var undoId = await RecordAsync($"Disabled device {info.Name}",
                    new UndoStep("drivers", "device.state", info.InstanceId, "enable", info.Name), ct).ConfigureAwait(false);
                return new SystemChangeResult
                {
                    Ok = true,
                    UndoId = undoId,
                    RebootRequired = after?.Status != DeviceStatus.Disabled ? true : null,
                    Message = after?.Status == DeviceStatus.Disabled
                        ? $"Disabled {info.Name}."
                        : $"Windows accepted the request. Restart to finish disabling {info.Name}."
                };
            }
            case DeviceAction.Restart:
            {
                if (!info.IsPresent)
                {
                    return new SystemChangeResult { Ok = false, Message = $"{info.Name} is not connected, so it cannot be restarted." };
                }
                var (ok, code, ended) = await Task.Run(() => dev.ChangeState(Native.DICS_PROPCHANGE), ct).ConfigureAwait(false);
                if (!ok)
                {
                    return new SystemChangeResult { Ok = false, Message = WinError(code, "restart") };
                }
                var after = dev.Info();
                return new SystemChangeResult
                {
                    Ok = true,
                    RebootRequired = ended ? true : null,
                    Message = after?.Status == DeviceStatus.Problem
                        ? $"Restarted {info.Name}, but Windows still reports a problem with it (code {after.ProblemCode})."
                        : $"Restarted {info.Name}."
                };
            }
            case DeviceAction.Uninstall:
            {
                // The restore point is taken before Windows is asked to uninstall. Its returned
                // note goes at the end of the message, and no vault row is recorded for an
                // uninstall.
                var undoId = await EnsureRestorePointAsync($"CydeLix: before uninstalling {info.Name}", noRestorePointOk, ct).ConfigureAwait(false);
                var (ok, code, ended) = await Task.Run(dev.Uninstall, ct).ConfigureAwait(false);
                if (!ok)
                {
                    return new SystemChangeResult { Ok = false, Message = WinError(code, "uninstall") };
                }
                return new SystemChangeResult
                {
                    Ok = true,
                    RebootRequired = ended ? true : null,
                    Message = $"Uninstalled {info.Name}. The driver package stays in the driver store; scan for hardware changes to set the device up again. This cannot be undone from the vault. {undoId}"
                };
            }
            default:
            {
                // Copy the current package out before Windows can remove it, so the roll back can be undone.
                // A failed copy is not fatal.
                var rollUndoId = await EnsureRestorePointAsync($"CydeLix: before rolling back {info.Name}", noRestorePointOk, ct).ConfigureAwait(false);
                // The export runs before the rollback, because Windows may delete the newer
                // package once no device uses it. A null step means the rollback goes ahead with
                // no undo.
                var step = await ExportCurrentPackageAsync(info, ct).ConfigureAwait(false);
                var (ok, code, ended) = await Task.Run(dev.Rollback, ct).ConfigureAwait(false);
                if (!ok)
                {
                    // No previous driver is a whole message of its own, not a generic Windows error.
                    if (code is Native.ERROR_FILE_NOT_FOUND or Native.ERROR_NO_MORE_ITEMS or Native.ERROR_NOT_FOUND)
                    {
                        return new SystemChangeResult { Ok = false, Message = $"{info.Name} has no previous driver to roll back to." };
                    }
                    return new SystemChangeResult { Ok = false, Message = WinError(code, "roll back") };
                }
                // The vault row exists only when the copy was saved. The three texts below
                // separate "no copy", "copy but no vault row" and "copy in the vault".
                var undoId = step is null ? null : await RecordAsync($"Rolled back {info.Name}", step, ct).ConfigureAwait(false);
                var saved = step is null ? "Windows removes the newer driver package when no other device uses it, and no copy could be saved, so this cannot be undone from the vault."
                    : undoId is null ? "Windows removes the newer driver package when no other device uses it; a copy was saved but could not be added to the vault."
                    : "Windows removes the newer driver package when no other device uses it; a copy is saved so the vault can reinstall it.";
                return new SystemChangeResult
                {
                    Ok = true,
                    UndoId = undoId,
                    RebootRequired = ended ? true : null,
                    Message = $"Rolled {info.Name} back to its previous driver. {saved} {rollUndoId}"
                };
            }
        }
    }

    private Task<SystemChangeResult> ScanHardwareAsync(CancellationToken ct)
    {
        Platform.RequireElevation("Scanning for hardware changes");
        return Task.Run<SystemChangeResult>(() =>
        {
            // The root devnode is located and then re-enumerated, which makes Windows rescan the
            // whole device tree.
            uint rootStatus = Native.CM_Locate_DevNodeW(out var root, null, 0);
            if (rootStatus == Native.CR_SUCCESS)
            {
                rootStatus = Native.CM_Reenumerate_DevNode(root, 0);
            }
            if (rootStatus == Native.CR_ACCESS_DENIED)
            {
                throw RpcException.NeedsElevation("Scanning for hardware changes");
            }
            bool ok = rootStatus == Native.CR_SUCCESS;
            _services.Audit.Append("drivers.scanHardware", "Device tree", ok ? AuditOutcome.Success : AuditOutcome.Failure, null,
                ok ? "Rescan requested." : $"Configuration manager returned {rootStatus}.");
            // Invalidated even when the rescan failed to start, so the next page load reads again
            // either way.
            InvalidateAll();
            return new SystemChangeResult
            {
                Ok = ok,
                Message = ok ? "Windows is scanning for hardware changes. New devices appear in the list within a few seconds."
                    : $"Windows could not start the scan (configuration manager code {rootStatus})."
            };
        }, ct);
    }

    private async Task<DriverStoreInfo> StoreAsync(CancellationToken ct)
    {
        // The device read inside the factory uses CancellationToken.None because the result is
        // shared through the cache. A caller that cancels only stops waiting, through WaitAsync.
        return await _store.GetAsync(() => StoreScanner.Scan(DevicesAsync(true, CancellationToken.None).GetAwaiter().GetResult(), Platform.IsElevated, null)).WaitAsync(ct).ConfigureAwait(false);
    }

    private DriverHealth BuildHealth()
    {
        // Assemble the score from the same readings the other pages show, without re-reading anything:
        // store and kernel scans when they are already cached, and a class filter read of our own.
        var devicesT = Task.Run(() => DevicesAsync(true, CancellationToken.None).GetAwaiter().GetResult());
        // The store scan blocks on devicesT inside its own task, so the two reads run one after
        // the other. The remaining readings run in parallel alongside them.
        var storeT = Task.Run(() => _store.GetAsync(() => StoreScanner.Scan(devicesT.GetAwaiter().GetResult(), Platform.IsElevated, null)).GetAwaiter().GetResult());
        var kernelT = Task.Run(() => _kernel.GetAsync(() => KernelScanner.Scan(true, default)).GetAwaiter().GetResult());
        var filtersT = Task.Run(ClassFilters.Issues);
        var displayT = Task.Run(() => EventQueries.DisplayResetTimes(30, CancellationToken.None).Count);
        var bugCheckT = Task.Run(() => EventQueries.BugChecks(180, 50, System.Threading.CancellationToken.None));
        var securityT = Task.Run(SecurityReader.Read);
        var blockedT = Task.Run(() => EventQueries.BlockedDrivers(90, 50, System.Threading.CancellationToken.None));
        var liveKernelT = Task.Run(() => LiveKernel.Scan(null, 180, 200));
        // Every reading has to finish before the score is built. One slow event query holds up the
        // whole health answer, and its result is then cached for 30 seconds.
        Task.WaitAll(devicesT, storeT, kernelT, filtersT, displayT, bugCheckT, securityT, blockedT, liveKernelT);
        // What the User ignored is left out of the score, the device counts and the store findings
        // (docs/design/03 §9.2); the kernel list keeps its headline numbers.
        var ignore = _services.Ignore;
        var store = storeT.Result;
        var devices = VisibleDevices(devicesT.Result).ToList();
        var kernel = kernelT.Result;
        var packages = store.Packages.Where(p => !ignore.IsIgnoredItem("driverPackage", p.PublishedName)).ToList();
        // Unlike VisibleStore, TotalBytes is left as it was. Only the package list and the
        // superseded figures drop ignored or protected items.
        var filtered = store with
        {
            Packages = packages,
            SupersededBytes = store.Packages.Where(p => p.Superseded && !ignore.IsProtectedItem("driverPackage", p.PublishedName)).Sum(p => p.SizeBytes)
        };

        var security = securityT.Result with { KnownVulnerableLoaded = VulnerableLoaded(kernel), BlockedByWindows = blockedT.Result };
        var facts = new HealthChecks.Facts(
            Devices: devices,
            ThirdParty: filtered.Packages.Count,
            SupersededPackages: filtered.Packages.Count(p => p.Superseded && !ignore.IsProtectedItem("driverPackage", p.PublishedName)),
            SupersededBytes: filtered.SupersededBytes,
            OrphanedServices: kernel.Count(k => k.Orphaned),
            FilterIssues: filtersT.Result,
            DisplayResets30d: displayT.Result,
            BugChecks: bugCheckT.Result,
            Security: security,
            Kernel: kernel,
            liveKernelT.Result,
            null);
        var (score, checks) = HealthChecks.Evaluate(facts);
        return new DriverHealth
        {
            IsElevated = Platform.IsElevated,
            Score = score,
            Checks = checks,
            DeviceCount = devices.Count(d => d.IsPresent),
            ProblemDevices = devices.Count(d => d.Status == DeviceStatus.Problem),
            HiddenDevices = devices.Count(d => !d.IsPresent),
            ThirdPartyDrivers = filtered.Packages.Count,
            SupersededPackages = facts.SupersededPackages,
            SupersededBytes = filtered.SupersededBytes,
            OrphanedServices = facts.OrphanedServices,
            FilterIssues = filtersT.Result,
            DisplayResets30d = displayT.Result,
            BugChecks = bugCheckT.Result,
            Security = security,
            LiveKernelReports = liveKernelT.Result
        };
    }

    /// <summary>
    /// The running drivers that sit on the vulnerable-driver list, plain so the class does not depend on the
    /// catalogue's shape.
    /// </summary>
    internal static List<KnownVulnerableLoaded> VulnerableLoaded(IEnumerable<KernelDriverInfo> kernel) =>
        kernel.Where(k => k.State == DriverState.Running && k.KnownVulnerable is not null)
            .Select(k => new KnownVulnerableLoaded(k.DisplayName ?? k.Name, k.ImagePath, k.KnownVulnerable!.Match, k.KnownVulnerable.Detail))
            .OrderBy(k => k.Match).ThenBy(k => k.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private async Task<DriverTimelineEntry[]> TimelineAsync(TimelineRequest? req, CancellationToken ct)
    {
        // Out-of-range values are pulled into 1..365, so 0 becomes 1, 500 becomes 365 and a
        // missing value becomes 90. Each distinct value gets its own 30-second cache.
        var days = Math.Clamp(req?.Days ?? 90, 1, 365);
        var devices = await DevicesAsync(includeHidden: true, ct).ConfigureAwait(false);
        // Instance IDs are grouped case-insensitively, so a duplicate ID keeps the first name
        // instead of making ToDictionary throw.
        var names = devices.GroupBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
        // The name lookup is captured when the cache for this day count is filled. Calls within
        // the next 30 seconds reuse those entries and ignore names read since.
        var cached = await _timeline.GetOrAdd(days, _ => new TtlCache<List<DriverTimelineEntry>>(TimeSpan.FromSeconds(30)))
            .GetAsync(() =>
            {
                var timelineEntries = EventQueries.Timeline(days, 400, id => names.TryGetValue(id, out var n) ? n : null, CancellationToken.None);
                // The live kernel reports live on disk, one per file, not in the event log.
                timelineEntries.AddRange(LiveKernelEntries(LiveKernel.Scan(null, days, 200)));
                // Up to 400 event rows plus up to 200 report rows can arrive, for 600 at most.
                // Only the 450 newest are kept.
                return timelineEntries.OrderByDescending(e => e.Utc).Take(450).ToList();
            }).WaitAsync(ct).ConfigureAwait(false);
        return cached.ToArray();
    }

    /// <summary>
    /// Live kernel reports as timeline rows: a crash that never reached Windows, so the timeline is not blank
    /// after one. The title carries the reason exactly as Windows wrote it and the detail translates it.
    /// </summary>
    internal static IEnumerable<DriverTimelineEntry> LiveKernelEntries(LiveKernelReports lkr) =>
        lkr.Reports.Select(r => new DriverTimelineEntry
        {
            Utc = r.Utc,
            Kind = TimelineKind.LiveKernelReport,
            Title = $"Windows saved a live kernel report: {r.Reason}",
            Detail = $"{LiveKernel.Explain(r.Reason)} The report is {HealthChecks.FormatBytes(r.SizeBytes)} at {r.Path}."
        });

    private async Task<JobHandle> DeletePackagesAsync(DeletePackagesRequest req, CancellationToken ct)
    {
        // Names are trimmed, blanks dropped and repeats removed case-insensitively. For example, "
        // oem5.inf", "OEM5.INF" and "" become the single name "oem5.inf".
        var names = (req?.PublishedNames ?? Array.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // docs/design/03 §9.1 and spec §9.1: a package the User ignored is never selected for deletion, so a
        // batch that asks only for such packages is refused up front with the ignore-list state attached. A batch that
        // mixes ignored and unignored names still goes ahead for the rest.
        if (names.Count > 0 && names.All(n => _services.Ignore.IsProtectedItem("driverPackage", n)))
        {
            throw new RpcException(-32004, IgnoreRefusal, new { ignored = true });
        }
        Platform.RequireElevation("Removing driver packages");
        if (names.Count == 0)
        {
            throw RpcException.InvalidParams("Choose at least one driver package.");
        }
        var bad = names.FirstOrDefault(n => !DriverRules.IsPublishedName(n));
        if (bad is not null)
        {
            throw RpcException.InvalidParams($"{bad} is not a third-party driver package (oemNN.inf).");
        }

        // Build the plan up front so the dialog and the job agree, and so a package that is gone is reported
        // rather than silently skipped. The devices list is snapshotted here for the same reason: the job
        // checks InUse against what the User was shown, not against whatever the world looks like later.
        var devices = await Task.Run(() => DeviceReader.Enumerate(true), ct).ConfigureAwait(false);
        var store = await Task.Run(() => StoreScanner.Scan(devices, true, null), ct).ConfigureAwait(false);
        var byName = store.Packages.ToDictionary(p => p.PublishedName, StringComparer.OrdinalIgnoreCase);
        var missing = names.FirstOrDefault(n => !byName.ContainsKey(n));
        if (missing is not null)
        {
            throw RpcException.NotFound($"Driver package {missing}");
        }
        var plan = names.Select(n => byName[n]).ToList();
        // What the User ignored is never selected for deletion (docs/design/03 §9.1). Every package in a
        // named batch being ignored is a refusal with the reason attached; a batch that also names something
        // deletable still proceeds, and the ignored ones are reported per package with the same wording.
        if (plan.All(p => _services.Ignore.IsProtectedItem("driverPackage", p.PublishedName)))
        {
            throw new RpcException(-32004, IgnoreRefusal, new { ignored = true });
        }
        // All in use is refused here. A mixed batch goes ahead, and its in-use packages are
        // skipped one by one in the job.
        if (plan.All(p => p.InUse))
        {
            throw RpcException.InvalidParams("Every package you chose is in use by a device, so none can be removed.");
        }

        return _services.Jobs.Start(JobKind.Drivers,
            ctx => DeletePackagesJobAsync(ctx, plan, req?.AcknowledgeNoRestorePoint == true));
    }

    private async Task<JobOutcome> DeletePackagesJobAsync(JobContext ctx, List<DriverPackage> plan, bool noRestorePointOk)
    {
        var outcome = ctx.Outcome;
        var ct = ctx.CancellationToken;
        var results = new List<DriverJobPackage>();
        var steps = new List<UndoStep>();
        string rpNote = "";
        var exportRoot = Path.Combine(_services.Paths.Root, "drivers", "exported", ctx.JobId);
        long bytes = 0;

        try
        {
        // Take the restore point before the first package is touched.
        try
        {
            rpNote = await EnsureRestorePointAsync("CydeLix: before removing driver packages", noRestorePointOk, ct).ConfigureAwait(false);
        }
        catch (RpcException ex)
        {
            outcome.Fail("Driver packages", ex.Message, "norestorepoint");
            _services.Audit.Append("drivers.deletePackage", "Driver packages", AuditOutcome.Skipped, null, ex.Message);
            return outcome;
        }

        for (var i = 0; i < plan.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var p = plan[i];
            // Progress is reported before each package. With 4 packages, the second one (i = 1)
            // shows 25%.
            ctx.Report(100.0 * i / plan.Count, $"Removing {p.PublishedName}",
                processed: i, total: plan.Count, bytes: bytes);

            // A protected package is refused here too: pnputil is never asked about it.
            if (_services.Ignore.IsProtectedItem("driverPackage", p.PublishedName))
            {
                outcome.Fail(p.PublishedName, IgnoreRefusal, "protected");
                results.Add(new DriverJobPackage(p.PublishedName, PackageOutcome.Skipped, IgnoreRefusal));
                _services.Audit.Append("drivers.deletePackage", p.PublishedName, AuditOutcome.Skipped, null, IgnoreRefusal);
                continue;
            }

            // In use packages are skipped with a reason, not failed: pnputil would refuse anyway and the
            // User has to unplug the device first.
            if (p.InUse)
            {
                results.Add(new DriverJobPackage(p.PublishedName, PackageOutcome.Skipped,
                    $"In use by {string.Join(", ", p.Devices.Take(3))}."));
                _services.Audit.Append("drivers.deletePackage", p.PublishedName, AuditOutcome.Skipped, null, "In use by a device.");
                continue;
            }

            // Each package gets its own folder under this job's export root. For example,
            // oem12.inf is exported into a folder named oem12.
            var dir = Path.Combine(exportRoot, Path.GetFileNameWithoutExtension(p.PublishedName));
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                // No copy, no deletion: without the exported package there is no way back.
                MarkFailed(p, $"Could not create the backup folder: {ex.Message}", ref outcome, results);
                continue;
            }
            var export = await Tools.RunAsync("pnputil.exe", $"/export-driver {p.PublishedName} \"{dir}\"",
                TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
            // A nonzero exit or an export with no INF both leave the list empty. Deletion needs at
            // least one saved INF.
            var saved = export.Succeeded ? Directory.EnumerateFiles(dir, "*.inf", SearchOption.AllDirectories).ToList() : new List<string>();
            if (saved.Count == 0)
            {
                MarkFailed(p, $"Could not save a copy first (pnputil exit code {export.ExitCode}), so the package was not removed.", ref outcome, results);
                continue;
            }

            var remove = await Tools.RunAsync("pnputil.exe", $"/delete-driver {p.PublishedName}", TimeSpan.FromMinutes(2), ct).ConfigureAwait(false);
            if (!remove.Succeeded)
            {
                MarkFailed(p, $"Windows refused to remove it (pnputil exit code {remove.ExitCode}); a device may still use it.", ref outcome, results);
                continue;
            }

            // Reinstallable later: the saved INF is the undo step. Prefer the one that names this package,
            // else the first one saved.
            var inf = saved.FirstOrDefault(f => string.Equals(Path.GetFileName(f), p.OriginalName, StringComparison.OrdinalIgnoreCase))
                      ?? saved[0];
            steps.Add(new UndoStep("drivers", "reinstall", inf, p.PublishedName, $"{p.Provider} {p.OriginalName}"));
            // Only packages that were actually removed add to the byte total and the undo steps.
            // Skipped and failed ones add nothing.
            bytes += p.SizeBytes;
            outcome.Ok();
            results.Add(new DriverJobPackage(p.PublishedName, PackageOutcome.Done, remove.RebootRequired ? "Removed. Restart to finish." : "Removed. A copy is saved for undo."));
            _services.Audit.Append("drivers.deletePackage", p.PublishedName, AuditOutcome.Success, 0,
                $"{p.Provider} {p.OriginalName} {p.Version}; {HealthChecks.FormatBytes(p.SizeBytes)} moved to an undo copy at {dir}, so no space is freed until the copy is purged. {rpNote}");
        }

        }
        finally
        {
            // This runs even when the job is cancelled or throws partway, so packages already
            // removed still get their vault row. It uses CancellationToken.None so that a
            // cancellation cannot stop the row being written.
            if (steps.Count > 0)
            {
                outcome.UndoId = await RecordAsync(
                    $"Removed {steps.Count} driver package{(steps.Count == 1 ? "" : "s")}",
                    steps, bytes, CancellationToken.None).ConfigureAwait(false);
            }
            outcome.Data = new DriverJobData { Folder = exportRoot, Packages = results };
            InvalidateAll();
        }
        return outcome;
    }

    private static string DefaultBackupFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "CydeLix driver backups", DateTime.Now.ToString("yyyy-MM-dd HHmm"));

    private static string ValidateFolder(string folder)
    {
        // The folder is placed inside a quoted pnputil argument, so a double quote is rejected
        // along with invalid characters and relative paths.
        if (folder.Contains('"') || folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(folder))
        {
            throw RpcException.InvalidParams("Choose a full folder path.");
        }
        return Path.GetFullPath(folder);
    }

    private JobHandle StartBackup(string? requested)
    {
        Platform.RequireElevation("Backing up drivers");
        if (string.IsNullOrWhiteSpace(requested))
        {
            // The default folder is the current profile's Documents, so that path is allowed only
            // when the elevated process runs as the same user.
            Platform.RequireSameUser("Backing up drivers to your Documents folder");
        }
        var folder = ValidateFolder(string.IsNullOrWhiteSpace(requested) ? DefaultBackupFolder() : requested);
        return _services.Jobs.Start(JobKind.Drivers, async ctx =>
        {
            var outcome = ctx.Outcome;
            ctx.Report(-1, "Exporting third-party drivers");
            var packages = new List<DriverJobPackage>();
            try
            {
                Directory.CreateDirectory(folder);
                // "*" is pnputil's own wildcard: it exports every third-party driver into the folder.
                var result = await Tools.RunAsync("pnputil.exe", $"/export-driver * \"{folder}\"",
                    TimeSpan.FromMinutes(15), ctx.CancellationToken).ConfigureAwait(false);
                // Each subfolder pnputil created is counted as one exported package. Folders
                // already in a chosen folder that existed before are counted too.
                var exported = Directory.Exists(folder)
                    ? Directory.EnumerateDirectories(folder).Select(Path.GetFileName).Where(n => n is not null).Cast<string>().ToList()
                    : new List<string>();
                foreach (var name in exported)
                {
                    packages.Add(new DriverJobPackage(name, PackageOutcome.Done, null));
                    outcome.Ok();
                }
                // Folders that were exported are still listed as done when pnputil fails, and the
                // failure is added as a separate "Backup" row.
                if (!result.Succeeded)
                {
                    var detail = result.TimedOut
                        ? "pnputil took too long and was stopped."
                        : $"pnputil reported an error (exit code {result.ExitCode}); the backup may be incomplete.";
                    outcome.Fail(folder, detail);
                    packages.Add(new DriverJobPackage("Backup", PackageOutcome.Failed, detail));
                }
                _services.Audit.Append("drivers.backup", folder, result.Succeeded ? AuditOutcome.Success : AuditOutcome.Failure, null,
                    $"{exported.Count} package folder(s); exit code {result.ExitCode}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                outcome.Fail(folder, ex.Message);
                packages.Add(new DriverJobPackage("Backup", PackageOutcome.Failed, ex.Message));
                _services.Audit.Append("drivers.backup", folder, AuditOutcome.Failure, null, ex.Message);
            }
            outcome.Data = new DriverJobData { Folder = folder, Packages = packages };
            return outcome;
        });
    }

    private JobHandle StartRestore(string? requested, bool noRestorePointOk)
    {
        Platform.RequireElevation("Restoring drivers");
        if (string.IsNullOrWhiteSpace(requested))
        {
            throw RpcException.InvalidParams("Choose the folder that holds the driver backup.");
        }
        var folder = ValidateFolder(requested);
        if (!Directory.Exists(folder))
        {
            throw RpcException.NotFound($"Folder {folder}");
        }
        var infs = Directory.EnumerateFiles(folder, "*.inf", SearchOption.AllDirectories).ToList();
        if (infs.Count == 0)
        {
            throw RpcException.InvalidParams("That folder has no driver (.inf) files.");
        }
        return _services.Jobs.Start(JobKind.Drivers, async ctx =>
        {
            var outcome = ctx.Outcome;
            ctx.Report(-1, "Adding drivers from the backup");
            var packages = new List<DriverJobPackage>();
            string rpNote = "";
            try
            {
                try
                {
                    rpNote = await EnsureRestorePointAsync("CydeLix: before restoring drivers", noRestorePointOk, ctx.CancellationToken).ConfigureAwait(false);
                }
                catch (RpcException ex)
                {
                    outcome.Fail(folder, ex.Message, "norestorepoint");
                    _services.Audit.Append("drivers.restoreBackup", folder, AuditOutcome.Skipped, null, ex.Message);
                    outcome.Data = new DriverJobData { Folder = folder, Packages = packages };
                    return outcome;
                }
                // While a device is on the ignore list, the drivers are only added to the store, so Windows
                // cannot install one on a device the User asked to leave alone.
                var stageOnly = _services.Ignore.Entries.Any(e =>
                    e.Kind == IgnoreKind.Item && e.Namespace == IgnoreNamespace.Device);
                // /subdirs makes the wildcard descend into the folders the backup exported into. Windows
                // matches the hardware IDs inside, so the right driver takes each device.
                var result = await Tools.RunAsync("pnputil.exe",
                    $"/add-driver \"{Path.Combine(folder, "*.inf")}\" /subdirs{(stageOnly ? "" : " /install")}",
                    TimeSpan.FromMinutes(20), ctx.CancellationToken).ConfigureAwait(false);
                if (stageOnly)
                {
                    rpNote += " A device is on your ignore list, so the drivers were only added to the driver store and not installed on any device.";
                }
                if (result.Succeeded)
                {
                    // One row per INF file. pnputil's single exit code decides the outcome for all
                    // of them, so they are all Done or all Failed together.
                    foreach (var inf in infs)
                    {
                        packages.Add(new DriverJobPackage(Path.GetFileName(inf), PackageOutcome.Done,
                            stageOnly ? "Added to the driver store only; a device on your ignore list was left alone."
                                : result.RebootRequired ? "Added. Restart to finish." : null));
                        outcome.Ok();
                    }
                }
                else
                {
                    var detail = result.TimedOut
                        ? "pnputil took too long and was stopped."
                        : $"pnputil reported an error (exit code {result.ExitCode}); some packages may have been added.";
                    outcome.Fail(folder, detail);
                    foreach (var inf in infs)
                    {
                        packages.Add(new DriverJobPackage(Path.GetFileName(inf), PackageOutcome.Failed, detail));
                    }
                }
                _services.Audit.Append("drivers.restoreBackup", folder, result.Succeeded ? AuditOutcome.Success : AuditOutcome.Failure, null,
                    $"{infs.Count} driver file(s); exit code {result.ExitCode}. {rpNote}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                outcome.Fail(folder, ex.Message);
                _services.Audit.Append("drivers.restoreBackup", folder, AuditOutcome.Failure, null, ex.Message);
            }
            outcome.Data = new DriverJobData { Folder = folder, Packages = packages };
            InvalidateAll();
            return outcome;
        });
    }

    /// <summary>
    /// drivers.fixFilter: removes a stale class filter. Registry only, no hardware, and the proven
    /// postcondition is the exact removed value set, which is stored so undo can put it back.
    /// </summary>
    private Task<SystemChangeResult> FixFilterAsync(FixFilterRequest req, CancellationToken ct)
    {
        Platform.RequireElevation("Removing a class filter");
        if (req is null || !ClassFilters.IsClassGuid(req.ClassGuid))
        {
            throw RpcException.InvalidParams("A device class is required.");
        }
        var filter = req.Filter?.Trim() ?? "";
        // Separators are rejected so that the name stays a single value-list entry and a single
        // service name.
        if (filter.Length == 0 || filter.Contains('\\') || filter.Contains('/'))
        {
            throw RpcException.InvalidParams("A filter name is required.");
        }

        return Task.Run<SystemChangeResult>(async () =>
        {
            // Only a filter whose service is missing may be removed, so a name that matches a real
            // driver is refused rather than removed.
            if (ClassFilters.ServiceExists(filter))
            {
                return new SystemChangeResult { Ok = false, Message = $"A service named {filter} exists, so the filter is not stale and was left alone." };
            }

            (bool existed, string[]? before) removed;
            try
            {
                removed = ClassFilters.Remove(req.ClassGuid, req.Kind, filter);
            }
            catch (UnauthorizedAccessException)
            {
                throw RpcException.NeedsElevation("Removing a class filter");
            }
            catch (Exception ex) when (ex is KeyNotFoundException or System.Security.SecurityException or System.IO.IOException)
            {
                _services.Audit.Append("drivers.fixFilter", $"{req.ClassGuid} {filter}", AuditOutcome.Failure, null, ex.Message);
                return new SystemChangeResult { Ok = false, Message = $"Could not change the filter list: {ex.Message}" };
            }
            // Nothing was there to remove. This is reported as success with no audit row and no
            // undo.
            if (!removed.existed)
            {
                return new SystemChangeResult { Ok = true, Message = $"{filter} is no longer listed as a {req.Kind.ToString().ToLowerInvariant()} filter." };
            }

            _services.Audit.Append("drivers.fixFilter", $"{req.ClassGuid} {filter}", AuditOutcome.Success, null,
                $"Removed {filter} from {req.Kind}Filters. Previous value: {string.Join(", ", removed.before ?? Array.Empty<string>())}");
            // Target is "classGuid|Kind", which is split on '|' when undone. PreviousValue holds
            // the whole earlier list as JSON, and Extra holds the filter name.
            var undoId = await RecordAsync($"Removed class filter {filter}", new UndoStep(
                "drivers", "filter.restore", $"{req.ClassGuid}|{req.Kind}",
                RpcJson.Serialize(removed.before ?? Array.Empty<string>()), filter), CancellationToken.None).ConfigureAwait(false);
            InvalidateAll();
            return new SystemChangeResult
            {
                Ok = true,
                UndoId = undoId,
                RebootRequired = true,
                Message = $"Removed the stale filter {filter}. Restart Windows for the change to take effect."
            };
        }, ct);
    }

    /// <summary>
    /// drivers.resetVerifier: clears every driver Driver Verifier is set to check (verifier /reset). Needs a
    /// restart.
    /// </summary>
    private async Task<SystemChangeResult> ResetVerifierAsync(CancellationToken ct)
    {
        Platform.RequireElevation("Resetting Driver Verifier");
        // When the verifier is already off, nothing is run, audited or invalidated.
        if (!SecurityReader.Read().Verifier.Enabled)
        {
            return new SystemChangeResult { Ok = true, Message = "Driver Verifier is not turned on, so there is nothing to reset." };
        }

        // Read the settings first so the audit says what was being verified.
        var before = SecurityReader.Read().Verifier;
        var result = await Tools.RunAsync("verifier.exe", "/reset", TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
        // Exit code 2 also counts as success. A timeout is always a failure, whatever exit code
        // comes with it.
        var ok = !result.TimedOut && result.ExitCode is 0 or 2; // 2 is "no settings", which is also clear
        _services.Audit.Append("drivers.resetVerifier", "Driver Verifier", ok ? AuditOutcome.Success : AuditOutcome.Failure, null,
            $"verifier /reset exit code {result.ExitCode}; was verifying {string.Join(", ", before.Drivers.DefaultIfEmpty("nothing"))}");
        InvalidateAll();
        return new SystemChangeResult
        {
            Ok = ok,
            RebootRequired = ok ? true : null,
            Message = ok
                ? "Driver Verifier settings were cleared. Restart Windows for the change to take effect. To turn it on again, use the Driver Verifier dialog."
                : $"Driver Verifier could not be reset (exit code {result.ExitCode})."
        };
    }

    /// <summary>Driver Verifier's exits that count as handled: 0, and 2 when there were no settings.</summary>
    private static bool VerifierExitOk(ProcessOutcome r) => !r.TimedOut && r.ExitCode is 0 or 2;

    /// <summary>
    /// drivers.enableVerifier: takes a restore point first, runs verifier /standard /driver with the chosen
    /// names, and only reports success when the readback says it is on.
    /// </summary>
    private async Task<SystemChangeResult> EnableVerifierAsync(EnableVerifierRequest req, CancellationToken ct)
    {
        Platform.RequireElevation("Turning on Driver Verifier");
        // /driver takes a space-joined list, so blank and repeated names are dropped.
        var drivers = (req?.Drivers ?? Array.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (drivers.Count == 0)
        {
            throw RpcException.InvalidParams("Choose at least one driver.");
        }
        // Every named driver is checked against the installed kernel drivers before the verifier is touched.
        var kernel = await Task.Run(() => KernelScanner.Scan(true, ct), ct).ConfigureAwait(false);
        var installed = new Dictionary<string, KernelDriverInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in kernel.Where(k => k.FileExists && !string.IsNullOrEmpty(k.ImagePath)))
        {
            // Drivers are keyed by image file name. When two drivers share a file name, the first
            // one found is kept.
            installed.TryAdd(Path.GetFileName(k.ImagePath), k);
        }
        var invalid = VerifierRules.Validate(drivers, req?.Acknowledge == true, installed);
        if (invalid is not null)
        {
            throw RpcException.InvalidParams(invalid);
        }
        // Turning it on while it is already on would not change anything and would only add another row to
        // the undo vault, so say so instead.
        if (SecurityReader.Read().Verifier.Enabled)
        {
            throw RpcException.InvalidParams("Driver Verifier is already on. Reset it first, then choose the drivers again.");
        }
        // Take the restore point first.
        var undoId = await EnsureRestorePointAsync(
            $"CydeLix: before turning on Driver Verifier for {string.Join(", ", drivers)}",
            req?.AcknowledgeNoRestorePoint == true, ct).ConfigureAwait(false);
        var result = await Tools.RunAsync("verifier.exe", $"/standard /driver {string.Join(' ', drivers)}",
            TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
        // A good exit code is not enough. The readback must also show the verifier is on before it
        // counts as success.
        var ok = VerifierExitOk(result) && SecurityReader.Read().Verifier.Enabled;
        _services.Audit.Append("drivers.enableVerifier", string.Join(", ", drivers), ok ? AuditOutcome.Success : AuditOutcome.Failure, null,
            $"verifier /standard exit code {result.ExitCode}; inbox drivers: {string.Join(", ", drivers.Where(n => VerifierRules.IsMicrosoftDriver(installed[n])).DefaultIfEmpty("none"))}. {undoId}");
        // Invalidated whether the enable worked or not, since the verifier state may have changed
        // either way.
        InvalidateAll();
        if (!ok)
        {
            return new SystemChangeResult
            {
                Ok = false,
                Message = result.TimedOut ? "Driver Verifier took too long to answer, so nothing was changed."
                    : $"Driver Verifier could not be turned on (exit code {result.ExitCode}). Nothing was changed."
            };
        }
        // The vault row is written only after a confirmed enable, and its undo is verifier /reset.
        var vUndoId = await RecordAsync($"Turned on Driver Verifier for {string.Join(", ", drivers)}", new UndoStep(
            "drivers", "verifier.reset", "Driver Verifier", null, string.Join(", ", drivers)),
            CancellationToken.None).ConfigureAwait(false);
        return new SystemChangeResult
        {
            Ok = true,
            RebootRequired = true,
            UndoId = vUndoId,
            Message = $"Driver Verifier will check {string.Join(", ", drivers)} after the next restart. If Windows then fails to start, use Safe mode and run verifier /reset, or choose Reset Driver Verifier here once Windows is back. {undoId}"
        };
    }

    /// <summary>
    /// drivers.exportInventory: one file with the device list, the driver store and the kernel drivers. The
    /// destination is the operator's choice (app.exportFile), so nothing is written until they pick one,
    /// and cancelling writes nothing.
    /// </summary>
    private async Task<ExportFileResult> ExportInventoryAsync(InventoryExportRequest req, CancellationToken ct)
    {
        var format = (req?.Format ?? "").Trim().ToLowerInvariant();
        if (format is not ("csv" or "json"))
        {
            throw RpcException.InvalidParams("The inventory can be exported as csv or json.");
        }
        if (!_services.Router.Has("app.exportFile"))
        {
            throw RpcException.Unsupported("Saving files is not available in this build.");
        }
        // Drop what the User ignored, the same lists drivers.store and the health score leave out
        // (docs/design/03 §9.2): one truth, one number across the page, the dashboard and the export.
        var devices = VisibleDevices(await DevicesAsync(true, ct).ConfigureAwait(false)).OrderBy(d => d.ClassName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var rawStore = await StoreAsync(ct).ConfigureAwait(false);
        var store = VisibleStore(rawStore);
        var kernel = await _kernel.GetAsync(() => KernelScanner.Scan(true, default)).WaitAsync(ct).ConfigureAwait(false);
        // The devices are sorted by class and then by name. The store and kernel lists go in as
        // they were read.
        var content = format == "csv"
            ? InventoryExport.Csv(devices, store.Packages, kernel)
            : InventoryExport.Json(DateTime.UtcNow, Platform.Version, devices, store.Packages, kernel);
        var fileName = $"CydeLix driver inventory {DateTime.Now:yyyy-MM-dd HHmm}.{format}";
        // A null answer from app.exportFile is treated as a cancel, so nothing is audited.
        var saved = await _services.Router.InvokeAsync<ExportFileResult>("app.exportFile",
            new ExportFileRequest(fileName, content, format == "csv" ? "text/csv" : "application/json"), ct).ConfigureAwait(false)
            ?? new ExportFileResult(null, Cancelled: true);
        if (!saved.Cancelled)
        {
            _services.Audit.Append("drivers.exportInventory", saved.Path, AuditOutcome.Success, null,
                $"{format}: {devices.Count} devices, {store.Packages.Count} packages, {kernel.Count} kernel drivers");
        }
        return saved;
    }

    private async Task<UndoHandlerResult> UndoAsync(UndoEntry entry, IReadOnlyList<UndoStep> steps, string? batchId, CancellationToken ct)
    {
        // Reversing a driver change is itself a driver change: check elevation first rather than failing
        // step by step below.
        Platform.RequireElevation("Undoing a driver change");
        int attempted = 0, done = 0;
        string? lastError = null;
        foreach (var s in steps)
        {
            ct.ThrowIfCancellationRequested();
            attempted++;
            try
            {
                switch (s.Action)
                {
                    case "device.state":
                    {
                        // A device the User has since ignored is not changed by undo either
                        // (docs/design/03 §9.2).
                        if (_services.Ignore.IsProtectedItem("device", s.Target))
                        {
                            throw new InvalidOperationException(IgnoreRefusal);
                        }
                        using var dev = OpenDevice.Open(s.Target) ?? throw new InvalidOperationException("The device is no longer in Windows.");
                        // Previous value is the state to put the device back into.
                        var change = dev.ChangeState(string.Equals(s.PreviousValue, "enable", StringComparison.OrdinalIgnoreCase)
                            ? Native.DICS_ENABLE
                            : Native.DICS_DISABLE);
                        if (!change.ok)
                        {
                            throw new System.ComponentModel.Win32Exception(change.code);
                        }
                        break;
                    }
                    case "reinstall":
                    {
                        // The vault keeps the copy the removal exported (UndoStep.Target is the saved INF), so
                        // undo puts the package back.
                        if (!File.Exists(s.Target))
                        {
                            throw new FileNotFoundException("The saved copy of the driver is gone.");
                        }
                        var r = await Tools.RunAsync("pnputil.exe", $"/add-driver \"{s.Target}\" /install", TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
                        if (!r.Succeeded)
                        {
                            throw new InvalidOperationException($"pnputil exit code {r.ExitCode}.");
                        }
                        break;
                    }
                    case "filter.restore":
                    {
                        // Put the exact removed values back, under the same name.
                        var parts = s.Target.Split('|');
                        // A malformed Target fails only this step. The loop goes on with the
                        // remaining steps.
                        if (parts.Length != 2 || !ClassFilters.IsClassGuid(parts[0]) || !Enum.TryParse<FilterKind>(parts[1], out var kind))
                        {
                            throw new InvalidOperationException("The saved filter entry is not valid.");
                        }
                        if (string.IsNullOrWhiteSpace(s.Extra))
                        {
                            throw new InvalidOperationException("The saved filter entry is not valid.");
                        }
                        // Only put the value back if the service the filter points at exists, so a filter
                        // value can never be pointed back at something missing.
                        if (!ClassFilters.ServiceExists(s.Extra))
                        {
                            throw new InvalidOperationException($"The service {s.Extra} is still missing, so the filter was not added back.");
                        }
                        // A null PreviousValue passes null on to Restore, just as an empty saved
                        // list would not.
                        var saved = s.PreviousValue is null ? null : RpcJson.Deserialize<string[]>(s.PreviousValue);
                        ClassFilters.Restore(parts[0], kind, saved, s.Extra);
                        break;
                    }
                    case "verifier.reset":
                    {
                        // Undo of turning the verifier on: verifier /reset.
                        var r = await Tools.RunAsync("verifier.exe", "/reset", TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
                        // The same exit rule as drivers.resetVerifier: 0, or 2 when there were no
                        // settings.
                        if (!VerifierExitOk(r)) // 2 is "no settings", which is also clear
                        {
                            throw new InvalidOperationException($"verifier exit code {r.ExitCode}.");
                        }
                        break;
                    }
                    case "verifier.restore":
                        // Turning the verifier back on is refused rather than attempted.
                        throw new InvalidOperationException(VerifierRestoreRefusal);
                    default:
                        // Steps of an unknown action are neither attempted nor done, so they do
                        // not count against the batch result.
                        attempted--;
                        continue;
                }
                done++;
                _services.Audit.Append("drivers.undo", s.Extra ?? s.Target, AuditOutcome.Success, null, s.Action);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the last failure is kept for the result. Every failure still gets its own
                // audit row.
                lastError = $"{s.Extra ?? s.Target}: {ex.Message}";
                _services.Audit.Append("drivers.undo", s.Extra ?? s.Target, AuditOutcome.Failure, null, ex.Message);
            }
        }
        // Runs after every batch, even when each step failed, because a partial undo may still
        // have changed the system.
        InvalidateAll();
        return new UndoHandlerResult(attempted, done, lastError);
    }

    /// <summary>
    /// Copy the package the device is using out of the driver store before rolling back, so the newer
    /// package is one of the undoable rows. Returns null when there is nothing to copy or the copy does not
    /// work; rollback still goes ahead without the safety net.
    /// </summary>
    private async Task<UndoStep?> ExportCurrentPackageAsync(DeviceInfo info, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(info.InfName) || !DriverRules.IsPublishedName(info.InfName))
        {
            return null;
        }
        try
        {
            // A new folder for each rollback, so exports of the same package never overwrite each
            // other.
            var dir = Path.Combine(_services.Paths.Root, "drivers", "exported", "rollback-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var export = await Tools.RunAsync("pnputil.exe", $"/export-driver {info.InfName} \"{dir}\"", TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
            var inf = export.Succeeded ? Directory.EnumerateFiles(dir, "*.inf", SearchOption.AllDirectories).FirstOrDefault() : null;
            return inf is null ? null : new UndoStep("drivers", "reinstall", inf, info.InfName, info.Name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Core.Logging.Log.Warn($"Driver copy before roll back failed: {ex.Message}");
            return null;
        }
    }

    private Task<string?> RecordAsync(string description, UndoStep step, CancellationToken ct) =>
        RecordAsync(description, new[] { step }, null, ct);

    private async Task<string?> RecordAsync(string description, IReadOnlyList<UndoStep> steps, long? bytes, CancellationToken ct)
    {
        // Without an undo service, every change goes ahead with a null undo id, and callers report
        // it as not undoable.
        if (_services.Undo is not { } undo)
        {
            return null;
        }
        try
        {
            // A failure to record is logged and returned as null, so the change that already
            // happened is still reported.
            var entry = await undo.RecordAsync(UndoKind.Drivers, description, steps, null, bytes, ct).ConfigureAwait(false);
            return entry.Id;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Core.Logging.Log.Warn($"Undo entry could not be recorded: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Changes that take a restore point need one, or an acknowledgement that there is none; the returned
    /// note says which.
    /// </summary>
    private Task<string> EnsureRestorePointAsync(string description, bool acknowledgedNone, CancellationToken ct) =>
        RestorePointGate.RequireAsync(_services.RestorePoints, description, acknowledgedNone, ct);

    private void MarkFailed(DriverPackage p, string message, ref JobOutcome outcome, List<DriverJobPackage> results)
    {
        outcome.Fail(p.PublishedName, message);
        results.Add(new DriverJobPackage(p.PublishedName, PackageOutcome.Failed, message));
        _services.Audit.Append("drivers.deletePackage", p.PublishedName, AuditOutcome.Failure, null, message);
    }
}
