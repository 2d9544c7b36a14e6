/*
 * Holds one job's id, kind, parent id, cancellation token and stopwatch, and turns Report calls
 * into "job.progress" events sent through the owning manager's router. Every Report stores the
 * newest progress in LastProgress, but the event itself is dropped when less than 80 ms have
 * passed since the last one sent, unless force is set. The emit time is kept as raw ticks and read
 * and written through Interlocked, so reporters on several threads share one throttle.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Principal;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Core.Jobs;

/// Per-job context: progress reporting and cancellation. Throttles progress emission so a tight file loop
/// doesn't flood the channel - the UI only needs a few updates per second.
public sealed class JobContext
{
    private readonly JobManager _owner;
    /// <summary>
    /// UTC ticks of the last emitted event; it starts at zero, so the first Report always emits.
    /// </summary>
    private long _lastEmitTicks;
    private const long MinEmitIntervalTicks = 80 * TimeSpan.TicksPerMillisecond;

    public JobOutcome Outcome { get; } = new();

    internal JobContext(JobManager owner, string jobId, JobKind kind, CancellationToken ct, Stopwatch sw, string? parentJobId = null)
    {
        _owner = owner;
        JobId = jobId;
        Kind = kind;
        CancellationToken = ct;
        Stopwatch = sw;
        ParentJobId = parentJobId;
    }

    public string JobId { get; }
    public JobKind Kind { get; }
    public string? ParentJobId { get; }
    public CancellationToken CancellationToken { get; }
    public Stopwatch Stopwatch { get; }
    public JobProgress? LastProgress { get; private set; }

    public void Report(double percent, string message, long processed = 0, long total = 0, long bytes = 0, bool force = false)
    {
        var now = DateTime.UtcNow.Ticks;
        // Any negative percent becomes -1 and is kept as its own value; others are clamped, so 150
        // becomes 100 and -5 becomes -1.
        var progress = new JobProgress
        {
            JobId = JobId,
            Kind = Kind,
            ParentJobId = ParentJobId,
            Percent = percent < 0 ? -1 : Math.Clamp(percent, 0, 100),
            Message = message,
            Processed = processed,
            Total = total,
            Bytes = bytes,
            ElapsedMs = Stopwatch.ElapsedMilliseconds,
        };
        // Set before the throttle check, so LastProgress holds the newest values even when the
        // event is skipped.
        LastProgress = progress;

        // With the last emit at time T, a report at T+50 ms is skipped and one at T+90 ms is sent;
        // force bypasses this, for example for a final update.
        if (!force && now - Interlocked.Read(ref _lastEmitTicks) < MinEmitIntervalTicks)
            return;

        Interlocked.Exchange(ref _lastEmitTicks, now);
        _owner.Router.Emit("job.progress", progress);
    }

    public void ThrowIfCancelled() => CancellationToken.ThrowIfCancellationRequested();
}
