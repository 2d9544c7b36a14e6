using System;

namespace CydeLix.App.Host;

/// <summary>
/// The one definition of renderer-work activity for background mode. Observed at the UI-bridge boundary, see
/// <see cref="CydeLix.App.Bridge.RpcBridge"/>, so no job needs its own copy.
///
/// Work holds the daemon busy until a <see cref="QuietAfter"/> window of silence. Idleness keys on work only, never on plain
/// request traffic. <see cref="BackgroundController"/> tracks the same signal to decide when the window may go to background mode.
/// </summary>
internal static class BackgroundActivity
{
    /// <summary>How long after the last work event the daemon still counts as busy.</summary>
    public static readonly TimeSpan QuietAfter = TimeSpan.FromSeconds(4);

    /// <summary><paramref name="eventName"/> is one of the daemon's progress-report methods. The contract names them
    /// <c>timeCapsule.progress</c>, <c>activeSetup.progress</c> and so on - one suffix covers every job, which
    /// is the point of observing the transport instead of a list.</summary>
    public static bool IsWorkEvent(string? eventName) =>
        eventName is not null && eventName.EndsWith(".progress", StringComparison.Ordinal);

    /// <summary>True while jobs are running or the last work event is less than <see cref="QuietAfter"/> ago.</summary>
    public static bool IsBusy(long lastWorkMs, long nowMs, bool jobsRunning) =>
        jobsRunning || (lastWorkMs != 0 && nowMs - lastWorkMs < (long)QuietAfter.TotalMilliseconds);

    /// <summary>True when no boost is active and no work is under way.</summary>
    public static bool IsUpdateIdle(long lastWorkMs, long nowMs, bool jobsRunning, bool boostActive) =>
        !boostActive && !IsBusy(lastWorkMs, nowMs, jobsRunning);
}
