using System;

namespace CydeLix.Engines.Memory;

/// <summary>One pool tag row: byte/alloc/free counts, plus <see cref="Description"/> + <see cref="Owner"/> when known.</summary>
public sealed record PoolTagInfo
{
    public string Tag { get; init; } = "";
    public long PagedBytes { get; init; }
    public long NonPagedBytes { get; init; }
    /// <summary>
    /// Outstanding allocations are allocs minus frees, e.g. 100 paged allocs and 90 paged frees
    /// leave 10 live.
    /// </summary>
    public long PagedAllocs { get; init; }
    public long PagedFrees { get; init; }
    public long NonPagedAllocs { get; init; }
    public long NonPagedFrees { get; init; }
    public string? Description { get; init; }
    public string? Owner { get; init; }
    /// <summary>
    /// Null when no growth rate was computed for this tag, which is not the same as zero growth.
    /// </summary>
    public double? GrowthBytesPerMin { get; init; }
    public bool LeakSuspect { get; init; }
}
