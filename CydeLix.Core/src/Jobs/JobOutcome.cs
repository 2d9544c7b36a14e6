using System.Collections.Generic;

namespace CydeLix.Core.Jobs;

/// <summary>Mutable tally that a running job fills in.</summary>
public sealed class JobOutcome
{
    /// <summary>
    /// Caps the detailed error list so a job failing on many files keeps memory bounded.
    /// </summary>
    private const int MaxErrors = 500;

    /// <summary>
    /// Plain fields with no locking; callers updating from several threads must synchronize
    /// themselves.
    /// </summary>
    public int Succeeded;
    public int Failed;
    public long BytesReclaimed;
    public string? UndoId;
    public string? ReportId;
    public object? Data;

    public readonly List<JobError> Errors = new();

    public void Ok(long bytes = 0)
    {
        Succeeded++;
        BytesReclaimed += bytes;
    }

    /// <summary>Counts a failure; only the first errors are kept in detail.</summary>
    public void Fail(string? path, string message, string? code = null)
    {
        // Failed always counts every failure, even past the cap, so totals stay exact.
        Failed++;
        if (Errors.Count < MaxErrors)
            Errors.Add(new JobError(path, message, code));
    }
}
