/*
 * These tests drive the Insights RPC methods end to end, on a rig with every engine registered the
 * way the program registers them. They cover saving, listing and deleting profiles, running a
 * profile as a job, previewing it and dry-running it, scheduling it as a task, recording a
 * start-up session for trends and DNA, and building recommendations. Each test builds its own rig
 * with Start and disposes it through using, so scratch folders do not carry over between tests.
 * Results come straight from router.InvokeAsync, or for jobs from Jobs.WaitAsync on the returned
 * handle; work done in the background is polled with Eventually.
 */
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Insights;
using CydeLix.Engines.Insights.Dna;
using CydeLix.Engines.Insights.Reports;
using static CydeLix.Tests.Insights.InsightsTestKit;

namespace CydeLix.Tests.Insights;

public class InsightsModuleTests
{
    private static readonly object WeekendProfile = new
    {
        name = "Weekend",
        steps = new object[]
        {
            new { kind = "restorePoint", label = "Restore point" },
            new { kind = "clean", label = "Clean", @params = new { maxRisk = "safe", groups = new[] { "recycleBin" }, excludeGroups = new[] { "browsers" }, minConfidence = 70 } },
            new { kind = "autoBeast", label = "AutoBeast" },
            new { kind = "startup", label = "Startup" },
        },
    };

    [Fact]
    public async Task Custom_profiles_are_saved_listed_and_deleted_while_built_ins_stay()
    {
        using var rig = Start();
        var router = rig.Router;

        // Only a kind is given. The module derives the profile id from the name ("Quick tidy"
        // becomes "quick-tidy"), the step id from the kind and its one-based position ("clean-1"),
        // and the default label "Clean junk".
        var saved = await router.InvokeAsync<Profile>("profiles.save", new { name = "Quick tidy", steps = new[] { new { kind = "clean" } } });
        Assert.Equal(("quick-tidy", "clean-1", "Clean junk"), (saved!.Id, saved.Steps[0].Id, saved.Steps[0].Label));
        var listed = await router.InvokeAsync<List<Profile>>("profiles.list");
        // The built-in daily-clean heads the list, ahead of the custom profile saved above.
        Assert.Equal("daily-clean", listed![0].Id);
        Assert.Contains(listed, p => p.Id == "quick-tidy" && !p.BuiltIn);

        // A built-in profile can't be deleted: the call fails with InvalidParams rather than doing
        // nothing.
        var refused = await Assert.ThrowsAsync<RpcException>(() => router.InvokeAsync<object>("profiles.delete", new { id = "daily-clean" }));
        Assert.Equal(RpcErrorCodes.InvalidParams, refused.Code);
        await router.InvokeAsync<object>("profiles.delete", new { id = "quick-tidy" });
        // The ?? [] turns a null reply into an empty list, so the assertion still runs.
        Assert.DoesNotContain(await router.InvokeAsync<List<Profile>>("profiles.list") ?? [], p => p.Id == "quick-tidy");
    }

    [Fact]
    public async Task A_profile_runs_each_step_through_its_engine_as_one_job_and_gets_one_report()
    {
        using var rig = Start();
        var router = rig.Router;
        var profile = await router.InvokeAsync<Profile>("profiles.save", WeekendProfile);

        // profiles.run answers at once with a handle; WaitAsync returns the job's result when
        // every step has finished.
        var handle = await router.InvokeAsync<JobHandle>("profiles.run", new { id = profile!.Id });
        var result = await rig.Services.Jobs.WaitAsync(handle!.JobId);

        // This process is not elevated (a Windows notion), so the real Safety module refuses the
        // restore point; the cleaner and AutoBeast reclaim their junk, and the startup step finds
        // no entry to switch off.
        Assert.Equal((3, 1, 9096L), (result.Succeeded, result.Failed, result.BytesReclaimed));
        // Every junk file the rig wrote is gone, and the Recycle Bin keeps a single entry of 0
        // bytes.
        Assert.All(rig.Junk, f => Assert.False(File.Exists(f)));
        Assert.Equal(0, Assert.Single(rig.Bin.Query()).Bytes);

        // The engines' own jobs are part of the profile's report, not reports of their own.
        await Eventually(async () => (await router.InvokeAsync<List<ReportSummary>>("reports.list"))!.FirstOrDefault(r => r.Kind == "profile"));
        // Single proves the engines' own jobs added no reports besides the profile's.
        var summary = Assert.Single((await router.InvokeAsync<List<ReportSummary>>("reports.list"))!);
        var report = await router.InvokeAsync<Report>("reports.get", new { id = summary.Id });
        Assert.StartsWith("Profile · Weekend", report!.Title);
        // Each step becomes an action carrying its step's label and the bytes its engine
        // reclaimed.
        Assert.Contains(report.Actions, a => a.Label == "Clean" && a.Bytes == 5096);
        Assert.Contains(report.Actions, a => a.Label == "AutoBeast" && a.Bytes == 4000);
        // The refused restore point is the one error the report carries.
        Assert.Contains("Restore point", Assert.Single(report.Errors).Message);
        // A real run stamps LastRunUtc; the dry-run test checks that the stamp stays null.
        Assert.NotNull(rig.Module.Profiles.Get(profile.Id)!.LastRunUtc);

        // app.exportFile is the App's save dialog (008 AppRpc), which needs WPF: a stand-in answers.
        string? exported = null;
        // This handler records the content that reports.export passes to app.exportFile and
        // answers with a fixed path, so the HTML can be checked without a save dialog.
        router.Register<ExportFileRequest, ExportFileResult>("app.exportFile", (r, _) => { exported = r.Content; return Task.FromResult(new ExportFileResult("/tmp/r.html", false)); });
        await router.InvokeAsync<ExportFileResult>("reports.export", new { id = summary.Id, format = "html" });
        Assert.Contains("<h1>Profile", exported);
        Assert.Contains("Weekend", exported);
    }

    [Fact]
    public async Task A_dry_run_and_a_preview_show_what_the_steps_would_do_and_change_nothing()
    {
        using var rig = Start();
        var router = rig.Router;
        var profile = await router.InvokeAsync<Profile>("profiles.save", WeekendProfile);

        // The preview totals the same 9096 bytes the real run reclaims. It has one category per
        // step, named by step id in step order.
        var preview = await router.InvokeAsync<ImpactPreview>("profiles.preview", new { id = profile!.Id });
        Assert.Equal((9096L, 5L), (preview!.Bytes, preview.Count));
        Assert.Equal(["restorepoint-1", "clean-2", "autobeast-3", "startup-4"], preview.ByCategory.Select(c => c.CategoryId));

        // dryRun runs the same job but must leave files, reports and the run stamp untouched.
        var handle = await router.InvokeAsync<JobHandle>("profiles.run", new { id = profile.Id, dryRun = true });
        var result = await rig.Services.Jobs.WaitAsync(handle!.JobId);

        Assert.All(rig.Junk, f => Assert.True(File.Exists(f)));
        Assert.Equal(0, result.BytesReclaimed);
        // The dry run puts its preview into the job's Data under "preview".
        Assert.Equal(9096, RpcJson.ToElement(result.Data).GetProperty("preview").GetProperty("bytes").GetInt64());
        Assert.Empty(rig.Module.Reports.List());
        Assert.Null(rig.Module.Profiles.Get(profile.Id)!.LastRunUtc);
    }

    [Fact]
    public async Task Scheduling_registers_a_task_that_runs_the_profile_and_unscheduling_removes_it()
    {
        using var rig = Start();
        var router = rig.Router;

        // A time of "3:30" is accepted and written with a two-digit hour, T03:30:00.
        var scheduled = await router.InvokeAsync<Profile>("profiles.schedule", new { id = "daily-clean", schedule = new { frequency = "daily", time = "3:30" } });

        // The task key is the CydeLix folder plus the profile id. Its XML launches the program
        // with --run-profile and the id.
        var task = Assert.Single(rig.Tasks.Tasks);
        Assert.Equal(@"CydeLix\daily-clean", task.Key);
        Assert.Contains("<Arguments>--run-profile daily-clean</Arguments>", task.Value);
        Assert.Contains("T03:30:00</StartBoundary>", task.Value);
        Assert.True(scheduled!.Schedule!.NextRunUtc > DateTime.UtcNow);
        // The schedule's next run time appears in profiles.list as well as in the reply to
        // profiles.schedule.
        Assert.NotNull((await router.InvokeAsync<List<Profile>>("profiles.list"))!.Single(p => p.Id == "daily-clean").Schedule!.NextRunUtc);

        // Unscheduling deletes the task and clears the profile's Schedule.
        await router.InvokeAsync<Profile>("profiles.unschedule", new { id = "daily-clean" });
        Assert.Empty(rig.Tasks.Tasks);
        Assert.Null((await router.InvokeAsync<List<Profile>>("profiles.list"))!.Single(p => p.Id == "daily-clean").Schedule);
    }

    [Fact]
    public async Task Start_up_records_a_session_and_a_baseline_that_trends_and_dna_report()
    {
        using var rig = Start();
        var router = rig.Router;

        // StartAsync records the session and baseline in the background, so trends are polled
        // until they hold a point.
        await rig.Module.StartAsync(CancellationToken.None);
        var trends = await Eventually(async () => await router.InvokeAsync<Trends>("reports.trends") is { Points.Count: > 0 } t ? t : null);
        var dna = await router.InvokeAsync<SystemDna>("reports.dna");

        Assert.Equal(1, trends.Sessions);
        // The 40 GiB is the free space the rig's probe reports for drive C:.
        Assert.Equal(40 * GiB, Assert.Single(trends.Points).FreeBytesByDrive["C:"]);
        // Start-up writes an install id under Paths.Root. The DNA seed is derived from that id and
        // the machine name.
        var installId = File.ReadAllText(Path.Combine(rig.Services.Paths.Root, "install-id.txt"));
        Assert.Equal(DnaCalculator.Seed("TEST-PC", installId), dna!.Seed);
        Assert.Equal(8, dna.Traits.Count);
        Assert.Single(dna.History);
    }

    [Fact]
    public async Task Recommendations_come_from_the_engines_facts_and_a_dismissed_one_is_no_longer_listed()
    {
        using var rig = Start();
        var router = rig.Router;
        // The router's sink records every event, so events can be read back here.
        var sink = (RecordingEventSink)router.Sink;
        // Adds 2 GiB in 3 items to the Recycle Bin so the analysis has safe junk to report.
        rig.Bin.Put(@"C:\", 2 * GiB, 3);
        await router.InvokeAsync<AnalyzeHandle>("cleaner.analyze", new { categoryIds = new[] { "recyclebin" } });
        // Waits for cleaner.complete, because recommendations are built from the analysis the
        // cleaner has finished.
        await Eventually(() => Task.FromResult(sink.Events.Where(e => e.Item1 == "cleaner.complete").Select(e => e.Item2).FirstOrDefault()));

        // Refresh rebuilds the list from the engines' current facts and publishes
        // recommendations.updated.
        var refreshed = await router.InvokeAsync<List<Recommendation>>("recommendations.refresh");

        // The cleaner's analysis found 2 GiB of safe junk; the real thermal module finds no
        // temperature source on this machine.
        Assert.Equal("cleaner.execute", refreshed!.Single(r => r.Id == "junk-found").Action.RpcMethod);
        Assert.Contains(refreshed!, r => r.Id == "thermal-no-sensors");
        Assert.Contains(sink.Events, e => e.Item1 == "recommendations.updated");

        // A dismissed recommendation drops out of recommendations.list while the others stay.
        await router.InvokeAsync<object>("recommendations.dismiss", new { id = "junk-found" });
        var listed = await router.InvokeAsync<List<Recommendation>>("recommendations.list");
        Assert.DoesNotContain(listed!, r => r.Id == "junk-found");
        Assert.Contains(listed!, r => r.Id == "thermal-no-sensors");
    }
}
