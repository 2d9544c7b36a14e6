using System.IO;
using System.Net.Http;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Rpc;
using CydeLix.Core.Settings;

namespace CydeLix.App.Update;

/// <summary>
/// The update engine. Owns the schedule, the check against the manifest, the background
/// download, the apply hand-off, and the state that `update.status` reports.
///
/// There is at most one in flight operation at a time, cancellation is cooperative, and
/// `Status()` is what the UI reads; every transition goes through one lock.
/// </summary>
internal sealed class UpdateService : IDisposable
{
    private readonly AppServices _services;
    private readonly UpdateServiceOptions _opt;
    private readonly IUpdateFetcher _fetcher;
    private readonly UpdateVerifier _verifier;
    private readonly UpdateHostHooks _hooks;
    private readonly Func<DateTime> _clock;
    private readonly Random _rng;

    // One lock for every field below. Nothing slow runs under it: no download, no signature
    // check, no Thread.Sleep. Waits are timers that re-evaluate when they fire.
    private readonly object _gate = new();

    private UpdateState _state = UpdateState.Idle;
    private StagedUpdate? _staged;
    private string? _latest;
    private string? _notes;
    private string? _error;
    private string? _updatedFrom;

    private double? _progress;
    private long? _bytesDone;
    private long? _bytesTotal;
    private DateTime? _lastChecked;
    private DateTime? _nextCheckUtc;
    private DateTime? _applyAtUtc;
    private DateTime? _postponedUntilUtc;
    private DateTime? _firstWakeUtc;
    private bool _cleanupPending;

    private bool _installRequested;
    private bool _blockedAutoApply;
    private bool _waitingForIdle;
    private bool _needsPermission;
    private bool _busy;
    private bool _ticking;
    private bool _started;
    private bool _disposed;
    private DateTime _lastProgressPublishUtc;
    private string? _pendingFailure;
    private int _failureStreak;

    private readonly UpdateMemory _memory;

    private Timer? _timer;
    private CancellationTokenSource? _cts;
    private bool? _elevationNeeded;

    /// <summary>Fires (off the UI thread) whenever the status changes.</summary>
    public event Action<UpdateStatusDto>? StatusChanged;

    public UpdateService(
        AppServices services, UpdateServiceOptions options, IUpdateFetcher fetcher,
        UpdateVerifier verifier, UpdateHostHooks hooks,
        Func<DateTime>? clock = null, Random? rng = null)
    {
        _services = services;
        _opt = options;
        _fetcher = fetcher;
        _verifier = verifier;
        _hooks = hooks;
        _clock = clock ?? (() => DateTime.UtcNow);
        _rng = rng ?? new Random();
        _memory = new UpdateMemory(options.UpdatesRoot);
        _updatedFrom = options.UpdatedFrom;
        // The timer callback drops the task TickAsync returns. TickAsync catches its own
        // exceptions, and its _ticking flag stops a second firing from overlapping one that is
        // still running.
        _timer = new Timer(_ => _ = TickAsync(), null, Timeout.Infinite, Timeout.Infinite);
        _state = Enabled ? UpdateState.Idle : UpdateState.Disabled;
    }

    private bool Enabled => !_opt.DisabledByEnvironment && _services.Settings.Current.UpdatesEnabled;
    private bool AutoInstall => _services.Settings.Current.UpdatesAutoInstall;
    private DateTime Now => _clock();

    // --- reading -------------------------------------------------------------------------

    /// <summary>
    /// Everything the UI needs; nothing pointing at the user's folders. Files in the payload
    /// are work in progress, so they are counted but not named.
    /// </summary>
    public UpdateStatusDto Status()
    {
        lock (_gate)
        {
            return BuildStatus();
        }
    }

    private UpdateStatusDto BuildStatus()
    {
        UpdateStatusDto dto = new()
        {
            Current = _opt.CurrentVersion,
            Latest = _latest,
            State = _state,
            Progress = _state == UpdateState.Downloading ? _progress ?? 0 : null,
            LastCheckedUtc = _lastChecked,
            Notes = _notes,
            Error = _error,
            AutoInstall = AutoInstall && _elevationNeeded != true,
            ApplyAtUtc = _state == UpdateState.Ready && !_installRequested ? _applyAtUtc : null,
            PostponedUntilUtc = _state == UpdateState.Ready && _postponedUntilUtc is { } postponed && postponed > Now
                ? postponed
                : null,
            WaitingForIdle = _waitingForIdle ? true : null,
            NeedsPermission = _needsPermission ? true : null,
            Folder = _needsPermission ? _opt.AppDirectory : null,
            BytesDone = _state == UpdateState.Downloading ? _bytesDone : null,
            BytesTotal = _state == UpdateState.Downloading ? _bytesTotal : null,
            UpdatedFrom = _updatedFrom,
        };
        return dto;
    }

    private void Publish()
    {
        UpdateStatusDto dto;
        // The snapshot is taken under the lock, but it is emitted outside it. Slow or re-entrant
        // listeners then never hold the gate.
        lock (_gate)
        {
            dto = BuildStatus();
        }
        // Listener failures are swallowed so a broken subscriber cannot stop the updater's own
        // state changes.
        try
        {
            _services.Router.Emit("app.updateStatus", dto);
        }
        catch
        {
        }
        try
        {
            StatusChanged?.Invoke(dto);
        }
        catch
        {
        }
    }

    // --- scheduling ----------------------------------------------------------------------

    /// <summary>Called once after the host is wired. Never throws into the launch path.</summary>
    public void Start()
    {
        try
        {
            if (_opt.DisabledByEnvironment)
            {
                UpdateLog.Info("Updater disabled by CYDELIX_NO_UPDATE: it will not connect.");
            }
            if (_opt.UpdatedFrom is not null)
            {
                _services.Audit.Append("app.update.installed", _opt.CurrentVersion,
                    AuditOutcome.Success, detail: $"Updated from {_opt.UpdatedFrom} to {_opt.CurrentVersion}",
                    actor: AutoActor());
                UpdateLog.Info($"Running {_opt.CurrentVersion}, updated from {_opt.UpdatedFrom}.");
            }
            if (_opt.UpdateFailed is not null)
            {
                HandleFailedAttempt(_opt.UpdateFailed);
            }

            _services.Settings.Changed += OnSettingsChanged;

            lock (_gate)
            {
                _started = true;
                // The first wake drives both the one-time cleanup and the first check. Cleanup is
                // scheduled even when updates are disabled.
                _firstWakeUtc = Now + _opt.FirstCheckDelay;
                _cleanupPending = true;
                _nextCheckUtc = Enabled ? _firstWakeUtc : null;
                Rearm();
            }
            // Finish a swap interrupted the last time the app ran. This happens on the first
            // launch of the new version, before any window is watching, so it must not wait
            // for the first check.
            Task.Run(RecoverInterruptedSwap);
            // Find an update downloaded in an earlier session, so it is not downloaded again.
            // Verifying the zip means reading tens of megabytes, so it never happens here.
            Task.Run(LoadStagedSafe);
            UpdateLog.Info($"Updater armed: current {_opt.CurrentVersion}, first check in {_opt.FirstCheckDelay.TotalSeconds:0} s, " +
                           $"source {_opt.ManifestUri}, enabled={Enabled}, autoInstall={AutoInstall}");
        }
        catch (Exception ex)
        {
            UpdateLog.Error("Updater could not start", ex);
        }
    }

    /// <summary>
    /// Audit entries name the system as the actor only when auto-install is on. Otherwise the user
    /// started the action.
    /// </summary>
    private AuditActor AutoActor() => AutoInstall ? AuditActor.Service : AuditActor.User;

    private void HandleFailedAttempt(string reason)
    {
        // The reason string comes from the previous run's apply step. The prefixes
        // "rollback-failed", "refused" and "crashed" and the exact value "permission" select the
        // message. Anything else is taken to mean the previous version was restored.
        bool permission = reason == "permission";
        bool rollbackFailed = reason.StartsWith("rollback-failed", StringComparison.Ordinal);
        // The swap was refused at the safety check or the new version crashed at launch. In
        // both cases nothing of the current version was moved, so say that plainly.
        bool untouched = reason.StartsWith("refused", StringComparison.Ordinal)
                         || reason.StartsWith("crashed", StringComparison.Ordinal);
        string backup = Path.Combine(_opt.AppDirectory, ".cc-backup");

        string message = permission
            ? $"Administrator permission to write to {_opt.AppDirectory} was not given; the update stays staged."
            : rollbackFailed
                ? $"The update failed and the previous version could not be fully put back. The old files are kept in {backup}: {reason}"
            : untouched
                ? $"The update was not installed and nothing was changed: {reason}"
                : $"The update could not be installed and the previous version was restored: {reason}";

        _services.Audit.Append("app.update.failed", _opt.CurrentVersion, AuditOutcome.Failure,
            detail: message, actor: AuditActor.User);
        lock (_gate)
        {
            _pendingFailure = reason;
            // Every failed attempt stops automatic installs. Only an explicit Install clears this.
            _blockedAutoApply = true;
            if (permission)
            {
                _needsPermission = true;
                _error = PermissionMessage();
            }
            else if (rollbackFailed)
            {
                _error = $"The last update failed and could not be fully undone. Your previous files are kept in {backup}. CydeLix will not try again by itself.";
            }
            else if (untouched)
            {
                _error = "The last update was not installed and nothing was changed. CydeLix will not try again by itself; choose Restart now when you want to.";
            }
            else
            {
                _error = "The last update could not be installed, so CydeLix kept the version you have. It will not try again by itself; choose Restart now when you want to.";
            }
        }
    }

    private string PermissionMessage() =>
        $"Update ready — CydeLix needs permission to write to {_opt.AppDirectory}";

    private void RecoverInterruptedSwap()
    {
        try
        {
            if (File.Exists(Path.Combine(_opt.AppDirectory, ".cc-swap.json")))
            {
                UpdateApplier.RecoverInterrupted(_opt.AppDirectory, new RealApplyFileSystem(), null);
            }
        }
        catch (Exception ex)
        {
            UpdateLog.Warn("Interrupted-swap check failed: " + ex.Message);
        }
    }

    /// <summary>Finds a downloaded update from an earlier session without re-downloading it.</summary>
    private void LoadStagedSafe()
    {
        try
        {
            StagedUpdate? found = UpdateStaging.FindNewest(_opt.UpdatesRoot, _opt.CurrentVersion, _verifier, m => UpdateLog.Warn(m), false);
            if (found is null)
            {
                return;
            }
            string? failed;
            lock (_gate)
            {
                // The failure reported at launch is taken exactly once and turned into a block on
                // the version found on disk, so it applies to the payload that failed.
                failed = _pendingFailure;
                _pendingFailure = null;
            }
            if (failed is not null)
            {
                _memory.Block(found.Version, failed, Now);
            }
            UpdateMemoryData memory = _memory.Read();
            bool sameWall = string.Equals(memory.BlockedVersion, found.Version, StringComparison.Ordinal);
            DateTime? deferUntil = _memory.PostponedUntil(found.Version, Now);
            lock (_gate)
            {
                // The service may already have moved on: a check can have won the race, or the
                // service was disposed before the disk work finished. An in-flight download or
                // apply owns the state now.
                if (_disposed || _staged is not null || _state is UpdateState.Downloading or UpdateState.Installing)
                {
                    return;
                }
                _staged = found;
                // With updates off, the payload is remembered but not offered. OnSettingsChanged
                // turns it into Ready when updates are switched back on.
                if (!Enabled)
                {
                    return;
                }
                _latest = found.Version;
                _notes = found.Notes;
                _state = UpdateState.Ready;
                if (sameWall)
                {
                    _blockedAutoApply = true;
                    if (memory.BlockedReason == "permission")
                    {
                        _needsPermission = true;
                        _error = PermissionMessage();
                    }
                }
                // A deferral saved in an earlier session is honored, not forgotten. The first
                // wake is already the short startup delay, so a deferral that ran out while the
                // app was closed is simply offered again then.
                _postponedUntilUtc = deferUntil is { } d && (_firstWakeUtc is null || d > _firstWakeUtc) ? d : _firstWakeUtc;
                Rearm();
            }
            UpdateLog.Info($"Found staged update {found.Version} from an earlier session.");
            Publish();
        }
        catch (Exception ex)
        {
            UpdateLog.Error("Staged update could not be loaded", ex);
        }
    }

    private void OnSettingsChanged(AppSettings s)
    {
        bool changed = false;
        lock (_gate)
        {
            if (_disposed || !_started)
            {
                return;
            }
            if (!Enabled)
            {
                // An install that has already been handed off is not interrupted by the setting;
                // everything else is cancelled and parked in Disabled.
                if (_state is not (UpdateState.Disabled or UpdateState.Installing))
                {
                    try
                    {
                        _cts?.Cancel();
                    }
                    catch
                    {
                    }
                    _state = UpdateState.Disabled;
                    _nextCheckUtc = null;
                    _applyAtUtc = null;
                    _installRequested = false;
                    _waitingForIdle = false;
                    changed = true;
                }
            }
            else if (_state == UpdateState.Disabled)
            {
                _state = _staged is not null ? UpdateState.Ready : UpdateState.Idle;
                // Turning updates back on schedules a check 10 seconds later instead of waiting
                // for the normal interval.
                _nextCheckUtc = Now + TimeSpan.FromSeconds(10);
                changed = true;
            }
            if (_state == UpdateState.Ready)
            {
                EvaluateApplyLocked();
                changed = true;
            }
            Rearm();
        }
        if (changed)
        {
            Publish();
        }
    }

    private void Rearm()
    {
        if (_disposed)
        {
            return;
        }
        DateTime? next = null;
        void Consider(DateTime? due)
        {
            if (due is { } d && (next is null || d < next.Value))
            {
                next = d;
            }
        }
        if (_cleanupPending)
        {
            Consider(_firstWakeUtc);
        }
        // Checks are scheduled only from the resting states. Checking, Downloading and Installing
        // already own the work, and Ready waits on apply and postpone times instead.
        if (Enabled && _state is UpdateState.Idle or UpdateState.UpToDate or UpdateState.Error)
        {
            Consider(_nextCheckUtc);
        }
        if (Enabled && _state == UpdateState.Ready)
        {
            Consider(_applyAtUtc);
            // A postpone that has already run out is not a wake-up time. Otherwise the timer would
            // fire repeatedly for a moment that has passed.
            if (_postponedUntilUtc is { } p && p > Now)
            {
                Consider(p);
            }
        }
        try
        {
            if (next is null)
            {
                _timer?.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }
            TimeSpan wait = next.Value - Now;
            // A due time already in the past fires at once instead of being passed to the timer as
            // a negative wait.
            if (wait < TimeSpan.Zero)
            {
                wait = TimeSpan.Zero;
            }
            // Cap a very long wait (at 24 days) so the timer re-evaluates.
            if (wait > TimeSpan.FromDays(24))
            {
                wait = TimeSpan.FromDays(24);
            }
            _timer?.Change(wait, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public async Task TickAsync()
    {
        bool apply, check;
        lock (_gate)
        {
            // Only one tick runs at a time. A firing that finds a tick already running just
            // returns. The running tick's finally block re-arms the timer, so no wake-up is lost.
            if (_disposed || _ticking)
            {
                return;
            }
            _ticking = true;
        }
        try
        {
            bool cleanup;
            lock (_gate)
            {
                DateTime now = Now;
                // Cleanup runs even while updates are turned off.
                cleanup = _cleanupPending && _firstWakeUtc is { } f && now >= f;
                if (cleanup)
                {
                    _cleanupPending = false;
                }
                if (_state == UpdateState.Ready && _postponedUntilUtc is { } p && now >= p)
                {
                    _postponedUntilUtc = null;
                    EvaluateApplyLocked();
                }
                apply = Enabled && _state == UpdateState.Ready && _applyAtUtc is { } at && now >= at;
                check = Enabled
                        && _state is UpdateState.Idle or UpdateState.UpToDate or UpdateState.Error
                        && _nextCheckUtc is { } due && now >= due;
            }
            if (cleanup)
            {
                await Task.Run(RunCleanup).ConfigureAwait(false);
            }
            if (apply)
            {
                await TryApplyAsync().ConfigureAwait(false);
            }
            else if (check)
            {
                await CheckNowAsync(false).ConfigureAwait(false);
            }
            else
            {
                Publish();
            }
        }
        catch (Exception ex)
        {
            UpdateLog.Error("Updater tick failed", ex);
        }
        finally
        {
            lock (_gate)
            {
                _ticking = false;
                // The timer is re-armed after every tick, whatever the outcome. A tick that throws
                // still leaves the next wake-up scheduled.
                Rearm();
            }
        }
    }

    // --- the check -----------------------------------------------------------------------

    /// <summary>Removes old backup folders and the update folders of versions already installed.</summary>
    public void RunCleanup()
    {
        try
        {
            int removed = UpdateStaging.DeleteOldBackups(_opt.AppDirectory, Now, UpdateStaging.BackupRetention);
            // Used payloads are not needed once the version they delivered has been installed;
            // the payload it staged next (if any) stays, for the apply that is still waiting.
            int pruned = UpdateStaging.PruneInstalled(_opt.UpdatesRoot, _opt.CurrentVersion);
            if (removed > 0 || pruned > 0)
            {
                UpdateLog.Info($"Cleanup removed {removed} old backup folder(s) and {pruned} used update folder(s).");
            }
        }
        catch (Exception ex)
        {
            UpdateLog.Warn("Cleanup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// One check: fetch the signed manifest, and if it is newer and signed, make sure the
    /// payload is downloaded and signed. Serialized; a second call while one runs is refused.
    /// </summary>
    public async Task CheckNowAsync(bool manual = true)
    {
        CancellationTokenSource cts = new();
        lock (_gate)
        {
            if (_disposed || !Enabled || _busy ||
                _state is UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing)
            {
                cts.Dispose();
                return;
            }
            _busy = true;
            _error = null;
            // Permission pends specifically on a Ready update. Once a check leaves Ready the
            // flag no longer describes anything.
            _needsPermission = _needsPermission && _state == UpdateState.Ready;
            _state = UpdateState.Checking;
            _cts = cts;
        }
        Publish();
        CancellationToken ct = cts.Token;
        bool failed = false, abandoned = false;
        try
        {
            UpdateLog.Info($"Checking {_opt.ManifestUri} ({(manual ? "requested" : "scheduled")})");
            string json = await _fetcher.GetManifestAsync(_opt.ManifestUri, ct).ConfigureAwait(false);
            UpdateManifest manifest = UpdateManifest.Parse(json);
            UpdateDecision decision = UpdatePolicy.Evaluate(manifest, _opt.CurrentVersion, _verifier);
            lock (_gate)
            {
                // _lastChecked records a manifest that was fetched and parsed, even when the
                // verdict rejects it.
                _lastChecked = Now;
            }
            // Notes are shown only when they are signed.
            string? notes = decision.NotesSigned ? manifest.Notes : null;
            switch (decision.Verdict)
            {
                case UpdateVerdict.UpToDate:
                    UpdateLog.Info($"Up to date: running {_opt.CurrentVersion}, website offers {manifest.Version}.");
                    // A staged update the website no longer offers is discarded.
                    DiscardWithdrawnStaged(manifest.Version);
                    lock (_gate)
                    {
                        _progress = null;
                        if (_staged is not null)
                        {
                            // A payload staged from the schedule in an earlier session waits for
                            // the same countdown and idle rules as one staged from this check.
                            _state = UpdateState.Ready;
                        }
                        else
                        {
                            _latest = manifest.Version;
                            _notes = null;
                            _state = UpdateState.UpToDate;
                            _failureStreak = 0;
                        }
                    }
                    break;
                case UpdateVerdict.Rejected:
                    UpdateLog.Warn("Manifest rejected: " + decision.Reason);
                    throw new UpdateException("The update information on the website could not be verified, so it was ignored.");
                default:
                    UpdateLog.Info($"Update available: {manifest.Version} ({manifest.Bytes} bytes, key {manifest.KeyId}); signature verified.");
                    await EnsureStagedAsync(manifest, notes, manual, ct).ConfigureAwait(false);
                    lock (_gate)
                    {
                        _failureStreak = 0;
                    }
                    break;
            }
        }
        catch (OperationCanceledException) when (_disposed || !Enabled)
        {
            abandoned = true;
            UpdateLog.Info("The check was cancelled because updates were switched off.");
        }
        catch (OperationCanceledException)
        {
            failed = true;
            Fail("The CydeLix website did not answer in time. Try again later.", "Timed out.");
        }
        catch (DeferredUpdateException ex)
        {
            Fail(ex.Message, ex.Message);
        }
        catch (UpdateException ex)
        {
            failed = true;
            Fail(ex.Message, ex.Message);
        }
        catch (HttpRequestException ex)
        {
            failed = true;
            Fail("CydeLix could not reach its website. Check your connection and try again.", "Network error: " + ex.Message);
        }
        catch (Exception ex)
        {
            failed = true;
            Fail("The update check did not finish. Try again later.", "Unexpected error: " + ex);
        }
        finally
        {
            lock (_gate)
            {
                _busy = false;
                // A later check may have installed its own source by now. Only clear _cts if it is
                // still this check's source, so that later check can still be cancelled.
                if (ReferenceEquals(_cts, cts))
                {
                    _cts = null;
                }
                if (abandoned)
                {
                    // A cancelled check costs no failure back-off; if updates are on again,
                    // check again shortly.
                    if (Enabled && !_disposed)
                    {
                        _nextCheckUtc = Now + TimeSpan.FromSeconds(10);
                    }
                }
                else
                {
                    if (failed)
                    {
                        _failureStreak++;
                    }
                    // _failureStreak is reset only by a successful check, so consecutive failures
                    // keep doubling the wait up to the cap.
                    _nextCheckUtc = Now + Jitter(failed ? FailureDelay(_failureStreak) : _opt.CheckInterval);
                }
                // Any path that ends in Ready, including a failure while something is staged,
                // recomputes the apply time before the timer is re-armed.
                if (_state == UpdateState.Ready)
                {
                    EvaluateApplyLocked();
                }
                Rearm();
            }
            cts.Dispose();
        }
        if (!abandoned)
        {
            Publish();
        }
    }

    /// <summary>
    /// The wait after a failed check: <see cref="UpdateServiceOptions.FailureRetry"/>, doubling
    /// per consecutive failure, at most one day.
    /// </summary>
    internal static TimeSpan FailureDelay(int streak)
    {
        // Example with a one-hour FailureRetry: streaks 1, 2, 3 wait 1, 2 and 4 hours. The
        // exponent stops at 6 (a factor of 64), and the 24-hour cap applies first anyway. A streak
        // of 0 or less is treated like 1.
        double hours = Math.Min(
            UpdateServiceOptions.FailureRetry.TotalHours * Math.Pow(2, Math.Clamp(streak - 1, 0, 6)),
            24);
        return TimeSpan.FromHours(hours);
    }

    /// <summary>
    /// Adds between 0 and JitterFraction of the base span. For example, a 6-hour interval with a
    /// fraction of 0.1 gives 6 h to 6 h 36 min, so many installs do not all check at the same
    /// moment.
    /// </summary>
    private TimeSpan Jitter(TimeSpan baseSpan) =>
        baseSpan + TimeSpan.FromMilliseconds(baseSpan.TotalMilliseconds * _opt.JitterFraction * _rng.NextDouble());

    /// <summary>Staged earlier (in an earlier session) but the website now offers nothing newer.</summary>
    private void DiscardWithdrawnStaged(string offered)
    {
        StagedUpdate? leftover;
        lock (_gate)
        {
            leftover = _staged;
            if (leftover is null || _state == UpdateState.Installing)
            {
                return;
            }
            _staged = null;
            _installRequested = false;
            _applyAtUtc = null;
            _postponedUntilUtc = null;
            _waitingForIdle = false;
            _blockedAutoApply = false;
            _needsPermission = false;
            _error = null;
            _latest = offered;
            _notes = null;
            _state = UpdateState.UpToDate;
        }
        UpdateLog.Warn($"Staged {leftover.Version} was withdrawn (the website now offers {offered}); discarding it.");
        UpdateStaging.TryDelete(leftover.VersionDir);
        // A record about a release the website no longer offers must not survive to block (or
        // postpone) a different build that later claims its number.
        _memory.ClearBlock();
        _memory.ClearPostpone();
    }

    private void Fail(string userMessage, string logMessage)
    {
        UpdateLog.Warn("Check failed: " + logMessage);
        lock (_gate)
        {
            if (_disposed || !Enabled)
            {
                return;
            }
            _lastChecked ??= Now;
            _error = userMessage;
            _progress = null;
            // A failure never costs a downloaded, verified update its "Ready" state.
            _state = _staged is not null ? UpdateState.Ready : UpdateState.Error;
        }
    }

    /// <summary>
    /// Makes sure the right payload is downloaded and verified, staging it only once that is
    /// established: every byte of the zip against the signed size and checksum, the zip
    /// entries against the signed list, and the files inside for untampered + trusted.
    /// </summary>
    private async Task EnsureStagedAsync(UpdateManifest manifest, string? notes, bool manual, CancellationToken ct)
    {
        lock (_gate)
        {
            _latest = manifest.Version;
            _notes = notes;
            // Already staged and verified for this exact version: nothing to download.
            if (_staged is not null && _staged.Version == manifest.Version)
            {
                _state = UpdateState.Ready;
                _progress = null;
                UpdateLog.Info(manifest.Version + " is already downloaded and verified.");
                return;
            }
        }
        // This exact build failed a download check before: downloading it again changes nothing.
        if (_memory.IsRejected(manifest.Version, manifest.Sha256))
        {
            UpdateLog.Info($"{manifest.Version} ({manifest.Sha256}) was downloaded before and refused; not downloading it again.");
            throw new DeferredUpdateException(
                $"Version {manifest.Version} was downloaded before but could not be used. CydeLix will not download it again until a new build is published.");
        }
        // A scheduled check never downloads on a metered connection; a manual check does.
        if (!manual && _hooks.IsMetered())
        {
            UpdateLog.Info($"{manifest.Version} is available; not downloading it on a metered connection.");
            throw new DeferredUpdateException(
                $"Version {manifest.Version} is available. CydeLix does not download it by itself on a metered connection; choose Check now to download it.");
        }
        lock (_gate)
        {
            _state = UpdateState.Downloading;
            _progress = 0;
            _bytesDone = 0;
            _bytesTotal = manifest.Bytes;
            _staged = null;
        }
        Publish();

        string versionDir = UpdateStaging.VersionDir(_opt.UpdatesRoot, manifest.Version);
        // Payloads for other versions go first, and the directory this one will be downloaded
        // into keeps only its partial download.
        UpdateStaging.PruneExcept(_opt.UpdatesRoot, manifest.Version);
        string zip = Path.Combine(versionDir, manifest.File);
        string part = zip + ".part";
        if (Directory.Exists(versionDir))
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(versionDir))
            {
                if (!string.Equals(entry, part, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateStaging.TryDelete(entry);
                }
            }
        }
        Directory.CreateDirectory(versionDir);
        Uri uri = UpdateUrls.ResolveFileUri(_opt.ManifestUri, manifest.File);

        Progress<long> progress = new(done => OnProgress(done, manifest.Bytes));
        UpdateLog.Info($"Downloading {uri} to {versionDir}" +
                       (File.Exists(part) ? $" (continuing a partial download of {new FileInfo(part).Length} bytes)" : ""));
        DownloadResult result;
        try
        {
            result = await _fetcher.DownloadAsync(uri, part, manifest.Bytes, progress, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || (!_disposed && Enabled))
        {
            // A payload that is the wrong size, empty or not a zip: the partial bytes are
            // useless and must not seed a resume.
            if (ex is UpdateException)
            {
                UpdateStaging.TryDelete(versionDir);
            }
            Audit(manifest.Version, "The download failed: " + ex.Message);
            throw;
        }

        // The hex checksum is compared case-insensitively, so a manifest written in upper case
        // still matches the fetcher's value.
        if (result.Bytes != manifest.Bytes || !string.Equals(result.Sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            UpdateStaging.TryDelete(versionDir);
            UpdateLog.Error($"Download rejected: got {result.Bytes} bytes sha256 {result.Sha256}; signed {manifest.Bytes} bytes sha256 {manifest.Sha256.ToLowerInvariant()}.");
            Audit(manifest.Version, "The downloaded file did not match the signed size and checksum and was discarded.");
            throw new UpdateException("The download did not match its signed checksum, so it was discarded.");
        }
        UpdateLog.Info($"Download verified: {result.Bytes} bytes, sha256 {result.Sha256} matches the signed value.");

        // The rename happens only after the size and checksum match. A zip under its final name
        // has therefore always been verified, while the .part name stays reserved for resumable
        // bytes.
        File.Move(part, zip, true);
        StagedUpdate staged;
        try
        {
            // Unpacking and the signature checks run on the thread pool.
            staged = await Task.Run(() => UpdateStaging.Stage(_opt.UpdatesRoot, manifest, zip, Now), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            UpdateStaging.TryDelete(versionDir);
            UpdateLog.Error("Checking the update failed", ex);
            Audit(manifest.Version, "The update could not be unpacked: " + ex.Message);
            // A refusal to use THIS build is remembered, so the next check does not download
            // the same bytes again. A failure that says nothing about the build (the disk was
            // full, the folder was busy) is left alone.
            if (ex is UpdateException or InvalidDataException)
            {
                _memory.Reject(manifest.Version, manifest.Sha256, ex.Message, Now);
            }
            throw new UpdateException(ex is UpdateException ? ex.Message : "The downloaded update could not be unpacked, so it was discarded.", ex);
        }

        UpdateLog.Info("Staged " + staged.Version + " in " + staged.VersionDir);
        // A block recorded for this version in an earlier session still holds: the update is
        // then not applied automatically.
        bool reCut = _memory.IsBlocked(staged.Version);
        lock (_gate)
        {
            _staged = staged;
            _progress = null;
            // _staged is kept even when updates were switched off during the download. Turning
            // updates back on moves straight to Ready without a new download.
            if (!Enabled)
            {
                return;
            }
            _state = UpdateState.Ready;
            _error = null;
            _needsPermission = false;
            _blockedAutoApply = reCut;
            EvaluateApplyLocked();
        }
    }

    private void OnProgress(long done, long total)
    {
        DateTime now = Now;
        lock (_gate)
        {
            _bytesDone = done;
            // For example, 512 of 2048 bytes gives 25.0. The value is capped at 100 in case the
            // server sends more than announced, and a total of 0 gives null instead of dividing by
            // zero.
            _progress = total > 0 ? Math.Round(Math.Min(100.0, done * 100.0 / total), 1) : null;
            // Progress is published at most every 250 ms and only while the window is visible. The
            // fields are still updated, so the next status read is current.
            if (now - _lastProgressPublishUtc < TimeSpan.FromMilliseconds(250) || !_hooks.WindowVisible())
            {
                return;
            }
            _lastProgressPublishUtc = now;
        }
        Publish();
    }

    /// <summary>
    /// Decides whether a verified update may be applied automatically right now, and when.
    /// Hard stops are here (not only in the UI): a postpone still running, auto-install off,
    /// a recorded block, elevation needed. Must hold the lock.
    /// </summary>
    private void EvaluateApplyLocked()
    {
        if (_state != UpdateState.Ready || _staged is null)
        {
            _applyAtUtc = null;
            return;
        }
        DateTime now = Now;
        if (_installRequested)
        {
            // The operator asked for it now; the countdown and idle rules are theirs, not ours.
            _applyAtUtc = now;
            return;
        }
        if (_postponedUntilUtc is { } postponedUntil && postponedUntil > now)
        {
            _applyAtUtc = null;
            return;
        }
        if (!AutoInstall || _blockedAutoApply || ElevationNeeded())
        {
            _applyAtUtc = null;
            return;
        }
        // With the window visible, the user gets the countdown to postpone or install. With no
        // window, nobody is watching, so the apply is due at once.
        _applyAtUtc = _hooks.WindowVisible() ? now + _opt.Countdown : now;
    }

    private bool ElevationNeeded()
    {
        // The writability probe is cached for the life of the process. ApplyNowAsync probes again
        // directly instead of relying on this cached value.
        if (_elevationNeeded is { } known)
        {
            return known;
        }
        Func<bool>? check = _hooks.NeedsElevation;
        bool needs = check is not null
            ? check()
            : !Platform.IsElevated && !UpdateApplier.IsWritable(_opt.AppDirectory);
        _elevationNeeded = needs;
        return needs;
    }

    // --- install / postpone --------------------------------------------------------------

    /// <summary>The manual install action. Fails with InvalidParams unless something is staged and ready.</summary>
    public UpdateStatusDto Install()
    {
        lock (_gate)
        {
            if (!Enabled || _state != UpdateState.Ready || _staged is null)
            {
                throw RpcException.InvalidParams("There is no update ready to install.");
            }
            _installRequested = true;
            _blockedAutoApply = false;
            _postponedUntilUtc = null;
            _needsPermission = false;
            _error = null;
            _applyAtUtc = Now;
            Rearm();
        }
        // An explicit "Restart & install" is a fresh decision about exactly this payload; it
        // clears any remembered block or postpone for it, which an explicit action supersedes.
        _memory.ClearBlock();
        _memory.ClearPostpone();
        // The apply runs on the thread pool so the RPC call returns its status at once.
        _ = Task.Run(TickAsync);
        return Status();
    }

    public UpdateStatusDto Postpone(int minutes)
    {
        // The range is one minute to one week (10080 minutes). Zero, negative and huge requests
        // are pulled into it.
        minutes = Math.Clamp(minutes, 1, 7 * 24 * 60);
        string? version;
        DateTime until;
        lock (_gate)
        {
            _installRequested = false;
            _waitingForIdle = false;
            _applyAtUtc = null;
            until = Now + TimeSpan.FromMinutes(minutes);
            _postponedUntilUtc = until;
            version = _staged?.Version;
            Rearm();
        }
        // With nothing staged, the postpone only affects this session's state and is not saved to
        // disk.
        if (version is not null)
        {
            // The postpone is remembered for this version, so it survives a restart.
            _memory.Postpone(version, until);
        }
        UpdateLog.Info($"Install postponed for {minutes} minutes.");
        Publish();
        return Status();
    }

    private async Task TryApplyAsync()
    {
        StagedUpdate staged;
        bool beginWaiting = false, waiting = false;
        lock (_gate)
        {
            if (_state != UpdateState.Ready || _staged is null)
            {
                return;
            }
            staged = _staged;
            // While a job runs, the apply is retried every 5 seconds. The waiting message is
            // logged and published only on the first refusal, not on every retry.
            if (!_hooks.Idle())
            {
                beginWaiting = !_waitingForIdle;
                _waitingForIdle = true;
                waiting = true;
                _applyAtUtc = Now + TimeSpan.FromSeconds(5);
                Rearm();
            }
            else
            {
                _waitingForIdle = false;
                // Installing is set under the same lock that found the machine idle. A check or a
                // settings change arriving now sees Installing and leaves the apply alone.
                _state = UpdateState.Installing;
                _error = null;
                _applyAtUtc = null;
            }
        }
        if (waiting)
        {
            if (beginWaiting)
            {
                UpdateLog.Info("A job is running; the install waits for it to finish.");
                Publish();
            }
            return;
        }
        Publish();

        await ApplyNowAsync(staged).ConfigureAwait(false);
    }

    private async Task ApplyNowAsync(StagedUpdate staged)
    {
        try
        {
            // Re-verify everything before launching anyone: the staged folder and each of its
            // files must still match the manifest that was checked earlier. Nothing is trusted
            // because it was staged before.
            StagedUpdate? proved = await Task.Run(() => UpdateStaging.TryLoad(staged.VersionDir, _opt.CurrentVersion, _verifier, m => UpdateLog.Warn(m), true)).ConfigureAwait(false);
            if (proved is null)
            {
                UpdateLog.Error("Staged " + staged.Version + " failed its integrity check and was removed.");
                Audit(staged.Version, "The staged update failed its integrity check and was discarded.");
                UpdateStaging.TryDelete(staged.VersionDir);
                lock (_gate)
                {
                    _staged = null;
                    _installRequested = false;
                    _state = UpdateState.Error;
                    _error = "The downloaded update failed its integrity check and was discarded. It will be downloaded again.";
                    // The payload is gone, so a check five minutes later downloads it again rather
                    // than waiting for the normal interval.
                    _nextCheckUtc = Now + TimeSpan.FromMinutes(5);
                    Rearm();
                }
                Publish();
                return;
            }

            RelaunchPayload payload = _hooks.CaptureRelaunch();
            bool elevation = _hooks.NeedsElevation is { } probe ? probe() : !Platform.IsElevated && !UpdateApplier.IsWritable(_opt.AppDirectory);
            string scriptPath = Path.Combine(_opt.AppDirectory, "CydeLix.exe");
            UpdateLog.Info($"Installing {staged.Version}: starting {scriptPath} to replace the files in {_opt.AppDirectory}" + (elevation ? " (administrator rights needed)" : ""));
            (ApplyStartOutcome outcome, string? error) = _hooks.StartApply(new ApplyLaunch(
                ApplierExe: scriptPath,
                SourceDir: staged.VersionDir,
                TargetDir: _opt.AppDirectory,
                WaitPid: Environment.ProcessId,
                WaitStartTicks: UpdateApplier.CurrentProcessStartTicks(),
                RelaunchPayload: RelaunchCodec.Encode(payload),
                Elevate: elevation));
            switch (outcome)
            {
                case ApplyStartOutcome.Started:
                    // The host shuts the app down; the apply process takes over from there.
                    _hooks.RequestExit();
                    return;
                case ApplyStartOutcome.Declined:
                    UpdateLog.Warn("Administrator rights were declined; the update stays staged.");
                    Audit(staged.Version, $"Administrator permission to write to {_opt.AppDirectory} was not given; the update stays staged.");
                    // A declined elevation is remembered for this version. After a restart it is
                    // offered again with the permission message instead of being auto-applied.
                    _memory.Block(staged.Version, "permission", Now);
                    lock (_gate)
                    {
                        _state = UpdateState.Ready;
                        _installRequested = false;
                        _blockedAutoApply = true;
                        _needsPermission = true;
                        _error = PermissionMessage();
                        _applyAtUtc = null;
                        Rearm();
                    }
                    break;
                default:
                    throw new UpdateException(error ?? "The install step could not be started.");
            }
        }
        catch (Exception ex)
        {
            UpdateLog.Error("Install could not be started", ex);
            Audit(staged.Version, "The install could not be started: " + ex.Message);
            // Safe rather than sorry: do not resume auto-installing this build at once, or a
            // start that keeps failing would also keep relaunching the app.
            _memory.Block(staged.Version, "start failed: " + ex.Message, Now);
            lock (_gate)
            {
                _state = UpdateState.Ready;
                _installRequested = false;
                _blockedAutoApply = true;
                _error = "The update could not be installed. Try again from Settings.";
                _applyAtUtc = null;
                Rearm();
            }
        }
        // The Declined and failure paths both reach this point. Started has already returned.
        Publish();
    }

    private void Audit(string version, string details)
    {
        try
        {
            _services.Audit.Append("app.update.failed", version, AuditOutcome.Failure,
                detail: details, actor: AutoActor());
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // _disposed is set first under the lock, so callbacks and checks still in flight see
            // it and stop changing state.
            _disposed = true;
        }
        try
        {
            _services.Settings.Changed -= OnSettingsChanged;
        }
        catch
        {
        }
        try
        {
            _cts?.Cancel();
        }
        catch
        {
        }
        try
        {
            _timer?.Dispose();
        }
        catch
        {
        }
        // The fetcher is disposed only if it implements IDisposable; the service owns it from
        // construction.
        if (_fetcher is IDisposable disposableFetcher)
        {
            disposableFetcher.Dispose();
        }
    }
}
