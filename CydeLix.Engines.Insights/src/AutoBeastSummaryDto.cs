namespace CydeLix.Engines.Insights;

/// <summary>
/// Read-side mirror of AutoBeast's <c>autobeast.summary</c> result: only the figures the
/// recommendation rules read.
/// </summary>
public sealed record AutoBeastSummaryDto
{
    public DateTime? ScannedUtc { get; init; }
    public long ReclaimableBytes { get; init; }
    public long GuidedBytes { get; init; }
    public long UnaccountedBytes { get; init; }
    public int Findings { get; init; }
}
