using System.Diagnostics;
using System.Globalization;
using CydeLix.App.Host;
using CydeLix.Core.Safety;

namespace CydeLix.App.Update;

/// <summary>
/// Starts the applier <i>before</i> the current build exits.
/// </summary>
internal static class ApplyLauncher
{
    /// <summary>
    /// Starts the <c>--apply-update</c> host and returns without waiting.
    /// </summary>
    /// <remarks>
    /// The caller must exit <i>after</i> this returns; the applier is told
    /// to wait on <seealso cref="ApplyLaunch.WaitPid"/>.
    /// </remarks>
    public static (ApplyStartOutcome Outcome, string? Message) Start(ApplyLaunch launch)
    {
        // Any failure to start, including a missing applier file, becomes Failed with the
        // exception's message instead of propagating to the caller.
        try
        {

        var args = new List<string>
        {
            "--apply-update",
            "--source", launch.SourceDir,
            "--target", launch.TargetDir,
            "--wait-pid", launch.WaitPid.ToString(CultureInfo.InvariantCulture),
            "--wait-start", launch.WaitStartTicks.ToString(CultureInfo.InvariantCulture),
            "--relaunch", launch.RelaunchPayload,
        };

        // The process handle is disposed straight away; the applier keeps running on its own and
        // this method never waits on it.
        using var process = Process.Start(new ProcessStartInfo(launch.ApplierExe)
        {
            // Quote each argument, or the relaunch payload's quotes and
            // file names with spaces are read as separate arguments.
            Arguments = CommandLineOptions.Join(args),
            WorkingDirectory = launch.TargetDir,
            UseShellExecute = false,
        });

            // Message is null only on success.
            return (ApplyStartOutcome.Started, null);
        }
        catch (System.Exception ex)
        {
            return (ApplyStartOutcome.Failed, ex.Message);
        }
    }
}
