/*
 * Immutable positional records that carry scan and CPU facts as plain data. Every parameter has a
 * default, so each record can be built with no arguments and filled by name.
 */
namespace CydeLix.Engines.Tuning.Copilot;

public sealed record FactAge(string Bucket = "", long Bytes = 0, long Count = 0);

public sealed record FactFile(
    string Path = "",
    string Name = "",
    long SizeBytes = 0,
    DateTime ModifiedUtc = default,
    string Category = "other");

/// <summary>
/// Roots and every breakdown array default to null rather than empty, so readers must check for
/// null before iterating.
/// </summary>
public sealed record FactScanSummary(
    string ScanId = "",
    string[]? Roots = null,
    DateTime StartedUtc = default,
    long TotalBytes = 0,
    long FileCount = 0,
    long DirCount = 0,
    FactCategoryBytes[]? ByCategory = null,
    FactExtBytes[]? ByExtension = null,
    FactAge[]? ByAge = null,
    FactFile[]? Largest = null);

/// <summary>
/// Children holds nested FactNode values, so one node can head a whole tree; Kind starts as "dir".
/// </summary>
public sealed record FactNode(
    string Path = "",
    string Name = "",
    string Kind = "dir",
    long SizeBytes = 0,
    long FileCount = 0,
    long DirCount = 0,
    DateTime? ModifiedUtc = null,
    string? Category = null,
    FactNode[]? Children = null,
    long? OtherBytes = null);

public sealed record FactCpu(
    double TotalPercent = 0,
    string Name = "",
    int Processes = 0,
    int Threads = 0);
