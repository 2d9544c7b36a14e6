namespace CydeLix.Engines.Memory;

using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Logging;

/// <summary>
/// Optionally holds the standby list near a free-space target in the background, so the
/// dashboard's available figure stays meaningful rather than filled by a backlog of
/// cached pages. Opt-in; never touches the registry.
/// </summary>
/// <remarks>
/// The standby list holds cached pages Windows can take back at once. Purging it also
/// discards pages a program was about to reuse, so doing it constantly would slow things
/// down. It is cleared only when the settings say the backlog calls for it, and a 30 second
/// minimum interval keeps it from purging on every tick.
/// </remarks>
internal sealed class StandbyGuard : IDisposable
{
    private readonly AppServices _services;
    private readonly StandbyProbe _probe;
    private readonly object _gate = new();
    private readonly bool _canAct;
    private StandbyGuardSettings _settings = new();
    private CancellationTokenSource? _cts;
    private int _purges;
    private DateTime? _lastPurge;

    /// <param name="canAct">Whether this process may purge. When false the guard never starts.</param>
    public StandbyGuard(AppServices services, StandbyProbe probe, bool? canAct = null)
    {
        _services = services;
        _probe = probe;
        // When the caller does not say, the guard may act only if this process is elevated.
        _canAct = canAct ?? Platform.IsElevated;
    }

    public StandbyGuardStatus Status
    {
        get
        {
            lock (_gate)
            {
                return new StandbyGuardStatus(_cts is not null, _purges, _lastPurge);
            }
        }
    }

    public void Apply(StandbyGuardSettings settings)
    {
        lock (_gate)
        {
            _settings = settings;
            // Any running loop is stopped before a new one starts, so at most one loop runs at a
            // time.
            StopLocked();
            if (!settings.Enabled || !_canAct)
            {
                return;
            }

            // The linked source stops the loop on application shutdown as well as on Stop.
            var cts = _cts = CancellationTokenSource.CreateLinkedTokenSource(_services.Shutdown);
            // The loop receives the token captured here, not the field. A later Apply therefore
            // only ever cancels the old loop.
            _ = Task.Run(() => LoopAsync(cts.Token));
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopLocked();
        }
    }

    private void StopLocked()
    {
        var cts = _cts;
        _cts = null;
        if (cts is null)
        {
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch (Exception ex)
        {
            Log.Debug("Standby guard cancel failed: " + ex.Message);
        }

        // The source is disposed after cancelling. The loop holds only the token, which still
        // reports cancellation.
        cts.Dispose();
    }

    internal bool Running
    {
        get
        {
            lock (_gate)
            {
                return _cts is not null;
            }
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            StandbyGuardSettings settings;
            lock (_gate)
            {
                // The settings are copied under the lock, so one pass uses a consistent interval
                // and threshold even if Apply runs meanwhile.
                settings = _settings;
            }

            try
            {
                // The loop waits before the first tick, so enabling the guard never purges
                // straight away.
                await Task.Delay(TimeSpan.FromSeconds(settings.IntervalSec), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                // Exceptions from a tick are logged and the loop carries on, so one bad read does
                // not stop the guard.
                Tick(settings);
            }
            catch (Exception ex)
            {
                Log.Debug("Standby guard tick failed: " + ex.Message);
            }
        }
    }

    private void Tick(StandbyGuardSettings settings)
    {
        // Elevation is checked again on every tick, because Issue needs privileges an unelevated
        // process does not have.
        if (!Platform.IsElevated)
        {
            return;
        }

        // A 30 second floor keeps a short interval from purging on every tick.
        if (_lastPurge is { } previous && (DateTime.UtcNow - previous).TotalSeconds < 30)
        {
            return;
        }

        (var standby, var free) = _probe.Read();
        // A missing standby or free reading skips the tick instead of guessing.
        if (standby is null || free is null || !SettingsMath.ShouldPurge(standby.Value, free.Value, settings))
        {
            return;
        }

        var result = MemoryLists.Issue(MemoryListCommand.PurgeStandby);
        lock (_gate)
        {
            if (result == 0)
            {
                _purges++;
                _lastPurge = DateTime.UtcNow;
            }
            else
            {
                // A failed purge still counts as an attempt, so it cannot retry every tick.
                _lastPurge = DateTime.UtcNow;
            }
        }

        // The logged standby size is the figure read before the purge, not a measured amount
        // freed.
        _services.Audit.Append(
            "memory.standbyGuard",
            "standby list",
            result == 0 ? AuditOutcome.Success : AuditOutcome.Failure,
            bytes: result == 0 ? standby : null,
            detail: result == 0
                ? $"Purged {HealthEvaluator.Fmt(standby.Value)} of standby memory with {HealthEvaluator.Fmt(free.Value)} free."
                : $"Purge failed (status 0x{result:X8}).",
            actor: AuditActor.Service);
    }

    public void Dispose() => Stop();
}
