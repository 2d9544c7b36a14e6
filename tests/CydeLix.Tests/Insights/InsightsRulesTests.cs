/*
 * These tests run the Insights rules as plain static calls, with no running program. They cover
 * checking step parameters against each kind, the AutoBeast recommendation thresholds, the
 * disk-fill forecast, DNA scoring, and reading schtasks list output.
 */
using System.Text.Json;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Insights;
using CydeLix.Engines.Insights.Dna;
using CydeLix.Engines.Insights.Profiles;
using CydeLix.Engines.Insights.Recommendations;
using CydeLix.Engines.Insights.Scheduler;
using static CydeLix.Tests.Insights.InsightsTestKit;

namespace CydeLix.Tests.Insights;

public class InsightsRulesTests
{
    /// <summary>
    /// Each row gives a step kind, its params JSON, and whether the params are valid. Invalid
    /// params surface as an RpcException with InvalidParams; an example is minBytes given as a
    /// string instead of a number.
    /// </summary>
    [Theory]
    [InlineData(ProfileStepKind.Clean, """{"maxRisk":"low"}""", true)]
    [InlineData(ProfileStepKind.Clean, """{"maxRisk":"extreme"}""", false)]
    [InlineData(ProfileStepKind.Duplicates, """{"keep":"largest"}""", false)]
    [InlineData(ProfileStepKind.Debloat, """{"tier":"balanced"}""", true)]
    [InlineData(ProfileStepKind.Optimize, """{"mode":"fullDefrag"}""", false)]
    [InlineData(ProfileStepKind.LargeFiles, """{"minBytes":"lots"}""", false)]
    public void Step_params_are_checked_against_their_kind(ProfileStepKind kind, string json, bool valid)
    {
        // The parsed JSON root is used as the step's Params, just as a saved profile would carry
        // it.
        var step = new ProfileStep { Id = "s", Kind = kind, Params = JsonDocument.Parse(json).RootElement };

        var error = Record.Exception(() => StepParams.Validate(step));

        if (valid) Assert.Null(error);
        else Assert.Equal(RpcErrorCodes.InvalidParams, Assert.IsType<RpcException>(error).Code);
    }

    /// <summary>
    /// 0.5 GiB of AutoBeast findings suggests nothing. 2 GiB suggests a run under daily-light and 6
    /// GiB a run under weekly-deep, named in the action's profileId parameter.
    /// </summary>
    [Theory]
    [InlineData(0.5, null)]
    [InlineData(2.0, "daily-light")]
    [InlineData(6.0, "weekly-deep")]
    public void AutoBeast_space_suggests_a_run_under_the_profile_that_fits(double gib, string? profileId)
    {
        var facts = new InsightsFacts { AutoBeast = new AutoBeastSummaryDto { ReclaimableBytes = (long)(gib * GiB), Findings = 3 } };

        var rec = Rules.Evaluate(facts).SingleOrDefault(r => r.Id == "autobeast-reclaimable");

        Assert.Equal(profileId, rec is null ? null : RpcJson.ToElement(rec.Action.Params).GetProperty("profileId").GetString());
    }

    [Fact]
    public void The_fill_forecast_fits_the_drive_trend()
    {
        var t0 = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Free space on C: falls 2 GiB a day: 50, 48, 46, 44, 42 GiB. At day 4, 42 GiB are left,
        // and 42 / 2 gives 21 days to full.
        var trend = Enumerable.Range(0, 5)
            .Select(d => new TrendPoint { Utc = t0.AddDays(d), FreeBytesByDrive = new() { ["C:"] = (50 - 2 * d) * GiB } })
            .ToList();

        var forecast = Rules.Forecast(trend, "C:", t0.AddDays(4))!;

        Assert.Equal(2.0 * GiB, forecast.BytesPerDay, 3);
        Assert.Equal(21, forecast.DaysToFull, 3);
    }

    [Fact]
    public void Dna_takes_health_from_the_monitor_cleanliness_from_junk_and_keeps_partial_history()
    {
        var now = new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        var inputs = new DnaInputs { MonitorHealth = 80, UsedBytes = 100 * GiB, JunkBytes = 8 * GiB, DaysSinceLastClean = 0, NowUtc = now };

        // The trend point carries only a health score. Its history entry keeps that 70 and takes
        // cleanliness 60 and performance 100 from the current scores.
        var dna = DnaCalculator.Compute(inputs, [new TrendPoint { Utc = now, HealthScore = 70 }], DnaCalculator.Seed("pc", "id"), now);

        Assert.Equal((80.0, 60.0, 100.0), (dna.HealthScore, dna.CleanlinessScore, dna.PerformanceScore));
        Assert.Equal(new DnaHistoryPoint(now, 70, 60, 100), Assert.Single(dna.History));
        // The seed for "pc" equals the seed for "PC", so the machine name's case doesn't change
        // the seed.
        Assert.Equal(DnaCalculator.Seed("PC", "id"), dna.Seed);
    }

    [Fact]
    public void Schtasks_list_output_gives_utc_times_and_the_disabled_state()
    {
        // Next Run Time is read as local time and turned into UTC, "N/A" gives no last run, and
        // Status Disabled clears Enabled.
        var parsed = Schtasks.ParseQueryList("Folder: \\CydeLix\r\nNext Run Time: 2030-05-01 03:30:00\r\nStatus: Disabled\r\nLast Run Time: N/A\r\n")!;

        Assert.Equal(new DateTime(2030, 5, 1, 3, 30, 0, DateTimeKind.Local).ToUniversalTime(), parsed.NextRunUtc);
        Assert.Null(parsed.LastRunUtc);
        Assert.False(parsed.Enabled);
    }
}
