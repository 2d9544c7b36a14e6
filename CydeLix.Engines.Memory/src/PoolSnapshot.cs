using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Memory;

/// <summary>
/// Kernel pool tag breakdown.
/// </summary>
public sealed record PoolSnapshot
{
    public DateTime SampledUtc { get; init; }
    /// <summary>
    /// When false, Reason carries the explanation and the totals and Tags keep their defaults.
    /// </summary>
    public bool Available { get; init; }
    public string? Reason { get; init; }
    public long PagedTotalBytes { get; init; }
    public long NonPagedTotalBytes { get; init; }
    public IReadOnlyList<PoolTagInfo> Tags { get; init; } = System.Array.Empty<PoolTagInfo>();
    /// <summary>
    /// Stored on its own rather than computed from Tags, so it is not kept in step with Tags.Count
    /// automatically.
    /// </summary>
    public int TagCount { get; init; }

    /// <summary>When the current growth-watch window opened; null when not watching.</summary>
    public DateTime? WatchStartedUtc { get; init; }

    /// <summary>Number of growth-watch samples taken so far.</summary>
    public int Samples { get; init; }
}
