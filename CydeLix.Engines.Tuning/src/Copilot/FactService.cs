/*
 * Two immutable records hold facts about a system service, with an optional nested recommendation.
 */
using System.Runtime.Versioning;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// By default it suggests a manual start type and gives an empty reason.
/// </summary>
public sealed record FactServiceRecommendation(string StartType = "manual", string Reason = "");

public sealed record FactService(
    string Name = "",
    string DisplayName = "",
    string? Description = null,
    string Status = "unknown",
    string StartType = "manual",
    bool IsMicrosoft = false,
    string Category = "other",
    string SafeToDisable = "high",
    FactServiceRecommendation? Recommendation = null,
    long? MemoryBytes = null);
