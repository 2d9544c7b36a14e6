using CydeLix.Core.Logging;
using System.Threading;
using System.Windows.Threading;

namespace CydeLix.App.Host;

/// <summary>
/// Runs the background-effects state machine on the UI thread. It is driven by <see cref="DispatcherTimer"/>s, which are UI-thread
/// timers, not <see cref="System.Timers.Timer"/>.
///
/// The debounce is the whole point: a window that shows again inside the delay cancels it and nothing is applied, because entering a
/// mode only pages the UI out of the working set and that page comes straight back. The recheck timer refreshes while the renderer
/// is busy and the window is out of sight.
/// </summary>
internal sealed class BackgroundController : System.IDisposable
{
    /// <summary>
    /// Default debounce when the constructor gets no delay: a window that stays minimized or hidden
    /// and idle for 5 s gets its mode applied.
    /// </summary>
    public static readonly System.TimeSpan DefaultDelay = System.TimeSpan.FromSeconds(5);

    /// <summary>
    /// A busy renderer is rechecked at this rate, but the recheck is only armed while a busy window has somewhere lower to go
    /// (minimized or hidden).
    /// </summary>
    private static readonly System.TimeSpan RecheckEvery = System.TimeSpan.FromSeconds(5);

    private readonly Dispatcher _dispatcher;
    private readonly IBackgroundEffects _effects;
    private readonly System.Func<BackgroundInputs> _read;
    private readonly BackgroundModeMachine _machine = new();
    private readonly DispatcherTimer _delay;
    private readonly DispatcherTimer _recheck;
    private long _lastWorkMs;
    private int _refreshQueued;

    // Whether a mode is applied or pending. Only then does reported work need to trigger a refresh.
    private volatile bool _stepped;
    private bool _disposed;

    public BackgroundController(Dispatcher dispatcher, IBackgroundEffects effects, System.Func<BackgroundInputs> read,
        System.TimeSpan? delay = null)
    {
        _dispatcher = dispatcher;
        _effects = effects;
        _read = read;

        // Background priority lets input and rendering run ahead of the tick, so a restore that is
        // already queued is handled before the delay fires.
        _delay = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = delay ?? DefaultDelay };
        _delay.Tick += (_, _) => OnDelay();

        _recheck = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = RecheckEvery };
        _recheck.Tick += (_, _) => Refresh();
    }

    public BackgroundLevel Applied => _machine.Applied;

    /// <summary>Monotonic, non-zero tick of the last observed work event. Idleness keys on work only, never on plain request
    /// traffic.</summary>
    public long LastWorkMs => System.Threading.Interlocked.Read(ref _lastWorkMs);

    /// <summary>Records a work event. Any thread. While a mode is applied or pending, this also requests a refresh so the
    /// background order can let go. The flag is read without a lock; a stale read only causes (or skips) one extra refresh.</summary>
    public void NotifyWork()
    {
        // Clamped to at least 1 because 0 means "no work seen" in BackgroundActivity.IsBusy; a
        // tick count of 0 would otherwise read as never busy.
        System.Threading.Interlocked.Exchange(ref _lastWorkMs, System.Math.Max(1L, System.Environment.TickCount64));
        if (_stepped)
        {
            RequestRefresh();
        }
    }

    /// <summary>Requests a refresh from any thread. At most one is queued at a time; if queuing fails the request is simply
    /// dropped.</summary>
    public void RequestRefresh()
    {
        // Exchange sets the flag and tells whether a refresh was already queued, so many
        // NotifyWork calls from worker threads collapse into one dispatcher callback.
        if (_disposed || System.Threading.Interlocked.Exchange(ref _refreshQueued, 1) == 1)
        {
            return;
        }

        try
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
            {
                // Cleared before Refresh runs, so work reported during the refresh queues a fresh
                // one instead of being dropped.
                System.Threading.Interlocked.Exchange(ref _refreshQueued, 0);
                Refresh();
            }));
        }
        catch
        {
            // Clears the flag if BeginInvoke throws, for example on a shut-down dispatcher;
            // otherwise every later request would return early.
            System.Threading.Interlocked.Exchange(ref _refreshQueued, 0);
        }
    }

    /// <summary>Re-reads the world and applies whatever the state machine asks for. UI thread.</summary>
    public void Refresh()
    {
        if (_disposed)
        {
            return;
        }

        var inputs = _read();
        var step = _machine.Evaluate(inputs);

        if (step.Leave)
        {
            Log.Debug("Background mode: leaving (window shown, work started or the setting was turned off)");
            // Leave runs before the delay handling, so when the machine asks to drop from Tray to
            // Minimized the old effects are undone before the new delay starts.
            SafeLeave();
        }

        if (step.CancelDelay)
        {
            _delay.Stop();
        }

        if (step.StartDelay is { } pending)
        {
            Log.Debug($"Background mode: {pending} in {_delay.Interval.TotalSeconds:0} s unless something changes");
            // Stop then Start restarts the full interval; Start alone on a running timer would
            // leave the earlier countdown in place.
            _delay.Stop();
            _delay.Start();
        }
        // Set after evaluation from both Applied and Pending, because NotifyWork reads it on other
        // threads to decide whether work must wake the machine.
        _stepped = _machine.Applied != BackgroundLevel.Foreground || _machine.Pending != BackgroundLevel.Foreground;

        // Rechecks only while a busy renderer keeps the window in foreground though it is out of
        // sight; nothing else marks the end of busy once work events stop.
        if (inputs.Enabled && (inputs.WindowHidden || inputs.WindowMinimized) && inputs.Busy)
        {
            if (!_recheck.IsEnabled)
            {
                _recheck.Start();
            }
        }
        else if (_recheck.IsEnabled)
        {
            _recheck.Stop();
        }
    }

    private void OnDelay()
    {
        _delay.Stop();
        if (_disposed)
        {
            return;
        }

        var inputs = _read();
        // The world may have changed without a Refresh, for example busy expiring silently. If the
        // fresh decision differs from what is pending, re-evaluate instead of applying a stale
        // order.
        if (BackgroundModeMachine.Decide(inputs) != _machine.Pending)
        {
            Refresh();
            return;
        }

        var applied = _machine.DelayElapsed();
        if (applied is { } level)
        {
            Log.Debug($"Background mode: entering {level}");
            try
            {
                _effects.Enter(level);
            }
            catch (System.Exception ex)
            {
                Log.Warn("Background mode could not be fully applied: " + ex.Message);
            }
        }
    }

    private void SafeLeave()
    {
        try
        {
            _effects.Leave();
        }
        catch (System.Exception ex)
        {
            Log.Warn("Background mode could not be fully reversed: " + ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before SafeLeave so a tick or queued refresh arriving during teardown returns early
        // instead of re-entering a mode.
        _disposed = true;
        _delay.Stop();
        _recheck.Stop();
        SafeLeave();
    }
}
