/*
 * Exposes RPC handlers for saved profiles, their Task Scheduler entries, job reports, trend data,
 * a computed SystemDna and rule-based recommendations, all backed by stores and helpers built in
 * the constructor. Register wires the handlers and subscribes to router events and ignore-list
 * changes, and StopAsync removes both subscriptions. When a reportable job first reports progress,
 * OnJobProgress records a free-space, monitor and startup-item baseline in _jobStarts. On
 * completion, OnJobComplete takes an after-snapshot, builds and saves a report, appends a trend
 * point and schedules a debounced recommendation refresh. Schedule queries, the SystemDna and the
 * recommendation list are each held in time-limited caches that these paths invalidate or replace.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Insights.Dna;
using CydeLix.Engines.Insights.Profiles;
using CydeLix.Engines.Insights.Recommendations;
using CydeLix.Engines.Insights.Reports;
using CydeLix.Engines.Insights.Scheduler;

namespace CydeLix.Engines.Insights;

/// <summary>
/// Handles the "profiles.*", "reports.*" and "recommendations.*" RPC methods and watches job and
/// engine events so that finished jobs produce reports.
/// </summary>
public sealed class InsightsModule : IRpcModule
{
    /// <summary>
    /// Passed with each recommendation id to the ignore list, so that ignored recommendations are
    /// hidden by Filter and counted by HiddenByIgnoreList.
    /// </summary>
    public const string RecommendationNamespace = "recommendation";

    /// <summary>
    /// Quiet period before a scheduled refresh runs; each new trigger cancels the pending wait and
    /// starts it again, so a burst of triggers ends in one refresh.
    /// </summary>
    public static readonly TimeSpan RecommendationDebounce = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A list call within this window reuses the last evaluated set; explicit, debounced and
    /// start-up refreshes ignore it and always re-evaluate.
    /// </summary>
    public static readonly TimeSpan RecommendationTtl = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan DnaTtl = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan ScheduleQueryTtl = TimeSpan.FromSeconds(60);

    private readonly AppServices _services;
    private readonly ISystemProbe _probe;
    private readonly ObservedState _observed = new();
    /// <summary>
    /// Baseline taken at a job's first qualifying progress event. Monitor and StartupItems are
    /// started then but only awaited, with timeouts, when the report is built.
    /// </summary>
    private sealed class JobStart
    {
        public required DateTime Utc;
        public required Dictionary<string, long> FreeBytesByDrive;
        public required Task<MonitorSnapshotDto?> Monitor;
        public required Task<int?> StartupItems;
    }

    /// <summary>
    /// Baselines keyed by job id; entries are removed when the job completes and pruned after six
    /// hours once the map grows past 100.
    /// </summary>
    private readonly ConcurrentDictionary<string, JobStart> _jobStarts = new(StringComparer.Ordinal);
    /// <summary>
    /// Profile ids compare case-insensitively here, and the entry is dropped whenever that profile
    /// is scheduled, unscheduled or deleted.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Schtasks.QueryResult Result, DateTime FetchedUtc)> _scheduleCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets only one gather-and-evaluate run at a time, so the list and its timestamp are written
    /// together.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Guards _debounce so that cancelling the previous refresh and installing the next one happen
    /// as a single step.
    /// </summary>
    private readonly object _debounceGate = new();
    private CancellationTokenSource? _debounce;
    /// <summary>
    /// Cleared after a trend point is appended and after a cleaner analysis, so the next
    /// "reports.dna" call recomputes.
    /// </summary>
    private (SystemDna Dna, DateTime FetchedUtc)? _dnaCache;
    /// <summary>
    /// Replaced as a whole on each refresh and read from event handlers and RPC threads; volatile
    /// makes the new reference visible to them.
    /// </summary>
    private volatile IReadOnlyList<Recommendation> _recommendations = [];
    /// <summary>
    /// MinValue makes the first list call exceed the TTL and refresh.
    /// </summary>
    private DateTime _recommendationsUtc = DateTime.MinValue;
    private RpcRouter? _router;
    /// <summary>
    /// Filled on the first InstallId call and reused for the rest of the module's life.
    /// </summary>
    private string? _installId;

    public InsightsModule(AppServices services)
        : this(services, new WindowsSystemProbe(), new SchtasksRunner()) { }

    /// <summary>
    /// The same probe and _observed instance are handed to the runner and the facts collector, so
    /// samples recorded by the event handlers below become inputs to facts gathering. Facts
    /// receives a delegate, so it reads services.Ignore each time it is invoked.
    /// </summary>
    public InsightsModule(AppServices services, ISystemProbe probe, ISchtasksRunner schtasks)
    {
        _services = services;
        _probe = probe;
        Profiles = new ProfileStore(services.Paths.Profiles);
        Runner = new ProfileRunner(services, Profiles, probe, _observed);
        Scheduler = new ProfileScheduler(schtasks, probe, services.Paths.Cache);
        Reports = new ReportStore(services.Paths.Reports);
        Trends = new TrendStore(services.Paths.Root);
        Facts = new FactsCollector(services.Router, probe, _observed, Trends, Reports, () => services.Ignore);
        Dismissals = new DismissalStore(Path.Combine(services.Paths.Root, "recommendations-dismissed.json"));
    }

    public string Name => "profiles, reports, recommendations";

    public ProfileStore Profiles { get; }
    public ProfileRunner Runner { get; }
    public ProfileScheduler Scheduler { get; }
    public ReportStore Reports { get; }
    public TrendStore Trends { get; }
    public FactsCollector Facts { get; }
    public DismissalStore Dismissals { get; }
    public ObservedState Observed => _observed;
    public event Action<Report>? ReportBuilt;

    // ---------------- registration ----------------

    public void Register(RpcRouter router)
    {
        // Kept so StopAsync can unsubscribe from this router's events.
        _router = router;
        router.Register("profiles.list", ListProfilesAsync);
        router.Register<Profile, Profile>("profiles.save", (p, _) => Task.FromResult(SaveProfile(p)));
        router.RegisterVoid<IdRequest>("profiles.delete", DeleteProfileAsync);
        router.Register<ProfileRunRequest, JobHandle>("profiles.run", (r, _) => Task.FromResult(RunProfile(r)));
        // Rejects a blank id before looking up the profile, then previews its impact without
        // running it.
        router.Register<IdRequest, ImpactPreview>("profiles.preview", async (r, ct) => await Runner.PreviewAsync(Profiles.Require(RequireId(r.Id)), ct));
        router.Register<ProfileScheduleRequest, Profile>("profiles.schedule", ScheduleAsync);
        router.Register<IdRequest, Profile>("profiles.unschedule", UnscheduleAsync);

        router.Register("reports.list", _ => Task.FromResult(Reports.List().ToList()));
        router.Register<IdRequest, Report>("reports.get", (r, _) => Task.FromResult(Reports.Require(RequireId(r.Id))));
        router.Register<ReportExportRequest, ExportFileResult>("reports.export", ExportAsync);
        router.Register("reports.trends", _ => Task.FromResult(GetTrends()));
        router.Register("reports.dna", GetDnaAsync);

        // Returns the cached list while it is fresh, otherwise re-evaluates without emitting an
        // update event.
        router.Register("recommendations.list", async ct => (await ListRecommendationsAsync(ct).ConfigureAwait(false)).ToList());
        router.RegisterVoid<IdRequest>("recommendations.dismiss", (r, _) => { Dismiss(RequireId(r.Id)); return Task.CompletedTask; });
        router.Register("recommendations.refresh", async ct =>
        {
            // Runs before the refresh so the gather below does not reuse whatever InvalidateHeavy
            // discards.
            Facts.InvalidateHeavy();
            return (await RefreshRecommendationsAsync(ct, emit: true).ConfigureAwait(false)).ToList();
        });
        router.Register("recommendations.hidden", _ => Task.FromResult(new RecommendationsHidden(HiddenByIgnoreList())));

        // Both subscriptions are undone in StopAsync.
        router.EventEmitted += OnEvent;
        _services.Ignore.Changed += OnIgnoreChanged;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Load failures are logged, not thrown, so the background baseline below still runs and
        // the host keeps starting.
        try
        {
            Reports.Load();
            Trends.RecordSession(DateTime.UtcNow);
        }
        catch (Exception x) { Log.Error("Insights start-up failed", x); }

        // Light startup work only: no background scan, just a baseline.
        _ = Task.Run(async () =>
        {
            try
            {
                // Health score is null here, so AppendTrendPointAsync takes it from the latest
                // monitor sample in the gathered facts, if there is one.
                await AppendTrendPointAsync(_probe.FreeBytesByDrive(), null, ct).ConfigureAwait(false);
                await RefreshRecommendationsAsync(ct, emit: true).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception x) { Log.Warn("Initial insights refresh failed: " + x.Message); }
        }, ct);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        if (_router is not null) _router.EventEmitted -= OnEvent;
        _services.Ignore.Changed -= OnIgnoreChanged;
        // Cancels any pending debounced refresh; the lock keeps it from racing a new schedule.
        lock (_debounceGate) _debounce?.Cancel();
        return Task.CompletedTask;
    }

    private async Task<List<Profile>> ListProfilesAsync(CancellationToken ct)
    {
        var profiles = Profiles.List().ToList();
        var scheduled = profiles.Where(p => p.Schedule is not null).ToList();
        // With no scheduled profiles, no scheduler queries are made at all.
        if (scheduled.Count == 0) return profiles;

        // Queries are cached for ~60s, so even a full list of profiles stays cheap
        // while still reflecting external deletions or edits.
        var queries = scheduled.ToDictionary(p => p.Id, p => QueryScheduleCachedAsync(p.Id, ct), StringComparer.OrdinalIgnoreCase);
        // Errors are swallowed here because each task's outcome is checked per profile below.
        try { await Task.WhenAll(queries.Values).ConfigureAwait(false); } catch { }
        return profiles.Select(p =>
        {
            if (p.Schedule is null) return p;
            // A faulted, cancelled or null query leaves the stored profile unchanged.
            if (!queries.TryGetValue(p.Id, out var task) || task.Status != TaskStatus.RanToCompletion || task.Result is null)
                return p;
            var q = task.Result;
            // The next run is shown only for an enabled schedule, and the stored last run is kept
            // when the query has none.
            return p with
            {
                Schedule = p.Schedule with
                {
                    NextRunUtc = p.Schedule.Enabled ? q.NextRunUtc : null,
                    LastRunUtc = q.LastRunUtc ?? p.Schedule.LastRunUtc
                }
            };
        }).ToList();
    }

    /// <summary>
    /// An entry fetched 59 s ago is returned as is; one fetched 60 s ago is queried again.
    /// </summary>
    private async Task<Schtasks.QueryResult?> QueryScheduleCachedAsync(string id, CancellationToken ct)
    {
        // Entries are reused for 60 seconds; a failed query gives null and is not cached, so
        // the next list retries.
        if (_scheduleCache.TryGetValue(id, out var hit) && DateTime.UtcNow - hit.FetchedUtc < ScheduleQueryTtl)
            return hit.Result;
        var result = await Scheduler.QueryAsync(id, ct).ConfigureAwait(false);
        if (result is not null) _scheduleCache[id] = (result, DateTime.UtcNow);
        return result;
    }

    // ---------------- profiles ----------------

    private Profile SaveProfile(Profile incoming)
    {
        var saved = Profiles.Save(incoming);
        // The audit detail counts only enabled steps; a profile with five steps, two of them
        // enabled, logs "2 enabled steps".
        _services.Audit.Append("profiles.save", saved.Id, AuditOutcome.Success,
            detail: $"{(saved.BuiltIn ? "Built-in" : "Custom")} profile \"{saved.Name}\" saved with {saved.Steps.Count(s => s.Enabled)} enabled steps");
        return saved;
    }

    private async Task DeleteProfileAsync(IdRequest r, CancellationToken ct)
    {
        var id = RequireId(r.Id);
        // Built-in ids are refused before any lookup, so they never reach the scheduler or the
        // store.
        if (BuiltInProfiles.IsBuiltIn(id))
            throw RpcException.InvalidParams("Built-in profiles cannot be deleted. You can disable their steps or remove their schedule instead.");
        var existing = Profiles.Get(id) ?? throw RpcException.NotFound($"Profile \"{id}\"");
        if (existing.Schedule is not null)
        {
            // Only RpcException is tolerated: the profile is still deleted even if its scheduled
            // task remains. Any other exception aborts before Delete.
            try { await Scheduler.UnscheduleAsync(id, ct).ConfigureAwait(false); }
            catch (RpcException x) { Log.Warn($"Scheduled task for deleted profile {id} could not be removed: {x.Message}"); }
            _scheduleCache.TryRemove(id, out _);
        }
        Profiles.Delete(id);
        _services.Audit.Append("profiles.delete", id, AuditOutcome.Success, detail: $"Profile \"{existing.Name}\" deleted");
    }

    private JobHandle RunProfile(ProfileRunRequest r)
    {
        var profile = Profiles.Require(RequireId(r.Id));
        // A dry run is allowed even when no step is enabled.
        if (!r.DryRun && !profile.Steps.Any(s => s.Enabled))
            throw RpcException.InvalidParams($"Profile \"{profile.Name}\" has no enabled steps.");
        // "Scheduler" in any letter case is audited as the scheduler; any other value, including
        // null, counts as the user.
        var actor = string.Equals(r.Actor, "scheduler", StringComparison.OrdinalIgnoreCase) ? AuditActor.Scheduler : AuditActor.User;
        return Runner.Run(profile, r.DryRun, actor);
    }

    private async Task<Profile> ScheduleAsync(ProfileScheduleRequest r, CancellationToken ct)
    {
        var id = RequireId(r.Id);
        var profile = Profiles.Require(id);
        if (r.Schedule is null) throw RpcException.InvalidParams("A schedule is required.");
        // Validation comes before the scheduler call, so an invalid schedule never creates a task;
        // the profile then stores the schedule the scheduler returns.
        ProfileStore.ValidateSchedule(r.Schedule);
        var schedule = await Scheduler.ScheduleAsync(id, r.Schedule, ct).ConfigureAwait(false);
        var updated = Profiles.SetSchedule(id, schedule);
        // Dropping the entry makes the next list query the new task instead of showing the old run
        // times.
        _scheduleCache.TryRemove(id, out _);
        _services.Audit.Append("profiles.schedule", id, AuditOutcome.Success,
            detail: $"\"{profile.Name}\" scheduled {Describe(schedule)}");
        return updated;
    }

    private async Task<Profile> UnscheduleAsync(IdRequest r, CancellationToken ct)
    {
        var id = RequireId(r.Id);
        var profile = Profiles.Require(id);
        // Runs first, so if removing the task throws, the stored schedule is left in place.
        await Scheduler.UnscheduleAsync(id, ct).ConfigureAwait(false);
        var updated = Profiles.SetSchedule(id, null);
        _scheduleCache.TryRemove(id, out _);
        _services.Audit.Append("profiles.unschedule", id, AuditOutcome.Success, detail: $"Schedule removed from \"{profile.Name}\"");
        return updated;
    }

    /// <summary>
    /// The "(disabled)" suffix is added for every frequency; a disabled AtLogon schedule reads "at
    /// logon (disabled)".
    /// </summary>
    private static string Describe(ProfileSchedule s) => (s.Frequency switch
    {
        ScheduleFrequency.Daily => "daily at " + s.Time,
        ScheduleFrequency.Weekly => $"weekly on day {s.DayOfWeek} at {s.Time}",
        ScheduleFrequency.Monthly => $"monthly on day {s.DayOfMonth} at {s.Time}",
        ScheduleFrequency.AtLogon => "at logon",
        ScheduleFrequency.Idle => "when idle",
        _ => s.Frequency.ToString()
    }) + (s.Enabled ? "" : " (disabled)");

    // ---------------- reports ----------------

    private async Task<ExportFileResult> ExportAsync(ReportExportRequest r, CancellationToken ct)
    {
        var report = Reports.Require(RequireId(r.Id));
        // A missing format means json, and " HTML " becomes "html".
        var format = (r.Format ?? "json").Trim().ToLowerInvariant();
        string content, mime, extension;
        switch (format)
        {
            case "html":
                content = ReportHtml.Render(report, _probe.MachineName, Core.Platform.Version);
                mime = "text/html";
                extension = "html";
                break;
            case "json":
                content = JsonFile.SerializeIndented(report);
                mime = "application/json";
                extension = "json";
                break;
            default:
                throw RpcException.InvalidParams("Reports can be exported as json or html.");
        }
        // Checked after rendering, so an unknown format is reported before a missing export
        // handler.
        if (!_services.Router.Has("app.exportFile"))
            throw RpcException.Unsupported("Saving files is not available in this build.");
        // The date and time use local time, and the title passes through Sanitize before the
        // extension is appended.
        var suggested = $"CydeLix report {report.CreatedUtc.ToLocalTime():yyyy-MM-dd HHmm} - {Sanitize(report.Title)}.{extension}";
        // A null reply is treated as a cancelled export with no path.
        var result = await _services.Router.InvokeAsync<ExportFileResult>("app.exportFile",
            new ExportFileRequest(suggested, content, mime), ct).ConfigureAwait(false) ?? new ExportFileResult(null, true);
        // A cancelled save leaves no audit entry.
        if (!result.Cancelled)
            _services.Audit.Append("reports.export", report.Id, AuditOutcome.Success, detail: $"{format} → {result.Path}");
        return result;
    }

    /// <summary>
    /// Characters invalid in file names become '-', and em dashes become '-'; the result is trimmed
    /// and cut to 60 characters, then trimmed again so that a cut does not leave a trailing space.
    /// </summary>
    private static string Sanitize(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(s.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Replace("—", "-").Trim();
        return cleaned.Length <= 60 ? cleaned : cleaned[..60].Trim();
    }

    /// <summary>
    /// Combines trend points and session counts from the trend store with the reclaimed total that
    /// the report store computes.
    /// </summary>
    private Trends GetTrends()
    {
        var trendState = Trends.State;
        return new()
        {
            Points = Trends.Points(),
            TotalReclaimedBytes = Reports.TotalReclaimedBytes(),
            Sessions = trendState.Sessions,
            FirstUtc = trendState.FirstUtc
        };
    }

    // ---------------- DNA ----------------

    private async Task<SystemDna> GetDnaAsync(CancellationToken ct)
    {
        // A result computed less than 60 seconds ago is reused without gathering facts.
        if (_dnaCache is { } hit && DateTime.UtcNow - hit.FetchedUtc < DnaTtl)
            return hit.Dna;
        var facts = await Facts.GatherAsync(ct).ConfigureAwait(false);
        // The seed comes from the machine name and the install id, so the same machine and install
        // give the same seed.
        var dna = DnaCalculator.Compute(
            FactsCollector.ToDnaInputs(facts), Trends.Points(),
            DnaCalculator.Seed(_probe.MachineName, InstallId()), DateTime.UtcNow);
        _dnaCache = (dna, DateTime.UtcNow);
        return dna;
    }

    /// <summary>
    /// Accepts a stored id of at least 8 characters after trimming; otherwise writes a new
    /// 32-hex-digit GUID. If reading or writing fails, the machine name is used and cached, so
    /// persistence is not retried until restart.
    /// </summary>
    private string InstallId()
    {
        if (_installId is not null) return _installId;
        var path = Path.Combine(_services.Paths.Root, "install-id.txt");
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                if (existing.Length >= 8) return _installId = existing;
            }
            var created = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, created);
            return _installId = created;
        }
        catch (Exception x)
        {
            Log.Warn("Install id could not be persisted: " + x.Message);
            return _installId = _probe.MachineName;
        }
    }

    // ---------------- recommendations ----------------

    private async Task AppendTrendPointAsync(Dictionary<string, long> freeBytes, double? healthScore, CancellationToken ct)
    {
        // The scores stay null if gathering fails; cancellation is rethrown so callers can stop.
        double? cleanliness = null, performance = null;
        try
        {
            var gathered = await Facts.GatherAsync(ct).ConfigureAwait(false);
            var scores = DnaCalculator.Scores(FactsCollector.ToDnaInputs(gathered));
            cleanliness = scores.Cleanliness;
            performance = scores.Performance;
            // ??= keeps a caller-supplied health score and falls back to the gathered monitor
            // value only when none was given.
            healthScore ??= gathered.LatestMonitor?.HealthScore;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception x) { Log.Debug("DNA scores unavailable for trend point: " + x.Message); }
        Trends.Append(new TrendPoint
        {
            Utc = DateTime.UtcNow,
            FreeBytesByDrive = freeBytes,
            JunkBytes = _observed.Snapshot.LastJunkBytes,
            HealthScore = healthScore,
            CleanlinessScore = cleanliness,
            PerformanceScore = performance
        });
        // The trend points feed the DNA computation, so the cached result is dropped.
        _dnaCache = null;
    }

    private async Task<IReadOnlyList<Recommendation>> ListRecommendationsAsync(CancellationToken ct)
    {
        if (DateTime.UtcNow - _recommendationsUtc < RecommendationTtl)
            return Filter(_recommendations);
        return await RefreshRecommendationsAsync(ct, emit: false).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Recommendation>> RefreshRecommendationsAsync(CancellationToken ct, bool emit)
    {
        // Waits for the gate with the caller's token, so a cancelled caller never evaluates.
        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var facts = await Facts.GatherAsync(ct).ConfigureAwait(false);
            _recommendations = Rules.Evaluate(facts);
            _recommendationsUtc = DateTime.UtcNow;
        }
        finally { _refreshGate.Release(); }
        // Filtering and emitting happen after the gate is released, so a slow event subscriber
        // cannot hold up other refreshes.
        var visible = Filter(_recommendations);
        if (emit) _services.Router.Emit("recommendations.updated", visible.ToList());
        return visible;
    }

    private void Dismiss(string id)
    {
        // Checked against the unfiltered cached list, so an id that is already dismissed or
        // ignored is still accepted.
        if (!_recommendations.Any(r => string.Equals(r.Id, id, StringComparison.Ordinal)))
            throw RpcException.NotFound($"Recommendation {id}");
        // Persisted before the event is emitted, so the list that is sent already omits this id.
        Dismissals.Dismiss(id);
        _services.Audit.Append("recommendations.dismiss", id, AuditOutcome.Success);
        _services.Router.Emit("recommendations.updated", Filter(_recommendations).ToList());
    }

    /// <summary>
    /// Hides dismissed ids and ids on the ignore list under the "recommendation" namespace.
    /// </summary>
    private IReadOnlyList<Recommendation> Filter(IReadOnlyList<Recommendation> all)
    {
        var dismissed = Dismissals.ActiveIds();
        return all.Where(r => !dismissed.Contains(r.Id) && !_services.Ignore.IsIgnoredItem(RecommendationNamespace, r.Id)).ToArray();
    }

    /// <summary>Cached recommendations hidden by the local ignore list.</summary>
    private int HiddenByIgnoreList()
    {
        var dismissed = Dismissals.ActiveIds();
        return _recommendations.Count(r => !dismissed.Contains(r.Id) && _services.Ignore.IsIgnoredItem(RecommendationNamespace, r.Id));
    }

    /// <summary>
    /// Emits at once from the cached list under the new ignore rules, then invalidates facts and
    /// schedules a full re-evaluation.
    /// </summary>
    private void OnIgnoreChanged()
    {
        _services.Router.Emit("recommendations.updated", Filter(_recommendations).ToList());
        Facts.Invalidate();
        ScheduleRecommendationRefresh();
    }

    /// <summary>
    /// Triggers at 0 s, 2 s and 4 s cancel the first two waits, leaving one refresh at about 9 s.
    /// Linking to Shutdown stops the pending wait on shutdown.
    /// </summary>
    private void ScheduleRecommendationRefresh()
    {
        CancellationTokenSource cts;
        lock (_debounceGate)
        {
            _debounce?.Cancel();
            _debounce = cts = CancellationTokenSource.CreateLinkedTokenSource(_services.Shutdown);
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(RecommendationDebounce, cts.Token).ConfigureAwait(false);
                // Invalidating again after the wait drops facts gathered by other calls during the
                // quiet period.
                Facts.Invalidate();
                await RefreshRecommendationsAsync(cts.Token, emit: true).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception x) { Log.Warn("Recommendation refresh failed: " + x.Message); }
        });
    }

    // ---------------- event observation + job bookkeeping ----------------

    private void OnEvent(string name, object? payload)
    {
        // Event names not listed here are ignored.
        switch (name)
        {
            // Job events are handled on the caller's thread; the other cases go through Observe,
            // which runs on the thread pool.
            case "job.progress" when payload is JobProgress progress:
                OnJobProgress(progress);
                break;
            case "job.complete" when payload is JobResult result:
                OnJobComplete(result);
                break;
            case "cleaner.complete":
                Observe(payload, el =>
                {
                    var results = JsonSerializer.Deserialize<CleanResults>(el, RpcJson.Options);
                    if (results is not null)
                    {
                        _observed.RecordAnalysis(results, DateTime.UtcNow);
                        Facts.Invalidate();
                        _dnaCache = null;
                    }
                });
                break;
            case "duplicates.complete":
                Observe(payload, el =>
                {
                    var results = JsonSerializer.Deserialize<DuplicateResults>(el, RpcJson.Options);
                    if (results is not null)
                    {
                        _observed.RecordDuplicates(results, DateTime.UtcNow);
                        Facts.Invalidate();
                    }
                });
                break;
            case "storage.complete":
                Observe(payload, el =>
                {
                    _observed.RecordScan(DateTime.UtcNow, JsonUtil.GetStringArray(el, "roots"));
                    Facts.Invalidate();
                });
                break;
            case "autobeast.complete":
                // Unlike the other completions, this one records nothing and only invalidates
                // facts and schedules a refresh.
                Facts.Invalidate();
                ScheduleRecommendationRefresh();
                break;
            case "monitor.tick":
                // The due check runs before Observe, so no work is queued for ticks that are not
                // sampled.
                if (_observed.MonitorSampleDue(DateTime.UtcNow))
                    Observe(payload, el =>
                    {
                        var snapshot = JsonSerializer.Deserialize<MonitorSnapshotDto>(el, RpcJson.Options);
                        if (snapshot is not null)
                            _observed.RecordMonitor(FactsCollector.ToSample(snapshot, DateTime.UtcNow), false);
                    });
                break;
        }
    }

    /// <summary>Observer side-channels must never block the router's event pump.</summary>
    private static void Observe(object? payload, Action<JsonElement> handle)
    {
        // A null payload is skipped, and any other is converted to a JsonElement unless it already
        // is one. Handler errors are logged at debug level and go no further.
        if (payload is null) return;
        _ = Task.Run(() =>
        {
            try
            {
                handle(payload is JsonElement direct ? direct : RpcJson.ToElement(payload));
            }
            catch (Exception x) { Log.Debug("Event payload could not be observed: " + x.Message); }
        });
    }

    private void OnJobProgress(JobProgress p) => OnJobProgress(p, retry: false);

    /// <summary>
    /// The filters run in order: child jobs, kinds that get no report, jobs the runner owns or runs
    /// dry, and jobs already baselined. Only then is the event deferred or captured, so the
    /// baseline comes from the first qualifying event.
    /// </summary>
    private void OnJobProgress(JobProgress p, bool retry)
    {
        if (p.ParentJobId is not null) return;
        if (!ReportBuilder.ReportedKinds.Contains(p.Kind)) return;
        if (Runner.OwnedJobs.ContainsKey(p.JobId) || Runner.DryRunJobs.ContainsKey(p.JobId)) return;
        if (_jobStarts.ContainsKey(p.JobId)) return;
        if (DeferUntilOwnershipSettled(() => OnJobProgress(p, retry: true))) return;
        // On replay the job may already be running or finished, so a baseline taken now would
        // describe the system mid-job or after it. The job service has no pending state (a job
        // it knows has started), so only a job unknown to it gets a snapshot.
        if (retry && _services.Jobs.Get(p.JobId) is not null) return;
        var start = new JobStart
        {
            Utc = DateTime.UtcNow,
            FreeBytesByDrive = SafeFreeBytes(),
            Monitor = _services.Router.TryInvokeAsync<MonitorSnapshotDto>("monitor.snapshot", null, TimeSpan.FromSeconds(2), _services.Shutdown),
            StartupItems = CountStartupItemsAsync(p.Kind)
        };
        // TryAdd lets only one of several racing progress events store a baseline. Pruning runs
        // only after an add that leaves more than 100 entries.
        if (_jobStarts.TryAdd(p.JobId, start) && _jobStarts.Count > 100)
        {
            foreach (var stale in _jobStarts.Where(kv => DateTime.UtcNow - kv.Value.Utc > TimeSpan.FromHours(6)).Select(kv => kv.Key).ToList())
                _jobStarts.TryRemove(stale, out _);
        }
    }

    /// <summary>
    /// Runner-owned jobs build no report here and only drop their baseline. Dry runs also drop the
    /// runner's profile-name entry. Child jobs and kinds that get no report are discarded. Every
    /// other job is deferred if needed, then its report is built on the thread pool.
    /// </summary>
    private void OnJobComplete(JobResult r)
    {
        if (Runner.OwnedJobs.TryRemove(r.JobId, out _)) { _jobStarts.TryRemove(r.JobId, out _); return; }
        if (Runner.DryRunJobs.TryRemove(r.JobId, out _)) { Runner.ProfileJobs.TryRemove(r.JobId, out _); _jobStarts.TryRemove(r.JobId, out _); return; }
        if (r.ParentJobId is not null || !ReportBuilder.ReportedKinds.Contains(r.Kind))
        {
            _jobStarts.TryRemove(r.JobId, out _);
            return;
        }
        // No-start jobs never emit progress; rather than losing the report, fall back
        // to a snapshot-less baseline (the report notes it).
        if (DeferUntilOwnershipSettled(() => OnJobComplete(r))) return;
        // start is null when the job never sent a qualifying progress event.
        _jobStarts.TryRemove(r.JobId, out var start);
        Runner.ProfileJobs.TryRemove(r.JobId, out var profileName);
        _ = Task.Run(() => BuildReportAsync(r, start, profileName));
    }

    /// <summary>
    /// Returns false when ownership is already settled, so the caller continues now. Otherwise it
    /// replays the whole handler after settlement so the ownership checks run again, and returns
    /// true.
    /// </summary>
    private bool DeferUntilOwnershipSettled(Action replay)
    {
        var settled = Runner.OwnershipSettled;
        if (settled.IsCompleted) return false;
        settled.ContinueWith(_ =>
        {
            try { replay(); } catch (Exception x) { Log.Warn("Deferred job event could not be handled: " + x.Message); }
        }, TaskScheduler.Default);
        return true;
    }

    private async Task BuildReportAsync(JobResult r, JobStart? start, string? profileName)
    {
        try
        {
            // Report building uses the shutdown token, not a request token, because it runs
            // outside any RPC call.
            var ct = _services.Shutdown;
            var freeAfter = SafeFreeBytes();
            var monitorAfterTask = _services.Router.TryInvokeAsync<MonitorSnapshotDto>("monitor.snapshot", null, TimeSpan.FromSeconds(2), ct);
            var monitorAfter = await monitorAfterTask.ConfigureAwait(false);
            var startupAfter = await CountStartupItemsAsync(r.Kind).ConfigureAwait(false);
            if (monitorAfter is not null)
                _observed.RecordMonitor(FactsCollector.ToSample(monitorAfter, DateTime.UtcNow), true);
            MonitorSnapshotDto? monitorBefore = null;
            int? startupBefore = null;
            if (start is not null)
            {
                // Waits up to 2 s for the baseline monitor and 3 s for the startup count; a
                // timeout or failure leaves the value null.
                try { monitorBefore = await start.Monitor.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); } catch { }
                try { startupBefore = await start.StartupItems.WaitAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false); } catch { }
            }
            var after = new ReportSnapshot
            {
                FreeBytesByDrive = freeAfter,
                HealthScore = monitorAfter?.HealthScore,
                Processes = monitorAfter?.Cpu?.Processes,
                StartupItems = startupAfter
            };
            // Without a baseline, before copies after, so the report shows no change; the
            // dictionary is copied rather than shared with after.
            var before = start is not null
                ? new ReportSnapshot
                {
                    FreeBytesByDrive = start.FreeBytesByDrive,
                    HealthScore = monitorBefore?.HealthScore,
                    Processes = monitorBefore?.Cpu?.Processes,
                    StartupItems = startupBefore
                }
                : new ReportSnapshot
                {
                    FreeBytesByDrive = new Dictionary<string, long>(freeAfter, StringComparer.OrdinalIgnoreCase),
                    HealthScore = after.HealthScore,
                    Processes = after.Processes,
                    StartupItems = after.StartupItems
                };
            var report = ReportBuilder.Build(r, before, after, DateTime.UtcNow, profileName);
            // The note is appended after any existing notes, separated by a newline.
            if (start is null) report = report with { Notes = string.IsNullOrEmpty(report.Notes) ? "Free space before the job was not captured." : report.Notes + "\nFree space before the job was not captured." };
            Reports.Save(report);
            Log.Info($"Report {report.Id} saved: {report.Title}");
            // A failing subscriber is logged and does not stop the trend point and refresh that
            // follow.
            try { ReportBuilt?.Invoke(report); } catch (Exception x) { Log.Warn("ReportBuilt handler failed: " + x.Message); }
            await AppendTrendPointAsync(freeAfter, after.HealthScore, ct).ConfigureAwait(false);
            ScheduleRecommendationRefresh();
        }
        catch (OperationCanceledException) { }
        catch (Exception x) { Log.Error($"Report for job {r.JobId} could not be built", x); }
    }

    private Task<int?> CountStartupItemsAsync(JobKind kind)
    {
        // Only Debloat and Profile jobs count startup items; every other kind gives null.
        if (kind is not (JobKind.Debloat or JobKind.Profile))
            return Task.FromResult<int?>(null);
        return _services.Router.TryInvokeListAsync<StartupItem>("startup.list", null, TimeSpan.FromSeconds(3), _services.Shutdown).ContinueWith(
            t => t.IsCompletedSuccessfully && t.Result is { } items ? (int?)items.Count(i => i.Enabled) : null,
            TaskScheduler.Default);
    }

    private Dictionary<string, long> SafeFreeBytes()
    {
        try { return _probe.FreeBytesByDrive(); }
        catch (Exception x)
        {
            Log.Warn("Free space snapshot failed: " + x.Message);
            // On failure an empty case-insensitive map is returned, so report and trend code still
            // get a dictionary.
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static string RequireId(string? id)
    {
        // Blank or whitespace-only ids are rejected; "  abc " is returned as "abc".
        if (string.IsNullOrWhiteSpace(id)) throw RpcException.InvalidParams("An id is required.");
        return id.Trim();
    }
}
