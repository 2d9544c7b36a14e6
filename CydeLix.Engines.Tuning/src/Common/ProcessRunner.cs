/*
 * Runs an external command with no shell or window and collects its standard output and standard
 * error line by line into separate buffers, passing each output line to an optional callback. It
 * then waits until the process exits, the timeout passes or the caller cancels. On timeout or
 * cancellation it kills the whole process tree. It returns the exit code, both texts and whether
 * time ran out.
 */
using System.Diagnostics;
using System.Text;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Tuning.Common;

public sealed class ProcessRunner : IProcessRunner
{
    public static readonly ProcessRunner Instance = new();

    public async Task<ProcessOutput> RunAsync(string fileName, string arguments, TimeSpan timeout,
        CancellationToken ct = default, Action<string>? onLine = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();

        using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

        // With asynchronous continuations, the code awaiting the exit does not run inline on the
        // thread that raises Exited.
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        proc.Exited += (_, _) => exited.TrySetResult(true);
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            // The data events fire on other threads, so the buffer is locked here and again when
            // it is read at the end.
            lock (stdout) stdout.AppendLine(e.Data);
            // Exceptions from the callback are swallowed so that a faulty callback cannot stop
            // output capture; error lines are never passed to it.
            try { onLine?.Invoke(e.Data); } catch { }
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (stderr) stderr.AppendLine(e.Data);
        };

        try
        {
            proc.Start();
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not start {fileName} {arguments}: {ex.Message}");
            // A failed start does not throw: it yields exit code -1, the exception message as the
            // error text and timedOut false.
            return new ProcessOutput(-1, "", ex.Message, false);
        }

        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // The linked source fires on either the caller's token or the timeout, so one wait covers
        // both.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);

        bool timedOut = false;
        try
        {
            await exited.Task.WaitAsync(timeoutCts.Token).ConfigureAwait(false);

            // Ensure async read pumps flush once the process has exited.
            await proc.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // If the caller's token is not cancelled, the cancellation came from the timeout.
            // After the kill, a caller cancellation is rethrown, while a timeout falls through and
            // returns the output gathered so far.
            timedOut = !ct.IsCancellationRequested;
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            if (ct.IsCancellationRequested) throw;
        }

        string so, se;
        lock (stdout) so = stdout.ToString();
        lock (stderr) se = stderr.ToString();
        int code;
        // The code is -1 when the process is still running after the kill or when reading ExitCode
        // throws.
        try { code = proc.HasExited ? proc.ExitCode : -1; } catch { code = -1; }
        return new ProcessOutput(code, so, se, timedOut);
    }
}
