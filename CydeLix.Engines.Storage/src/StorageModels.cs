/*
 * Defines immutable result records for a storage scan. The extension, age-bucket and year-month
 * aggregates each pair a byte total with a file count. ScanSummary gathers overall totals, timing
 * and these breakdowns into one object.
 */
using CydeLix.Core.Files;

namespace CydeLix.Engines.Storage;

/// <summary>Aggregate for one file extension.</summary>
public sealed record ExtensionStat(string Extension, long Bytes, long Count);

/// <summary>Aggregate for one <see cref="AgeBucket"/>.</summary>
public sealed record AgeStat(AgeBucket Bucket, long Bytes, long Count);

/// <summary>Aggregate for one (year, month) — emitted as 'YYYY-MM'.</summary>
public sealed record HeatmapStat(string YearMonth, long Bytes, long Count);

/// <summary>Top-level summary returned by <see cref="CydeLix.Engines.Storage.StorageScanEngine.ScanAsync"/>.</summary>
public sealed record ScanSummary
{
    /// <summary>
    /// ScanId and Roots are required, so an object initializer that omits either does not compile.
    /// </summary>
    public required string                  ScanId      { get; init; }
    public required IReadOnlyList<string>   Roots       { get; init; }
    public DateTime                         StartedUtc  { get; init; }
    /// <summary>
    /// Nullable, so a summary can exist without a completion time; ElapsedMs is stored separately
    /// and is not computed from these two.
    /// </summary>
    public DateTime?                        CompletedUtc { get; init; }
    public long  TotalBytes   { get; init; }
    public long  FileCount    { get; init; }
    public long  DirCount     { get; init; }
    public long  ErrorCount   { get; init; }
    public long? IgnoredCount { get; init; }
    public long  ElapsedMs    { get; init; }

    /// <summary>
    /// Each breakdown defaults to an empty array, so a summary built without it yields an empty
    /// list rather than null.
    /// </summary>
    public IReadOnlyList<CategoryStat>   ByCategory  { get; init; } = Array.Empty<CategoryStat>();
    public IReadOnlyList<ExtensionStat>  ByExtension { get; init; } = Array.Empty<ExtensionStat>();
    public IReadOnlyList<AgeStat>        ByAge       { get; init; } = Array.Empty<AgeStat>();
    public IReadOnlyList<HeatmapStat>    Heatmap     { get; init; } = Array.Empty<HeatmapStat>();
    public IReadOnlyList<FileEntry>      Largest     { get; init; } = Array.Empty<FileEntry>();
}
