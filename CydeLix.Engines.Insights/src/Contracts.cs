using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Insights;

public sealed record ReportSummary
{
    /// <summary>
    /// Empty string rather than null is the default, so unset text fields are safe to read without
    /// a null check.
    /// </summary>
    public string Id { get; init; } = "";
    public DateTime CreatedUtc { get; init; }
    public string Title { get; init; } = "";
    /// <summary>
    /// "queue" | "defender" | "performance" | "scheduled" | "trends" | "other"
    /// </summary>
    public string Kind { get; init; } = "other";
    /// <summary>For queue reports: bytes reclaimed by the run.</summary>
    public long BytesReclaimed { get; init; }
    /// <summary>For queue reports: item count processed; for defender: threats found.</summary>
    public long ItemCount { get; init; }
    public long DurationMs { get; init; }
}

/// <summary>
/// Format is a free string, so nothing in this record limits it to "Html" or "Text".
/// </summary>
public sealed record ReportExportRequest(string Id, string Format);   // "Html" | "Text"

/// <summary>The App's <c>app.exportFile</c> params: a save dialog for the rendered content.</summary>
public sealed record ExportFileRequest(string SuggestedName, string Content, string Mime);

/// <summary>The chosen save path; null when the dialog was cancelled.</summary>
public sealed record ExportFileResult(string? Path, bool Cancelled);

/// <summary>
/// Point on the rolling trend timeline. Holds raw facts.
/// </summary>
public sealed record TrendPoint
{
    public DateTime Utc { get; init; }
    /// <summary>Free space per drive letter (e.g., "C:" -> 12_345_678_900).</summary>
    public Dictionary<string, long> FreeBytesByDrive { get; init; } 
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Optional: Junk inventory at the time.</summary>
    public long? JunkBytes { get; init; }

    /// <summary>Health/Cleanliness/Performance snapshot (0..100) if available.</summary>
    public double? HealthScore { get; init; }
    public double? CleanlinessScore { get; init; }
    public double? PerformanceScore { get; init; }
}

public sealed record Trends
{
    /// <summary>
    /// Defaults to a shared empty array, so a Trends built without points still enumerates as
    /// empty.
    /// </summary>
    public IReadOnlyList<TrendPoint> Points { get; init; } = Array.Empty<TrendPoint>();
    public long TotalReclaimedBytes { get; init; }
    public int Sessions { get; init; }
    public DateTime? FirstUtc { get; init; }
}

/// <summary>
/// Positional record, so two traits with equal fields compare equal.
/// </summary>
public sealed record DnaTrait(string Id, string Label, double Value, string Description);

/// <summary>
/// DNA history point for tracking scores over time.
/// </summary>
public sealed record DnaHistoryPoint(DateTime Utc, double Health, double Cleanliness, double Performance);
