namespace CydeLix.Core.Jobs;

public sealed record JobHandle(string JobId);

public sealed record JobProgress
{
    public required string JobId { get; init; }
    public required JobKind Kind { get; init; }
    public string? ParentJobId { get; init; }
    /// <summary>0–100; -1 when the total is unknown.</summary>
    public double Percent { get; init; } = -1;
    public string Message { get; init; } = "";
    public long Processed { get; init; }
    public long Total { get; init; }
    public long Bytes { get; init; }
    public long ElapsedMs { get; init; }
}

/// <summary>
/// Path is the item that failed; a crashed job reports null here.
/// </summary>
public sealed record JobError(string? Path, string Message, string? Code = null);
