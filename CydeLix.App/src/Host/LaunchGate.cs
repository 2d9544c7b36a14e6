using CydeLix.Core.Logging;

namespace CydeLix.App.Host;

/// <summary>
/// Decides what this process does when another instance already holds the lock.
/// </summary>
internal static class LaunchGate
{
    public const int RetryDelayMs = 200;
    public const int DefaultRetries = 15;

    /// <summary>Ten seconds.</summary>
    public const int FromElevationRetries = 50;

    public const string BusyMessage =
        "CydeLix is busy running a scheduled profile in the background. Try again in a moment.";

    /// <summary>Shown when a process started by an elevation cannot take over from the running instance.</summary>
    public const string ElevationBusyMessage =
        "CydeLix is still running in another window. Close it and try " +
        "'Restart as administrator' again.";

    /// <summary>
    /// Returns the exit code when this process must not run its normal flow; null when
    /// it must. A normal launch first forwards its arguments to the running instance;
    /// a launch from an elevation never forwards and only waits, longer, for the lock.
    /// If the lock never frees up, the user is told (unless headless) and the exit code is 1.
    /// </summary>
    public static int? Acquire(CommandLineOptions options, Func<bool> tryAcquire,
        Func<string[], bool> forward, Action<int> sleep, Action<string> notifyUser)
    {
        // First try before forwarding: when the lock is free this process runs normally and
        // nothing is forwarded.
        if (tryAcquire()) return null;

        var forwardedArgs = options.ToForwardArgs();
        // Only a normal launch forwards; if forwarding fails, it falls through to waiting for the
        // lock like an elevated launch.
        if (!options.FromElevation && forward(forwardedArgs))
        {
            // The survivor has the window; this process was only the argument parser.
            Log.Info("Another instance is running; forwarded: " + string.Join(" ", forwardedArgs));
            return 0;
        }

        // Waits are 200 ms each: 15 retries give 3 seconds, 50 give 10 seconds. The sleep happens
        // before each retry, so the full wait elapses before giving up.
        var retries = options.FromElevation ? FromElevationRetries : DefaultRetries;
        for (var attempt = 0; attempt < retries; attempt++)
        {
            sleep(RetryDelayMs);
            if (tryAcquire()) return null;
        }

        Log.Warn("Another instance is running but did not answer; exiting.");
        // An elevated launch always tells the user, even when headless; a normal launch stays
        // silent when headless.
        if (options.FromElevation) notifyUser(ElevationBusyMessage);
        else if (!options.IsHeadless) notifyUser(BusyMessage);
        return 1;
    }
}
