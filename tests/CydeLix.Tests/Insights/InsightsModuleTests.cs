using System.Text.Json;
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
        var (services, _, _, _) = Start();
        var router = services.Router;

        var saved = await router.InvokeAsync<Profile>("profiles.save", new { name = "Quick tidy", steps = new[] { new { kind = "clean" } } });
        Assert.Equal(("quick-tidy", "clean-1", "Clean junk"), (saved!.Id, saved.Steps[0].Id, saved.Steps[0].Label));
        var listed = await router.InvokeAsync<List<Profile>>("profiles.list");
        Assert.Equal("daily-clean", listed![0].Id);
        Assert.Contains(listed, p => p.Id == "quick-tidy" && !p.BuiltIn);

        var refused = await Assert.ThrowsAsync<RpcException>(() => router.InvokeAsync<object>("profiles.delete", new { id = "daily-clean" }));
        Assert.Equal(RpcErrorCodes.InvalidParams, refused.Code);
        await router.InvokeAsync<object>("profiles.delete", new { id = "quick-tidy" });
        Assert.DoesNotContain(await router.InvokeAsync<List<Profile>>("profiles.list") ?? [], p => p.Id == "quick-tidy");
    }

    [Fact]
    public async Task A_profile_runs_each_step_through_its_engine_as_one_job_and_gets_one_report()
    {
        var (services, module, _, _) = Start();
        var router = services.Router;
        var cleaner = InsightsTestKit.Cleaner(services);
        // AutoBeast (002) is not in this branch: its run is a job of its own, with no parent.
        var autoBeast = router.StandIn("autobeast.run", _ => services.Jobs.Start(JobKind.AutoBeast, ctx =>
        {
            ctx.Outcome.Ok(500);
            return Task.FromResult(ctx.Outcome);
        }));
        var profile = await router.InvokeAsync<Profile>("profiles.save", WeekendProfile);

        var handle = await router.InvokeAsync<JobHandle>("profiles.run", new { id = profile!.Id });
        var result = await services.Jobs.WaitAsync(handle!.JobId);

        // The real Safety module refuses the restore point (not elevated here), the clean and the
        // AutoBeast run go through, and the startup step is skipped: no startup module is registered.
        Assert.Equal((2, 1, 3500L), (result.Succeeded, result.Failed, result.BytesReclaimed));
        var run = Assert.Single(autoBeast);
        Assert.Equal(("daily-light", "user"), (run.GetProperty("profileId").GetString(), run.GetProperty("actor").GetString()));
        var execute = Assert.Single(cleaner["cleaner.execute"]);
        Assert.Equal(["temp", "recycle"], execute.GetProperty("selection").GetProperty("categoryIds").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(70, execute.GetProperty("selection").GetProperty("minConfidence").GetDouble());
        Assert.True(execute.GetProperty("options").GetProperty("quarantine").GetBoolean());
        Assert.Equal(handle.JobId, execute.GetProperty("parentJobId").GetString());

        // The engines' own jobs are part of the profile's report, not reports of their own.
        await Eventually(async () => (await router.InvokeAsync<List<ReportSummary>>("reports.list"))!.FirstOrDefault(r => r.Kind == "profile"));
        var summary = Assert.Single((await router.InvokeAsync<List<ReportSummary>>("reports.list"))!);
        var report = await router.InvokeAsync<Report>("reports.get", new { id = summary.Id });
        Assert.StartsWith("Profile · Weekend", report!.Title);
        Assert.Contains(report.Actions, a => a.Label == "Clean" && a.Bytes == 3000 && a.Count == 2);
        Assert.Contains("Skipped: Startup", report.Notes);
        Assert.Contains("Restore point", Assert.Single(report.Errors).Message);
        Assert.NotNull(module.Profiles.Get(profile.Id)!.LastRunUtc);

        string? exported = null;
        router.Register<ExportFileRequest, ExportFileResult>("app.exportFile", (r, _) => { exported = r.Content; return Task.FromResult(new ExportFileResult("/tmp/r.html", false)); });
        await router.InvokeAsync<ExportFileResult>("reports.export", new { id = summary.Id, format = "html" });
        Assert.Contains("<h1>Profile", exported);
        Assert.Contains("Weekend", exported);
    }

    [Fact]
    public async Task A_dry_run_and_a_preview_show_what_the_steps_would_do_and_change_nothing()
    {
        var (services, module, _, _) = Start();
        var router = services.Router;
        var cleaner = InsightsTestKit.Cleaner(services);
        var profile = await router.InvokeAsync<Profile>("profiles.save", WeekendProfile);

        var preview = await router.InvokeAsync<ImpactPreview>("profiles.preview", new { id = profile!.Id });
        Assert.Equal((3000L, 4L), (preview!.Bytes, preview.Count));
        Assert.Equal(["restorepoint-1", "clean-2", "autobeast-3", "startup-4"], preview.ByCategory.Select(c => c.CategoryId));
        Assert.Contains(preview.Warnings, w => w.StartsWith("Startup"));

        var handle = await router.InvokeAsync<JobHandle>("profiles.run", new { id = profile.Id, dryRun = true });
        var result = await services.Jobs.WaitAsync(handle!.JobId);

        Assert.Empty(cleaner["cleaner.execute"]);
        Assert.Equal(0, result.BytesReclaimed);
        Assert.Equal(3000, RpcJson.ToElement(result.Data).GetProperty("preview").GetProperty("bytes").GetInt64());
        Assert.Empty(module.Reports.List());
        Assert.Null(module.Profiles.Get(profile.Id)!.LastRunUtc);
    }

    [Fact]
    public async Task Scheduling_registers_a_task_that_runs_the_profile_and_unscheduling_removes_it()
    {
        var (services, _, _, tasks) = Start();
        var router = services.Router;

        var scheduled = await router.InvokeAsync<Profile>("profiles.schedule", new { id = "daily-clean", schedule = new { frequency = "daily", time = "3:30" } });

        var task = Assert.Single(tasks.Tasks);
        Assert.Equal(@"CydeLix\daily-clean", task.Key);
        Assert.Contains("<Arguments>--run-profile daily-clean</Arguments>", task.Value);
        Assert.Contains("T03:30:00</StartBoundary>", task.Value);
        Assert.True(scheduled!.Schedule!.NextRunUtc > DateTime.UtcNow);
        Assert.NotNull((await router.InvokeAsync<List<Profile>>("profiles.list"))!.Single(p => p.Id == "daily-clean").Schedule!.NextRunUtc);

        await router.InvokeAsync<Profile>("profiles.unschedule", new { id = "daily-clean" });
        Assert.Empty(tasks.Tasks);
        Assert.Null((await router.InvokeAsync<List<Profile>>("profiles.list"))!.Single(p => p.Id == "daily-clean").Schedule);
    }

    [Fact]
    public async Task Start_up_records_a_session_and_a_baseline_that_trends_and_dna_report()
    {
        var (services, module, _, _) = Start();
        var router = services.Router;

        await module.StartAsync(CancellationToken.None);
        var trends = await Eventually(async () => await router.InvokeAsync<Trends>("reports.trends") is { Points.Count: > 0 } t ? t : null);
        var dna = await router.InvokeAsync<SystemDna>("reports.dna");

        Assert.Equal(1, trends.Sessions);
        Assert.Equal(40 * GiB, Assert.Single(trends.Points).FreeBytesByDrive["C:"]);
        var installId = File.ReadAllText(Path.Combine(services.Paths.Root, "install-id.txt"));
        Assert.Equal(DnaCalculator.Seed("TEST-PC", installId), dna!.Seed);
        Assert.Equal(8, dna.Traits.Count);
        Assert.Single(dna.History);
    }

    [Fact]
    public async Task Recommendations_come_from_the_engines_facts_and_a_dismissed_one_is_no_longer_listed()
    {
        var (services, _, probe, _) = Start();
        var router = services.Router;
        probe.DriveList[0] = probe.DriveList[0] with { FreeBytes = 4 * GiB, UsedBytes = 96 * GiB };
        router.StandIn("startup.list", _ => new[]
        {
            new { id = "run|user|Updater", name = "Updater", enabled = true, canToggle = true, impact = "high", impactScore = 80.0,
                  suggestion = new { action = "disable", reason = "It only checks for updates.", confidence = 85.0 } },
        });
        var thermal = router.StandIn("thermal.sensors", _ => null);

        var refreshed = await router.InvokeAsync<List<Recommendation>>("recommendations.refresh");

        Assert.Contains(refreshed!, r => r.Id == "low-space-C");
        Assert.Contains(refreshed!, r => r.Id == "startup-run|user|Updater" && r.Action.RpcMethod == "startup.setEnabled");
        Assert.True(Assert.Single(thermal).GetProperty("background").GetBoolean());
        Assert.Contains(((RecordingEventSink)router.Sink).Events, e => e.Item1 == "recommendations.updated");

        await router.InvokeAsync<object>("recommendations.dismiss", new { id = "low-space-C" });
        var listed = await router.InvokeAsync<List<Recommendation>>("recommendations.list");
        Assert.DoesNotContain(listed!, r => r.Id == "low-space-C");
        Assert.Contains(listed!, r => r.Id == "startup-run|user|Updater");
    }
}
