/*
 * Runs the planner directly, without RPC, on one hand-built finding per case. Each variant flips a
 * single input: confidence, session, vault budget, exclusion, inclusion, aggressiveness or
 * elevation. The test then checks that the finding becomes a step or lands in Skipped with the
 * expected reason prefix.
 */
using CydeLix.Core.Settings;
using CydeLix.Engines.AutoBeast;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Planning;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Tests.AutoBeast;

/// <summary>The planner's gates, one finding at a time.</summary>
public class PlannerTests
{
    private const string Riot = "gaming.riot.logs-dumps";            // conservative, vault, per user
    private const string Kernel = "dumps.livekernelreports";         // aggressive only
    private const string Cleanup = "servicing.update-cleanup-handler"; // component cleanup, needs a fresh restore point

    [Theory]
    [InlineData(Riot, "plain", null)]
    [InlineData(Riot, "lowConfidence", "Confidence 50 is below your minimum of 60.")]
    [InlineData(Riot, "crossUser", "refused in a cross-user elevated session")]
    [InlineData(Riot, "vaultFull", "The vault is over its size budget")]
    [InlineData(Riot, "excludedByPath", "Excluded from this plan.")]
    [InlineData(Kernel, "plain", "Runs only at aggressive")]
    [InlineData(Kernel, "included", null)]
    [InlineData(Cleanup, "plain", "Windows installed an update 3 days ago")]
    [InlineData(Cleanup, "aggressive", null)]
    [InlineData(Cleanup, "notElevated", "Needs administrator rights.")]
    public void A_finding_is_planned_or_left_out_with_its_reason(string vectorId, string variant, string? reason)
    {
        // One finding of 1,000 bytes on C:, at confidence 80 unless the variant lowers it to 50.
        var finding = new BloatFinding
        {
            VectorId = vectorId, Status = FindingStatus.Ready, Bytes = 1000, Count = 2,
            Confidence = variant == "lowConfidence" ? 50 : 80, Drive = "C:",
            Evidence = [new BloatEvidence(@"C:\Users\me\AppData\Local\x.log", 1000)],
        };
        // C: has 2,000 bytes free, and an update three days ago is what holds back the cleanup
        // vector at balanced.
        var facts = new PlannerFacts(IsElevated: variant != "notElevated", IsCrossUser: variant == "crossUser", Restore: null,
            Drives: [new DriveFacts("C:", "Windows", true, true, 10_000, 2_000)], VaultOverBudget: variant == "vaultFull",
            Now: DateTime.UtcNow, RecentUpdateDays: 3);
        var request = new AutoBeastPlanRequest
        {
            ScanId = "scan-1",
            Aggressiveness = variant == "aggressive" ? SafetyTier.Aggressive : SafetyTier.Balanced,
            Include = variant == "included" ? [vectorId] : null,
            Exclude = variant == "excludedByPath" ? [@"C:\Users\me"] : null,
        };
        var map = new BloatMap { ScanId = "scan-1", Findings = [finding] };

        // No detection results are passed, and the ignore list lives at a fresh random path, so it
        // starts empty.
        var plan = Planner.Build(map, Vectors.All, new Dictionary<string, DetectionResult>(), request, new AutoBeastSettings(),
            facts, "plan-1", new CydeLix.Core.Ignore.IgnoreList(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ignore.json")));

        if (reason is null)
        {
            var step = Assert.Single(plan.Steps);
            // Free space after the plan is 2,000 free plus the 1,000 reclaimed, giving 3,000.
            Assert.Equal((vectorId, 3_000L), (step.VectorId, plan.Impact.FreeAfterBytesByDrive.Single().FreeAfter));
            // Named by hand above the plan's level, or irreversible: confirmed on its own.
            Assert.Equal(variant == "included" || vectorId == Cleanup, plan.RequiresAcknowledgement.Contains(vectorId));
        }
        else
        {
            Assert.Empty(plan.Steps);
            // Exactly one skip is expected, and only the start of its reason is compared.
            Assert.StartsWith(reason, Assert.Single(plan.Skipped).Reason);
        }
    }
}
