using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CydeLix.Engines.Insights;

// ======================================================================
// Computed system DNA report.
// ======================================================================

/// <summary>
/// A system health score with cleanliness and performance sub-scores plus value-shaped traits.
/// </summary>
public sealed record SystemDna
{
    /// <summary>Composite health score.</summary>
    public double HealthScore { get; init; }
    /// <summary>Cleanliness score.</summary>
    public double CleanlinessScore { get; init; }
    /// <summary>Performance score.</summary>
    public double PerformanceScore { get; init; }
    /// <summary>Value-shaped traits.</summary>
    public IReadOnlyList<DnaTrait> Traits { get; init; } = Array.Empty<DnaTrait>();
    /// <summary>Historical health points.</summary>
    public IReadOnlyList<DnaHistoryPoint> History { get; init; } = Array.Empty<DnaHistoryPoint>();
    /// <summary>Seed so the same machine sees a stable report.</summary>
    public string Seed { get; init; } = "";
    /// <summary>UTC time the report was computed.</summary>
    public DateTime GeneratedUtc { get; init; }
}

// ======================================================================
// Computed guidance — proposals bound to RPC methods.
// ======================================================================

/// <summary>
/// A proposed automation action — the RPC method and parameters to run if approved,
/// with a label, a risk tier and (optionally) elevation.
/// </summary>
public sealed record SuggestedAction
{
    /// <summary>Stable identifier for the proposal.</summary>
    public string Id { get; init; } = "";
    /// <summary>Plain-language label, e.g. "Delete 700 MB of orphaned apps".</summary>
    public string Label { get; init; } = "";
    /// <summary>The RPC method to invoke.</summary>
    public string RpcMethod { get; init; } = "";
    /// <summary>Parameters to send with the RPC.</summary>
    public object? Params { get; init; }
    /// <summary>Risk tier of the action.</summary>
    public RiskTier Risk { get; init; }
    /// <summary>Whether the action requires elevation.</summary>
    public bool? RequiresElevation { get; init; }
}

/// <summary>
/// Estimated impact numbers covering disk reclaimed, performance gained
/// and startup time saved.
/// </summary>
public sealed record RecommendationImpact
{
    /// <summary>Bytes that would be reclaimed by acting on this recommendation, if measurable.</summary>
    public long? Bytes { get; init; }
    /// <summary>Performance score delta expected to result from acting on this recommendation.</summary>
    public double? PerformanceScore { get; init; }
    /// <summary>Startup time delta (seconds) expected to result from acting on this recommendation.</summary>
    public double? StartupSeconds { get; init; }
}

/// <summary>
/// An actionable suggestion with impact, confidence, and an RPC action.
/// </summary>
public sealed record Recommendation
{
    /// <summary>Stable identifier for de-duplication.</summary>
    public string Id { get; init; } = "";
    /// <summary>Short plain-language title.</summary>
    public string Title { get; init; } = "";
    /// <summary>Plain-language detail explaining its origin and impact.</summary>
    public string Description { get; init; } = "";
    /// <summary>Category for filtering and ranking.</summary>
    public RecommendationCategory Category { get; init; } = RecommendationCategory.Maintenance;
    /// <summary>Estimated impact; defaults to all-null fields.</summary>
    public RecommendationImpact Impact { get; init; } = new();
    /// <summary>Confidence score.</summary>
    public int Confidence { get; init; } = 50;
    /// <summary>The proposed automation.</summary>
    public SuggestedAction Action { get; init; } = new();
    /// <summary>Probes and values this recommendation was derived from.</summary>
    public string? LearnedFrom { get; init; }
    /// <summary>UTC time the recommendation was generated.</summary>
    public DateTime CreatedUtc { get; init; }
    /// <summary>True if the user dismissed it.</summary>
    public bool? Dismissed { get; init; }
}

/// <summary>Holds the count of recommendations the engine withheld.</summary>
public sealed record RecommendationsHidden(int Ignored);
