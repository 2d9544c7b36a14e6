namespace CydeLix.App.Host;

/// <summary>Everything the decision depends on, sampled on the UI thread.</summary>
internal readonly record struct BackgroundInputs(bool Enabled, bool WindowMinimized, bool WindowHidden, bool Busy);

/// <summary>
/// What the controller must do after an evaluation. Kept as data so the rules can be tested without a window or a dispatcher.
/// - <see cref="Leave"/>: undo whatever is applied.
/// - <see cref="CancelDelay"/>: the pending step is stale - stop the delay.
/// - <see cref="StartDelay"/>: a different order than the pending one - restart the delay and say what it carries.
/// </summary>
internal readonly record struct BackgroundStep(bool Leave, bool CancelDelay, BackgroundLevel? StartDelay)
{
    /// <summary>
    /// Shared "nothing to do" result; the controller acts on nothing when it gets this value.
    /// </summary>
    public static readonly BackgroundStep None = new(false, false, null);

    public bool IsNone => !Leave && StartDelay is null && !CancelDelay;
}

/// <summary>
/// The one decision for window presence. A shown window is always foreground; a busy renderer stays foreground; background needs
/// <see cref="BackgroundInputs.Enabled"/> and no work.
/// </summary>
internal sealed class BackgroundModeMachine
{
    /// <summary>Pure window-presence decision.</summary>
    public static BackgroundLevel Decide(in BackgroundInputs i)
    {
        // Disabled or busy always wins over window state, so a hidden window with work running
        // stays foreground.
        if (!i.Enabled || i.Busy)
        {
            return BackgroundLevel.Foreground;
        }
        // Hidden is checked before minimized: a window that is both goes to Tray, the only level
        // that may suspend the page.
        if (i.WindowHidden)
        {
            return BackgroundLevel.Tray;
        }
        return i.WindowMinimized ? BackgroundLevel.Minimized : BackgroundLevel.Foreground;
    }

    /// <summary>The mode actually applied. Only the controller's state machine writes this.</summary>
    public BackgroundLevel Applied { get; private set; }

    /// <summary>A mode requested but still inside its delay; <see cref="BackgroundLevel.Foreground"/> when none.</summary>
    public BackgroundLevel Pending { get; private set; }

    public BackgroundStep Evaluate(in BackgroundInputs inputs)
    {
        var decided = Decide(inputs);

        if (decided == BackgroundLevel.Foreground)
        {
            // Something already applied means effects must be undone, and any pending order is
            // dropped with it; no delay is running once a mode is applied.
            if (Applied != BackgroundLevel.Foreground)
            {
                Applied = BackgroundLevel.Foreground;
                Pending = BackgroundLevel.Foreground;
                return new BackgroundStep(Leave: true, CancelDelay: false, StartDelay: null);
            }
            if (Pending != BackgroundLevel.Foreground)
            {
                Pending = BackgroundLevel.Foreground;
                return new BackgroundStep(Leave: false, CancelDelay: true, StartDelay: null);
            }
            return BackgroundStep.None;
        }

        // The order that was just decided is already applied: cancel whatever delay is running.
        if (Applied == decided)
        {
            return CancelPending();
        }

        // The same order is already waiting, so the running delay is left alone; restarting it
        // would postpone entry on every refresh.
        if (Pending == decided)
        {
            return BackgroundStep.None;
        }

        // Something lower than what is applied is now decided: leave first, then wait again.
        var leave = Applied > decided;
        if (leave)
        {
            Applied = BackgroundLevel.Foreground;
        }
        Pending = decided;
        return new BackgroundStep(leave, CancelDelay: false, StartDelay: decided);
    }

    /// <summary>The delay completed: apply the pending mode if it is still pending. UI thread. Returns what was applied, if anything.</summary>
    public BackgroundLevel? DelayElapsed()
    {
        // Returns null when the delay was cancelled between tick and call, so nothing is entered.
        if (Pending == BackgroundLevel.Foreground)
        {
            return null;
        }
        Applied = Pending;
        Pending = BackgroundLevel.Foreground;
        return Applied;
    }

    private BackgroundStep CancelPending()
    {
        if (Pending == BackgroundLevel.Foreground)
        {
            return BackgroundStep.None;
        }
        Pending = BackgroundLevel.Foreground;
        return new BackgroundStep(Leave: false, CancelDelay: true, StartDelay: null);
    }
}
