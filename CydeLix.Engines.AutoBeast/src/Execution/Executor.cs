/*
 * Runs a cleanup plan as a cancellable job. Steps are sorted, the ones still waiting for
 * acknowledgement are set aside, and then a restore point is made or looked for before the step
 * loop starts. Each remaining step passes several gates (restore point, catalog lookup, ignore
 * list, cross-user elevation, component-store cleanup) and then its remediator. Its space is
 * measured again, turned into freed bytes, added to the job outcome and audited. The finally block
 * runs whether the loop ends, throws or is cancelled. It records any interrupted step, checks the
 * vault, writes one undo entry and a run-level audit line, then saves the run and calls the
 * completion callback.
 */
using System.Diagnostics;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Core.Settings;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Platform;
using CydeLix.Engines.AutoBeast.Planning;
using CydeLix.Engines.AutoBeast.Scanning;
using CydeLix.Engines.AutoBeast.Store;

namespace CydeLix.Engines.AutoBeast.Execution;

/// <summary>
/// Runs an <see cref="ExecutionPlan"/> as a tracked, cancellable job. Every step goes through its remediator,
/// the re-measured result is recorded, and the job ends with one Undo entry and one run journal entry.
/// </summary>
public sealed class Executor
{
    /// <summary>
    /// Read only through the lazy id map, so a value set in an object initializer is the one used,
    /// as long as it is set before the first step is looked up.
    /// </summary>
    public IReadOnlyList<VectorDefinition> Catalog { get; init; } = Vectors.All;

    /// <summary>Description of the single restore point a run creates (also used by the undo handler).</summary>
    public const string RestorePointDescription = "CydeLix AutoBeast";

    /// <summary>Audit action a run is recorded under (also used by the run-execute wire method).</summary>
    public const string AuditRunAction = "autobeast.execute";

    /// <summary>
    /// Caps how many of one step's errors are copied into the job outcome; a step reporting 200
    /// errors adds only its first 50.
    /// </summary>
    private const int MaxErrorsPerStep = 50;

    private readonly AppServices _services;
    private readonly ISystemProbe _probe;
    private readonly IProcessRunner _runner;
    private readonly IDetectorRunner _detectors;
    private readonly AutoBeastStore _store;
    private readonly Lazy<IReadOnlyDictionary<string, VectorDefinition>> _byId;

    public Executor(AppServices services, ISystemProbe probe, IProcessRunner runner, IDetectorRunner detectors, AutoBeastStore store)
    {
        _services = services;
        _probe = probe;
        _runner = runner;
        _detectors = detectors;
        _store = store;
        // Built on first use, not here, because Catalog may still be replaced by an initializer
        // after the constructor returns. Ids match case-insensitively, and a duplicate id makes
        // ToDictionary throw on that first access.
        _byId = new Lazy<IReadOnlyDictionary<string, VectorDefinition>>(
            () => Catalog.ToDictionary(v => v.Id, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns as soon as the job service has taken the work; the run itself happens in
    /// RunWithinAsync under the job's context.
    /// </summary>
    public JobHandle Start(
        ExecutionPlan plan,
        IReadOnlyDictionary<string, DetectionResult> detections,
        ExecuteOptions options,
        Action<AutoBeastRun>? onFinished = null)
        => _services.Jobs.Start(JobKind.AutoBeast, ctx => RunWithinAsync(ctx, plan, detections, options, onFinished));

    /// <summary>Registers the run-reversal handler with this session's undo journal.</summary>
    public void RegisterUndoHandler()
    {
        // The handler shares this executor's probe and process runner, so reversal runs against
        // the same system view the steps used.
        var handler = new AutoBeastUndoHandler(_services, _probe, _runner);
        _services.Undo.RegisterHandler(UndoKind.AutoBeast, handler.HandleAsync);
    }

    /// <summary>
    /// Does the whole run inside an existing job context and returns the accumulated outcome.
    /// Cancellation is surfaced as an OperationCanceledException after the finally block has
    /// recorded everything.
    /// </summary>
    public async Task<JobOutcome> RunWithinAsync(
        JobContext ctx,
        ExecutionPlan plan,
        IReadOnlyDictionary<string, DetectionResult> detections,
        ExecuteOptions options,
        Action<AutoBeastRun>? onFinished = null)
    {
        var ct = ctx.CancellationToken;
        var jobId = ctx.JobId;
        var startedUtc = DateTime.UtcNow;
        // Scheduler and Copilot keep their own audit actor; any other run actor is audited as the
        // user.
        var actor = ToAuditActor(options.Actor);

        ctx.Report(0, "Preparing", 0, 0, 0);
        Log.Info($"AutoBeast run {jobId}: plan {plan.PlanId} ({plan.Steps.Count} steps, {plan.Aggressiveness}, quarantine={options.Quarantine}, actor={options.Actor})");
        // Free space per drive before any step, stored next to the snapshot taken at the end.
        var before = Snapshot();

        // What happened to each step, in plan order (skips included), for the run journal.
        var records = new List<StepRecord>();
        // Reversibility: the steps that actually ran, contributed by their remediators. The run-level gates
        // (component cleanup, for one) and vectors outside this catalog contribute nothing.
        var undoSteps = new List<UndoStep>();
        var needsAck = new List<string>();
        var anyQuarantined = false;

        RunRestorePoint? restorePoint = null;
        string? restorePointError = null;
        PlanStep? inFlight = null;

        // Every plan step in Order. Steps that need an acknowledgement not found in
        // options.Acknowledged get their skipped record here, so those records come before any
        // runnable step's record.
        var blocked = plan.Steps.OrderBy(s => s.Order).ToList();
        var runnable = new List<PlanStep>();
        foreach (var s in blocked)
        {
            if (s.RequiresAcknowledgement && !options.Acknowledged.Contains(s.VectorId))
            {
                needsAck.Add(s.VectorId);
                records.Add(new StepRecord { Step = s, Result = SkippedResult(s, "Needs your acknowledgement in the plan before it runs.") });
                continue;
            }
            runnable.Add(s);
        }

        // The finally block below must see the lists and flags filled so far, which is why they
        // are declared outside this try.
        try
        {
            // The run's single restore point (steps whose RestorePoint is Fresh count on it).
            if (runnable.Any(s => s.RestorePoint == RestorePointMode.Fresh))
            {
                // A Fresh step always asks for a new point, whatever options.CreateRestorePoint
                // says. The Recent branch below is only taken when no step is Fresh.
                ctx.Report(1, "Creating a system restore point", 0, 0, 0);
                try
                {
                    // A null point is read as System Protection being off. It is not an exception,
                    // so it gets its own message.
                    var point = await _services.RestorePoints.CreateAsync(RestorePointDescription, ct).ConfigureAwait(false);
                    if (point is null)
                        restorePointError = "System Protection is off, so no restore point could be created. Turn it on in System Properties > System Protection and run again.";
                    else
                        restorePoint = new RunRestorePoint(point.Sequence, point.Description, point.CreatedUtc);
                }
                catch (OperationCanceledException) { throw; }
                catch (RpcException e) when (e.Code == -32001)
                {
                    // An RpcException with code -32001 keeps the engine's message as is; every
                    // other failure is prefixed with a generic lead-in.
                    restorePointError = e.Message;
                }
                catch (Exception e)
                {
                    restorePointError = "The restore point could not be created: " + e.Message;
                }
                if (restorePointError is not null)
                    Log.Warn($"AutoBeast run {jobId}: {restorePointError}");
            }
            else if (options.CreateRestorePoint && runnable.Any(s => s.RestorePoint == RestorePointMode.Recent))
            {
                // Here an existing recent point may be reused instead of a new one being made.
                ctx.Report(1, "Checking for a recent restore point", 0, 0, 0);
                try
                {
                    var point = await _services.RestorePoints
                        .EnsureRecentAsync(RestorePointDescription, ct).ConfigureAwait(false);
                    // When no point comes back, the engine is asked why, so the stored error names
                    // a cause.
                    if (point is not null)
                        restorePoint = new RunRestorePoint(point.Sequence, point.Description, point.CreatedUtc);
                    else
                        restorePointError = await RecentPointMissingReasonAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    restorePointError = "No restore point was created for this run: " + e.Message;
                }
                if (restorePointError is not null)
                    Log.Warn($"AutoBeast run {jobId}: {restorePointError}");
            }

            // Math.Max(1, total) in the fractions below guards the division, though the loop body
            // never runs when total is 0.
            var total = runnable.Count;
            for (var i = 0; i < total; i++)
            {
                ctx.ThrowIfCancelled();
                var step = runnable[i];
                // Each step owns an equal slice of the progress bar. With 4 runnable steps, i = 1
                // spans from 0.25 to 0.5, shown as 25% to 50%.
                var from = i / (double)Math.Max(1, total);
                var to = (i + 1) / (double)Math.Max(1, total);
                ctx.Report(from * 100, step.Name, i, total, ctx.Outcome.BytesReclaimed);

                // A step that needed the run's restore point, but the point could not be made at all.
                if (step.RestorePoint == RestorePointMode.Fresh && restorePointError is not null)
                {
                    // Only Fresh steps depend on the run's point. Recent steps still run without
                    // one, and their message says the files still go to the vault.
                    records.Add(new StepRecord { Step = step, Result = SkippedResult(step, restorePointError) });
                    Audit(step, AuditOutcome.Skipped, 0, restorePointError, null, actor);
                    continue;
                }

                // Counted as an executed failure (Executed = true), so it shows up in the executed
                // count and in the run's Actions, unlike the skips around it.
                if (!_byId.Value.TryGetValue(step.VectorId, out var vector) || vector.Remediator is null)
                {
                    var msg = $"{step.VectorId} is not an automatic vector of this catalog.";
                    records.Add(new StepRecord { Step = step, Result = FailedResult(step, msg), Executed = true });
                    ctx.Outcome.Fail(null, msg, "unknownVector");
                    Audit(step, AuditOutcome.Failure, 0, msg, null, actor);
                    continue;
                }

                // A vector on the ignore list is skipped even when the plan lists it.
                if (_services.Ignore.IsProtectedItem("autobeast", step.VectorId))
                {
                    // Checked before detection is looked up or any gate runs, so an ignored vector
                    // is never touched.
                    var msg = "Skipped: it is on your ignore list.";
                    records.Add(new StepRecord { Step = step, Result = SkippedResult(step, msg) });
                    Audit(step, AuditOutcome.Skipped, 0, msg, null, actor);
                    continue;
                }

                // A step with no detection result gets DetectionResult.Nothing rather than null.
                var detection = detections.TryGetValue(step.VectorId, out var d) ? d : DetectionResult.Nothing;

                // Per-user removal from the cross-user elevated session (safety.md): refused, vector by vector.
                if (_probe.IsCrossUserElevation && Planner.IsPerUser(vector))
                {
                    // Only per-user vectors are refused in a cross-user elevated session;
                    // machine-wide steps continue.
                    const string reason = "refused in a cross-user elevated session";
                    records.Add(new StepRecord { Step = step, Result = SkippedResult(step, reason) });
                    Audit(step, AuditOutcome.Skipped, 0, reason, null, actor);
                    continue;
                }

                // Component-store cleanup gates, re-checked at execution time (state can change since the plan
                // was built).
                var gate = ComponentCleanupGate(plan, step, vector, detection);
                // A non-null gate value is the human-readable reason, stored as the skip message
                // and in the audit.
                if (gate is not null)
                {
                    records.Add(new StepRecord { Step = step, Result = SkippedResult(step, gate) });
                    Audit(step, AuditOutcome.Skipped, 0, gate, null, actor);
                    continue;
                }

                // Progress maps the remediator's 0..1 fraction into this step's slice. With 4
                // steps, i = 1 and p = 0.5, the bar shows (0.25 + 0.25 × 0.5) × 100 = 37.5; values
                // outside 0..1 are clamped. OwnRestorePointSequence stays null when the run has no
                // point.
                var rctx = new RemediationContext(_services, _probe, _runner, _detectors, ctx, vector, step, detection)
                {
                    Quarantine = options.Quarantine,
                    KeepRestorePoints = options.KeepRestorePoints,
                    OwnRestorePointSequence = restorePoint?.Sequence,
                    Progress = (p, msg) => ctx.Report((from + (to - from) * Math.Clamp(p, 0, 1)) * 100, step.Name + ": " + msg, i, total, ctx.Outcome.BytesReclaimed, force: false),
                    Log = m => Log.Debug($"AutoBeast {step.VectorId}: {m}"),
                };

                var sw = Stopwatch.StartNew();
                // Marks the step as running until its result is recorded, so a cancellation or
                // exception escaping in between leaves a Partial record in the finally block.
                inFlight = step;
                RemediationResult result;
                try
                {
                    // A failure to resolve the remediator is caught below as well and becomes a
                    // failed step, not a crashed run.
                    var remediator = Remediators.For(vector.Remediator);
                    result = await remediator.RemediateAsync(rctx).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    Log.Error($"AutoBeast run {jobId}: step {step.VectorId} crashed", e);
                    // The exception's type name goes with the message as the failure's second
                    // value.
                    result = RemediationResult.Failed(step.Name + ": " + e.Message, e.GetType().Name);
                }

                // What is genuinely gone now = what the vector itself reports.
                var after = result.Outcome == StepOutcome.Skipped || result.Cancelled
                    ? step.Bytes
                    : await RemeasureAsync(vector, ct).ConfigureAwait(false);
                // A skipped or cancelled step keeps its planned size without re-measuring;
                // otherwise after is the fresh size, or -1 when unknown. Freed bytes: with after <
                // 0 the remediator's count is used; estimated counts use planned minus remaining;
                // otherwise the larger of the two. For example, planned 1000, remaining 300,
                // reported 500: not estimated gives max(500, 700) = 700, estimated gives 700, and
                // unknown remaining gives 500.
                var freed = after < 0
                    ? result.BytesReclaimed
                    : result.EstimatedBytes
                        ? Math.Max(0, step.Bytes - after)
                        : Math.Max(result.BytesReclaimed, step.Bytes - Math.Max(after, 0));
                // A skip reported by the remediator frees nothing, whatever the measurement says.
                if (result.Outcome == StepOutcome.Skipped) freed = 0;
                if (result.Cancelled)
                {
                    // After a cancel the remaining size is unknown, and only what the remediator
                    // itself counted is credited.
                    after = -1;
                    freed = result.BytesReclaimed; // partial removal is real bytes
                }
                // Stopped after re-measuring, so ElapsedMs includes the re-measure time.
                sw.Stop();

                // The remediator's own command, when it has one, replaces the planned command in
                // the stored result.
                var stepResult = new AutoBeastStepResult
                {
                    VectorId = step.VectorId,
                    Name = step.Name,
                    Outcome = result.Outcome,
                    Method = step.Method,
                    Command = result.Command ?? step.Command,
                    BytesBefore = step.Bytes,
                    BytesAfter = after,
                    BytesReclaimed = freed,
                    Count = result.Count,
                    Message = result.Message,
                    Reversible = step.Reversible,
                    ElapsedMs = sw.ElapsedMilliseconds,
                };
                // Only a skip reported by the remediator counts as not executed; failed and
                // partial steps did run.
                records.Add(new StepRecord { Step = step, Result = stepResult, Executed = result.Outcome != StepOutcome.Skipped });
                // Extra errors past the cap are dropped from the job outcome; the step result
                // still carries its own message.
                foreach (var e in result.Errors.Take(MaxErrorsPerStep))
                    ctx.Outcome.Errors.Add(e);

                if (result.Cancelled)
                {
                    // A cancelled step adds its bytes but counts as neither succeeded nor failed.
                    ctx.Outcome.BytesReclaimed += freed;
                }
                else
                {
                    switch (result.Outcome)
                    {
                        case StepOutcome.Success:
                        case StepOutcome.Partial:
                            // Success and Partial both count through Ok with the freed bytes.
                            ctx.Outcome.Ok(freed);
                            break;
                        case StepOutcome.Failed:
                            // A failed step can still have freed some space, so its bytes are
                            // added while it counts as a failure.
                            ctx.Outcome.Failed++;
                            ctx.Outcome.BytesReclaimed += freed;
                            break;
                        default: break; // skipped counts nothing
                    }
                }

                // Once any step reports a vault batch, the vault query in the finally block is not
                // needed.
                if (result.Quarantined)
                    anyQuarantined = true;

                // Undo steps are taken from every step that reached this point, failed ones
                // included, in run order.
                undoSteps.AddRange(result.UndoSteps);
                // The audit target is the command, else an item count, else the helper's fallback
                // to the planned command or name.
                Audit(step, ToAuditOutcome(result.Outcome), freed, result.Message,
                    result.Command ?? (result.Count > 0 ? $"{result.Count} items" : null), actor);
                Log.Info($"AutoBeast run {jobId}: {step.VectorId} {result.Outcome} ({ByteSize.Format(freed)}) {result.Message}");

                // Cleared before any throw, because this step's result is already recorded and the
                // finally block must not add a second, Partial record.
                inFlight = null;
                // A cancel reported by the remediator becomes an exception that ends the loop; the
                // next line catches a cancel requested while the step ran.
                if (result.Cancelled)
                    throw new OperationCanceledException(ct);
                ct.ThrowIfCancellationRequested();
            }
        }
        finally
        {
            // Cancelled or not, the run is recorded (no half-run is ever invisible, per safety.md).
            var cancelled = ct.IsCancellationRequested;
            // Taken from the token. An exception other than cancellation still reaches this block,
            // with cancelled false.
            ctx.Report(99, cancelled ? "Cancelling" : "Finishing", 0, 0, 0);

            // Only set when the loop was left while a remediator was running or its result was
            // being measured.
            if (inFlight is not null)
            {
                var interrupted = inFlight;
                records.Add(new StepRecord
                {
                    Step = interrupted,
                    Executed = true,
                    Result = new AutoBeastStepResult
                    {
                        VectorId = interrupted.VectorId,
                        Name = interrupted.Name,
                        Outcome = StepOutcome.Partial,
                        Method = interrupted.Method,
                        Command = interrupted.Command,
                        BytesBefore = interrupted.Bytes,
                        BytesAfter = -1,
                        BytesReclaimed = 0,
                        Count = 0,
                        Message = "Stopped before it finished; anything it had already moved is in the vault.",
                        Reversible = interrupted.Reversible,
                    },
                });
                // Audited with zero bytes, since nothing was measured for the interrupted step.
                Audit(interrupted, AuditOutcome.Partial, 0, "Stopped before it finished; anything it had already moved is in the vault.", null, actor);
            }

            // When no step reported a quarantined batch, ask the vault what this run actually moved under
            // its jobId.
            if (!anyQuarantined && options.Quarantine)
            {
                try
                {
                    // CancellationToken.None, because the run's token may already be cancelled and
                    // the record must still be written.
                    var batchIds = await _services.Quarantine.IdsForBatchAsync(jobId, CancellationToken.None).ConfigureAwait(false);
                    // Any item the vault holds under this job's id marks the run as having moved
                    // files.
                    anyQuarantined = batchIds.Count > 0;
                }
                catch (Exception e)
                {
                    Log.Warn($"AutoBeast run {jobId}: the vault batch could not be checked: {e.Message}");
                }
            }

            // One Undo entry for the whole run. Only a step the run actually ran goes in: the skipped ones
            // changed nothing, so undoing the run must not touch them. Irreversible tool actions are
            // excluded rather than shown as if they could be reversed.
            var reclaimedTotal = ctx.Outcome.BytesReclaimed;
            // Counts remediator runs, unknown-vector failures and an interrupted step; the
            // difference from records.Count is reported as skipped.
            var executedCount = records.Count(r => r.Executed);
            // The action name is matched exactly (ordinal), so only that spelling is excluded.
            var reversible = undoSteps.Where(u => !string.Equals(u.Action, "tool.irreversible", StringComparison.Ordinal)).ToList();
            // No undo entry is written when nothing is reversible and nothing went to the vault.
            // When files were moved, the job id is passed as the vault batch to restore.
            if (reversible.Count > 0 || anyQuarantined)
            {
                try
                {
                    var entry = await _services.Undo.RecordAsync(
                        UndoKind.AutoBeast,
                        $"AutoBeast: {ByteSize.Format(reclaimedTotal)} reclaimed in {executedCount} step{(executedCount == 1 ? "" : "s")}",
                        reversible,
                        anyQuarantined ? jobId : null,
                        bytes: reclaimedTotal,
                        ct: CancellationToken.None).ConfigureAwait(false);
                    // Kept on the outcome and copied into the saved run below; it stays null when
                    // recording fails or is not attempted.
                    ctx.Outcome.UndoId = entry.Id;
                }
                catch (Exception e)
                {
                    Log.Warn($"AutoBeast run {jobId}: undo entry could not be recorded: {e.Message}");
                }
            }

            // Paired with the snapshot taken before any step so the run shows the change in free
            // space per drive.
            var after = Snapshot();
            // Steps holds every record, skips included; Actions holds only the executed ones, with
            // wire-format outcome strings.
            var data = new AutoBeastRunData
            {
                PlanId = plan.PlanId,
                ScanId = plan.ScanId,
                Aggressiveness = plan.Aggressiveness,
                ProfileId = options.ProfileId,
                RestorePoint = restorePoint,
                RestorePointError = restorePointError,
                Steps = records.Select(r => r.Result).ToArray(),
                Before = before,
                After = after,
                Actions = records.Where(r => r.Executed).Select(r => new RunAction(r.Result.Name, r.Result.Count, r.Result.BytesReclaimed, Wire(r.Result.Outcome))).ToArray(),
                NeedsAcknowledgement = needsAck,
            };
            ctx.Outcome.Data = data;

            // A cancelled run is audited as Skipped. Otherwise: no failures gives Success (even
            // when every step was skipped), failures without successes give Failure, and a mix
            // such as 3 succeeded with 1 failed gives Partial.
            var runOutcome = cancelled ? AuditOutcome.Skipped
                : ctx.Outcome.Failed == 0 ? AuditOutcome.Success
                : ctx.Outcome.Succeeded == 0 ? AuditOutcome.Failure
                : AuditOutcome.Partial;
            _services.Audit.Append(AuditRunAction, jobId, runOutcome, reclaimedTotal,
                $"AutoBeast run: {ctx.Outcome.Succeeded} steps succeeded, {ctx.Outcome.Failed} failed, {records.Count - executedCount} skipped, {ByteSize.Format(reclaimedTotal)} reclaimed"
                + (cancelled ? " (cancelled)" : "") + (restorePointError is not null ? " | restore point: " + restorePointError : ""), actor);

            // The run id comes from the job id, so the two can be matched later.
            var run = new AutoBeastRun
            {
                Id = RunId(jobId),
                JobId = jobId,
                StartedUtc = startedUtc,
                CompletedUtc = DateTime.UtcNow,
                Aggressiveness = plan.Aggressiveness,
                ProfileId = options.ProfileId,
                Actor = options.Actor,
                BytesReclaimed = reclaimedTotal,
                Succeeded = ctx.Outcome.Succeeded,
                Failed = ctx.Outcome.Failed,
                Cancelled = cancelled,
                UndoId = ctx.Outcome.UndoId,
                Data = data,
            };
            // A failure to save is logged, and the callback below still runs.
            try
            {
                _store.SaveRun(run);
            }
            catch (Exception e)
            {
                Log.Warn($"AutoBeast run {jobId}: the run could not be saved: {e.Message}");
            }

            try
            {
                // An exception thrown by the callback is logged so it cannot replace the run's own
                // outcome or cancellation.
                onFinished?.Invoke(run);
            }
            catch (Exception e)
            {
                Log.Warn($"AutoBeast run {jobId}: the completion callback failed: {e.Message}");
            }
            // The final report uses the executed count as both done and total, so it always reads
            // as complete.
            ctx.Report(100, cancelled ? "Cancelled" : "Done", executedCount, executedCount, reclaimedTotal);
        }

        // Reached only when the loop finished without an exception; otherwise the exception leaves
        // after the finally block.
        return ctx.Outcome;
    }

    /// <summary>
    /// The skip reason when no restore point could be made: asks the engine for the real reason so the run's
    /// record says why the way back was not laid, not just that it was not.
    /// </summary>
    private async Task<string> RecentPointMissingReasonAsync(CancellationToken ct)
    {
        // Any failure to read the status, except cancellation, falls back to the default reason
        // below.
        var reason = (string?)null;
        try
        {
            var status = await _services.RestorePoints.StatusAsync(ct).ConfigureAwait(false);
            reason = status.Reason;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            Log.Debug($"AutoBeast: restore point status unavailable: {e.Message}");
        }
        // Trailing periods are trimmed so the sentence built next does not end in a double period;
        // for a status reason "Disk is full." the result reads "...run: Disk is full. The files
        // still go to the vault."
        reason = string.IsNullOrWhiteSpace(reason) ? "automatic restore points are turned off in Settings" : reason.TrimEnd('.');
        return "No restore point was created for this run: " + reason + ". The files still go to the vault.";
    }

    /// <summary>True for the steps that remove component-store content (for the gate and the cleanliness meter).</summary>
    public static bool IsComponentCleanup(VectorDefinition v)
        => v.Remediator is ProbeRemediator { Kind: ProbeKind.ComponentStore }
            || (v.Remediator is CleanerRuleRemediator r
                && r.RuleId.Equals("windows.componentstore", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The safety.md gates, evaluated at execution: no component-store cleanup while a reboot is pending
    /// or servicing is busy, and (for a step that is not in an all-tier or explicitly-hand-listed plan) none
    /// inside the 10-day rollback window.
    /// </summary>
    private string? ComponentCleanupGate(ExecutionPlan plan, PlanStep step, VectorDefinition vector, DetectionResult detection)
    {
        // Every other vector passes unchecked.
        if (!IsComponentCleanup(vector))
            return null;
        // Reboot-pending is checked before servicing-busy, and the first one that blocks supplies
        // the message.
        var gates = SystemGates.For(_probe, _runner);
        // A gate that blocks returns its reason as the skip message.
        var pending = gates.RebootPending(); if (pending.Blocked) return pending.Blocker;
        var busy = gates.ServicingBusy(); if (busy.Blocked) return busy.Blocker;

        // An aggressive plan, or a step listed by hand, skips the update-window check but not the
        // two checks above.
        var aggressive = plan.Aggressiveness == SafetyTier.Aggressive
            || plan.ExplicitlyIncluded.Contains(step.VectorId, StringComparer.OrdinalIgnoreCase);
        if (aggressive)
            return null;
        // A fresh query at execution time decides; a value the detection observed only lets a newer update count.
        int? days = detection.State.TryGetValue("recentUpdateDays", out var s) && int.TryParse(s, out var v) ? v : null;
        // The window blocks when the newer of the fresh query and what detection saw is under
        // 10 days; e.g. detection 12, query 3 blocks, and so does detection 2, query 3.
        if (gates.RecentUpdateDays() is { } queried && Math.Min(queried, days ?? queried) is var newest
            && newest < Planner.UpdateRollbackDays)
            return Planner.RecentUpdateReason(newest);
        // Also reached when the fresh query returns null: a value from detection alone never
        // blocks.
        return null;
    }

    private async Task<long> RemeasureAsync(VectorDefinition vector, CancellationToken ct)
    {
        // Cleaner-rule detectors and vectors that are not quick are not measured again; -1 means
        // the remaining size is unknown.
        if (vector.Detector is CleanerRuleDetector || !vector.Quick)
            return -1;
        // The linked source adds the scanner's detector timeout to the run token, and is disposed
        // when the method returns.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(Scanner.DetectorTimeout);
        try
        {
            var r = await _detectors.DetectAsync(vector, new DetectorContext(_probe, _runner, budget.Token) { Quick = true, Ignore = _services.Ignore }).ConfigureAwait(false);
            // A result that needs elevation or is blocked counts as unknown (-1); a negative size
            // is raised to 0.
            return r.NeedsElevation || r.Blocked ? -1 : Math.Max(0, r.Bytes);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { return -1; } // detector time budget: unknown, not zero
        catch (Exception e)
        {
            // Any other failure also becomes unknown, so the freed-bytes formula falls back to the
            // remediator's own count.
            Log.Debug($"AutoBeast {vector.Id}: re-measure failed: {e.Message}");
            return -1;
        }
    }

    private IReadOnlyList<DriveFree> Snapshot()
    {
        try
        {
            // Letter, free and total bytes per drive, copied into plain values for the run record.
            return _probe.Drives().Select(d => new DriveFree(d.Letter, d.FreeBytes, d.TotalBytes)).ToArray();
        }
        catch (Exception e)
        {
            Log.Warn("AutoBeast: drive snapshot failed: " + e.Message);
            // A failed probe gives an empty list, so the run is still recorded.
            return Array.Empty<DriveFree>();
        }
    }

    private void Audit(PlanStep step, AuditOutcome outcome, long bytes, string? details, string? target, AuditActor actor)
    {
        try
        {
            // The action is the vector id behind a fixed prefix; the target falls back from the
            // given value to the step's command, then to its name.
            _services.Audit.Append("autobeast." + step.VectorId, target ?? step.Command ?? step.Name, outcome, bytes, details, actor);
        }
        catch (Exception e)
        {
            // Audit failures are logged and not thrown, so a step's outcome is never lost over its
            // audit line.
            Log.Warn($"AutoBeast {step.VectorId}: audit entry failed: {e.Message}");
        }
    }

    /// <summary>
    /// Nothing changed, so the size after equals the planned size and nothing is freed.
    /// </summary>
    private static AutoBeastStepResult SkippedResult(PlanStep s, string reason) => new()
    {
        VectorId = s.VectorId,
        Name = s.Name,
        Outcome = StepOutcome.Skipped,
        Method = s.Method,
        Command = s.Command,
        BytesBefore = s.Bytes,
        BytesAfter = s.Bytes,
        BytesReclaimed = 0,
        Count = 0,
        Message = reason,
        Reversible = s.Reversible,
    };

    /// <summary>
    /// The size after is -1 because a failed step's remaining size is not measured.
    /// </summary>
    private static AutoBeastStepResult FailedResult(PlanStep s, string reason) => new()
    {
        VectorId = s.VectorId,
        Name = s.Name,
        Outcome = StepOutcome.Failed,
        Method = s.Method,
        Command = s.Command,
        BytesBefore = s.Bytes,
        BytesAfter = -1,
        BytesReclaimed = 0,
        Count = 0,
        Message = reason,
        Reversible = s.Reversible,
    };

    /// <summary>
    /// Strips a leading "job-" if present: "job-abc" becomes "run-abc", and "xyz" becomes
    /// "run-xyz".
    /// </summary>
    public static string RunId(string jobId) => "run-" + (jobId.StartsWith("job-", StringComparison.Ordinal) ? jobId[4..] : jobId);

    /// <summary>
    /// Any outcome other than the three named ones is sent as "skipped".
    /// </summary>
    public static string Wire(StepOutcome o) => o switch
    {
        StepOutcome.Success => "success",
        StepOutcome.Partial => "partial",
        StepOutcome.Failed => "failed",
        _ => "skipped",
    };

    /// <summary>
    /// Any other step outcome is audited as Skipped.
    /// </summary>
    public static AuditOutcome ToAuditOutcome(StepOutcome o) => o switch
    {
        StepOutcome.Success => AuditOutcome.Success,
        StepOutcome.Failed => AuditOutcome.Failure,
        StepOutcome.Partial => AuditOutcome.Partial,
        _ => AuditOutcome.Skipped,
    };

    /// <summary>
    /// Any actor other than Scheduler or Copilot maps to the user.
    /// </summary>
    public static AuditActor ToAuditActor(RunActor actor) => actor switch
    {
        RunActor.Scheduler => AuditActor.Scheduler,
        RunActor.Copilot => AuditActor.Copilot,
        _ => AuditActor.User,
    };

    /// <summary>One step's record: the plan step, its result, and whether a remediator actually touched it.</summary>
    private sealed class StepRecord
    {
        public required PlanStep Step { get; init; }
        public required AutoBeastStepResult Result { get; init; }
        /// <summary>
        /// True for remediator runs that did not report a skip, for unknown-vector failures and for
        /// an interrupted step; it selects the Actions list and the executed count.
        /// </summary>
        public bool Executed { get; set; }
    }
}
