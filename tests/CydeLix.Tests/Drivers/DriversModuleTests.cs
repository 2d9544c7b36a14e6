/*
 * Runs the drivers module behind the router with the safety module registered first, so ignore
 * rules, audit and undo all come from the test services. Protect adds a protect-mode ignore entry
 * through the same ignore.add call the router serves. Each test then ends at a refusal raised by
 * the module's own checks, read as an RpcException or as a job error.
 */
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Ignore;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Drivers;
using CydeLix.Engines.Safety;

namespace CydeLix.Tests.Drivers;

/// <summary>
/// The drivers module through the router, as the App calls it. Every Windows call sits behind the
/// refusals tested here, so these paths are the ones that run on this machine.
/// </summary>
public class DriversModuleTests
{
    private static AppServices Start()
    {
        var services = AppServices.CreateForTests();
        new SafetyModule(services).Register(services.Router);
        new DriversModule(services).Register(services.Router);
        return services;
    }

    private static Task Protect(AppServices services, string ns, string value, string? label = null) =>
        services.Router.InvokeAsync<IgnoreEntry>("ignore.add", new { kind = "item", @namespace = ns, value, mode = "protect", label });

    [Fact]
    public async Task A_device_on_the_ignore_list_is_refused_and_audited_before_windows_is_asked()
    {
        var services = Start();
        await Protect(services, "device", @"USB\VID_1234&PID_0001\1", "Dock");

        // The instance ID differs from the protected value only in case, so the ignore match has
        // to ignore case.
        var refused = await Assert.ThrowsAsync<RpcException>(() => services.Router.InvokeAsync<SystemChangeResult>(
            "drivers.deviceAction", new { instanceId = @"usb\vid_1234&pid_0001\1", action = "disable", expectedName = "Dock" }));

        // The refusal message ends with the entry's label in parentheses. It is also written to
        // the audit log as Skipped, even though nothing was done.
        Assert.Equal((-32004, $"{DriversModule.IgnoreRefusal} (Dock)"), (refused.Code, refused.Message));
        var audit = Assert.Single(services.Audit.Query(action: "drivers.deviceAction").Entries);
        Assert.Equal(AuditOutcome.Skipped, audit.Outcome);
        // An instance ID of only whitespace is rejected as InvalidParams.
        var blank = await Assert.ThrowsAsync<RpcException>(() => services.Router.InvokeAsync<SystemChangeResult>(
            "drivers.deviceAction", new { instanceId = " ", action = "enable" }));
        Assert.Equal(RpcErrorCodes.InvalidParams, blank.Code);
    }

    [Fact]
    public async Task Deleting_only_protected_packages_is_refused_before_elevation()
    {
        var services = Start();
        await Protect(services, "driverPackage", "oem12.inf");

        // The names arrive padded, in mixed case, repeated and blank. Once trimmed and compared
        // without case, the only package left is oem12.inf, which is protected, so the whole
        // request is refused without a label.
        var refused = await Assert.ThrowsAsync<RpcException>(() => services.Router.InvokeAsync<JobHandle>(
            "drivers.deletePackages", new { publishedNames = new[] { " OEM12.INF", "oem12.inf", "" } }));

        Assert.Equal((-32004, DriversModule.IgnoreRefusal), (refused.Code, refused.Message));
    }

    [Fact]
    public async Task A_driver_undo_entry_is_routed_to_the_drivers_handler()
    {
        var services = Start();
        // The step names the drivers handler and a device.state action that re-enables the device,
        // which is how the undo reaches the drivers module.
        var entry = await services.Undo!.RecordAsync(UndoKind.Drivers, "Disabled device Dock",
            [new UndoStep("drivers", "device.state", @"USB\X\1", "enable", "Dock")]);

        var handle = await services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = entry.Id });
        var result = await services.Jobs.WaitAsync(handle!.JobId);

        // The handler's first act is the elevation check, which this unelevated run fails.
        var error = Assert.Single(result.Errors);
        // Job errors carry the code as text, so -32001 is compared as a string.
        Assert.Equal("-32001", error.Code);
        Assert.StartsWith("Undoing a driver change", error.Message);
    }
}
