using System.Globalization;
using CydeLix.Core.Files;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>
/// Runs a profile's <b>reversible boost</b> and owns the single active session of the engine —
/// at most one session may be active. Every change the boost makes is recorded as a
/// <see cref="BoostStep"/>, so that ending the session can reverse it.
///
/// <para><b>Steps and their reversal</b></para>
/// <list type="bullet">
/// <item><description><c>powerScheme</c> — the active plan before the switch
/// (previous = its GUID). Reversed by GUID.</description></item>
/// <item><description><c>notifications</c> — the toast setting's value before, <b>absence
/// remembered explicitly</b> (an absent value is written back as absent, not as <c>0</c>).</description></item>
/// <item><description><c>timerResolution</c> — acquiring is recorded (target = "1ms"); the
/// request is released when the session ends. Since Windows 10 2004 the timer resolution is
/// per process.</description></item>
/// <item><description><c>gpuPreference</c> — the game's previous value (absence remembered),
/// restored per application.</description></item>
/// <item><description><c>priority</c> — the game's <b>image name</b> and the <b>creation time</b>
/// the process had when it was prioritized (<see cref="BoostStep.PriorityExtra"/>): a crashed
/// game can be relaunched under the same PID, so the PID alone would let a reversal touch
/// the wrong process.</description></item>
/// <item><description><c>suspend</c> — the <b>image name</b> and <b>creation time</b>: the same
/// PID-reuse guard, so a reversal never resumes an unrelated process that inherited a
/// suspended PID.</description></item>
/// <item><description><c>standbyMemory</c> — the purge is recorded; there is nothing to
/// reverse.</description></item>
/// </list>
/// </summary>
public sealed class BoostEngine
{
    private readonly ISystemTweaks _sys;
    private readonly Action<BoostState>? _emit;
    private readonly object _gate = new();
    private Session? _session;
    private readonly Func<string, bool> _isIgnoreProtected;

    /// <param name="isIgnoreProtected">Whether a user's ignore list names this image; defaults to
    /// "never" so the engine stays usable on its own.</param>
    public BoostEngine(ISystemTweaks sys, Action<BoostState>? emit = null,
                       Func<string, bool>? isIgnoreProtected = null)
    {
        _sys = sys;
        _emit = emit;
        _isIgnoreProtected = isIgnoreProtected ?? (static _ => false);
    }

    private bool IsIgnoreProtected(ProcessRef p) => _isIgnoreProtected(p.Name);

    /// <summary>True while a boost session is active.</summary>
    public bool IsActive { get { lock (_gate) return _session != null; } }

    /// <summary>The id of the active session, or <c>null</c> while inactive.</summary>
    public string? ActiveSessionId { get { lock (_gate) return _session?.Id; } }

    /// <summary>The current state (<see cref="BoostState.Inactive"/> while no session runs).</summary>
    public BoostState State { get { lock (_gate) return _session?.ToState(true) ?? BoostState.Inactive; } }

    /// <summary>
    /// The completed steps of the active session, in apply order (empty while inactive).
    /// </summary>
    public IReadOnlyList<BoostStep> CurrentSteps { get { lock (_gate) return _session?.Steps.ToArray() ?? Array.Empty<BoostStep>(); } }

    /// <summary>
    /// Begins the boost: applies every enabled step for the profile, records each one so it can
    /// be reversed, and returns the state. Only one session at a time: a second start is refused
    /// with an error naming the running session. A failed start ends the session again,
    /// reversing what was already applied, and rethrows.
    /// </summary>
    public async Task<BoostState> StartAsync(GameProfile profile, CancellationToken ct)
    {
        // The id is "boost-" plus the first 12 hex digits of a new GUID, cut to 18 characters.
        var s = new Session { Id = $"boost-{Guid.NewGuid():N}"[..18], Profile = profile, StartedUtc = DateTime.UtcNow };
        lock (_gate)
        {
            // The check and the claim share one lock, so two concurrent starts can never both see
            // no session and both proceed.
            if (_session != null)
                throw RpcException.Busy(
                    $"A boost session ({_session.Profile.Name}) is already active. End it before starting another.");
            // The session is published before any step runs, so a failed start can find it through
            // EndAsync and reverse the steps already recorded.
            _session = s;
        }
        try
        {
            // A negative reading means the figure is unavailable; line 101 then skips the
            // freed-memory calculation instead of reporting a bogus delta.
            long memBefore = _sys.AvailableMemoryBytes();
            await ApplyPowerPlanAsync(s, ct).ConfigureAwait(false);
            // Cancellation is only observed after the power plan step; the later steps run
            // synchronously to completion.
            ct.ThrowIfCancellationRequested();
            ApplySuspend(s);
            ApplyNotifications(s);
            ApplyTimerResolution(s);
            ApplyGpuPreference(s);
            ApplyStandbyPurge(s);
            // The watcher starts last, so its first tick at time zero sees a session whose other
            // steps are already recorded.
            StartPriorityWatcher(s);
            long memAfter = _sys.AvailableMemoryBytes();
            // Negative differences clamp to 0: if memory shrank, for example from 4 GB to 3.5 GB
            // available, nothing is reported as freed.
            if (memBefore >= 0 && memAfter >= 0) s.FreedMemoryBytes = Math.Max(0, memAfter - memBefore);
            if (s.FreedMemoryBytes > 0)
                s.Actions.Add($"Freed {FormatBytes(s.FreedMemoryBytes)} of memory");
            s.Applied.TrySetResult();
        }
        catch (Exception)
        {
            s.Applied.TrySetResult();
            // A failed start must not leave a half-applied boost behind.
            await EndAsync("failed start").ConfigureAwait(false);
            throw;
        }
        var state = s.ToState(true);
        Emit(state);
        return state;
    }

    /// <summary>
    /// Ends the active session; for callers that only need the resulting state.
    /// </summary>
    public async Task<BoostState> EndAsync(string reason = "user")
        => (await EndDetailedAsync(reason).ConfigureAwait(false)).State;

    /// <summary>
    /// Ends the active session and reverses every recorded step (reverse order).
    /// Without an active session, returns Inactive and no reversal result.
    /// </summary>
    public async Task<(BoostState State, BoostReverseResult? Reverse)> EndDetailedAsync(string reason = "user")
    {
        Session? s;
        lock (_gate)
        {
            // Taking and clearing the session under one lock makes ending happen once; a second
            // concurrent end gets null and returns Inactive.
            s = _session;
            _session = null;
        }
        if (s == null) return (BoostState.Inactive, null);
        // An end that arrives while the start is still applying steps waits until it is done, so
        // every step it records is reversed and its watcher is disposed.
        await s.Applied.Task.ConfigureAwait(false);

        // The watcher is disposed before reversal so no tick adds a priority step after the step
        // list is copied; a tick already running still returns early at line 418 once the session
        // is cleared.
        if (s.Watcher != null)
        {
            try { await s.Watcher.DisposeAsync().ConfigureAwait(false); } catch { }
            s.Watcher = null;
        }

        var restored = new List<string>();
        BoostStep[] steps;
        // The list is copied under its own lock because watcher ticks append to it from a timer
        // thread.
        lock (s.Steps) steps = s.Steps.ToArray();

        // CancellationToken.None: ending must reverse everything even if the caller's work was
        // cancelled.
        var result = await ReverseStepsAsync(steps, restored, CancellationToken.None).ConfigureAwait(false);
        int reversed = result.Reverted;
        // The timer period is released here rather than in ReverseStepsAsync, so a reversal of a
        // stored step list elsewhere never ends a period this session did not begin.
        if (s.TimerPeriodActive)
        {
            try { _sys.EndTimerPeriod(); } catch { /* idempotent */ }
            s.TimerPeriodActive = false;
            restored.Add("Timer resolution released");
        }

        Log.Info($"Boost session {s.Id} ended ({reason}): {reversed} tweak(s) reversed");
        var state = new BoostState
        {
            Active = false,
            SessionId = s.Id,
            ProfileId = s.Profile.Id,
            StartedUtc = s.StartedUtc,
            SuspendedPids = [],
            Actions = [.. restored],
            FreedMemoryBytes = s.FreedMemoryBytes,
        };
        Emit(state);
        return (state, result);
    }

    /// <summary>
    /// Reverses a step list in reverse recorded order and reports how many steps were attempted
    /// and reverted, the last error, and whether access was denied. Priority and suspend steps
    /// are only reversed while their process is still the one the boost touched.
    /// </summary>
    public async Task<BoostReverseResult> ReverseStepsAsync(IReadOnlyList<BoostStep> steps, List<string>? notes = null, CancellationToken ct = default)
    {
        int attempted = 0, reverted = 0;
        string? lastError = null;
        bool accessDenied = false;
        // Walking backwards undoes the latest change first, so the power plan, applied first, is
        // restored last.
        for (int i = steps.Count - 1; i >= 0; i--)
        {
            ct.ThrowIfCancellationRequested();
            var step = steps[i];
            try
            {
                switch (step.Kind)
                {
                    case "notifications":
                    {
                        attempted++;
                        // An unparsable or null Previous becomes null, so a setting that was
                        // absent before is written back as absent rather than as 0.
                        var prv = int.TryParse(step.Previous, out var v) ? v : (int?)null;
                        _sys.WriteToastsEnabled(prv);
                        reverted++;
                        notes?.Add("Notifications restored");
                        break;
                    }
                    case "gpuPreference":
                        attempted++;
                        _sys.WriteGpuPreference(step.Target, step.Previous);
                        reverted++;
                        notes?.Add($"GPU preference restored for {Path.GetFileName(step.Target)}");
                        break;
                    case "priority":
                    {
                        // The priority step keeps the pid in Target, the old priority in Previous
                        // and name plus creation time in Extra.
                        var (gameName, startTicks) = BoostStep.ParsePriorityExtra(step.Extra);
                        // Any mismatch skips the step silently, without counting it as attempted,
                        // so a vanished or replaced game does not show up as a failure.
                        if (int.TryParse(step.Target, out var prPid)
                            && Enum.TryParse<ProcessPriority>(step.Previous, true, out var prPrv)
                            && IsSameProcess(prPid, gameName, startTicks))
                        {
                            attempted++;
                            if (_sys.SetPriority(prPid, prPrv))
                            {
                                reverted++;
                                notes?.Add($"Priority of {gameName} restored to {prPrv}");
                            }
                            else
                                lastError = $"The priority of {gameName} could not be restored to {prPrv}.";
                        }
                        break;
                    }
                    case "timerResolution":
                        // released when the session ends
                        break;
                    case "suspend":
                        // For suspend steps Previous holds the image name and Extra the creation
                        // ticks, which may be null when the start time was unknown.
                        if (int.TryParse(step.Target, out var spPid) && IsSameProcess(spPid, step.Previous, step.Extra))
                        {
                            attempted++;
                            if (_sys.Resume(spPid))
                            {
                                reverted++;
                                notes?.Add($"Resumed {step.Previous} (pid {spPid})");
                            }
                            else
                                lastError = $"{step.Previous} (pid {spPid}) could not be resumed.";
                        }
                        break;
                    case "powerScheme":
                        // An unparsable GUID skips the step uncounted.
                        if (Guid.TryParse(step.Previous, out var schm))
                        {
                            attempted++;
                            if (await _sys.SetActivePowerSchemeAsync(schm, ct).ConfigureAwait(false))
                            {
                                reverted++;
                                notes?.Add($"Power plan restored to {PowerCfg.FriendlyName(schm)}");
                            }
                            else
                                lastError = $"The power plan could not be restored to {PowerCfg.FriendlyName(schm)}.";
                        }
                        break;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Only the last error is kept; earlier messages survive only in the log.
                if (ex is UnauthorizedAccessException or System.Security.SecurityException) accessDenied = true;
                lastError = $"{step.Kind} ({step.Target}): {ex.Message}";
                Log.Warn($"Boost step {step.Kind} ({step.Target}) could not be reversed: {ex.Message}");
            }
        }
        return new BoostReverseResult(attempted, reverted, lastError, accessDenied);
    }

    private async Task ApplyPowerPlanAsync(Session s, CancellationToken ct)
    {
        var choice = s.Profile.PowerPlan;
        if (choice == PowerPlanChoice.Keep) return;
        var target = choice switch
        {
            PowerPlanChoice.Ultimate => PowerCfg.Ultimate,
            PowerPlanChoice.Balanced => PowerCfg.Balanced,
            _ => PowerCfg.HighPerformance,
        };
        // Without the current plan there is nothing to restore to, so no switch is made.
        var current = await _sys.GetActivePowerSchemeAsync(ct).ConfigureAwait(false);
        if (current == null) { s.Actions.Add("Power plan unchanged: the active plan could not be read"); return; }
        if (current.Guid == target) { s.Actions.Add($"Power plan already {PowerCfg.FriendlyName(target)}"); return; }
        // Is the target plan actually installed? (a modern standby machine often only has balanced)
        var schemes = await _sys.ListPowerSchemesAsync(ct).ConfigureAwait(false);
        bool has = schemes.Any(x => x.Guid == target);
        // Only Ultimate gets a duplication attempt; a missing High performance or Balanced plan is
        // not created.
        if (!has && target == PowerCfg.Ultimate)
        {
            if (await _sys.DuplicatePowerSchemeAsync(PowerCfg.Ultimate, ct).ConfigureAwait(false))
            {
                schemes = await _sys.ListPowerSchemesAsync(ct).ConfigureAwait(false);
                has = schemes.Any(x => x.Guid == target);
            }
            // An edition without the Ultimate plan: fall back to the high performance plan
            // when it is installed.
            if (!has && schemes.Any(x => x.Guid == PowerCfg.HighPerformance))
            {
                target = PowerCfg.HighPerformance;
                has = true;
                s.Actions.Add("Ultimate performance is not available on this edition; using High performance");
            }
        }
        // An empty scheme list is treated as unknown and the switch is still tried; only a
        // non-empty list lacking the target stops it.
        if (!has && schemes.Count > 0)
        { s.Actions.Add($"Power plan unchanged: {PowerCfg.FriendlyName(target)} is not available on this device (modern standby devices expose only Balanced)"); return; }
        bool ok = await _sys.SetActivePowerSchemeAsync(target, ct).ConfigureAwait(false);
        if (ok)
        {
            // A step is recorded only after the switch succeeded, so reversal never restores a
            // plan that was never changed.
            lock (s.Steps) s.Steps.Add(new BoostStep("powerScheme", target.ToString(), current.Guid.ToString(), current.Name));
            s.Actions.Add($"Power plan: {(current.Name.Length > 0 ? current.Name : PowerCfg.FriendlyName(current.Guid))} → {PowerCfg.FriendlyName(target)}");
        }
        else s.Actions.Add($"Power plan unchanged: switching to {PowerCfg.FriendlyName(target)} failed");
    }

    private void ApplySuspend(Session s)
    {
        if (!s.Profile.SuspendBackground) return;
        var list = ProcessGuard.SafeSuspendList(s.Profile.SuspendList);
        var paused = new List<string>();
        var spared = new List<string>();
        foreach (var name in list)
            foreach (var p in _sys.FindProcesses(name))   // image names, not paths
            {
                // The engine's own process and pids 4 and below are never suspended.
                if (p.Pid == _sys.CurrentPid || p.Pid <= 4) continue;
                // The name is compared again because FindProcesses may return near matches; only
                // an exact case-insensitive match is paused.
                if (!p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                if (ProcessGuard.IsProtected(p.Name)) continue;
                if (IsIgnoreProtected(p)) { spared.Add(p.Name); continue; } // the ignore list outranks the suspend list
                if (_sys.Suspend(p.Pid))
                {
                    lock (s.Steps)
                        s.Steps.Add(new BoostStep("suspend", p.Pid.ToString(CultureInfo.InvariantCulture), p.Name,
                            p.StartedUtc?.Ticks.ToString(CultureInfo.InvariantCulture)));
                    s.SuspendedPids.Add(p.Pid);
                    paused.Add($"{p.Name} ({p.Pid})");
                }
            }
        s.Actions.Add(paused.Count > 0
            ? $"Paused {paused.Count} background app{(paused.Count == 1 ? "" : "s")}: {string.Join(", ", paused)}"
            : "No background apps from the suspend list were running");
        if (spared.Count > 0)
            s.Actions.Add("Left alone because they are on your ignore list: " +
                          string.Join(", ", spared.Distinct(StringComparer.OrdinalIgnoreCase)));
    }

    private void ApplyNotifications(Session s)
    {
        if (!s.Profile.DisableNotifications) return;
        try
        {
            var prev = _sys.ReadToastsEnabled();
            // Already off means nothing is recorded, so ending the session leaves the setting as
            // the user had it.
            if (prev == 0) { s.Actions.Add("Notifications were already off"); return; }
            _sys.WriteToastsEnabled(0);
            lock (s.Steps)
                // the absent-before case kept explicit (null), never coerced to 0
                s.Steps.Add(new BoostStep("notifications", "NOC_GLOBAL_SETTING_TOASTS_ENABLED",
                    prev?.ToString(CultureInfo.InvariantCulture), null));
            s.Actions.Add("Notifications silenced");
        }
        catch (Exception ex) { s.Actions.Add($"Notifications unchanged: {ex.Message}"); }
    }

    private void ApplyTimerResolution(Session s)
    {
        if (!s.Profile.TimerResolution) return;
        // The step is recorded only when the request was granted, so ending never releases a
        // period that was not begun.
        if (_sys.BeginTimerPeriod())
        {
            s.TimerPeriodActive = true;
            lock (s.Steps) s.Steps.Add(new BoostStep("timerResolution", "1ms", null, null));
            s.Actions.Add("Timer resolution 1 ms requested (best effort: since Windows 10 2004 this is per process)");
        }
        else s.Actions.Add("Timer resolution request was refused");
    }

    private void ApplyGpuPreference(Session s)
    {
        if (s.Profile.GpuPreference != GpuPreferenceChoice.HighPerformance) return;
        var exe = s.Profile.GamePath;
        if (string.IsNullOrWhiteSpace(exe)) { s.Actions.Add("GPU preference not set: choose a game executable in the profile"); return; }
        try
        {
            var prev = _sys.ReadGpuPreference(exe);
            // Any existing value containing GpuPreference=2 counts as already set and is left
            // untouched and unrecorded.
            if (prev != null && prev.Contains("GpuPreference=2", StringComparison.OrdinalIgnoreCase))
            { s.Actions.Add($"GPU preference already High performance for {Path.GetFileName(exe)}"); return; }
            _sys.WriteGpuPreference(exe, "GpuPreference=2;");
            // A null prev records absence, so reversal writes the preference back as absent.
            lock (s.Steps) s.Steps.Add(new BoostStep("gpuPreference", exe, prev, null));
            s.Actions.Add($"GPU preference: High performance for {Path.GetFileName(exe)}");
        }
        catch (Exception ex) { s.Actions.Add($"GPU preference unchanged: {ex.Message}"); }
    }

    private void ApplyStandbyPurge(Session s)
    {
        if (!s.Profile.ClearStandbyMemory) return;
        var (ok, note) = _sys.PurgeStandbyList();
        if (ok)
        {
            // Recorded only for the session history; ReverseStepsAsync has no case for it.
            lock (s.Steps) s.Steps.Add(new BoostStep("standbyMemory", "purge", null, null));
            s.Actions.Add("Standby memory list cleared");
        }
        else
            s.Actions.Add(note ?? "Standby memory was not cleared");
    }

    private void StartPriorityWatcher(Session s)
    {
        if (!s.Profile.SetPriority) return;
        if (string.IsNullOrWhiteSpace(s.Profile.GamePath))
        {
            s.Actions.Add($"Game priority {s.Profile.GamePriority}: choose a game executable in the profile to apply it automatically");
            return;
        }
        // The name is normalized so it matches the extension-less image names FindProcesses
        // expects.
        s.GameExeName = ProcessGuard.Normalize(Path.GetFileName(s.Profile.GamePath));
        if (ProcessGuard.IsProtected(s.GameExeName))
        {
            s.Actions.Add($"Game priority not applied: {s.GameExeName} is a protected process");
            return;
        }
        s.Actions.Add($"Watching for {s.GameExeName}.exe to set {s.Profile.GamePriority} priority");
        // Due time zero runs the first pass at once; then every 4 seconds, catching a game
        // launched after the boost began.
        s.Watcher = new Timer(_ => WatcherTick(s), null, TimeSpan.Zero, TimeSpan.FromSeconds(4));
    }

    private void WatcherTick(Session s)
    {
        // Timer callbacks can overlap when a pass is slow; the exchange lets only one run, and the
        // finally resets it.
        if (Interlocked.Exchange(ref s.WatcherBusy, 1) == 1) return; // never two passes at once
        try
        {
            lock (_gate) if (!ReferenceEquals(_session, s)) return; // ended meanwhile
            bool changed = false;
            foreach (var p in _sys.FindProcesses(s.GameExeName!)) // image names only
            {
                // A pid handled once is skipped on later ticks, so its priority is recorded once
                // and reversal restores the original value, not the boosted one.
                if (s.PrioritizedPids.Contains(p.Pid)) continue;
                if (p.Pid == _sys.CurrentPid) continue;
                if (!p.Name.Equals(s.GameExeName, StringComparison.OrdinalIgnoreCase)) continue;
                if (ProcessGuard.IsProtected(p.Name)) continue;
                if (IsIgnoreProtected(p)) continue;
                // A process already at the target gets no step, since there is nothing to undo.
                if (p.Priority == s.Profile.GamePriority) { s.PrioritizedPids.Add(p.Pid); continue; } // already at the target priority
                if (_sys.SetPriority(p.Pid, s.Profile.GamePriority))
                {
                    s.PrioritizedPids.Add(p.Pid);
                    lock (s.Steps)
                        s.Steps.Add(new BoostStep("priority", p.Pid.ToString(CultureInfo.InvariantCulture), p.Priority.ToString(),
                            BoostStep.PriorityExtra(p.Name, p.StartedUtc)));
                    // Actions is locked here because this runs on a timer thread while other code
                    // may snapshot the list.
                    lock (s.Actions)
                        s.Actions.Add($"Game priority {s.Profile.GamePriority} applied to {p.Name}.exe (pid {p.Pid})");
                    changed = true;
                }
            }
            if (changed) Emit(s.ToState(true));
        }
        catch (Exception ex) { Log.Warn("Priority watcher failed: " + ex.Message); }
        finally { Interlocked.Exchange(ref s.WatcherBusy, 0); }
    }

    /// <summary>
    /// True while <paramref name="pid"/> is still the same process the boost touched: not
    /// missing, not a pid the OS recycled for something else. The image name is compared
    /// case-insensitively and, when the step recorded a creation time, the start times must
    /// agree — a crashed game relaunched under the same PID has a different one.
    /// </summary>
    private bool IsSameProcess(int pid, string? expectedName, string? startTicks)
    {
        var p = _sys.GetProcess(pid);
        if (p is null) return false;
        if (!string.IsNullOrEmpty(expectedName) && !p.Name.Equals(expectedName, StringComparison.OrdinalIgnoreCase)) return false;
        // A one-second tolerance absorbs rounding in the recorded time; an unparsable or missing
        // time skips this check.
        if (long.TryParse(startTicks, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks)
            && p.StartedUtc is { } started
            && Math.Abs(started.Ticks - ticks) > TimeSpan.TicksPerSecond)
            return false; // pid reused by another process with the same name
        return true;
    }

    private void Emit(BoostState state)
    {
        // A failing listener is logged and swallowed so it cannot break starting or ending a
        // session.
        try { _emit?.Invoke(state); } catch (Exception ex) { Log.Warn("gaming.state could not be emitted: " + ex.Message); }
    }

    private static string FormatBytes(long b) => ByteSize.Format(b, 1);

    private sealed class Session
    {
        public required string Id;
        public required GameProfile Profile;
        public DateTime StartedUtc;
        /// <summary>
        /// Guarded by locking the list itself; it is appended from the timer thread.
        /// </summary>
        public readonly List<BoostStep> Steps = new();
        public readonly List<string> Actions = new();
        public readonly HashSet<int> SuspendedPids = new();
        public readonly HashSet<int> PrioritizedPids = new();
        public Timer? Watcher;
        public readonly TaskCompletionSource Applied = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool TimerPeriodActive;
        public long FreedMemoryBytes;
        public string? GameExeName;   // image name (no .exe), for FindProcesses("name")
        /// <summary>Reentrancy guard: a pass outlasting its 4 s tick must not be overlapped by
        /// another pass re-examining the same processes (double-recording one priority).</summary>
        public int WatcherBusy;
        public BoostState ToState(bool active) => new()
        {
            Active = active,
            SessionId = Id,
            ProfileId = Profile.Id,
            StartedUtc = StartedUtc,
            SuspendedPids = [.. SuspendedPids.OrderBy(p => p)],
            Actions = [.. Actions],
            FreedMemoryBytes = FreedMemoryBytes,
        };
    }
}
