/*
 * Drives AutoBeast end to end through the router. A preview of the conservative daily-light
 * profile is followed by a run of it as one job, which deletes the Riot log but leaves the RDP
 * cache. History and summary then read that run back. A second test sets out-of-range settings and
 * gets them back clamped, with the two spellings of one lock id reduced to one lower-case id, and
 * an unknown lock id refused.
 */
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Engines.AutoBeast;
using static CydeLix.Tests.AutoBeast.AutoBeastTestKit;

namespace CydeLix.Tests.AutoBeast;

public class RunTests
{
    [Fact]
    public async Task A_profile_run_scans_plans_and_reclaims_in_one_job_and_is_kept_in_history()
    {
        var rig = await StartAsync();
        var riot = Write(Path.Combine(rig.Local, "Riot Games", "Riot Client", "Logs"), "client.log", 4000);
        // Balanced only, so the conservative daily profile leaves it.
        var rdp = Write(Path.Combine(rig.Local, "Microsoft", "Terminal Server Client", "Cache"), "Cache0001.bin", 3000);

        var preview = await rig.Router.InvokeAsync<ImpactPreview>("autobeast.preview", new { profileId = "daily-light" });
        // Only the Riot log counts: 4000 bytes, all of them quarantine-eligible, while the
        // 3000-byte RDP cache lies outside the profile.
        Assert.Equal((4000L, 4000L), (preview!.Bytes, preview.QuarantineEligibleBytes));
        // A preview changes nothing on disk.
        Assert.True(File.Exists(riot));

        var handle = await rig.Router.InvokeAsync<JobHandle>("autobeast.run", new { profileId = "daily-light" });
        // The run returns a job handle at once; waiting on that job id yields the outcome of scan,
        // plan and reclaim together.
        var result = await rig.Services.Jobs.WaitAsync(handle!.JobId);

        Assert.Equal((1, 0, 4000L), (result.Succeeded, result.Failed, result.BytesReclaimed));
        Assert.False(File.Exists(riot));
        Assert.True(File.Exists(rdp));
        // History holds exactly this one run, tied back to the same profile and job id, with a
        // single step for the Riot vector.
        var run = Assert.Single((await rig.Router.InvokeAsync<IReadOnlyList<AutoBeastRun>>("autobeast.history", new { }))!);
        Assert.Equal(("daily-light", 4000L, handle.JobId), (run.ProfileId, run.BytesReclaimed, run.JobId));
        Assert.Equal(["gaming.riot.logs-dumps"], run.Data.Steps.Select(s => s.VectorId));

        // The summary reflects the latest run: it carries that run's scan id and its completion
        // time as LastRunUtc.
        var summary = (await rig.Router.InvokeAsync<AutoBeastSummary>("autobeast.summary"))!;
        Assert.Equal(run.Data.ScanId, summary.ScanId);
        Assert.Equal(run.CompletedUtc, summary.LastRunUtc);
        // What the balanced default would reclaim from that map: both findings.
        Assert.Equal(7000, summary.ReclaimableBytes);
    }

    [Fact]
    public async Task Settings_are_kept_in_range_and_locks_must_name_real_vectors()
    {
        var rig = await StartAsync();
        await rig.Router.InvokeAsync<AutoBeastSettings>("autobeast.settings.set",
            new { aggressiveness = "conservative", keepRestorePoints = 50, minConfidence = -5, lockedVectorIds = new[] { " gaming.riot.logs-dumps", "GAMING.RIOT.LOGS-DUMPS" } });
        var kept = (await rig.Router.InvokeAsync<AutoBeastSettings>("autobeast.settings.get"))!;
        // Aggressiveness is kept, keepRestorePoints 50 comes back as 20 and minConfidence -5 as 0,
        // so out-of-range numbers are clamped rather than refused.
        Assert.Equal((CydeLix.Core.Settings.SafetyTier.Conservative, 20, 0), (kept.Aggressiveness, kept.KeepRestorePoints, kept.MinConfidence));
        Assert.Equal(["gaming.riot.logs-dumps"], kept.LockedVectorIds);

        // An id naming no vector makes the whole settings call fail with -32602.
        var bad = await Assert.ThrowsAsync<RpcException>(() =>
            rig.Router.InvokeAsync<AutoBeastSettings>("autobeast.settings.set", new { lockedVectorIds = new[] { "no.such" } }));
        Assert.Equal(-32602, bad.Code);
    }
}
