using System;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>Clean category definition.</summary>
public sealed record FactCleanCategoryDef(
    string Id = "",
    string Name = "",
    string Description = "",
    string Group = "",
    string RiskTier = "safe",
    bool DefaultEnabled = true,
    bool RequiresElevation = false);

/// <summary>Per-category scan result.</summary>
public sealed record FactCleanCategory(
    string Id = "",
    string Name = "",
    string Group = "",
    string RiskTier = "safe",
    long Bytes = 0,
    long Count = 0,
    double Confidence = 0,
    bool RequiresElevation = false,
    string? SkippedReason = null);

/// <summary>Overall summary of a scan.</summary>
public sealed record FactCleanResults(
    string AnalysisId = "",
    DateTime CompletedUtc = default,
    long TotalBytes = 0,
    long TotalCount = 0,
    FactCleanCategory[] Categories = default!);

/// <summary>Duplicate file scan summary.</summary>
public sealed record FactDuplicates(
    string ScanId = "",
    int TotalGroups = 0,
    int TotalFiles = 0,
    long WastedBytes = 0,
    DateTime? CompletedUtc = null);

/// <summary>Suggestion for a startup item.</summary>
public sealed record FactStartupSuggestion(
    string Action = "keep",
    string Reason = "",
    int Confidence = 0);
