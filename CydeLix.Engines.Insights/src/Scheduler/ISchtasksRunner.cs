using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CydeLix.Engines.Insights.Scheduler;

/// <summary>Exit code and captured output of one schtasks.exe run; TimedOut when it was killed.</summary>
public sealed record ProcessOutput(int ExitCode, string StdOut, string StdErr, bool TimedOut = false);

/// <summary>Default runner: invokes the schtasks.exe that ships with Windows.</summary>
public sealed class SchtasksRunner : ISchtasksRunner
{
    /// <summary>
    /// Runs <c>%SystemRoot%\System32\schtasks.exe</c> with the arguments verbatim — no shell, each
    /// argument its own argv slot, so caller strings (task names, commands) containing spaces or
    /// quotes cannot split or inject.
    /// </summary>
    public async Task<ProcessOutput> RunAsync(
        IReadOnlyList<string> arguments,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var exe = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
        // Falls back to the bare name, which the process launcher resolves through the usual
        // search path.
        if (!File.Exists(exe)) exe = "schtasks.exe";

        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList quotes each entry separately, so no caller string is parsed as extra
        // arguments.
        foreach (var a in arguments) info.ArgumentList.Add(a);

        using var process = new Process { StartInfo = info };
        try { process.Start(); }
        catch (Win32Exception e)
        {
            // A start failure is reported as an unsupported feature rather than a raw Win32 error.
            throw CydeLix.Core.Rpc.RpcException.Unsupported(
                $"Windows Task Scheduler (schtasks.exe) could not be started: {e.Message}");
        }

        // Drain the pipes while waiting — otherwise a verbose schtasks invocation can fill a pipe
        // buffer and block forever, which reads exactly the same as a hang.
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires for either the caller's cancel or the timeout, which is counted
        // from after the process started.
        cts.CancelAfter(timeout);
        try { await process.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // Kill failures are ignored, for instance when the process exited between the timeout
            // and the kill.
            try { process.Kill(entireProcessTree: true); } catch { }
            // Only the caller's own token shows a real cancel; otherwise the linked token fired on
            // the timeout.
            if (ct.IsCancellationRequested) throw; // genuine caller cancel → Cancel path outside
            return new ProcessOutput(-1, "", "schtasks did not respond within 20 seconds.", TimedOut: true);
        }

        // ExitCode is read only after the wait has completed, when it is available.
        var exit = process.ExitCode;
        // The reads were started before waiting and finish once the process exits and its pipes
        // close.
        var @out = await stdout.ConfigureAwait(false);
        var err = await stderr.ConfigureAwait(false);
        return new ProcessOutput(exit, @out, err);
    }
}
