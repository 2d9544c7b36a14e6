using System;

namespace CydeLix.Core.Jobs;

/// <summary>Current state of a job, with its progress and, once finished, its result.</summary>
public sealed record JobInfo
{
    public required string JobId { get; init; }
    public required JobKind Kind { get; init; }
    public required JobStatus Status { get; init; }
    public required DateTime StartedUtc { get; init; }
    public string? ParentJobId { get; init; }
    /// <summary>
    /// Null until progress is reported.
    /// </summary>
    public JobProgress? Progress { get; init; }
    /// <summary>
    /// Set only once the job has finished.
    /// </summary>
    public JobResult? Result { get; init; }
}
