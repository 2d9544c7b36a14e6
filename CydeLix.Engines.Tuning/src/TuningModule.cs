/*
 * Wires the gaming boost, shader-cache, volume optimizer and Copilot services into the RPC router,
 * and keeps a boost's tweaks reversible even if the process dies. The constructor builds every
 * service over one AppServices. Register exposes them as RPC methods and, when an undo service
 * exists, adds a Gaming undo handler. Starting a boost journals an undo entry and writes a JSON
 * marker file; ending it deletes the marker and closes that entry. At startup
 * RecoverInterruptedBoostAsync applies the undo entry named by any leftover marker, and StopAsync
 * ends a still-active boost before exit.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Core.Settings;
using CydeLix.Engines.Tuning.Common;
using CydeLix.Engines.Tuning.Copilot;
using CydeLix.Engines.Tuning.Gaming;
using CydeLix.Engines.Tuning.Optimize;

namespace CydeLix.Engines.Tuning;

/// <summary>
/// Hosts the gaming boost, the shader-cache cleaner, the volume optimizer and the Copilot
/// on the RPC router.
/// </summary>
public sealed class TuningModule : IRpcModule
{
    /// <summary>
    /// Display name only; the methods registered below use the gaming., optimize. and copilot.
    /// prefixes.
    /// </summary>
    public string Name => "gaming, optimize, copilot";

    /// <summary>The marker file recording an active, un-ended boost session. JSON:
    /// { SessionId, UndoEntryId, ProfileId, ProfileName, StartedUtc }. Written when a boost
    /// starts, deleted when the boost ends or has been reversed.</summary>
    public const string ActiveBoostFileName = "active-boost.json";

    private readonly AppServices _services;
    private readonly GameProfileStore _profiles;
    private readonly GameDetector _games;
    private readonly BoostEngine _boost;
    private readonly ShaderCacheService _shaders;
    private readonly OptimizeService _optimize;
    private readonly FactsCollector _facts;
    private readonly CopilotService _copilot;
    /// <summary>
    /// Full path of the marker file, directly under the app root. It is touched only through
    /// ReadMarker, WriteMarker and DeleteMarker.
    /// </summary>
    private readonly string _activeBoostFile;
    /// <summary>
    /// Held only around the IsActive check in BoostAsync, because a lock cannot span the await on
    /// StartAsync that follows it.
    /// </summary>
    private readonly object _boostGate = new object();

    /// <summary>
    /// Production constructor: real Windows tweaks, with null passed for the volume source and the
    /// process runner.
    /// </summary>
    public TuningModule(AppServices services)
        : this(services, new WindowsSystemTweaks(runner: null), volumes: null, runner: null) { }

    /// <summary>Test seam: substitute the system surface (<see cref="ISystemTweaks"/>), the volume
    /// provider (<see cref="IVolumeSource"/>) and the process runner. The single-argument
    /// constructor uses <see cref="WindowsSystemTweaks"/> and passes <c>null</c> for
    /// <paramref name="volumes"/> and <paramref name="runner"/>.</summary>
    public TuningModule(
        AppServices services,
        ISystemTweaks tweaks,
        IVolumeSource? volumes = null,
        IProcessRunner? runner = null)
    {
        _services = services;
        _activeBoostFile = Path.Combine(services.Paths.Root, ActiveBoostFileName);
        _profiles = new GameProfileStore(services.Paths.Profiles);
        _games = new GameDetector(runner);
        // Every boost state change is pushed to clients as a gaming.state event. The engine is
        // given a predicate backed by the ignore list's protected programs.
        _boost = new BoostEngine(tweaks, state => services.Router.Emit("gaming.state", state),
            isIgnoreProtected: name => services.Ignore.IsProtectedProgram(name));
        _shaders = new ShaderCacheService(services);
        _optimize = new OptimizeService(services, volumes, runner);
        // The collector gets delegates rather than snapshots, so profiles, shader caches and boost
        // state are read each time facts are gathered.
        _facts = new FactsCollector(
            services.Router,
            ct => Task.FromResult(_profiles.List().ToArray()),
            async ct => (await _shaders.ListAsync(ct).ConfigureAwait(false)).ToArray(),
            () => _boost.State);
        // Built after _facts because the Copilot takes the collector.
        _copilot = new CopilotService(services, _facts);
    }

    public BoostEngine Boost => _boost;

    public GameProfileStore Profiles => _profiles;

    public CopilotService Copilot => _copilot;

    public OptimizeService Optimize => _optimize;

    public void Register(RpcRouter router)
    {
        router.Register<GameProfile[]>("gaming.profiles", _ => Task.FromResult(_profiles.List().ToArray()));
        // The audit uses the profile that Save returns, not the request, so the logged id and
        // counts match what was stored.
        router.Register<GameProfile, GameProfile>("gaming.saveProfile", (p, _) =>
        {
            var saved = _profiles.Save(p);
            _services.Audit.Append("gaming.saveProfile", saved.Name, AuditOutcome.Success,
                detail: $"id {saved.Id}, {saved.SuspendList.Count} suspend entries, power {saved.PowerPlan}");
            return Task.FromResult(saved);
        });
        router.RegisterVoid<IdRequest>("gaming.deleteProfile", (p, _) =>
        {
            // A null request or a blank id gives InvalidParams. A Delete that returns false gives
            // NotFound. The audit text shows that deleting a built-in id resets it to defaults
            // instead of removing it.
            if (p is null || string.IsNullOrWhiteSpace(p.Id))
                throw RpcException.InvalidParams("A profile id is required.");
            if (!_profiles.Delete(p.Id))
                throw RpcException.NotFound("Profile " + p.Id);
            _services.Audit.Append("gaming.deleteProfile", p.Id, AuditOutcome.Success,
                detail: GameProfileStore.IsBuiltInId(p.Id) ? "built-in profile reset to defaults" : "custom profile removed");
            return Task.CompletedTask;
        });
        router.Register<DetectedGame[]>("gaming.detectGames", async ct =>
            (await _games.DetectAsync(ct).ConfigureAwait(false)).ToArray());
        router.Register<BoostRequest, BoostState>("gaming.boost", BoostAsync);
        // Ends with reason "user". If no boost is active, EndBoostAsync returns
        // BoostState.Inactive without touching the marker.
        router.Register<BoostState>("gaming.endBoost", async _ => await EndBoostAsync("user").ConfigureAwait(false));
        router.Register<BoostState>("gaming.state", _ => Task.FromResult(_boost.State));
        router.Register<ShaderCache[]>("gaming.shaderCaches", async ct =>
            (await _shaders.ListAsync(ct).ConfigureAwait(false)).ToArray());
        // A null request passes null ids through to ClearAsync.
        router.Register<IdsRequest, JobHandle>("gaming.clearShaderCaches", (p, ct) => _shaders.ClearAsync(p?.Ids, ct));

        // Analysis is off when the request or its Analyze flag is null.
        router.Register<VolumesRequest, VolumeInfo[]>("optimize.volumes", async (p, ct) =>
            (await _optimize.VolumesAsync(p?.Analyze ?? false, ct).ConfigureAwait(false)).ToArray());
        // These handlers pass the request with the null-forgiving operator and leave validation to
        // the services.
        router.Register<OptimizeRequest, JobHandle>("optimize.run", (p, ct) => _optimize.RunAsync(p!, ct));

        router.Register<CopilotAskRequest, CopilotAskHandle>("copilot.ask", (p, ct) => _copilot.AskAsync(p!, ct));
        router.RegisterVoid<CopilotSessionRef>("copilot.stop", (p, ct) => _copilot.StopAsync(p!, ct));
        router.Register<CopilotSessionRef, CopilotAskHandle>("copilot.checkup", (p, ct) => _copilot.CheckupAsync(p!, ct));
        router.Register<CopilotSuggestionsRequest, CopilotSuggestions>("copilot.suggestions", (p, _) => Task.FromResult(_copilot.Suggestions(p)));
        router.Register<CopilotSession[]>("copilot.sessions.list", _ => Task.FromResult(_copilot.ListSessions().ToArray()));
        router.Register<CopilotIdRequest, CopilotSessionGetResult>("copilot.sessions.get", (p, _) => Task.FromResult(_copilot.GetSession(p!)));
        router.Register<CopilotNewSessionRequest, CopilotSession>("copilot.sessions.new", (p, _) => Task.FromResult(_copilot.NewSession(p)));
        router.RegisterVoid<CopilotIdRequest>("copilot.sessions.delete", (p, _) => { _copilot.DeleteSession(p!); return Task.CompletedTask; });
        router.Register<CopilotRenameRequest, CopilotSession>("copilot.sessions.rename", (p, _) => Task.FromResult(_copilot.RenameSession(p!)));
        router.RegisterVoid<CopilotFeedbackRequest>("copilot.feedback", (p, _) => { _copilot.Feedback(p!); return Task.CompletedTask; });
        router.Register<DetectedLlm[]>("copilot.detect", async ct =>
            (await _copilot.DetectAsync(ct).ConfigureAwait(false)).ToArray());

        router.Register<CopilotPostNoticeRequest, CopilotNotice>("copilot.postNotice", (p, _) => Task.FromResult(_copilot.PostNotice(p!)));
        router.Register<CopilotNoticeList>("copilot.notices.list", _ => Task.FromResult(_copilot.ListNotices()));
        router.Register<CopilotNoticeIdsRequest, CopilotNoticeList>("copilot.notices.markRead", (p, _) => Task.FromResult(_copilot.MarkNoticesRead(p!)));
        router.Register<CopilotNoticeIdsRequest, CopilotNoticeList>("copilot.notices.dismiss", (p, _) => Task.FromResult(_copilot.DismissNotices(p!)));

        router.Register<CopilotSettings>("copilot.settings.get", ct => _copilot.GetSettingsAsync(ct));
        router.Register<CopilotSettingsPatch, CopilotSettings>("copilot.settings.set", (p, ct) => _copilot.SetSettingsAsync(p!, ct));

        // Every event the router emits is fed to the facts collector. Each call to Register adds
        // one more subscription.
        router.EventEmitted += _facts.Observe;

        // The Gaming undo handler exists only when an undo service does, matching BoostAsync,
        // which journals only in that case.
        if (_services.Undo is not null)
        {
            _services.Undo.RegisterHandler(UndoKind.Gaming, async (entry, steps, _, ct) =>
            {
                // BoostAsync writes the session step first, with the session id as its target. An
                // entry without such a step leaves sessionId null and goes straight to the journal
                // replay below.
                var sessionStep = steps.FirstOrDefault(s => s.Action == "session");
                var sessionId = sessionStep?.Target;

                // The boost is still active in THIS process: end it properly (which reverses and closes it).
                if (sessionId is not null && _boost.ActiveSessionId == sessionId)
                {
                    // Reason "undo" makes EndBoostAsync skip MarkRevertedAsync, since the undo
                    // service closing this entry is the caller.
                    var ended = await EndBoostAsync("undo").ConfigureAwait(false);
                    return UndoHandlerResult.All(ended.Actions.Count);
                }

                // A marker for a DIFFERENT session (or none) means that boost already ended and was
                // reverted at the time, so there is nothing left to reverse.
                var marker = ReadMarker();
                // Example: the entry is for session A but the marker names session B, or there is
                // no marker at all (null is not A). Either way the entry is skipped, because only
                // the still-unended session keeps a marker.
                if (sessionId is not null && marker?.SessionId != sessionId)
                {
                    _services.Audit.Append("gaming.undo", entry.Description, AuditOutcome.Skipped,
                        detail: "the boost had already ended and its tweaks were restored at that time; nothing to reverse");
                    return UndoHandlerResult.None;
                }

                // No engine session (a previous run whose process died): replay the recorded gaming steps.
                var weSteps = steps.Where(s => s.Engine == "gaming" && s.Action != "session")
                    .Select(BoostStep.FromUndoStep).ToList();
                var reverseResult = await _boost.ReverseStepsAsync(weSteps, ct: ct).ConfigureAwait(false);
                // Access denied without elevation is reported as NeedsElevation, so the caller can
                // retry elevated. The throw comes before DeleteMarker, so the marker survives for
                // startup recovery.
                if (reverseResult.AccessDenied && !Platform.IsElevated)
                {
                    _services.Audit.Append("gaming.undo", entry.Description, AuditOutcome.Failure,
                        detail: $"{reverseResult.Reverted:N0} of {Words.Count(reverseResult.Attempted, "tweak")} reversed; access denied for the rest");
                    throw RpcException.NeedsElevation(
                        $"Reversing the boost session ({reverseResult.Reverted:N0} of {Words.Count(reverseResult.Attempted, "tweak")} restored so far)");
                }
                // A partial result, e.g. 3 of 5 tweaks reverted, is audited as a failure with the
                // last error attached.
                _services.Audit.Append("gaming.undo", entry.Description,
                    reverseResult.Complete ? AuditOutcome.Success : AuditOutcome.Failure,
                    detail: reverseResult.Complete
                        ? Words.Count(reverseResult.Reverted, "tweak") + " reversed from the journal"
                        : $"{reverseResult.Reverted:N0} of {Words.Count(reverseResult.Attempted, "tweak")} reversed from the journal: {reverseResult.LastError}");
                // A partial reversal keeps the marker so the startup recovery can finish it.
                if (reverseResult.Complete)
                    DeleteMarker();
                // Attempted, reverted and last-error counts go back to the undo service, which
                // decides how to close the entry.
                return new UndoHandlerResult(
                    reverseResult.Attempted, reverseResult.Reverted, reverseResult.LastError);
            });
        }
    }

    /// <summary>
    /// Validates the request, resolves the profile, refuses if a boost is already active, starts
    /// it, audits, then journals the session and writes the crash marker.
    /// </summary>
    private async Task<BoostState> BoostAsync(BoostRequest? request, CancellationToken ct)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ProfileId))
            throw RpcException.InvalidParams("A profile id is required.");
        var profile = _profiles.Get(request.ProfileId) ?? throw RpcException.NotFound("Gaming profile " + request.ProfileId);

        lock (_boostGate)
        {
            if (_boost.IsActive)
                throw RpcException.Busy("A boost session is already active. End it before starting another.");
        }

        BoostState state;
        // RpcExceptions from the engine pass through unchanged. Anything else is audited as a
        // failure and wrapped with -32603, the JSON-RPC internal-error code.
        try { state = await _boost.StartAsync(profile, ct).ConfigureAwait(false); }
        catch (RpcException) { throw; }
        catch (Exception ex)
        {
            _services.Audit.Append("gaming.boost", profile.Name, AuditOutcome.Failure, detail: ex.Message);
            throw new RpcException(-32603, "The boost could not be applied: " + ex.Message);
        }
        // Freed memory is attached only when positive; zero or less is logged as no byte count.
        _services.Audit.Append("gaming.boost", profile.Name, AuditOutcome.Success,
            bytes: state.FreedMemoryBytes > 0 ? state.FreedMemoryBytes : null,
            detail: string.Join("; ", state.Actions));

        // Journal the session so it shows up in Safety and can be reversed the same way. The session
        // step goes first and carries the session id so the reverser can tell which session it was.
        if (_services.Undo is not null)
        {
            // A journaling failure is only logged. The boost stays applied and its state is still
            // returned, but without a marker no crash recovery is possible.
            try
            {
                // itemCount excludes the session step. Example: 4 applied tweaks give 5 undo steps
                // and an itemCount of 4. A null session id is stored as an empty target.
                var undoSteps = new List<UndoStep>
                {
                    new("gaming", "session", state.SessionId ?? "", profile.Id, profile.Name),
                };
                undoSteps.AddRange(_boost.CurrentSteps.Select(s => s.ToUndoStep()));
                var entry = await _services.Undo.RecordAsync(
                    UndoKind.Gaming, "Gaming boost: " + profile.Name, undoSteps, itemCount: undoSteps.Count - 1,
                    ct: ct).ConfigureAwait(false);

                // The marker is what recovers the un-ended boost after THIS process is terminated
                // (crash, kill): startup finds it and reverses the matching entry.
                Log.Info("Boost session " + state.SessionId + " recorded as undo entry " + entry.Id);
                // The marker is skipped if the engine's active session changed while the entry was
                // being recorded, e.g. the boost ended during the await. This keeps a marker from
                // pointing at a session that is no longer applied.
                if (_boost.ActiveSessionId == state.SessionId)
                    WriteMarker(new ActiveBoostMarker(
                        state.SessionId ?? "", entry.Id, profile.Id, profile.Name,
                        state.StartedUtc ?? DateTime.UtcNow));
            }
            catch (Exception ex) { Log.Warn("Boost undo entry could not be recorded: " + ex.Message); }
        }
        return state;
    }

    /// <summary>
    /// Ends the active boost and removes its marker. It closes the undo entry only when the
    /// reversal was complete and the marker matches the session.
    /// </summary>
    private async Task<BoostState> EndBoostAsync(string reason)
    {
        if (!_boost.IsActive) return BoostState.Inactive;
        var marker = ReadMarker();
        // The marker is read before the engine ends and before DeleteMarker runs, because its
        // UndoEntryId is needed to close the entry afterwards.
        var (state, result) = await _boost.EndDetailedAsync(reason).ConfigureAwait(false);
        // The boost is over; drop its marker.
        DeleteMarker();
        // The audit target is the profile id, not the profile name used by the boost audit.
        _services.Audit.Append("gaming.endBoost", state.ProfileId, AuditOutcome.Success,
            detail: reason + ": " + string.Join("; ", state.Actions));
        // Close the boost's undo entry once its tweaks were fully reversed. An undo ("undo")
        // is closed by the caller.
        if (reason != "undo" && result is not null && result.Complete && _services.Undo is not null &&
            marker?.UndoEntryId is { Length: > 0 } undoId && marker.SessionId == state.SessionId)
        {
            // Reached only when the reason is not "undo", the result is complete, an undo service
            // exists and the marker names this session with a non-empty entry id. Otherwise the
            // entry stays open.
            try
            {
                await _services.Undo.MarkRevertedAsync(undoId,
                    $"the boost ended ({reason}); {Words.Count(result.Reverted, "tweak")} reversed").ConfigureAwait(false);
            }
            catch (Exception ex) { Log.Warn("Boost undo entry " + undoId + " could not be closed: " + ex.Message); }
        }
        return state;
    }

    /// <summary>Identifies the boost session a marker refers to and the undo entry that
    /// reverses it.</summary>
    public sealed record ActiveBoostMarker(
        string SessionId, string UndoEntryId, string ProfileId, string ProfileName, DateTime StartedUtc);

    /// <summary>
    /// Returns null for a missing file, unreadable or malformed JSON, or an empty SessionId, so
    /// callers treat all of these as no marker. It never throws.
    /// </summary>
    private ActiveBoostMarker? ReadMarker()
    {
        try
        {
            if (!File.Exists(_activeBoostFile)) return null;
            var marker = JsonSerializer.Deserialize<ActiveBoostMarker>(File.ReadAllText(_activeBoostFile), RpcJson.Options);
            return string.IsNullOrEmpty(marker?.SessionId) ? null : marker;
        }
        catch (Exception ex)
        {
            Log.Warn("Active boost marker could not be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Creates the root directory if needed and overwrites any earlier marker. On failure it only
    /// logs, leaving the boost running without crash recovery.
    /// </summary>
    private void WriteMarker(ActiveBoostMarker marker)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_activeBoostFile)!);
            File.WriteAllText(_activeBoostFile, JsonSerializer.Serialize(marker, RpcJson.Options), System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Log.Warn("Active boost marker could not be written (a crash during this boost will not be recovered automatically): " + ex.Message);
        }
    }

    private void DeleteMarker()
    {
        // File.Delete does nothing when the file is absent, so this is called without checking
        // first.
        try { File.Delete(_activeBoostFile); }
        catch (Exception ex) { Log.Warn("Active boost marker could not be removed: " + ex.Message); }
    }

    /// <summary>
    /// Finds a boost session an unexpected exit left applied and reverses it through its undo entry.
    /// </summary>
    public async Task RecoverInterruptedBoostAsync(CancellationToken ct)
    {
        // With no marker there is nothing to recover, so there is no log, audit or toast.
        var marker = ReadMarker();
        if (marker is null) return;
        // Without an undo service or entry id nothing can be applied. The marker is dropped so the
        // warning is not repeated at every startup.
        if (_services.Undo is null || string.IsNullOrEmpty(marker.UndoEntryId))
        {
            Log.Warn("Boost session " + marker.SessionId + " was interrupted but has no undo entry; nothing can be restored automatically.");
            DeleteMarker();
            return;
        }
        Log.Info($"Boost session {marker.SessionId} ({marker.ProfileName}) was interrupted by an unexpected exit; applying undo entry {marker.UndoEntryId}");
        int attempted;
        try
        {
            // The count ApplyAsync returns is used as the number of reversed tweaks in the audit
            // and toast.
            attempted = await _services.Undo.ApplyAsync(marker.UndoEntryId, ct).ConfigureAwait(false);
        }
        catch (RpcException ex) when (ex.Code is -32602 or -32002)
        {
            // These two error codes end recovery quietly, with the marker removed and no audit or
            // toast.
            Log.Info("Interrupted boost " + marker.SessionId + ": " + ex.Message);
            DeleteMarker();
            return;
        }
        catch (Exception ex)
        {
            // Any other failure keeps the marker, so the next startup tries again. The user is
            // also pointed to the Undo view.
            Log.Warn("Interrupted boost " + marker.SessionId + " could not be reversed: " + ex.Message);
            _services.Audit.Append("gaming.boost.recover", marker.ProfileName, AuditOutcome.Failure, detail: ex.Message);
            Toast("Gaming boost not restored", $"CydeLix exited unexpectedly during '{marker.ProfileName}' and its tweaks could not be reversed automatically: {ex.Message}. Open Safety > Undo to reverse them.", "warning");
            return;
        }
        DeleteMarker();
        _services.Audit.Append("gaming.boost.recover", marker.ProfileName, AuditOutcome.Success,
            detail: Words.Count(attempted, "tweak") + " reversed after an unexpected exit during session " + marker.SessionId);
        // Example: attempted 1 gives "1 change was reversed"; attempted 3 gives "3 changes were
        // reversed".
        Toast("Gaming boost restored", $"CydeLix exited unexpectedly during '{marker.ProfileName}'; {attempted} change{(attempted == 1 ? "" : "s")} {(attempted == 1 ? "was" : "were")} reversed.", "info");
        // Tells connected clients the boost is no longer active after the recovered reversal.
        _services.Router.Emit("gaming.state", BoostState.Inactive);
    }

    /// <summary>
    /// Toasts are sent as app.toast router events carrying title, body and level.
    /// </summary>
    private void Toast(string title, string body, string level)
        => _services.Router.Emit("app.toast", new { title, body, level });

    /// <summary>
    /// Recovery runs first and its exceptions are only logged, so a bad marker cannot stop the
    /// module from starting.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        // A gaming session the program exited without reversing would otherwise stay in place;
        // recover it before anything else so the machine is consistent again.
        try { await RecoverInterruptedBoostAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { Log.Warn("Interrupted boost recovery failed: " + ex.Message); }

        // Warm the game detector so the Gaming view answers quickly, after a delay that keeps it
        // clear of startup.
        if (LaunchMode.StartedHidden(_services.Settings.Current))
        {
            // A start hidden in the tray skips the warm-up entirely; detection then happens on
            // first request.
            Log.Debug("Game detection warm-up skipped: started in the tray");
            return;
        }
        // Fire-and-forget: StartAsync does not wait for it. It waits 20 seconds, runs detection
        // once, and treats cancellation through ct as a normal shutdown.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
                await _games.DetectAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { /* shutting down */ }
            catch (Exception ex) { Log.Warn("Game detection warm-up failed: " + ex.Message); }
        }, ct);
    }

    /// <summary>
    /// Shuts down the optimizer and disposes the Copilot, then ends any boost with reason
    /// "shutdown". A complete reversal closes its undo entry. If ending throws before the marker is
    /// deleted, the next startup recovers the boost instead.
    /// </summary>
    public async Task StopAsync()
    {
        // Shut down the optimizer and the Copilot.
        _optimize.Shutdown();
        _copilot.Dispose();
        // End a boost session still in place so its tweaks are reversed before exit.
        try { await EndBoostAsync("shutdown").ConfigureAwait(false); }
        catch (Exception ex) { Log.Warn("Boost session could not be ended at shutdown: " + ex.Message); }
    }
}
