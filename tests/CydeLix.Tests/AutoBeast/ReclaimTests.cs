/*
 * Runs the whole pipeline over RPC: seed files, scan, plan, execute as a job, then undo through
 * the safety routes. The first test checks which findings a balanced plan keeps and why the rest
 * are skipped. The second adds a cleaner-backed vector and checks that undoing its run, then an
 * unrelated entry, both finish with the files restored.
 */
using CydeLix.Core.Jobs;
using CydeLix.Core.Safety;
using CydeLix.Engines.AutoBeast;
using CydeLix.Engines.Cleaner;
using CydeLix.Stubs.Cleaner;
using CydeLix.Tests.Cleaner;
using static CydeLix.Tests.AutoBeast.AutoBeastTestKit;

namespace CydeLix.Tests.AutoBeast;

public class ReclaimTests
{
    /// <summary>
    /// Six vectors chosen so that each ends differently at balanced: two are executed, and the
    /// others are skipped for tier, lock, ignore-list protection and elevation.
    /// </summary>
    private static readonly string[] Picked =
    [
        "gaming.riot.logs-dumps", "windows.rdp.bitmapcache", "dumps.livekernelreports",
        "rust.cargo-rustup-caches", "gaming.minecraft.leftovers", "temp.serviceprofiles",
    ];

    [Fact]
    public async Task A_scan_is_planned_executed_into_the_vault_and_undone()
    {
        var rig = await StartAsync();
        var riot = Write(Path.Combine(rig.Local, "Riot Games", "Riot Client", "Logs"), "client.log", 4000);
        var rdp = Write(Path.Combine(rig.Local, "Microsoft", "Terminal Server Client", "Cache"), "Cache0001.bin", 3000);
        Write(Path.Combine(rig.Local, "Microsoft", "Windows", "TaskManager", "LiveKernelDumps"), "a.dmp", 2000);
        Write(Path.Combine(rig.Probe.Vars["USERPROFILE"], ".cargo", "registry", "src", "index-1"), "x.rs", 1000);
        Write(Path.Combine(rig.Roaming, ".minecraft", "webcache2"), "c.bin", 500);
        Write(Path.Combine(rig.Probe.Vars["WINDIR"], "ServiceProfiles", "LocalService", "AppData", "Local", "Temp"), "t.tmp", 700);
        // Locking happens through the settings route before the scan.
        await rig.Router.InvokeAsync<AutoBeastSettings>("autobeast.settings.set", new { lockedVectorIds = new[] { "rust.cargo-rustup-caches" } });
        // Protecting the vector id on the autobeast ignore namespace keeps it out of the plan.
        await rig.Router.InvokeAsync<object>("ignore.add", new { kind = "item", @namespace = "autobeast", value = "gaming.minecraft.leftovers", mode = "protect" });

        var map = await ScanAsync(rig, new { vectorIds = Picked });
        Assert.Equal(4000, map.Findings.Single(f => f.VectorId == "gaming.riot.logs-dumps").Bytes);
        // The service-profile temp under WINDIR is found but flagged as needing elevation in this
        // rig.
        Assert.Equal(FindingStatus.NeedsElevation, map.Findings.Single(f => f.VectorId == "temp.serviceprofiles").Status);

        var plan = (await rig.Router.InvokeAsync<ExecutionPlan>("autobeast.plan", new { scanId = map.ScanId, aggressiveness = "balanced" }))!;
        // Only the Riot logs and RDP cache survive planning.
        Assert.Equal(["gaming.riot.logs-dumps", "windows.rdp.bitmapcache"], plan.Steps.Select(s => s.VectorId));
        var skips = plan.Skipped.ToDictionary(s => s.VectorId, s => s.Reason);
        Assert.StartsWith("Runs only at aggressive", skips["dumps.livekernelreports"]);
        Assert.StartsWith("Locked", skips["rust.cargo-rustup-caches"]);
        Assert.Contains("ignore list", skips["gaming.minecraft.leftovers"]);
        Assert.Contains("administrator", skips["temp.serviceprofiles"]);
        // 4,000 + 3,000 = 7,000 bytes.
        Assert.Equal(7000, plan.Impact.Bytes);

        var handle = await rig.Router.InvokeAsync<JobHandle>("autobeast.execute", new { planId = plan.PlanId });
        var result = await rig.Services.Jobs.WaitAsync(handle!.JobId);
        // Two steps succeed, none fail, and all 7,000 planned bytes are reclaimed.
        Assert.Equal((2, 0, 7000L), (result.Succeeded, result.Failed, result.BytesReclaimed));
        Assert.False(File.Exists(riot) || File.Exists(rdp));
        var entry = Assert.Single((await rig.Services.Undo!.ListAsync())!);
        // The run records exactly one undo entry, and the job result carries its id.
        Assert.Equal((UndoKind.AutoBeast, entry.Id), (entry.Kind, result.UndoId));

        var undo = await rig.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id = entry.Id });
        await rig.Services.Jobs.WaitAsync(undo!.JobId);
        // The undo puts both files back at their original paths.
        Assert.True(File.Exists(riot) && File.Exists(rdp));
    }

    [Fact]
    public async Task A_run_with_a_cleaner_step_is_undone_and_a_later_undo_still_completes()
    {
        var rig = await StartAsync();
        // The cleaner's rule templates are Windows paths, so its %LOCALAPPDATA% is a bare folder name.
        var local = "autobeast-local-" + Guid.NewGuid().ToString("N");
        var env = CleanerTestKit.Environment(local, new MemoryRecycleBin(), new MemoryRegistry());
        ((MapEnvironmentResolver)env.Env).Map("LOCALAPPDATA", local);
        new CleanerModule(rig.Services, env).Register(rig.Router);
        var logs = new[] { "a.log", "b.log", "c.log" }.Select(n => Write(Path.Combine(local, "App", "logs"), n, 1000)).ToArray();
        // Backdated 60 days; the probe's clock also runs 90 days ahead.
        foreach (var log in logs) File.SetLastWriteTimeUtc(log, DateTime.UtcNow.AddDays(-60));

        var map = await ScanAsync(rig, new { vectorIds = new[] { "logs.generic-app-logs" } });
        var plan = (await rig.Router.InvokeAsync<ExecutionPlan>("autobeast.plan", new { scanId = map.ScanId, aggressiveness = "balanced" }))!;
        var run = await rig.Router.InvokeAsync<JobHandle>("autobeast.execute", new { planId = plan.PlanId });
        var result = await rig.Services.Jobs.WaitAsync(run!.JobId);
        Assert.All(logs, f => Assert.False(File.Exists(f)));

        // The run's undo applies the cleaner's own entry from inside its handler.
        var other = await rig.Services.Undo!.RecordAsync(UndoKind.AutoBeast, "an unrelated change", []);
        foreach (var id in new[] { result.UndoId, other.Id })
        {
            var undo = await rig.Router.InvokeAsync<JobHandle>("safety.undo.apply", new { id });
            // The ten-second limit makes a hung undo fail the test instead of blocking it.
            await rig.Services.Jobs.WaitAsync(undo!.JobId).WaitAsync(TimeSpan.FromSeconds(10));
        }
        Assert.All(logs, f => Assert.True(File.Exists(f)));
        Directory.Delete(local, recursive: true);
    }
}
