using System;

namespace CydeLix.App.Update;

/// <summary>
/// An update failure type kept apart from other update errors by its own type, so callers can catch
/// a deferral separately.
/// </summary>
internal sealed class DeferredUpdateException : UpdateException
{
    /// <summary>
    /// Passes the message straight to the base exception.
    /// </summary>
    public DeferredUpdateException(string message) : base(message)
    {
    }
}

/// <summary>
/// Host-side plumbing the update services rely on, injectable so it is testable.
/// </summary>
internal sealed class UpdateHostHooks
{
    /// <summary>
    /// Has no default, unlike the other hooks, so it stays null unless set in the initializer;
    /// invoking it then throws.
    /// </summary>
    public Func<bool>? NeedsElevation { get; init; }

    /// <summary>True when the main window is currently visible (the gate for the
    /// "visible" relaunch strategy).</summary>
    public Func<bool> WindowVisible { get; init; } = () => false;

    /// <summary>True when the user is considered away.</summary>
    public Func<bool> Idle { get; init; } = () => true;

    /// <summary>True when the active network reports a metered connection.</summary>
    public Func<bool> IsMetered { get; init; } = () => false;

    /// <summary>Captures the relaunch parameters + strategy to carry to the next process.</summary>
    public Func<RelaunchPayload> CaptureRelaunch { get; init; }
        = () => new RelaunchPayload(Array.Empty<string>(), "visible", null);

    /// <summary>Starts the detached applier for an already-pending package.</summary>
    public Func<ApplyLaunch, (ApplyStartOutcome Outcome, string? Detail)> StartApply { get; init; }
        = _ => (ApplyStartOutcome.Failed, "No host.");

    /// <summary>The host shutting itself down.</summary>
    public Action RequestExit { get; init; } = () => { };
}
