using CydeLix.Core.Jobs;

namespace CydeLix.Engines.Insights.Reports;

/// <summary>
/// The before/after report saved for one finished job (<c>reports.get</c>); its list form is
/// <see cref="ReportSummary"/>.
/// </summary>
public sealed record Report
{
    public string Id { get; init; } = "";
    public DateTime CreatedUtc { get; init; }
    public string Title { get; init; } = "";
    /// <summary>Camel-cased job kind (<see cref="ReportBuilder.KindString"/>), e.g. "clean" or "profile".</summary>
    public string Kind { get; init; } = "other";
    public long BytesReclaimed { get; init; }
    public long ItemCount { get; init; }
    public long DurationMs { get; init; }
    public ReportSnapshot Before { get; init; } = new();
    public ReportSnapshot After { get; init; } = new();
    public IReadOnlyList<ReportAction> Actions { get; init; } = Array.Empty<ReportAction>();
    public IReadOnlyList<JobError> Errors { get; init; } = Array.Empty<JobError>();
    /// <summary>Newline-separated lines; null when there is nothing to note.</summary>
    public string? Notes { get; init; }

    public ReportSummary ToSummary() => new()
    {
        Id = Id,
        CreatedUtc = CreatedUtc,
        Title = Title,
        Kind = Kind,
        BytesReclaimed = BytesReclaimed,
        ItemCount = ItemCount,
        DurationMs = DurationMs,
    };
}

/// <summary>What the system looked like just before or just after the job.</summary>
public sealed record ReportSnapshot
{
    /// <summary>Free bytes per drive id (e.g. "C:").</summary>
    public Dictionary<string, long> FreeBytesByDrive { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Null when no monitor snapshot was available.</summary>
    public double? HealthScore { get; init; }
    public int? Processes { get; init; }
    /// <summary>Enabled startup items; counted only for kinds that can change them.</summary>
    public int? StartupItems { get; init; }
}

/// <summary>One row of a report's action table.</summary>
public sealed record ReportAction
{
    public string Label { get; init; } = "";
    public long Count { get; init; }
    public long Bytes { get; init; }
    public ActionOutcome Outcome { get; init; }
}
