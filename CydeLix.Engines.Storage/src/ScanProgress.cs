/*
 * Records carrying a snapshot of one scan's running counters, keyed by scan id, plus a
 * per-category total of bytes and file count.
 */
using System.Diagnostics.CodeAnalysis;

namespace CydeLix.Engines.Storage;

public sealed record ScanProgress
{
    /// <summary>
    /// SetsRequiredMembers allows construction without setting ScanId.
    /// </summary>
    [SetsRequiredMembers]
    public ScanProgress() { }
    public required string ScanId { get; init; }
    public ScanPhase Phase { get; init; }
    public long FilesScanned { get; init; }
    public long DirsScanned { get; init; }
    public long BytesScanned { get; init; }
    public string CurrentPath { get; init; } = "";
    public long ElapsedMs { get; init; }
    public long Errors { get; init; }
}

public sealed record CategoryStat(CydeLix.Core.Files.FileCategory Category, long Bytes, long Count);
