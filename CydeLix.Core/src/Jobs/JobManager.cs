/*
 * Start records each job in a concurrent map and in an insertion-ordered id list, then runs the
 * supplied work on the thread pool. The background task turns a normal return, a cancellation or a
 * crash into a JobResult, stores it in the entry, emits "job.complete" through the router and
 * disposes the job's token source. Cancel, Get, List, WaitAsync and CancelAllAsync all read these
 * shared entries. The id list has its own lock, and Trim evicts the oldest finished jobs once more
 * than MaxRetained are held.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Core.Jobs;

/// <summary>Runs background jobs, tracks their state, and routes progress/completion events.</summary>
public sealed class JobManager
{
    private readonly ConcurrentDictionary<string, Entry> _jobs = new();
    /// <summary>
    /// Unlike _jobs this list is not thread-safe, so every access here locks on the list itself.
    /// </summary>
    private readonly List<string> _order = []; // insertion order, for trimming + listing
    public int MaxRetained { get; set; } = 200;

    public JobManager(RpcRouter router) { Router = router; }

    public RpcRouter Router { get; }

    /// <summary>Starts a job. <paramref name="work"/> receives a <see cref="JobContext"/> for progress + cancellation.</summary>
    public JobHandle Start(JobKind kind, Func<JobContext, Task<JobOutcome>> work, string? jobId = null, string? parentJobId = null)
    {
        // The slice covers the whole concatenation: "job-" plus 32 hex digits is 36 characters,
        // cut to 20, so "job-" and 16 hex digits. A caller-supplied id is used unchanged.
        var id = jobId ?? ("job-" + Guid.NewGuid().ToString("N"))[..20];
        var cts = new CancellationTokenSource();
        var sw = Stopwatch.StartNew();
        // Chain cancellation from the parent (e.g. disk-cleanup) so the job stops if its parent stops.
        if (parentJobId is not null && _jobs.TryGetValue(parentJobId, out var parent) && parent.Info.Status == JobStatus.Running)
        {
            // Register throws if the parent's source was disposed after the status check. The
            // inner catch covers the callback firing after this job's own source is gone.
            try { parent.Cts.Token.Register(() => { try { cts.Cancel(); } catch (ObjectDisposedException) { } }); }
            catch (ObjectDisposedException) { /* parent finished in the meantime */ }
        }
        var ctx = new JobContext(this, id, kind, cts.Token, sw, parentJobId);
        var entry = new Entry { Info = new JobInfo { JobId = id, Kind = kind, Status = JobStatus.Running, StartedUtc = DateTime.UtcNow, ParentJobId = parentJobId }, Cts = cts, Context = ctx };
        _jobs[id] = entry;
        // Trim runs inside the same lock because it removes from _order.
        lock (_order) { _order.Add(id); Trim(); }

        entry.Task = Task.Run(async () =>
        {
            JobResult result;
            JobStatus status;
            try
            {
                var outcome = await work(ctx).ConfigureAwait(false);
                result = ToResult(ctx, outcome, cancelled: false);
            }
            catch (OperationCanceledException)
            {
                // The counts the work had recorded in ctx.Outcome before stopping are kept, and
                // the result is marked cancelled.
                result = ToResult(ctx, ctx.Outcome, cancelled: true);
            }
            catch (Exception ex)
            {
                Log.Error($"Job {id} ({kind}) crashed", ex);
                // A crash becomes one error with a null path and the exception type name as its
                // code.
                ctx.Outcome.Fail(null, ex.Message, ex.GetType().Name);
                result = ToResult(ctx, ctx.Outcome, cancelled: false);
            }
            // Cancellation wins. Otherwise Failed 3 with Succeeded 0 gives Failed, Failed 3 with
            // Succeeded 1 gives Succeeded, and 0 and 0 also gives Succeeded.
            status = result.Cancelled ? JobStatus.Cancelled : result.Failed > 0 && result.Succeeded == 0 ? JobStatus.Failed : JobStatus.Succeeded;
            // Replacing the whole record publishes one new snapshot that Get and List read.
            entry.Info = entry.Info with { Status = status, Result = result, Progress = ctx.LastProgress };
            Router.Emit("job.complete", result);
            // The source is disposed only after the status has left Running, so Cancel's status
            // check normally skips it. The catch in Cancel handles the remaining race.
            cts.Dispose();
        });

        return new JobHandle(id);
    }

    private static JobResult ToResult(JobContext ctx, JobOutcome o, bool cancelled) => new()
    {
        JobId = ctx.JobId,
        Kind = ctx.Kind,
        ParentJobId = ctx.ParentJobId,
        Succeeded = o.Succeeded,
        Failed = o.Failed,
        BytesReclaimed = o.BytesReclaimed,
        ElapsedMs = ctx.Stopwatch.ElapsedMilliseconds,
        Cancelled = cancelled,
        Errors = o.Errors.ToArray(),
        UndoId = o.UndoId,
        ReportId = o.ReportId,
        Data = o.Data,
    };

    /// <summary>Requests cancellation. Returns false if the job is unknown or already finished.</summary>
    public bool Cancel(string jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var e) || e.Info.Status != JobStatus.Running) return false;
        try { e.Cts.Cancel(); } catch (ObjectDisposedException) { }
        return true;
    }

    public JobInfo? Get(string jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var e)) return null;
        // A running job reports live progress from its context. A finished job returns the
        // progress captured at completion.
        return e.Info.Status == JobStatus.Running ? e.Info with { Progress = e.Context?.LastProgress } : e.Info;
    }

    /// <summary>All known jobs, newest first (running and finished).</summary>
    public IReadOnlyList<JobInfo> List()
    {
        string[] ids;
        lock (_order) ids = [.. _order];
        // An id trimmed between the copy and the lookup yields null and is dropped. Reversing
        // insertion order puts the newest first.
        return [.. ids.Select(Get!).Where(j => j is not null).Select(j => j!).Reverse()];
    }

    /// <summary>Waits for a job to finish and returns its result (used by <c>job.wait</c>).</summary>
    public async Task<JobResult> WaitAsync(string jobId, CancellationToken ct = default)
    {
        if (!_jobs.TryGetValue(jobId, out var e)) throw RpcException.NotFound($"Job {jobId}");
        // The token ends only this wait, not the job itself.
        if (e.Task is not null) await e.Task.WaitAsync(ct).ConfigureAwait(false);
        return e.Info.Result ?? throw new InvalidOperationException("Job finished without a result.");
    }

    /// <summary>Cancels everything running and waits briefly for it to wind down (host shutdown).</summary>
    public async Task CancelAllAsync()
    {
        foreach (var e in _jobs.Values.Where(e => e.Info.Status == JobStatus.Running))
            try { e.Cts.Cancel(); } catch { }
        var tasks = _jobs.Values.Select(e => e.Task).Where(t => t is not null).Select(t => t!).ToArray();
        // The wait is capped at five seconds, and timeouts and job exceptions are ignored so
        // shutdown continues.
        try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
    }

    private void Trim()
    {
        while (_order.Count > MaxRetained)
        {
            // Evict the oldest *finished* job; never drop a running one.
            var victim = _order.FirstOrDefault(id => _jobs.TryGetValue(id, out var e) && e.Info.Status != JobStatus.Running);
            // When every retained job is running there is nothing to evict, so the list may stay
            // above MaxRetained.
            if (victim is null) break;
            _order.Remove(victim);
            _jobs.TryRemove(victim, out _);
        }
    }

    private sealed class Entry
    {
        public required JobInfo Info;
        public required CancellationTokenSource Cts;
        public JobContext? Context;
        public Task? Task;
    }
}
