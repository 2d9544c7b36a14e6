/*
 * Runs the AutoBeast workflow of scanning, planning and executing, with scan sessions, built plans
 * and the single active run all held under one lock. A scan is admitted by StartScan and run by
 * RunSessionAsync, which stores the completed map and detections on its session and emits
 * autobeast.complete or autobeast.error. PlanAsync turns a completed, recent session into a plan
 * and keeps it for Execute, which re-checks locks, acknowledgements and options before handing the
 * plan to the executor as a job. Run chains a deferred scan, planning and execution inside one
 * job, and PreviewAsync scans quickly and returns only the plan's impact.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Core;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Execution;
using CydeLix.Engines.AutoBeast.Infrastructure;
using CydeLix.Engines.AutoBeast.Planning;
using CydeLix.Engines.AutoBeast.Platform;
using CydeLix.Engines.AutoBeast.Scanning;
using CydeLix.Engines.AutoBeast.Store;

namespace CydeLix.Engines.AutoBeast;

/// <summary>
/// Holds every scan session and built plan in memory, capped by MaxRetainedScans and
/// MaxRetainedPlans, and reports scan results through router events rather than return values.
/// </summary>
public sealed class AutoBeastEngine
{
    /// <summary>How old a completed scan may be before it cannot back a plan.</summary>
    public static readonly TimeSpan ScanMaxAgeForPlan = TimeSpan.FromHours(24);

    /// <summary>How long an ad-hoc preview waits for its silent scan.</summary>
    public static readonly TimeSpan PreviewTimeout = TimeSpan.FromMinutes(10);

    /// <summary>Per-source timeout for the plan's fact gathering, so an unresponsive subsystem degrades instead of stalling.</summary>
    public static readonly TimeSpan FactTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Retained non-background scans; the older ones are pruned and cancelled.</summary>
    public const int MaxRetainedScans = 3;
    /// <summary>How many built plans may be executed by id; older ones must be re-planned.</summary>
    public const int MaxRetainedPlans = 8;

    /// <summary>The busy message for a scan that could not start because another one runs.</summary>
    public const string ScanBusyMessage = "A scan is already running; wait for it or cancel it";

    /// <summary>
    /// Shared application services: router, jobs, settings, ignore list, restore points and undo.
    /// </summary>
    private readonly AppServices _services;
    private readonly ISystemProbe _probe;
    private readonly IProcessRunner _runner;
    private readonly IDetectorRunner _detectors;
    private readonly IReadOnlyList<VectorDefinition> _catalog;
    /// <summary>
    /// Case-insensitive lookup over the catalog; duplicate ids, including ones that differ only in
    /// case, make the constructor throw from ToDictionary.
    /// </summary>
    private readonly IReadOnlyDictionary<string, VectorDefinition> _byId;
    private readonly AutoBeastStore _store;
    private readonly Executor _executor;
    private readonly Scanner _scanner;
    /// <summary>
    /// Map read from the store by LoadLastMap; Latest falls back to it when no foreground session
    /// has completed.
    /// </summary>
    private BloatMap _loadedMap;
    /// <summary>
    /// Job id of the one AutoBeast run allowed at a time; read and written under _gate, and cleared
    /// by IsRunActive once that job is gone or no longer running.
    /// </summary>
    private string _activeRunJobId;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so the undo handler is registered at most once.
    /// </summary>
    private int _undoRegistered;

    // Every piece of mutable engine state is guarded by this one lock.
    private readonly object _gate = new();
    /// <summary>
    /// Scan sessions in start order, oldest first; Latest and eviction depend on that order.
    /// </summary>
    private readonly List<ScanSession> _sessions = new();
    /// <summary>
    /// Built plans in creation order; the oldest is dropped first once the cap is exceeded.
    /// </summary>
    private readonly List<PlanEntry> _plans = new();

    /// <summary>
    /// Source of "now" for the plan and scan age checks and the fact timestamp; session start times
    /// use DateTime.UtcNow directly.
    /// </summary>
    internal Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public AutoBeastEngine(AppServices services, ISystemProbe probe = null, IProcessRunner runner = null,
        IDetectorRunner detectors = null, IReadOnlyList<VectorDefinition> catalog = null)
    {
        _services = services;
        _probe = probe ?? new WindowsSystemProbe();
        _runner = runner ?? new ProcessRunner();
        _detectors = detectors ?? new Detectors(services.Paths);
        _catalog = catalog ?? Vectors.All;
        // Ids compare case-insensitively everywhere, so "X" and "x" name the same vector.
        _byId = _catalog.ToDictionary(v => v.Id, StringComparer.OrdinalIgnoreCase);
        _store = new AutoBeastStore(services.Paths);
        // The executor and the scanner share the same probe, runner, detectors and store as the
        // engine.
        _executor = new Executor(services, _probe, _runner, _detectors, _store) { Catalog = _catalog };
        _scanner = new Scanner(services, _probe, _runner, _detectors, _catalog, _store);
    }

    /// <summary>The catalog this engine scans and executes against.</summary>
    public IReadOnlyList<VectorDefinition> Catalog => _catalog;

    /// <summary>The settings, run history and last-map store.</summary>
    public AutoBeastStore Store => _store;

    /// <summary>The background scan orchestrator.</summary>
    internal Scanner Scanner => _scanner;

    // ---- Catalog & profiles (cheap, always available) ------------------------------------

    /// <summary>The whole catalog as wire DTOs.</summary>
    public IReadOnlyList<BloatVector> VectorsDto() => _catalog.Select(v => v.ToDto()).ToArray();

    /// <summary>The built-in run profiles.</summary>
    public IReadOnlyList<AutoBeastProfile> Profiles() => RunProfiles.All;

    // ---- Scanning ------------------------------------------------------------------------

    /// <summary>Starts a scan on a background task and returns a handle for autobeast.complete / .error;
    /// the caller's task returns once the scan has started.</summary>
    public AutoBeastScanHandle Scan(AutoBeastScanRequest request)
    {
        // Selection errors are thrown here, before any session is registered.
        var (vectors, quick) = ResolveSelection(request.VectorIds, request.ProfileId, request.Quick);

        // Background defaults to false, so a plain scan becomes the pinned foreground session;
        // requireIdle makes it fail with Busy while any scan runs.
        var session = StartScan(vectors, quick, request.Background ?? false, requireIdle: true, deferred: false);

        return new AutoBeastScanHandle { ScanId = session.Id };
    }

    /// <summary>Cancels a scan; a no-op once it has finished.</summary>
    public void Cancel(AutoBeastScanHandle handle)
    {
        // An unknown id and a session already evicted from the retained list both produce
        // NotFound.
        var session = FindSession(handle.ScanId) ?? throw RpcException.NotFound("Scan " + handle.ScanId);
        // A finished session is left as it is, so its state and map do not change.
        if (session.IsFinished) return;
        Log.Info("AutoBeast scan " + session.Id + " cancelled by request");
        session.Cancel();
    }

    /// <summary>The completed map of a finished scan.</summary>
    public BloatMap Map(AutoBeastScanHandle handle) => CompletedSession(handle.ScanId).Map;

    /// <summary>The most recent completed map: foreground sessions first, then the loaded one.</summary>
    public BloatMap Latest()
    {
        // Three passes in priority order: the newest completed foreground map, then the map loaded
        // from the store, then the newest completed background map. With sessions [fg completed,
        // bg completed], the foreground map wins even though the background one is newer.
        lock (_gate)
        {
            for (int i = _sessions.Count - 1; i >= 0; i--)
                if (!_sessions[i].Background && _sessions[i].State == ScanState.Completed && _sessions[i].Map != null)
                    return _sessions[i].Map;
            if (_loadedMap != null) return _loadedMap;
            for (int i = _sessions.Count - 1; i >= 0; i--)
                if (_sessions[i].State == ScanState.Completed && _sessions[i].Map != null)
                    return _sessions[i].Map;
            return null;
        }
    }

    /// <summary>Loads the persisted last map without scanning, so a restarted service can answer recall
    /// and the window can list the last findings. Failures are logged, never thrown.</summary>
    public void LoadLastMap()
    {
        try
        {
            // Read outside the lock so store I/O does not hold _gate; only the assignment is
            // guarded.
            var map = _store.LastMap;
            lock (_gate) _loadedMap = map;
            if (map != null) Log.Info($"AutoBeast: loaded the last map ({map.ScanId}, {map.CompletedUtc:u})");
        }
        catch (Exception ex) { Log.Warn("AutoBeast: the last map could not be loaded: " + ex.Message); }
    }

    /// <summary>
    /// Explicit vector ids take precedence over the profile, and the profile over the full catalog.
    /// Quick comes from the request, else the profile, else false; e.g. quick null with a quick
    /// profile yields true.
    /// </summary>
    private (IReadOnlyList<VectorDefinition> Vectors, bool Quick) ResolveSelection(string[] vectorIds,
        string profileId, bool? quick)
    {
        AutoBeastProfile profile = null;
        if (!string.IsNullOrWhiteSpace(profileId))
        {
            // A named profile is validated even when explicit ids override its vector list,
            // because it still supplies the quick default.
            profile = RunProfiles.Find(profileId);
            if (profile == null)
                throw RpcException.InvalidParams(
                    $"Unknown profile '{profileId}'. Use one of: {string.Join(", ", RunProfiles.All.Select(p => p.Id))}.");
        }

        IReadOnlyList<VectorDefinition> vectors;
        if (vectorIds != null && vectorIds.Length > 0)
        {
            // Each unknown id is listed once, case-insensitively, so ["a","A"] reports a single
            // entry.
            var unknown = vectorIds.Where(id => !_byId.ContainsKey(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (unknown.Length != 0)
                throw RpcException.InvalidParams("Unknown vector ids: " + string.Join(", ", unknown) + ".");
            var wanted = new HashSet<string>(vectorIds, StringComparer.OrdinalIgnoreCase);
            // Results keep catalog order rather than request order, and duplicate requested ids
            // collapse to one vector.
            vectors = _catalog.Where(v => wanted.Contains(v.Id)).ToArray();
        }
        else if (profile != null)
        {
            // The profile's vector ids come from RunProfiles and are resolved against this
            // engine's catalog.
            var ids = new HashSet<string>(RunProfiles.VectorIdsFor(profile, _catalog), StringComparer.OrdinalIgnoreCase);
            vectors = _catalog.Where(v => ids.Contains(v.Id)).ToArray();
        }
        else
        {
            vectors = _catalog;
        }

        return (vectors, quick ?? profile?.Quick ?? false);
    }

    /// <summary>Registers a session and starts its scan on a background task. Retention keeps at most
    /// three recent scans, always the pinned foreground one, pruning the oldest background sessions.</summary>
    private ScanSession StartScan(IReadOnlyList<VectorDefinition> vectors, bool quick, bool background,
        bool requireIdle, bool deferred = false)
    {
        // The session is created outside the lock; the id is "scan-" followed by eight random hex
        // digits.
        var session = new ScanSession(NewId("scan-"), vectors, quick, background, DateTime.UtcNow);
        lock (_gate)
        {
            // The idle check and the Add happen under the same lock, so two concurrent callers
            // cannot both pass the check.
            if (requireIdle && _sessions.Any(s => s.IsRunning))
                throw RpcException.Busy(ScanBusyMessage);

            _sessions.Add(session);
            // With four sessions, the newest foreground one is pinned and the new one is
            // protected; the first other background session is evicted, or the oldest other
            // session if none is background. Evicted sessions are cancelled as well as forgotten.
            while (_sessions.Count > MaxRetainedScans)
            {
                var pinned = _sessions.LastOrDefault(s => !s.Background);
                var evict = _sessions.FirstOrDefault(s => s.Background && s != pinned && s != session)
                    ?? _sessions.First(s => s != pinned && s != session);
                _sessions.Remove(evict);
                evict.Cancel();
                Log.Debug($"AutoBeast: evicted scan {evict.Id} (background={evict.Background})");
            }
        }
        // Deferred sessions get no task here; Run's job starts them later and sets Task itself, so
        // Task stays null until then.
        if (!deferred)
            session.Task = Task.Run(() => RunSessionAsync(session));
        return session;
    }

    /// <summary>Runs one admitted scan session to completion on whichever task admitted it.</summary>
    private async Task RunSessionAsync(ScanSession session)
    {
        try
        {
            // Settings are read once at start, and the session's own token makes Cancel and
            // eviction end the scan.
            var output = await _scanner.RunAsync(session, _store.Settings, session.Cts.Token).ConfigureAwait(false);
            // The map is copied with the session's background flag so listeners and Latest can
            // tell the two kinds apart.
            var completed = output.Map with { Background = session.Background };
            session.Complete(completed, output.Detections);
            // Only foreground maps are persisted, so a background scan never replaces the map
            // LoadLastMap reads after a restart.
            if (!session.Background)
            {
                // A save failure is logged, and autobeast.complete is still emitted.
                try { _store.SaveLastMap(completed); }
                catch (Exception ex) { Log.Warn("AutoBeast: the map could not be saved: " + ex.Message); }
            }
            _services.Router.Emit("autobeast.complete", completed);
        }
        catch (OperationCanceledException)
        {
            session.MarkCancelled();
            Log.Info("AutoBeast scan " + session.Id + " cancelled");
            _services.Router.Emit("autobeast.error", new { ScanId = session.Id, Error = "The scan was cancelled." });
        }
        catch (Exception ex)
        {
            Log.Error("AutoBeast scan " + session.Id + " failed", ex);
            session.Fail("The scan failed: " + ex.Message);
            _services.Router.Emit("autobeast.error", new { ScanId = session.Id, Error = session.Error });
        }
    }

    private ScanSession FindSession(string scanId)
    {
        // Null or empty ids are treated as not found; otherwise the match is ordinal and
        // case-sensitive.
        if (string.IsNullOrEmpty(scanId)) return null;
        lock (_gate) return _sessions.FirstOrDefault(s => s.Id.Equals(scanId, StringComparison.Ordinal));
    }

    private ScanSession CompletedSession(string scanId)
    {
        var session = FindSession(scanId) ?? throw RpcException.NotFound("Scan " + scanId);
        // Running becomes Busy so a caller can retry; cancelled or failed sessions report their
        // stored error under code -32002.
        return session.State switch
        {
            ScanState.Completed => session,
            ScanState.Running => throw RpcException.Busy("Scan " + session.Id + " is still running; wait for autobeast.complete."),
            _ => throw new RpcException(-32002, session.Error ?? "The scan did not complete.")
        };
    }

    /// <summary>True while any scan is running, including background scans.</summary>
    internal bool IsScanRunning { get { lock (_gate) return _sessions.Any(s => s.IsRunning); } }

    /// <summary>Ids of current sessions, for tests.</summary>
    internal IReadOnlyList<string> SessionIds { get { lock (_gate) return _sessions.Select(s => s.Id).ToArray(); } }

    // ---- Planning ------------------------------------------------------------------------

    /// <summary>Reduces a completed scan to a prioritised plan without executing it.</summary>
    public ExecutionPlan Plan(AutoBeastPlanRequest request) =>
        PlanAsync(request, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Rejects a scan completed more than 24 hours ago by Clock, e.g. one finished 25 hours
    /// earlier. Facts are gathered fresh for each plan, and the plan is remembered so Execute can
    /// find it.
    /// </summary>
    public async Task<ExecutionPlan> PlanAsync(AutoBeastPlanRequest request, CancellationToken ct)
    {
        var session = CompletedSession(request.ScanId);
        var map = session.Map;
        if (Clock() - map.CompletedUtc > ScanMaxAgeForPlan)
            throw RpcException.InvalidParams("The scan is older than a day; scan again");

        var facts = await GatherFactsAsync(ct).ConfigureAwait(false);
        var plan = Planner.Build(map, _catalog, session.Detections, request, _store.Settings, facts, NewId("plan-"),
            _services.Ignore);
        // Remembering happens before the plan is returned, so its id can be executed at once.
        Remember(plan, session, request.Options);
        Log.Info($"AutoBeast plan {plan.PlanId} for scan {session.Id}: {plan.Steps.Count} steps, {plan.Skipped.Count} skipped, {plan.Impact.Bytes} bytes at {VectorDefinition.Wire(plan.Aggressiveness)}");
        return plan;
    }

    /// <summary>Stores a built plan so autobeast.execute can run it later by id.</summary>
    private void Remember(ExecutionPlan plan, ScanSession session, AutoBeastOptions options)
    {
        // The file listings are dropped: plan steps carry the files.
        var detections = new Dictionary<string, DetectionResult>(StringComparer.OrdinalIgnoreCase);
        // Only vectors that are plan steps keep evidence; detections for skipped or unlisted
        // vectors are not carried into the entry.
        foreach (var step in plan.Steps)
            if (session.Detections.TryGetValue(step.VectorId, out var det) && det != null)
                detections[step.VectorId] = det with { Paths = Array.Empty<string>() };

        lock (_gate)
        {
            // Null options become an empty options object, which Execute treats as "use defaults"
            // when comparing.
            _plans.Add(new PlanEntry(plan, detections, session.Id, options ?? new AutoBeastOptions()));
            while (_plans.Count > MaxRetainedPlans) _plans.RemoveAt(0);
        }
    }

    private PlanEntry FindPlan(string planId)
    {
        if (string.IsNullOrEmpty(planId)) return null;
        // Ordinal match; a plan dropped by the cap of eight is no longer found.
        lock (_gate) return _plans.FirstOrDefault(p => p.Plan.PlanId.Equals(planId, StringComparison.Ordinal));
    }

    /// <summary>Detection evidence kept with a plan, by vector, for tests of the cap retention.</summary>
    internal IReadOnlyDictionary<string, DetectionResult> PlanDetections(string planId) => FindPlan(planId)?.Detections;

    /// <summary>Gathers the planner's input facts once, bounded per source.</summary>
    private async Task<PlannerFacts> GatherFactsAsync(CancellationToken ct)
    {
        // Each source fails on its own: a missing or slow source yields null, empty or false and
        // the plan is still built from the rest.
        RestorePointStatus restore = null;
        if (_services.RestorePoints is { } restoreService)
        {
            // Bounded by FactTimeout; cancellation from the caller propagates, while a timeout or
            // other error only drops the restore facts.
            try { restore = await restoreService.StatusAsync(ct).WaitAsync(FactTimeout, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { Log.Debug("AutoBeast: restore point status unavailable: " + ex.Message); }
        }

        IReadOnlyList<DriveFacts> drives;
        // A probe failure gives an empty drive list instead of failing the plan.
        try { drives = _probe.Drives(); }
        catch (Exception ex) { Log.Warn("AutoBeast: drives could not be listed: " + ex.Message); drives = Array.Empty<DriveFacts>(); }

        // Asked over the router with the same per-source timeout; a null result counts as not over
        // budget.
        var vault = await _services.Router.TryInvokeAsync<VaultStatusMirror>(
            "safety.quarantine.status", null, FactTimeout, ct).ConfigureAwait(false);

        int? recentUpdateDays = null;
        // Stays null when the age cannot be determined.
        try { recentUpdateDays = SystemGates.For(_probe, _runner).RecentUpdateDays(); }
        catch (Exception ex) { Log.Debug("AutoBeast: recent update age unavailable: " + ex.Message); }

        return new PlannerFacts(_probe.IsElevated, _probe.IsCrossUserElevation, restore, drives,
            vault?.OverBudget ?? false, Clock(), recentUpdateDays);
    }

    // ---- Executing -----------------------------------------------------------------------

    /// <summary>Executes a previously built plan as a job, behind its gates. Locked vectors and
    /// acknowledged ids are re-checked against the live settings and the plan.</summary>
    public JobHandle Execute(AutoBeastExecuteRequest request)
    {
        // Each plan id can be found only while it is among the last eight built.
        var entry = FindPlan(request.PlanId) ?? throw RpcException.NotFound("Plan " + request.PlanId);
        var plan = entry.Plan;
        // Age is measured from plan creation, not from the scan, so a plan made from a 20-hour-old
        // scan is still usable for 24 hours.
        if (Clock() - plan.CreatedUtc > ScanMaxAgeForPlan)
            throw RpcException.InvalidParams("The plan is older than a day; plan again");

        // Settings may have changed since planning: any step whose vector is now locked or
        // protected rejects the whole execution and asks for a new plan.
        var locked = plan.Steps.Where(s => _store.Settings.LockedVectorIds.Contains(s.VectorId, StringComparer.OrdinalIgnoreCase)
            || _services.Ignore.IsProtectedItem("autobeast", s.VectorId)).Select(s => s.VectorId).ToArray();
        if (locked.Length != 0)
            throw RpcException.InvalidParams($"Vectors were locked after plan {plan.PlanId} was built; plan again: {string.Join(", ", locked)}.");

        // Acknowledgements must name plan steps; acknowledging "x" for a plan without an "x" step
        // is rejected rather than ignored.
        var stepIds = new HashSet<string>(plan.Steps.Select(s => s.VectorId), StringComparer.OrdinalIgnoreCase);
        var acknowledged = new HashSet<string>(request.Acknowledged ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var unknown = acknowledged.Where(id => !stepIds.Contains(id)).ToArray();
        if (unknown.Length != 0)
            throw RpcException.InvalidParams($"Acknowledged vectors are not part of plan {plan.PlanId}: {string.Join(", ", unknown)}.");

        // The quarantine/restore-point options must equal what the plan was built for.
        var wantedOptions = entry.Options;
        var o = request.Options;
        // A caller may restate an option but not change it. The plan's quarantine choice defaults
        // to true; its restore-point choice defaults to the current app setting at execution time.
        if (o != null && o.Quarantine != null && o.Quarantine != (wantedOptions.Quarantine ?? true))
            throw RpcException.InvalidParams("The vault option changed since the plan was built; plan again");
        if (o != null && o.CreateRestorePoint != null
            && o.CreateRestorePoint != (wantedOptions.CreateRestorePoint ?? _services.Settings.Current.AutoRestorePoint))
            throw RpcException.InvalidParams("The restore point option changed since the plan was built; plan again");
        // The run always uses the plan's own options, never the request's, so unspecified request
        // values cannot change behaviour.
        var runOptions = new AutoBeastOptions
        {
            Quarantine = wantedOptions.Quarantine ?? true,
            CreateRestorePoint = wantedOptions.CreateRestorePoint,
        };
        var options = BuildOptions(runOptions, acknowledged, RunActor.User, null);

        // The active-run check and recording the new job id share the lock, so two Execute calls
        // cannot both start a run.
        lock (_gate)
        {
            if (IsRunActive()) throw RpcException.Busy("An AutoBeast run is already in progress; wait for it to finish.");
            // The completion callback clears the active run only when it still holds this job's
            // id.
            var handle = _executor.Start(plan, entry.Detections, options, run => { ClearActiveRun(run.JobId); });
            _activeRunJobId = handle.JobId;
            Log.Info($"AutoBeast run {handle.JobId} started for plan {plan.PlanId} ({plan.Steps.Count} steps, {acknowledged.Count} acknowledged)");
            return handle;
        }
    }

    /// <summary>
    /// Unset request values fall back to the app settings; keep-restore-points comes from the
    /// AutoBeast settings.
    /// </summary>
    private ExecuteOptions BuildOptions(AutoBeastOptions requested, IReadOnlySet<string> acknowledged, RunActor actor, string profileId)
    {
        var appSettings = _services.Settings.Current;
        return new ExecuteOptions(
            Quarantine: requested?.Quarantine ?? appSettings.QuarantineByDefault,
            CreateRestorePoint: requested?.CreateRestorePoint ?? appSettings.AutoRestorePoint,
            Acknowledged: acknowledged,
            Actor: actor,
            ProfileId: profileId,
            KeepRestorePoints: _store.Settings.KeepRestorePoints);
    }

    /// <summary>
    /// Must run under _gate. Clears a stale id when the job is unknown or has stopped running, so a
    /// lost callback cannot block later runs.
    /// </summary>
    private bool IsRunActive()
    {
        if (_activeRunJobId == null) return false;
        var job = _services.Jobs.Get(_activeRunJobId);
        if (job == null || job.Status != JobStatus.Running) { _activeRunJobId = null; return false; }
        return true;
    }

    private void ClearActiveRun(string jobId)
    {
        // The id comparison keeps a late callback from an older run from clearing a newer run's
        // id.
        lock (_gate) if (_activeRunJobId == jobId) _activeRunJobId = null;
    }

    /// <summary>Runs a profile end to end as one job: scan profile-scoped, plan, execute eligible
    /// steps with safe defaults. The scan is cancelled on job cancellation.</summary>
    public JobHandle Run(AutoBeastRunRequest request)
    {
        // Unlike Scan, a missing profile is NotFound and its scope and quick flag are used as they
        // are.
        var profile = RunProfiles.Find(request.ProfileId)
            ?? throw RpcException.NotFound($"Profile '{request.ProfileId}'");
        var (vectors, quick) = ResolveSelection(null, profile.Id, profile.Quick);
        var actor = request.Actor.GetValueOrDefault();
        // The job id is made before the lock so _activeRunJobId can be set before the job exists.
        var jobId = "job-" + Guid.NewGuid().ToString("N").Substring(0, 16);
        var runOptions = new AutoBeastOptions { Quarantine = true, CreateRestorePoint = _services.Settings.Current.AutoRestorePoint };

        lock (_gate)
        {
            if (IsRunActive()) throw RpcException.Busy("An AutoBeast run is already in progress; wait for it to finish.");
            if (_sessions.Any(s => s.IsRunning)) throw RpcException.Busy(ScanBusyMessage);
            // requireIdle is off because the same check was just made under the lock, which is
            // re-entrant. The session is deferred and its scan starts inside the job, so it runs
            // under job cancellation and progress.
            var session = StartScan(vectors, quick, request.Background ?? true, requireIdle: false, deferred: true);
            _activeRunJobId = jobId;
            Log.Info($"AutoBeast run {jobId}: profile {profile.Id} ({VectorDefinition.Wire(profile.Aggressiveness)}, quick={quick}) by {actor}");
            return _services.Jobs.Start(JobKind.AutoBeast,
                ctx => RunProfileAsync(ctx, session, profile, actor, runOptions), jobId);
        }
    }

    private async Task<JobOutcome> RunProfileAsync(JobContext ctx, ScanSession session, AutoBeastProfile profile,
        RunActor actor, AutoBeastOptions runOptions)
    {
        ctx.Report(0, "Scanning for " + profile.Name);
        // Cancelling the job cancels the scan; disposing the registration stops later job
        // cancellations from reaching the session.
        using var link = ctx.CancellationToken.Register(session.Cancel);
        try
        {
            var sessionRun = RunSessionAsync(session);
            // Setting Task lets StopAsync wait on this deferred session like any other.
            session.Task = sessionRun;
            await sessionRun.ConfigureAwait(false);
            // RunSessionAsync swallows cancellation, so job cancellation is re-raised here
            // explicitly.
            ctx.ThrowIfCancelled();
            if (session.State != ScanState.Completed)
            {
                ctx.Outcome.Fail(null, session.Error ?? "The scan did not complete.", "scan");
                return ctx.Outcome;
            }

            ctx.Report(-1, "Planning");
            // The plan is built directly instead of through PlanAsync, which skips the 24-hour age
            // check and the CompletedSession lookup for a scan that has just finished.
            var facts = await GatherFactsAsync(ctx.CancellationToken).ConfigureAwait(false);
            var request = new AutoBeastPlanRequest { ScanId = session.Id, Aggressiveness = profile.Aggressiveness, Options = runOptions };
            var plan = Planner.Build(session.Map, _catalog, session.Detections, request, _store.Settings, facts,
                NewId("plan-"), _services.Ignore);
            Remember(plan, session, runOptions);
            Log.Info($"AutoBeast run {ctx.JobId}: plan {plan.PlanId} with {plan.Steps.Count} steps");

            // An empty acknowledgement set is passed: an unattended run acknowledges nothing.
            var options = BuildOptions(runOptions, new HashSet<string>(StringComparer.OrdinalIgnoreCase), actor, profile.Id);
            return await _executor.RunWithinAsync(ctx, plan, session.Detections, options).ConfigureAwait(false);
        }
        finally { ClearActiveRun(ctx.JobId); }
    }

    // ---- Preview, guide, settings, history, summary --------------------------------------

    /// <summary>Scans quickly in the background, plans and returns the plan's impact. Waits up to the
    /// preview timeout for the scan; the token bounds the wait.</summary>
    public async Task<ImpactPreview> PreviewAsync(AutoBeastPreviewRequest request, CancellationToken ct)
    {
        // Always quick and always background, regardless of the profile's own quick flag.
        var profile = RunProfiles.Find(request.ProfileId) ?? throw RpcException.NotFound($"Profile '{request.ProfileId}'");
        var (vectors, _) = ResolveSelection(null, profile.Id, true);
        // requireIdle makes a preview fail with Busy while any other scan runs; StartScan has
        // already started its task.
        var session = StartScan(vectors, true, true, requireIdle: true);

        // On timeout or caller cancellation the scan is cancelled too, so it does not keep running
        // after the caller gives up.
        try { await session.Task.WaitAsync(PreviewTimeout, ct).ConfigureAwait(false); }
        catch (TimeoutException) { session.Cancel(); throw RpcException.Busy($"The preview scan did not finish within {PreviewTimeout.TotalMinutes:0} minutes; try again later."); }
        catch (OperationCanceledException) { session.Cancel(); throw; }
        if (session.State != ScanState.Completed)
            throw new RpcException(-32603, session.Error ?? "The preview scan did not complete.");

        var previewOptions = new AutoBeastOptions { Quarantine = true, CreateRestorePoint = _services.Settings.Current.AutoRestorePoint };
        // Goes through PlanAsync, so the preview plan is remembered like any other and counts
        // toward the cap of eight.
        var plan = await PlanAsync(new AutoBeastPlanRequest
        { ScanId = session.Id, Aggressiveness = profile.Aggressiveness, Options = previewOptions }, ct).ConfigureAwait(false);
        return plan.Impact;
    }

    /// <summary>The guide for one vector: the catalog card, with manual steps where only a human can.</summary>
    public BloatGuide Guide(VectorIdRequest request)
    {
        // A null id is looked up as an empty string and ends in NotFound.
        if (!_byId.TryGetValue(request.VectorId ?? "", out var v))
            throw RpcException.NotFound("Vector '" + request.VectorId + "'");

        // Non-automatic vectors use their own guide when one exists; otherwise one is built from
        // the description and tool, with a summary that differs between informational and manual
        // vectors.
        if (v.Mode != BloatMode.Auto)
        {
            if (v.Guide != null) return v.Guide.ToDto();
            var steps = new List<string> { v.Description };
            if (!string.IsNullOrEmpty(v.Tool)) steps.Add("Tool: " + v.Tool);
            return new BloatGuide
            {
                Summary = v.Mode == BloatMode.Informational
                    ? v.Name + " is not reclaimed by AutoBeast."
                    : "How to free " + v.Name + " by hand.",
                Steps = steps,
                Commands = string.IsNullOrEmpty(v.Tool) ? null : new[] { v.Tool },
                DocsUrl = v.Sources.FirstOrDefault(s => s.StartsWith("http", StringComparison.OrdinalIgnoreCase)),
                Warning = null
            };
        }

        // Automatic vectors get a guide describing what AutoBeast will do, ending with the
        // vector's undo text; irreversible vectors add a warning that they are acknowledged
        // individually.
        var owner = string.IsNullOrEmpty(v.Tool) ? "the documented method for this location" : v.Tool;
        return new BloatGuide
        {
            Summary = "AutoBeast handles " + v.Name + " automatically; no manual steps are needed.",
            Steps = new[] { v.Description, "When it is part of a plan, AutoBeast uses " + owner + ".", v.Undo },
            Commands = string.IsNullOrEmpty(v.Tool) ? null : new[] { v.Tool },
            DocsUrl = v.Sources.FirstOrDefault(s => s.StartsWith("http", StringComparison.OrdinalIgnoreCase)),
            Warning = v.Reversible ? null : "This step cannot be undone once it has run; it is acknowledged individually in the plan."
        };
    }

    /// <summary>The current AutoBeast settings.</summary>
    public AutoBeastSettings Settings() => _store.Settings;

    /// <summary>Validates locked vector ids against the catalog, then patches and persists the settings.</summary>
    public AutoBeastSettings SetSettings(AutoBeastSettingsPatch patch)
    {
        if (patch.LockedVectorIds is { } locked)
        {
            // Blank entries are skipped and ids are trimmed before lookup, so " x " validates as
            // "x"; unknown ids reject the whole patch before anything is stored.
            var unknown = locked.Where(id => !string.IsNullOrWhiteSpace(id) && !_byId.ContainsKey(id.Trim())).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (unknown.Length != 0)
                throw RpcException.InvalidParams("Unknown vector ids in lockedVectorIds: " + string.Join(", ", unknown) + ".");
        }

        var current = _store.Patch(patch);
        Log.Info($"AutoBeast settings updated: {VectorDefinition.Wire(current.Aggressiveness)}, {current.LockedVectorIds.Count} locked, keep {current.KeepRestorePoints} restore points, min confidence {current.MinConfidence}");
        return current;
    }

    /// <summary>Recent runs, capped at 50.</summary>
    public IReadOnlyList<AutoBeastRun> History(HistoryRequest request) => _store.Runs(Math.Clamp(request.Limit ?? 20, 1, 50));

    /// <summary>The small flat result for the tray and dashboards: reclaimable and guided bytes, date.</summary>
    public AutoBeastSummary Summary()
    {
        var settings = _store.Settings;
        DateTime? lastRun = null;
        // History errors leave the last-run date null instead of failing the summary.
        try { lastRun = _store.Runs(1).FirstOrDefault()?.CompletedUtc; }
        catch (Exception ex) { Log.Debug("AutoBeast: run history unavailable: " + ex.Message); }

        var map = Latest();
        // With no map, only the last-run date is filled in.
        if (map == null) return new AutoBeastSummary { LastRunUtc = lastRun };

        // Reclaimable: automatic, eligible, unlocked findings with size (Guided status covers the
        // separate guided line); guided: the guided status bytes.
        var level = VectorDefinition.Rank(settings.Aggressiveness);
        long reclaimable = 0, guided = 0;
        int findings = 0;
        foreach (var f in map.Findings)
        {
            // A finding counts when it has any bytes or any items, whatever its status.
            if (f.Bytes > 0 || f.Count > 0) findings++;
            // Guided bytes go only to the guided total and never also to reclaimable.
            if (f.Status == FindingStatus.Guided) { guided += f.Bytes; continue; }
            if (f.Status != FindingStatus.Ready) continue;
            if (!_byId.TryGetValue(f.VectorId, out var v)) continue;
            // Vectors that need acknowledgement are left out, matching an unattended run that
            // acknowledges nothing.
            if (!v.IsAutomatic || v.RequiresAcknowledgement) continue;
            if (settings.LockedVectorIds.Contains(v.Id, StringComparer.OrdinalIgnoreCase)) continue;
            if (_services.Ignore.IsProtectedItem("autobeast", v.Id)) continue;
            if (VectorDefinition.Rank(v.MinAggressiveness!.Value) > level) continue;
            reclaimable += f.Bytes;
        }

        return new AutoBeastSummary
        {
            ScanId = map.ScanId,
            ScannedUtc = map.CompletedUtc,
            ReclaimableBytes = reclaimable,
            GuidedBytes = guided,
            UnaccountedBytes = map.Drives.Sum(d => d.UnaccountedBytes),
            Findings = findings,
            LastRunUtc = lastRun
        };
    }

    /// <summary>Installs the restore-point rollback handler once (during activation). Best effort.</summary>
    public void RegisterUndoHandler()
    {
        // Without an undo service nothing is registered and the flag stays unset, so a later call
        // can still register.
        if (_services.Undo == null) return;
        if (Interlocked.Exchange(ref _undoRegistered, 1) == 1) return;
        try { _executor.RegisterUndoHandler(); }
        catch (Exception ex)
        {
            // Resetting the flag after a failure allows a later call to retry.
            Interlocked.Exchange(ref _undoRegistered, 0);
            Log.Warn("AutoBeast undo handler could not be registered: " + ex.Message);
        }
    }

    /// <summary>Cancels running scans and waits briefly for them to stop.</summary>
    public async Task StopAsync()
    {
        List<ScanSession> running;
        // Running sessions are copied under the lock and cancelled outside it.
        lock (_gate) running = _sessions.Where(s => s.IsRunning).ToList();
        foreach (var s in running) s.Cancel();
        // Deferred sessions that have not started have no task and are skipped.
        var tasks = running.Select(s => s.Task).Where(t => t != null).Select(t => t).ToArray();
        if (tasks.Length == 0) return;
        // Waits at most five seconds; a timeout or a scan fault is logged, not thrown.
        try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (Exception ex) { Log.Debug("AutoBeast: scans did not stop in time: " + ex.Message); }
    }

    /// <summary>
    /// Four random bytes give eight lowercase hex digits after the prefix, e.g. "plan-" plus eight
    /// characters.
    /// </summary>
    private static string NewId(string prefix) =>
        prefix + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();

    /// <summary>A built plan kept for later execution. The detections are exactly what the plan's
    /// steps were built from, so execution runs the plan the user saw even after newer scans.</summary>
    private sealed record PlanEntry(ExecutionPlan Plan, IReadOnlyDictionary<string, DetectionResult> Detections,
        string SessionId, AutoBeastOptions Options);

    /// <summary>The vault status fields AutoBeast reads; other fields are ignored.</summary>
    private sealed record VaultStatusMirror
    {
        public bool OverBudget { get; init; }
    }
}
