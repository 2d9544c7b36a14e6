/*
 * Immutable record of a finished job's counts, reclaimed bytes, elapsed time and cancellation,
 * where only the job id and kind must be set at initialization.
 */
using System;
using System.Collections.Generic;

namespace CydeLix.Core.Jobs;

/// <summary>Final outcome of a job.</summary>
public sealed record JobResult
{
    public required string JobId { get; init; }
    public required JobKind Kind { get; init; }
    public string? ParentJobId { get; init; }
    public int Succeeded { get; init; }
    public int Failed { get; init; }
    public long BytesReclaimed { get; init; }
    public long ElapsedMs { get; init; }
    public bool Cancelled { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a result built without errors holds no null list.
    /// </summary>
    public IReadOnlyList<JobError> Errors { get; init; } = Array.Empty<JobError>();
    public string? UndoId { get; init; }
    public string? ReportId { get; init; }
    public object? Data { get; init; }
}
