using CydeLix.Core.Ignore;
using CydeLix.Core.Safety;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Planning;

/// <summary>What the planner knows about the machine at planning time; each fact degrades to null/false.</summary>
public sealed record PlannerFacts(
    bool IsElevated,
    bool IsCrossUser,
    RestorePointStatus? Restore,
    IReadOnlyList<DriveFacts> Drives,
    bool VaultOverBudget,
    DateTime Now,
    int? RecentUpdateDays);

public static class Planner
{
    public static ExecutionPlan Build(BloatMap map, IReadOnlyList<VectorDefinition> catalog,
        IReadOnlyDictionary<string, DetectionResult> detections, AutoBeastPlanRequest request,
        AutoBeastSettings settings, PlannerFacts facts, string planId, IIgnoreList ignore)
        => throw new NotImplementedException();

    public static bool IsPerUser(VectorDefinition vector) => throw new NotImplementedException();

    public static string RecentUpdateReason(int days) => throw new NotImplementedException();
}
