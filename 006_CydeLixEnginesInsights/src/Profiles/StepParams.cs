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
