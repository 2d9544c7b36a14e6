using System.Text.Json;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Insights.Profiles;

/// <summary>
/// Per-kind parameters for a <see cref="ProfileStep"/>, with the allowed values and defaults.
/// </summary>
/// <remarks>
/// Values that can't be deserialised are an <c>invalid_params</c> error; a missing or null
/// parameter object yields the defaults.
/// </remarks>
public static class StepParams
{
    public static T Parse<T>(JsonElement? el) where T : new()
    {
        // Both a missing element and a JSON null give the type's defaults.
        if (el is null or { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null }) return new T();
        // A literal null deserialises to null, which also falls back to the defaults. Only
        // JsonException becomes invalid_params; other exceptions propagate.
        try { return JsonSerializer.Deserialize<T>(el.Value, RpcJson.Options) ?? new T(); }
        catch (JsonException ex) { throw RpcException.InvalidParams("Step parameters are not valid: " + ex.Message); }
    }

    /// <summary>Serialised-to-JsonElement form of <paramref name="value"/>, using the wire options, for step templates.</summary>
    public static JsonElement ToElement(object? value) => RpcJson.ToElement(value);

    /// <summary>Risk ordering used by the "low and below" filter of a clean step: safe &lt; low &lt; medium &lt; high; unknown ⇒ safe.</summary>
    public const string SafeRisk = "safe";

    public static readonly string[] RiskOrder = ["safe", "low", "medium", "high"];

    /// <summary>
    /// IndexOf returns -1 for unknown values, and Max clamps that to 0, so an unknown or null risk
    /// ranks as "safe". The value is trimmed but its case is not changed.
    /// </summary>
    public static int RiskRank(string? risk) => Math.Max(0, Array.IndexOf(RiskOrder, (risk ?? SafeRisk).Trim()));

    public static readonly string[] Tiers = ["conservative", "balanced", "aggressive"];

    public static readonly string[] KeepStrategies = ["newest", "oldest", "shortestPath", "longestPath"];

    public static readonly string[] OptimizeModes = ["auto", "trim", "defrag", "analyze", "slabConsolidate"];

    /// <summary>
    /// Rejects a step whose params do not bind to its kind's params type, or name a risk, tier,
    /// keep strategy or optimize mode outside the lists above (matched exactly, like RiskRank).
    /// </summary>
    public static void Validate(ProfileStep step)
    {
        switch (step.Kind)
        {
            case ProfileStepKind.Clean:
                if (Parse<CleanStepParams>(step.Params).MaxRisk is { } risk) RequireOneOf(step, "maxRisk", risk, RiskOrder);
                break;
            case ProfileStepKind.Duplicates: RequireOneOf(step, "keep", Parse<DuplicatesStepParams>(step.Params).Keep, KeepStrategies); break;
            case ProfileStepKind.Debloat: RequireOneOf(step, "tier", Parse<DebloatStepParams>(step.Params).Tier, Tiers); break;
            case ProfileStepKind.Optimize: RequireOneOf(step, "mode", Parse<OptimizeStepParams>(step.Params).Mode, OptimizeModes); break;
            case ProfileStepKind.Startup: Parse<StartupStepParams>(step.Params); break;
            case ProfileStepKind.Gaming: Parse<GamingStepParams>(step.Params); break;
            case ProfileStepKind.RestorePoint: Parse<RestorePointStepParams>(step.Params); break;
            case ProfileStepKind.LargeFiles: Parse<LargeFilesStepParams>(step.Params); break;
            case ProfileStepKind.AutoBeast: Parse<AutoBeastStepParams>(step.Params); break;
        }
    }

    private static void RequireOneOf(ProfileStep step, string name, string? value, string[] allowed)
    {
        if (!allowed.Contains(value?.Trim(), StringComparer.Ordinal))
            throw RpcException.InvalidParams($"Step \"{step.Id}\": {name} must be one of {string.Join(", ", allowed)}.");
    }
}

/// <summary>
/// The AutoBeast step's params.
/// </summary>
public sealed record AutoBeastStepParams
{
    /// <summary>
    /// When the parameter is omitted, the step runs the "daily-light" profile.
    /// </summary>
    public string ProfileId { get; init; } = "daily-light";
}
