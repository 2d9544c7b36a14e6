/*
 * Drives the debloat and startup RPC methods against fakes. Start builds test services, writes a
 * Store package folder with a manifest, scripts powershell.exe and schtasks.exe answers on a
 * FakeProcessRunner, seeds the staging key on a FakeRegistry and registers both modules. Tests
 * call methods through the router, await the returned jobs and check the runner's recorded command
 * lines, the audit log and the undo journal. Changes from debloat.apply and startup.setEnabled are
 * reverted by passing their UndoId to safety.undo.apply, which ties the two modules together.
 */
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Ignore;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Safety;
using CydeLix.Engines.Startup;
using CydeLix.Engines.Startup.Abstractions;
using CydeLix.Engines.Startup.Debloat;
using CydeLix.Stubs.Startup;

namespace CydeLix.Tests.Startup;

/// <summary>
/// The module wired as Program.Main wires it (Safety first, for the undo journal), with the Windows
/// tools, the Store's staging keys and the Run keys behind its runner and registry seams.
/// </summary>
public class StartupModuleTests
{
    /// <summary>
    /// Full name of the one removable package the fakes report; it names the install folder, the
    /// staging subkey and the package passed to Remove-AppxPackage.
    /// </summary>
    private const string NewsFullName = "Microsoft.BingNews_4.55.0.0_x64__8wekyb3d8bbwe";

    private static (AppServices Services, FakeProcessRunner Runner, string Manifest) Start(FakeRegistry? registry = null)
    {
        var services = AppServices.CreateForTests();
        // The install folder's only file is the 10-byte manifest written below, which matches the
        // SizeBytes of 10 expected for appx.news.
        var install = Directory.CreateDirectory(Path.Combine(services.Paths.Root, "WindowsApps", NewsFullName)).FullName;
        var manifest = Path.Combine(install, "AppxManifest.xml");
        File.WriteAllText(manifest, "<Package/>");
        var runner = new FakeProcessRunner();
        // Inventory JSON: the removable package with its install location serialized so
        // backslashes are escaped, and a framework package, which matching skips.
        var json = $$"""
            [{"Name":"Microsoft.BingNews","PackageFullName":"{{NewsFullName}}","InstallLocation":{{System.Text.Json.JsonSerializer.Serialize(install)}},"NonRemovable":false,"IsFramework":false},
             {"Name":"Microsoft.VCLibs.140.00","PackageFullName":"Microsoft.VCLibs.140.00_14.0.0.0_x64__8wekyb3d8bbwe","IsFramework":true}]
            """;
        // Any powershell call that is not the inventory query succeeds with empty output, so
        // removal and re-registration report success.
        runner.Tools["powershell.exe"] = args => new ProcessResult(0, args.Contains("Get-AppxPackage") ? json : "", "", false);
        // Only the Appraiser task exists here, and it is already off.
        runner.Tools["schtasks.exe"] = args => args.Contains("Compatibility Appraiser")
            ? new ProcessResult(0, "<Task><Settings><Enabled>false</Enabled></Settings></Task>", "", false)
            : new ProcessResult(1, "", "ERROR: The system cannot find the file specified.", false);
        // A registry passed in by the caller keeps its own Run values and only gains the staging
        // subkey.
        registry ??= new FakeRegistry();
        registry.SubKeys[@"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications"] = [NewsFullName];
        new SafetyModule(services).Register(services.Router);
        new StartupModule(services, runner, registry).Register(services.Router);
        return (services, runner, manifest);
    }

    [Fact]
    public async Task The_debloat_catalogue_shows_what_is_installed_applied_and_reversible_and_answers_without_the_sources_it_cannot_reach()
    {
        var (services, _, _) = Start();

        var catalog = await services.Router.InvokeAsync<DebloatCatalog>("debloat.catalog");

        var items = catalog!.Categories.SelectMany(c => c.Items).ToDictionary(i => i.Id);
        var news = items["appx.news"];
        // News is installed and not yet removed, can be put back, needs no elevation and is 10
        // bytes; tips has no package in the inventory.
        Assert.Equal((true, false, true, false, 10L), (news.Installed, news.Applied, news.Reversible, news.RequiresElevation, news.SizeBytes));
        Assert.False(items["appx.tips"].Installed);
        // The Appraiser task exists and its XML says disabled, so that item reads as already
        // applied.
        Assert.Equal((true, true), (items["privacy.appraiser"].Installed, items["privacy.appraiser"].Applied));
        Assert.False(items["privacy.programData"].Installed);
        // No WMI here: the services read as absent rather than failing the catalogue.
        Assert.False(items["privacy.diagTrack"].Installed);
        // Every item carries the id of the category that lists it.
        Assert.All(catalog.Categories, c => Assert.All(c.Items, i => Assert.Equal(c.Id, i.CategoryId)));
        Assert.Contains(catalog.Categories, c => c.Id == "privacy");
    }

    [Fact]
    public async Task Removing_a_store_app_is_journaled_and_undo_registers_it_again()
    {
        var (services, runner, manifest) = Start();

        // withRestorePoint is false, so the job asks for no restore point.
        var handle = await services.Router.InvokeAsync<JobHandle>("debloat.apply", new { ids = new[] { "appx.news" }, withRestorePoint = false });
        var result = await services.Jobs.WaitAsync(handle!.JobId);

        Assert.Equal((1, 0, JobKind.Debloat), (result.Succeeded, result.Failed, result.Kind));
        // Removal passes the full package name in single quotes, while the audit entry uses the
        // item's display name News.
        Assert.Contains(runner.Calls, c => c.Contains($"Remove-AppxPackage -Package '{NewsFullName}'"));
        Assert.Contains(services.Audit.All(), e => e.Action == "debloat.apply" && e.Target == "News" && e.Outcome == AuditOutcome.Success);

        // Undo re-registers the package from the manifest path in its install folder.
        var undo = await services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = result.UndoId });
        Assert.Equal(1, (await services.Jobs.WaitAsync(undo!.JobId)).Succeeded);
        Assert.Contains(runner.Calls, c => c.Contains($"Add-AppxPackage -DisableDevelopmentMode -Register '{manifest}'"));
    }

    [Fact]
    public async Task A_failed_removal_is_reported_with_the_tools_error_and_nothing_is_journaled()
    {
        var (services, runner, _) = Start();
        // Keeps the inventory answer and fails only the removal, with exit code 1 and the error
        // text on standard error.
        var list = runner.Tools["powershell.exe"];
        runner.Tools["powershell.exe"] = args => args.Contains("Remove-AppxPackage")
            ? new ProcessResult(1, "", "Removal failed: the package is in use.", false)
            : list(args);

        var handle = await services.Router.InvokeAsync<JobHandle>("debloat.apply", new { ids = new[] { "appx.news" }, withRestorePoint = false });
        var result = await services.Jobs.WaitAsync(handle!.JobId);

        // A failed item produces no UndoId and leaves the journal empty, and the job's single
        // error carries the tool's stderr text.
        Assert.Equal((0, 1, null), (result.Succeeded, result.Failed, result.UndoId));
        Assert.Contains("the package is in use", Assert.Single(result.Errors).Message);
        Assert.Empty((await services.Undo!.ListAsync()));
    }

    [Fact]
    public async Task Debloat_apply_refuses_an_empty_selection_an_unknown_id_and_items_on_the_ignore_list()
    {
        var (services, _, _) = Start();
        ((IgnoreList)services.Ignore).Add(new IgnoreAddRequest { Kind = IgnoreKind.Item, Namespace = IgnoreNamespace.Debloat, Value = "appx.news" });

        // Three refused selections: nothing chosen, a known id mixed with an unknown one, and an
        // id on the debloat ignore list; the whole mixed selection is refused, not just its
        // unknown id.
        foreach (var ids in new[] { Array.Empty<string>(), ["appx.tips", "appx.nothing"], ["appx.news"] })
        {
            var refused = await Assert.ThrowsAsync<RpcException>(() =>
                services.Router.InvokeAsync<JobHandle>("debloat.apply", new { ids, withRestorePoint = false }));
            Assert.Equal(RpcErrorCodes.InvalidParams, refused.Code);
        }
        // Each refusal happens before any job is created.
        Assert.Empty(services.Jobs.List());
    }

    [Fact]
    public async Task A_startup_entry_is_listed_switched_off_and_back_on_through_undo()
    {
        var registry = new FakeRegistry();
        // A 64-bit current-user Run value, whose id becomes run|user|64|Steam.
        registry.Values[@"CurrentUser\Software\Microsoft\Windows\CurrentVersion\Run"] = new() { ["Steam"] = "\"C:\\Steam\\steam.exe\" -silent" };
        var (services, _, _) = Start(registry);
        // Re-reads the list after each change and requires exactly one item with that id.
        async Task<StartupItem> Steam() =>
            Assert.Single(await services.Router.InvokeAsync<IReadOnlyList<StartupItem>>("startup.list") ?? [], i => i.Id == "run|user|64|Steam");

        Assert.True((await Steam()).Enabled);
        // Switching off returns a ChangeResult whose UndoId the undo below applies.
        var change = await services.Router.InvokeAsync<ChangeResult>("startup.setEnabled", new { id = "run|user|64|Steam", enabled = false });
        Assert.False((await Steam()).Enabled);

        var undo = await services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = change!.UndoId });
        Assert.Equal(1, (await services.Jobs.WaitAsync(undo!.JobId)).Succeeded);
        Assert.True((await Steam()).Enabled);
    }

    [Fact]
    public async Task A_startup_toggle_refuses_a_malformed_id_and_an_entry_on_the_ignore_list()
    {
        var (services, _, _) = Start();
        ((IgnoreList)services.Ignore).Add(new IgnoreAddRequest { Kind = IgnoreKind.Item, Namespace = IgnoreNamespace.Startup, Value = "run|user|64|Steam", Mode = IgnoreMode.Protect });

        // An id without kind, scope and view parts is malformed; the well-formed id is refused
        // only because the ignore list protects it, and that refusal is audited as Skipped under
        // the key name Steam.
        var malformed = await Assert.ThrowsAsync<RpcException>(() =>
            services.Router.InvokeAsync<ChangeResult>("startup.setEnabled", new { id = "Steam", enabled = false }));
        var ignored = await Assert.ThrowsAsync<RpcException>(() =>
            services.Router.InvokeAsync<ChangeResult>("startup.setEnabled", new { id = "run|user|64|Steam", enabled = false }));

        Assert.Equal((RpcErrorCodes.InvalidParams, RpcErrorCodes.InvalidParams), (malformed.Code, ignored.Code));
        Assert.Contains(services.Audit.All(), e => e.Action == "startup.setEnabled" && e.Target == "Steam" && e.Outcome == AuditOutcome.Skipped);
    }

    /// <summary>
    /// Policy refusals come back as Unsupported, while an unknown start type or a blank name comes
    /// back as InvalidParams.
    /// </summary>
    [Theory]
    [InlineData("RpcSs", "manual", false, RpcErrorCodes.Unsupported)]      // part of Windows
    [InlineData("wuauserv", "manual", true, RpcErrorCodes.Unsupported)]    // high risk: never disabled
    [InlineData("SomeVendorSvc", "disabled", false, RpcErrorCodes.Unsupported)] // unrated counts as high
    [InlineData("Spooler", "boot", false, RpcErrorCodes.InvalidParams)]
    [InlineData(" ", "manual", false, RpcErrorCodes.InvalidParams)]
    public async Task A_start_type_change_is_refused_before_anything_is_touched(string name, string startType, bool disable, int code)
    {
        var (services, runner, _) = Start();

        var refused = await Assert.ThrowsAsync<RpcException>(() =>
            services.Router.InvokeAsync<ChangeResult>("startup.setServiceStartType", new { name, startType, disable }));

        Assert.Equal(code, refused.Code);
        // No sc.exe call is recorded, so every check runs before the tool.
        Assert.DoesNotContain(runner.Calls, c => c.StartsWith("sc.exe"));
    }

    [Fact]
    public async Task Undoing_a_start_type_change_sets_the_old_type_back_with_sc()
    {
        var (services, runner, _) = Start();
        // sc.exe always succeeds here, and the journaled step holds AutomaticDelayed as the type
        // to restore.
        runner.Tools["sc.exe"] = _ => new ProcessResult(0, "[SC] ChangeServiceConfig SUCCESS", "", false);
        var entry = await services.Undo!.RecordAsync(UndoKind.Service, "Windows Search set to manual",
            [new UndoStep("startup", "service.startType", "WSearch", nameof(ServiceStartType.AutomaticDelayed))]);

        var undo = await services.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = entry.Id });

        Assert.Equal(1, (await services.Jobs.WaitAsync(undo!.JobId)).Succeeded);
        // AutomaticDelayed maps to sc's delayed-auto, with the service name quoted and the space
        // after start= that sc's syntax requires.
        Assert.Contains("sc.exe config \"WSearch\" start= delayed-auto", runner.Calls);
    }
}
