using System.Diagnostics;
using System.IO;
using System.Text;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// The outcome of running one of the system tools, reduced to what the callers need:
/// DISM and PnPUtil both report "succeeded, but a reboot is required" as a distinct exit
/// code, and collapsing that into success would claim the work is finished while it is not.
/// </summary>
internal sealed record ProcessOutcome(int ExitCode, string Output, bool TimedOut)
{
    /// <summary>0 = done, 3010 = done but a restart is required.</summary>
    public bool Succeeded => !TimedOut && ExitCode is 0 or 3010;
    /// <summary>
    /// A reboot is reported even when the exit code came from a run that otherwise failed.
    /// </summary>
    public bool RebootRequired => ExitCode == 3010;
}

/// <summary>
/// Runs Windows' own servicing tools. Everything goes through System32 explicitly and
/// shell-execute is off, so neither a hijacked PATH nor a shim can stand in for the binary.
/// </summary>
internal static class Tools
{
    public static string System32 => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32");

    /// <summary>
    /// Runs a tool and captures its output. Output is drained concurrently with the wait:
    /// reading it only after the process exits deadlocks once the pipe buffer fills, which
    /// DISM's progress output does quickly enough to matter.
    /// </summary>
    public static async Task<ProcessOutcome> RunAsync(string exe, string arguments,
        TimeSpan timeout, CancellationToken ct)
    {
        // The full System32 path is used, so the binary is not looked up on PATH.
        var psi = new ProcessStartInfo(Path.Combine(System32, exe), arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };

        using var p = new Process { StartInfo = psi };
        try
        {
            // Start returning false is reported as exit -1 without a timeout, as is a throw.
            if (!p.Start()) return new ProcessOutcome(-1, "", false);
        }
        catch (Exception ex)
        {
            Log.Warn($"{exe} could not start: {ex.Message}");
            return new ProcessOutcome(-1, ex.Message, false);
        }

        // Both streams are read as soon as the process starts, before waiting, so neither pipe can
        // fill and block the tool.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source combines the user's token with the timeout; which one fired is told
        // apart below.
        cts.CancelAfter(timeout);
        try
        {
            await p.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole tree is killed because the tools can start child processes of their own.
            try { p.Kill(entireProcessTree: true); } catch { }
            if (ct.IsCancellationRequested) throw;          // the user cancelled
            return new ProcessOutcome(-1, "", true);        // ran out of time
        }

        // Stderr is added after stdout, not interleaved with it.
        var output = await stdout.ConfigureAwait(false) + await stderr.ConfigureAwait(false);
        return new ProcessOutcome(p.ExitCode, output, false);
    }
}
