using System.Collections.Concurrent;
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Insights.Profiles;

/// <summary>
/// Runs a maintenance profile as one <see cref="JobKind.Profile"/> job: each enabled step in turn,
/// each reaching its engine by RPC name. Engine jobs a step starts are recorded in
/// <see cref="OwnedJobs"/> so the module reports them once, inside the profile's report, which
/// the step list published under the job's data feeds. A dry run, like <see cref="PreviewAsync"/>,
/// only does the read-only half of each step (analysis, scans, listings) and changes nothing.
/// </summary>
public sealed class ProfileRunner
{
    /// <summary>Upper bound on one wait for an engine (an analysis, a scan or a child job).</summary>
    public static readonly TimeSpan StepTimeout = TimeSpan.FromHours(1);

    private readonly AppServices _services;
    private readonly ProfileStore _profiles;
    private readonly ISystemProbe _probe;
    private readonly ObservedState _observed;
    /// <summary>
    /// Guards _claims and _settled together, so a claim opening cannot interleave with the last one
    /// closing.
    /// </summary>
    private readonly object _claimGate = new();
    private int _claims;
    /// <summary>
    /// This starts already completed, so with no claim open OwnershipSettled holds nothing back.
    /// </summary>
    private TaskCompletionSource _settled = Settled();

    public ProfileRunner(AppServices services, ProfileStore profiles, ISystemProbe probe, ObservedState observed)
    {
        _services = services;
        _profiles = profiles;
        _probe = probe;
        _observed = observed;
    }

    /// <summary>Engine jobs started by a profile step: child job id → profile job id.</summary>
    public ConcurrentDictionary<string, string> OwnedJobs { get; } = new(StringComparer.Ordinal);

    /// <summary>Dry-run profile jobs: job id → profile id.</summary>
    public ConcurrentDictionary<string, string> DryRunJobs { get; } = new(StringComparer.Ordinal);

    /// <summary>Profile jobs: job id → profile name, for the report title.</summary>
    public ConcurrentDictionary<string, string> ProfileJobs { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Completes whenever no job start is between its call and its entry in the maps above; job
    /// events arriving in that window are replayed once it completes.
    /// </summary>
    public Task OwnershipSettled { get { lock (_claimGate) return _settled.Task; } }

    private RpcRouter Router => _services.Router;

    /// <summary>
    /// The job is entered in ProfileJobs, and for a dry run in DryRunJobs, before OwnershipSettled
    /// can complete.
    /// </summary>
    public JobHandle Run(Profile profile, bool dryRun, AuditActor actor)
    {
        // The claim opens before the job starts, because the job can raise events before its id is
        // in the maps. Those events wait on OwnershipSettled instead of being treated as unowned.
        BeginClaim();
        try
        {
            var handle = _services.Jobs.Start(JobKind.Profile, ctx => RunAsync(ctx, profile, dryRun, actor));
            ProfileJobs[handle.JobId] = profile.Name;
            if (dryRun) DryRunJobs[handle.JobId] = profile.Id;
            return handle;
        }
        finally { EndClaim(); }
    }

    /// <summary>
    /// Runs outside any job with a null profile job id. Every step is a dry run, so no engine job
    /// is started.
    /// </summary>
    public async Task<ImpactPreview> PreviewAsync(Profile profile, CancellationToken ct)
    {
        var steps = new List<StepResult>();
        foreach (var step in profile.Steps.Where(s => s.Enabled))
            steps.Add(await RunStepAsync(step, new StepRun(null, true, AuditActor.User, ct)).ConfigureAwait(false));
        return ToPreview(steps);
    }

    private async Task<JobOutcome> RunAsync(JobContext ctx, Profile profile, bool dryRun, AuditActor actor)
    {
        // The first progress event must find this job in the maps, so the module takes its
        // "before" snapshot for it rather than deferring the event.
        await OwnershipSettled.ConfigureAwait(false);
        // A snapshot of the enabled steps, so the step count used for progress stays fixed during
        // the run.
        var enabled = profile.Steps.Where(s => s.Enabled).ToList();
        var steps = new List<StepResult>();
        // Published up front so a cancelled run still reports the steps that finished.
        ctx.Outcome.Data = new { steps };
        var run = new StepRun(ctx.JobId, dryRun, actor, ctx.CancellationToken);
        for (var i = 0; i < enabled.Count; i++)
        {
            // Progress is the share of steps already finished: four steps read 0, 25, 50 and 75,
            // and the final report sets 100. With no enabled step the loop never runs, so there is
            // no division by zero.
            ctx.Report(100.0 * i / enabled.Count, enabled[i].Label, i, enabled.Count, ctx.Outcome.BytesReclaimed, force: true);
            var result = await RunStepAsync(enabled[i], run).ConfigureAwait(false);
            steps.Add(result);
            switch (result.Outcome)
            {
                // A dry run adds no reclaimed bytes. A skipped step calls neither Ok nor Fail.
                case Success or Partial: ctx.Outcome.Ok(dryRun ? 0 : result.Bytes); break;
                case Failed: ctx.Outcome.Fail(null, $"{result.Label}: {result.Message}", result.Id); break;
            }
        }
        ctx.Report(100, dryRun ? "Preview finished" : "Profile finished", enabled.Count, enabled.Count, ctx.Outcome.BytesReclaimed, force: true);
        // A dry run replaces the data with the steps plus their totals. Only a real run is
        // recorded against the profile.
        if (dryRun) ctx.Outcome.Data = new { steps, preview = ToPreview(steps) };
        else _profiles.RecordRun(profile.Id, DateTime.UtcNow, ctx.Outcome.BytesReclaimed, ctx.Stopwatch.Elapsed.TotalMinutes);

        var o = ctx.Outcome;
        // No failed step gives Success, even when every step was skipped. Failures with at least
        // one success give Partial; otherwise the outcome is Failure.
        var outcome = dryRun ? AuditOutcome.DryRun
            : o.Failed == 0 ? AuditOutcome.Success
            : o.Succeeded > 0 ? AuditOutcome.Partial : AuditOutcome.Failure;
        _services.Audit.Append("profiles.run", profile.Id, outcome, dryRun ? null : o.BytesReclaimed,
            detail: $"\"{profile.Name}\": {o.Succeeded} of {enabled.Count} steps done, {o.Failed} failed", actor: actor);
        return o;
    }

    private async Task<StepResult> RunStepAsync(ProfileStep step, StepRun run)
    {
        try
        {
            var (outcome, count, bytes, message, items) = step.Kind switch
            {
                ProfileStepKind.Clean => await CleanAsync(StepParams.Parse<CleanStepParams>(step.Params), run).ConfigureAwait(false),
                ProfileStepKind.Duplicates => await DuplicatesAsync(StepParams.Parse<DuplicatesStepParams>(step.Params), run).ConfigureAwait(false),
                ProfileStepKind.LargeFiles => await LargeFilesAsync(StepParams.Parse<LargeFilesStepParams>(step.Params), run).ConfigureAwait(false),
                ProfileStepKind.Optimize => await OptimizeAsync(StepParams.Parse<OptimizeStepParams>(step.Params), run).ConfigureAwait(false),
                ProfileStepKind.Gaming => await GamingAsync(StepParams.Parse<GamingStepParams>(step.Params), run).ConfigureAwait(false),
                ProfileStepKind.RestorePoint => await RestorePointAsync(StepParams.Parse<RestorePointStepParams>(step.Params), run).ConfigureAwait(false),
                ProfileStepKind.AutoBeast => await AutoBeastAsync(StepParams.Parse<AutoBeastStepParams>(step.Params), run).ConfigureAwait(false),
                ProfileStepKind.Startup => await StartupAsync(StepParams.Parse<StartupStepParams>(step.Params), run).ConfigureAwait(false),
                ProfileStepKind.Debloat => await DebloatAsync(StepParams.Parse<DebloatStepParams>(step.Params), run).ConfigureAwait(false),
                _ => Skip("this kind of step is not known"),
            };
            return new StepResult(step.Id, step.Label, outcome, count, bytes, message, items);
        }
        catch (OperationCanceledException) when (run.Ct.IsCancellationRequested) { throw; }
        catch (Exception x)
        {
            // One failing step is recorded and the profile goes on with the next one.
            var message = x is RpcException { Code: RpcErrorCodes.MethodNotFound } ? "not available in this build" : x.Message;
            Log.Warn($"Profile step {step.Id} failed: {message}");
            return new StepResult(step.Id, step.Label, x is RpcException { Code: RpcErrorCodes.MethodNotFound } ? Skipped : Failed, 0, 0, message, null);
        }
    }

    // ---------------- steps ----------------

    private async Task<Step> CleanAsync(CleanStepParams p, StepRun run)
    {
        var ids = p.CategoryIds;
        if (ids is not { Count: > 0 })
        {
            // Groups alone pick only those groups; with a risk ceiling they are added to every
            // category at or under it. Excluded groups always win.
            var categories = await CallAsync<List<CleanCategory>>("cleaner.categories", null, run.Ct).ConfigureAwait(false) ?? [];
            // With neither a ceiling nor groups, byRisk is set and RiskRank(null) is 0, so only
            // categories ranked safe are picked, including those with unknown tiers. Groups
            // without a ceiling pick just those groups.
            var byRisk = p.MaxRisk is not null || p.Groups is null;
            ids = categories
                .Where(c => (byRisk && StepParams.RiskRank(c.RiskTier) <= StepParams.RiskRank(p.MaxRisk)) || In(p.Groups, c.Group))
                .Where(c => !In(p.ExcludeGroups, c.Group))
                .Select(c => c.Id).ToList();
        }
        if (ids.Count == 0) return Skip("no cleaner category matches this step");

        // The capture is opened before the analysis starts, so a completion event that arrives
        // before the call returns is still seen.
        using var capture = new EventCapture(Router, "cleaner.complete", "cleaner.error");
        var analysis = await CallAsync<AnalyzeHandle>("cleaner.analyze", new { categoryIds = ids, background = true }, run.Ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The cleaner did not start an analysis.");
        // Matching the analysis id ignores events from other analyses running at the same time.
        var (name, payload) = await capture.WaitAsync((_, e) => JsonUtil.GetString(e, "analysisId") == analysis.AnalysisId, StepTimeout, run.Ct).ConfigureAwait(false);
        if (name == "cleaner.error") return Fail(JsonUtil.GetString(payload, "message") ?? "The analysis failed.");

        var selection = new CleanSelection { CategoryIds = ids, MinConfidence = p.MinConfidence, OlderThanDays = p.OlderThanDays };
        if (run.DryRun)
        {
            var preview = await CallAsync<ImpactPreview>("cleaner.preview", new { analysisId = analysis.AnalysisId, selection }, run.Ct).ConfigureAwait(false);
            return Done(preview?.Count ?? 0, preview?.Bytes ?? 0);
        }
        return FromJob(await RunChildAsync("cleaner.execute", new
        {
            analysisId = analysis.AnalysisId,
            selection,
            options = new CleanExecuteOptions(p.Quarantine, p.CreateRestorePoint),
            parentJobId = run.ProfileJobId,
        }, run).ConfigureAwait(false));
    }

    private async Task<Step> DuplicatesAsync(DuplicatesStepParams p, StepRun run)
    {
        var roots = ExpandRoots(p.Roots);
        if (roots.Count == 0) return Skip("none of the step's folders could be found");
        using var capture = new EventCapture(Router, "duplicates.complete");
        var scan = await CallAsync<ScanHandle>("duplicates.scan", new { roots, options = new { minBytes = p.MinBytes } }, run.Ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The duplicate finder did not start a scan.");
        var (_, payload) = await capture.WaitAsync((_, e) => JsonUtil.GetString(e, "scanId") == scan.ScanId, StepTimeout, run.Ct).ConfigureAwait(false);
        // The results only name the files, so the roots are recorded here for the duplicate
        // recommendation's rescan.
        _observed.RecordDuplicateRoots(roots);
        var found = payload.Deserialize<DuplicateResults>(RpcJson.Options) ?? new DuplicateResults();
        // Each group keeps one file, so the removable count is files minus groups: 3 groups
        // holding 10 files give 7. With no groups, nothing is resolved.
        if (run.DryRun || found.TotalGroups == 0) return Done(found.TotalFiles - found.TotalGroups, found.WastedBytes);
        return FromJob(await RunChildAsync("duplicates.resolve",
            new { scanId = scan.ScanId, keep = p.Keep, quarantine = p.Quarantine }, run).ConfigureAwait(false));
    }

    private async Task<Step> LargeFilesAsync(LargeFilesStepParams p, StepRun run)
    {
        // Flagging only reads, so a dry run does the same work.
        var roots = p.Roots is { Count: > 0 } ? ExpandRoots(p.Roots) : _probe.Drives().Select(d => d.Id).ToList();
        if (roots.Count == 0) return Skip("no drive or folder to scan");
        using var capture = new EventCapture(Router, "storage.complete", "storage.error");
        var scan = await CallAsync<ScanHandle>("storage.scan", new { roots }, run.Ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Storage did not start a scan.");
        var (name, payload) = await capture.WaitAsync((_, e) => JsonUtil.GetString(e, "scanId") == scan.ScanId, StepTimeout, run.Ct).ConfigureAwait(false);
        if (name == "storage.error") return Fail(JsonUtil.GetString(payload, "message") ?? "The scan failed.");
        // A positive age limit switches to the old-files listing.
        var files = p.OlderThanDays > 0
            ? await CallAsync<List<FileEntryDto>>("storage.oldFiles", new { scanId = scan.ScanId, olderThanDays = p.OlderThanDays, minBytes = p.MinBytes, limit = p.Limit }, run.Ct).ConfigureAwait(false)
            : await CallAsync<List<FileEntryDto>>("storage.largeFiles", new { scanId = scan.ScanId, minBytes = p.MinBytes, limit = p.Limit }, run.Ct).ConfigureAwait(false);
        files ??= [];
        // Nothing is removed, so the step reclaims no bytes; the files are listed in the report.
        return new Step(Success, files.Count, 0, $"{files.Count} files, {ByteSize.Format(files.Sum(f => f.SizeBytes))}, flagged for review",
            files.Select(f => $"{f.Path} ({ByteSize.Format(f.SizeBytes)})").ToList());
    }

    private async Task<Step> OptimizeAsync(OptimizeStepParams p, StepRun run)
    {
        var volumes = await CallAsync<List<VolumeInfo>>("optimize.volumes", null, run.Ct).ConfigureAwait(false) ?? [];
        var mode = p.Mode.Trim();
        // Letters are compared after Letter normalises them, so "c", "C:" and "c:\" match one
        // volume. Below, && binds tighter than ||: an explicit mode becomes "none" for trim on a
        // volume without TRIM, or for any network or optical volume. "auto" takes the
        // recommendation as it is.
        var plan = volumes
            .Where(v => p.Letters is null || p.Letters.Any(l => Letter(l) == Letter(v.Letter)))
            // "auto" takes each volume's own recommendation; TRIM goes only to volumes that
            // support it, and network or optical volumes cannot be optimized at all.
            .Select(v => (Letter: Letter(v.Letter), Mode: mode == "auto" ? v.Recommendation
                : mode == "trim" && !v.TrimSupported || v.Kind is "network" or "optical" ? "none" : mode))
            .Where(v => v.Mode != "none")
            .ToList();
        // Nothing to optimize counts as success, not as a skip.
        if (plan.Count == 0) return Done(0, 0, "no drive needs this");
        if (run.DryRun) return Done(plan.Count, 0, null, plan.Select(v => $"{v.Letter}: {v.Mode}").ToList());
        var results = new List<JobResult>();
        // Volumes are optimized one at a time; each job is awaited before the next starts.
        foreach (var v in plan)
            results.Add(await RunChildAsync("optimize.run", new { letter = v.Letter, mode = v.Mode }, run).ConfigureAwait(false));
        return Combine(results, plan.Select(v => $"{v.Letter}: {v.Mode}").ToList());
    }

    private async Task<Step> GamingAsync(GamingStepParams p, StepRun run)
    {
        long count = 0, bytes = 0;
        var items = new List<string>();
        if (p.ClearShaderCaches)
        {
            var caches = await CallAsync<List<ShaderCache>>("gaming.shaderCaches", null, run.Ct).ConfigureAwait(false) ?? [];
            // A dry run counts the caches and their size without clearing them.
            if (caches.Count > 0 && run.DryRun) { count += caches.Count; bytes += caches.Sum(c => c.Bytes); }
            else if (caches.Count > 0)
            {
                var cleared = await RunChildAsync("gaming.clearShaderCaches", new { ids = caches.Select(c => c.Id).ToArray() }, run).ConfigureAwait(false);
                count += cleared.Succeeded;
                bytes += cleared.BytesReclaimed;
            }
            items.AddRange(caches.Select(c => $"{c.Name} shader cache ({ByteSize.Format(c.Bytes)})"));
        }
        // In a dry run the boost adds one to the count; a real run counts the actions the boost
        // reports.
        if (run.DryRun) return Done(count + 1, bytes, null, items);
        var boost = await CallAsync<BoostState>("gaming.boost", new { profileId = p.ProfileId }, run.Ct).ConfigureAwait(false);
        items.AddRange(boost?.Actions ?? []);
        return Done(count + (boost?.Actions.Count ?? 0), bytes, boost is { Active: true } ? "Gaming boost started" : null, items);
    }

    private async Task<Step> RestorePointAsync(RestorePointStepParams p, StepRun run)
    {
        if (run.DryRun) return Done(1, 0, "A restore point will be created");
        return FromJob(await RunChildAsync("safety.createRestorePoint", new { description = p.Description }, run).ConfigureAwait(false));
    }

    private async Task<Step> AutoBeastAsync(AutoBeastStepParams p, StepRun run)
    {
        if (run.DryRun)
        {
            var preview = await CallAsync<ImpactPreview>("autobeast.preview", new { profileId = p.ProfileId }, run.Ct).ConfigureAwait(false);
            return Done(preview?.Count ?? 0, preview?.Bytes ?? 0);
        }
        // Any actor other than the scheduler is passed as "user".
        var actor = run.Actor == AuditActor.Scheduler ? "scheduler" : "user";
        return FromJob(await RunChildAsync("autobeast.run", new { profileId = p.ProfileId, actor }, run).ConfigureAwait(false));
    }

    private async Task<Step> StartupAsync(StartupStepParams p, StepRun run)
    {
        if (!p.ApplySuggestions) return Skip("suggestions are not applied by this step");
        var items = await CallAsync<List<StartupItem>>("startup.list", null, run.Ct).ConfigureAwait(false) ?? [];
        // setEnabled can only switch an entry off, so only confident "disable" suggestions apply.
        var picks = items.Where(i => i.Enabled && i.CanToggle && i.Suggestion is { } s
            && string.Equals(s.Action, "disable", StringComparison.OrdinalIgnoreCase) && s.Confidence >= p.MinConfidence).ToList();
        // With nothing to disable, the step succeeds with a count of zero.
        if (run.DryRun || picks.Count == 0) return Done(picks.Count, 0, null, picks.Select(i => i.Name).ToList());
        var done = new List<string>();
        string? error = null;
        foreach (var item in picks)
        {
            try
            {
                await CallAsync<JsonElement?>("startup.setEnabled", new { id = item.Id, enabled = false }, run.Ct).ConfigureAwait(false);
                done.Add(item.Name);
            }
            catch (RpcException x) { error ??= $"{item.Name}: {x.Message}"; }
        }
        var outcome = error is null ? Success : done.Count > 0 ? Partial : Failed;
        return new Step(outcome, done.Count, 0, error, done);
    }

    private async Task<Step> DebloatAsync(DebloatStepParams p, StepRun run)
    {
        var catalog = await CallAsync<DebloatCatalog>("debloat.catalog", null, run.Ct).ConfigureAwait(false) ?? new DebloatCatalog();
        // Tiers are cumulative: a balanced set includes the conservative items.
        var rank = Array.IndexOf(StepParams.Tiers, p.Tier.Trim());
        var picks = catalog.Categories.SelectMany(c => c.Items)
            .Where(i => i.Installed && !i.Applied && i.Reversible && Array.IndexOf(StepParams.Tiers, i.Tier) is var r && r >= 0 && r <= rank)
            .ToList();
        // Items without a known size count as zero bytes.
        if (run.DryRun || picks.Count == 0) return Done(picks.Count, picks.Sum(i => i.SizeBytes ?? 0), null, picks.Select(i => i.Name).ToList());
        return FromJob(await RunChildAsync("debloat.apply",
            new { ids = picks.Select(i => i.Id).ToArray(), withRestorePoint = p.CreateRestorePoint }, run).ConfigureAwait(false));
    }

    // ---------------- engine calls ----------------

    private Task<T?> CallAsync<T>(string method, object? @params, CancellationToken ct) => Router.InvokeAsync<T>(method, @params, ct);

    /// <summary>Starts an engine job, claims it as this profile's and waits for it to finish.</summary>
    private async Task<JobResult> RunChildAsync(string method, object @params, StepRun run)
    {
        JobHandle handle;
        BeginClaim();
        try
        {
            handle = await CallAsync<JobHandle>(method, @params, run.Ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException(method + " did not start a job.");
            // This is written before EndClaim, so a child job's early events wait on
            // OwnershipSettled until this mapping exists.
            OwnedJobs[handle.JobId] = run.ProfileJobId ?? "";
        }
        finally { EndClaim(); }
        // A timeout raises TimeoutException, not OperationCanceledException, so it bypasses the
        // cancel below and reaches RunStepAsync as a failed step.
        try { return await _services.Jobs.WaitAsync(handle.JobId, run.Ct).WaitAsync(StepTimeout, run.Ct).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // Not every engine chains its job to the profile's, so it is stopped here.
            _services.Jobs.Cancel(handle.JobId);
            throw;
        }
    }

    private void BeginClaim()
    {
        // Only the first of overlapping claims replaces the completed task.
        // RunContinuationsAsynchronously keeps waiters from running inside EndClaim's caller.
        lock (_claimGate)
            if (_claims++ == 0) _settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private void EndClaim()
    {
        TaskCompletionSource? done = null;
        // The task completes outside the lock, and only when the last open claim closes.
        lock (_claimGate)
            if (--_claims == 0) done = _settled;
        done?.TrySetResult();
    }

    private static TaskCompletionSource Settled()
    {
        var tcs = new TaskCompletionSource();
        tcs.SetResult();
        return tcs;
    }

    // ---------------- helpers ----------------

    private const string Success = "success", Partial = "partial", Failed = "failed", Skipped = "skipped";

    private static Step Done(long count, long bytes, string? message = null, IReadOnlyList<string>? items = null) => new(Success, count, bytes, message, items);
    private static Step Skip(string message) => new(Skipped, 0, 0, message, null);
    private static Step Fail(string message) => new(Failed, 0, 0, message, null);

    private static Step FromJob(JobResult r) => Combine([r], null);

    private static Step Combine(IReadOnlyList<JobResult> results, IReadOnlyList<string>? items)
    {
        int ok = results.Sum(r => r.Succeeded), failed = results.Sum(r => r.Failed);
        // A cancelled job's message wins over any error, and only the first error is kept.
        var message = results.Any(r => r.Cancelled) ? "The engine job was cancelled."
            : results.SelectMany(r => r.Errors).FirstOrDefault()?.Message;
        // A cancelled job rules out Success even with no failures: with some items done the
        // outcome is Partial, otherwise Failed.
        var outcome = failed == 0 && !results.Any(r => r.Cancelled) ? Success : ok > 0 ? Partial : Failed;
        return new Step(outcome, ok, results.Sum(r => r.BytesReclaimed), message, items);
    }

    /// <summary>
    /// Failed and skipped steps become warnings of the form "label: message".
    /// </summary>
    private static ImpactPreview ToPreview(IReadOnlyList<StepResult> steps) => new()
    {
        Bytes = steps.Sum(s => s.Bytes),
        Count = steps.Sum(s => s.Count),
        ByCategory = steps.Select(s => new ImpactByCategory(s.Id, s.Label, s.Bytes, s.Count)).ToArray(),
        Warnings = steps.Where(s => s.Outcome is Failed or Skipped).Select(s => $"{s.Label}: {s.Message}").ToArray(),
    };

    /// <summary>"{downloads}" style tokens become the known folder; folders that cannot be resolved are dropped.</summary>
    private List<string> ExpandRoots(IReadOnlyList<string>? roots) => (roots ?? [])
        .Select(r => r.StartsWith('{') && r.EndsWith('}') ? _probe.KnownFolder(r[1..^1]) : r)
        .Where(r => !string.IsNullOrWhiteSpace(r))
        .Select(r => r!)
        .ToList();

    /// <summary>
    /// Matching is case-insensitive, and a null list matches nothing.
    /// </summary>
    private static bool In(IReadOnlyList<string>? list, string value) => list is not null && list.Contains(value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// " c:\ " becomes "C".
    /// </summary>
    private static string Letter(string s) => s.Trim().TrimEnd('\\', ':').ToUpperInvariant();

    /// <summary>What a step's engine calls came to, before the step's id and label are added.</summary>
    private sealed record Step(string Outcome, long Count, long Bytes, string? Message, IReadOnlyList<string>? Items);

    /// <summary>What one step did: the row the report builder reads from the job's data.</summary>
    private sealed record StepResult(string Id, string Label, string Outcome, long Count, long Bytes, string? Message, IReadOnlyList<string>? Items);

    /// <summary>
    /// ProfileJobId is null only for PreviewAsync.
    /// </summary>
    private sealed record StepRun(string? ProfileJobId, bool DryRun, AuditActor Actor, CancellationToken Ct);
}
