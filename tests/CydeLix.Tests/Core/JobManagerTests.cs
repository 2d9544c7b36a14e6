/*
 * Checks the job manager through AppServices. A job's progress report and its outcome reach the
 * recording sink as job.progress and job.complete events. Cancel ends a running job, and a
 * delegate that throws leaves the job Failed with one error that has no path.
 */
using CydeLix.Core;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;

namespace CydeLix.Tests.Core;

public class JobManagerTests
{
    [Fact]
    public async Task A_job_reports_progress_and_completes_with_its_outcome()
    {
        var services = AppServices.CreateForTests();
        var sink = (RecordingEventSink)services.Router.Sink;

        var handle = services.Jobs.Start(JobKind.Clean, ctx =>
        {
            // The forced report is expected in the sink as a job.progress event at 50 percent.
            ctx.Report(50, "half", force: true);
            // One Ok for 100 bytes and one Fail: the result counts one success and 100 bytes, and
            // the job status is still Succeeded.
            ctx.Outcome.Ok(100);
            ctx.Outcome.Fail("C:\\locked.tmp", "in use");
            return Task.FromResult(ctx.Outcome);
        });
        var result = await services.Jobs.WaitAsync(handle.JobId);

        Assert.Equal(1, result.Succeeded);
        Assert.Equal(100, result.BytesReclaimed);
        Assert.Equal(JobStatus.Succeeded, services.Jobs.Get(handle.JobId)!.Status);
        Assert.Contains(sink.Events, e => e.Item1 == "job.progress" && ((JobProgress)e.Item2!).Percent == 50);
        Assert.Contains(sink.Events, e => e.Item1 == "job.complete" && ((JobResult)e.Item2!).JobId == handle.JobId);
    }

    [Fact]
    public async Task Cancel_stops_a_running_job_and_a_crash_fails_it()
    {
        var services = AppServices.CreateForTests();
        // The TCS lets the test cancel only once the job body is running.
        var started = new TaskCompletionSource();
        var running = services.Jobs.Start(JobKind.Other, async ctx =>
        {
            started.SetResult();
            await Task.Delay(Timeout.Infinite, ctx.CancellationToken);
            return ctx.Outcome;
        });
        await started.Task;
        // Cancel returns true for a running job, and false once that job has ended.
        Assert.True(services.Jobs.Cancel(running.JobId));
        Assert.True((await services.Jobs.WaitAsync(running.JobId)).Cancelled);
        Assert.Equal(JobStatus.Cancelled, services.Jobs.Get(running.JobId)!.Status);
        Assert.False(services.Jobs.Cancel(running.JobId));

        // The delegate throws before returning any task, yet WaitAsync still yields a result with
        // a single error.
        var crash = services.Jobs.Start(JobKind.Other, _ => throw new InvalidOperationException("boom"));
        var crashed = await services.Jobs.WaitAsync(crash.JobId);
        Assert.Equal(JobStatus.Failed, services.Jobs.Get(crash.JobId)!.Status);
        Assert.Null(Assert.Single(crashed.Errors).Path);
    }
}
