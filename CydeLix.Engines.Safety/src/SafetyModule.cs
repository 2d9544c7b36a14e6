/*
 * Builds the quarantine vault, undo journal and restore-point service from the shared app
 * services, stores them back on those services, and exposes them as RPC methods. The long-running
 * methods (creating a restore point, restoring or purging quarantine, applying an undo) check
 * their input during the RPC call itself, then hand the work to the job runner and return a job
 * handle. Queries answer directly. A timer armed in StartAsync runs vault maintenance at once and
 * then every 24 hours, and an interlocked flag keeps passes from overlapping. Audit export builds
 * the file content here but saves it through another RPC method, app.exportFile, invoked via the
 * router.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Safety;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Safety;

/// <summary>
/// The safety spine composed into one module, and its IPC surface:
///   safety.restorePoints / safety.restorePointStatus / safety.createRestorePoint
///   safety.quarantine.list / safety.quarantine.status / safety.quarantine.restore /
///   safety.quarantine.purge
///   safety.undo.list / safety.undo.apply
///   safety.audit (filterable, paged) / safety.exportAudit
///
/// StartAsync arms the vault maintenance pass, which runs once at startup and then daily.
/// </summary>
public sealed class SafetyModule : IRpcModule
{
    /// <summary>
    /// This is the timer period only; the first pass runs immediately because StartAsync uses a due
    /// time of zero.
    /// </summary>
    private static readonly TimeSpan MaintenanceInterval = TimeSpan.FromHours(24);

    private readonly AppServices _services;

    private Timer? _maintenanceTimer;
    /// <summary>
    /// Holds 0 while idle and 1 while a pass runs. It is swapped with Interlocked, so timer ticks
    /// and direct calls to RunMaintenanceAsync cannot start two passes at once.
    /// </summary>
    private int _maintenanceRunning;

    public SafetyModule(AppServices services)
    {
        _services = services;

        // The retention setting is passed as a delegate, so the vault reads the current value each
        // time it asks rather than one captured here. The vault's protected-path check is the
        // app's own IsOwnPath.
        Vault = new QuarantineVault(
            vaultPath: services.Paths.Quarantine,
            retentionDays: () => services.Settings.Current.QuarantineRetentionDays,
            audit: services.Audit,
            isProtectedPath: path => services.Paths.IsOwnPath(path));
        // The journal receives the vault, so the vault must be constructed first.
        Journal = new UndoJournal(services.Paths.Journal, Vault, services.Audit);
        RestorePoints = new RestorePointService(services);

        // Assigning these in the constructor makes the instances reachable through AppServices
        // before Register or StartAsync is called.
        services.Quarantine = Vault;
        services.Undo = Journal;
        services.RestorePoints = RestorePoints;
    }

    public string Name => "safety";

    public QuarantineVault Vault { get; }
    public UndoJournal Journal { get; }
    public RestorePointService RestorePoints { get; }

    public void Register(RpcRouter router)
    {
        router.Register<IReadOnlyList<RestorePoint>>("safety.restorePoints",
            ct => RestorePoints.ListAsync(ct));
        router.Register<RestorePointStatus>("safety.restorePointStatus",
            ct => RestorePoints.StatusAsync(ct));
        // The job-starting handlers ignore the RPC cancellation token and return once the job is
        // started. Each job is cancelled through its own ctx.CancellationToken instead.
        router.Register<CreateRestorePointRequest, JobHandle>("safety.createRestorePoint",
            (p, _) => Task.FromResult(StartCreateRestorePoint(p)));

        router.Register<QuarantineSummary>("safety.quarantine.list",
            ct => Vault.ListAsync(ct));
        router.Register<VaultStatus>("safety.quarantine.status",
            _ => Task.FromResult(Vault.Status()));
        router.Register<IdsRequest, JobHandle>("safety.quarantine.restore",
            (p, _) => Task.FromResult(StartRestore(p)));
        router.Register<PurgeRequest, JobHandle>("safety.quarantine.purge",
            (p, _) => Task.FromResult(StartPurge(p)));

        router.Register<IReadOnlyList<UndoEntry>>("safety.undo.list",
            ct => Journal.ListAsync(ct));
        router.Register<UndoApplyRequest, JobHandle>("safety.undo.apply",
            (p, _) => Task.FromResult(StartUndo(p)));

        router.Register<AuditQuery, AuditPage>("safety.audit",
            (p, _) => Task.FromResult(QueryAudit(p)));
        router.Register<ExportRequest, ExportFileResult>("safety.exportAudit",
            (p, ct) => ExportAuditAsync(router, p, ct));

        // The ignore-list RPC methods are registered on the same router as part of this module.
        new IgnoreRpc(_services).Register(router);
    }

    public Task StartAsync(CancellationToken ct)
    {
        // The module is passed as timer state to a static lambda, and the returned task is
        // discarded. RunMaintenanceAsync catches exceptions itself, so the discarded task does not
        // fault.
        _maintenanceTimer = new Timer(
            static state => _ = ((SafetyModule)state!).RunMaintenanceAsync(),
            this,
            dueTime: TimeSpan.Zero,
            period: MaintenanceInterval);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // Disposing stops further ticks, but a pass that is already running continues until it
        // finishes.
        _maintenanceTimer?.Dispose();
        _maintenanceTimer = null;
        return Task.CompletedTask;
    }

    /// <summary>Runs the vault maintenance pass; null when a pass is already running or it failed.</summary>
    public async Task<VaultMaintenanceResult?> RunMaintenanceAsync()
    {
        // Exchange returns the previous value. If that value is 1, another pass owns the flag, so
        // this call returns null without touching it. Only the owner resets the flag, in the
        // finally block.
        if (Interlocked.Exchange(ref _maintenanceRunning, 1) == 1) return null;
        try
        {
            // The app-wide Shutdown token is used rather than a per-call token, so a pass stops
            // only when the app shuts down.
            return await Vault.RunMaintenanceAsync(_services.Shutdown).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error("Quarantine maintenance failed", ex);
            return null;
        }
        finally
        {
            Interlocked.Exchange(ref _maintenanceRunning, 0);
        }
    }

    // --- safety.createRestorePoint -----------------------------------------------------

    private JobHandle StartCreateRestorePoint(CreateRestorePointRequest? p)
    {
        // Checked during the RPC call, before any job is queued.
        Platform.RequireElevation("Creating a restore point");
        string description = RestorePointService.NormalizeDescription(p?.Description);

        return _services.Jobs.Start(JobKind.RestorePoint, async ctx =>
        {
            ctx.Report(percent: -1, "Asking Windows to create a restore point…", 0, 0, 0, force: true);
            try
            {
                RestorePoint? point = await RestorePoints.CreateAsync(description, ctx.CancellationToken)
                    .ConfigureAwait(false);
                // A null point from CreateAsync is recorded as a failure with code protectionOff
                // rather than thrown, and the job still returns its outcome normally.
                if (point is null)
                {
                    ctx.Outcome.Fail(path: null, code: "protectionOff",
                        message: "System Protection is turned off for this PC, so no restore point could be "
                                 + "created. Turn it on in Windows Settings > System > About > System protection.");
                }
                else
                {
                    ctx.Outcome.Ok();
                    ctx.Outcome.Data = point;
                    ctx.Report(100, $"Restore point #{point.Sequence} created", 1, 1, 0, force: true);
                }
            }
            catch (RpcException ex)
            {
                ctx.Outcome.Fail(path: null, message: ex.Message, code: ex.Code.ToString());
            }

            return ctx.Outcome;
        });
    }

    // --- safety.quarantine.restore / purge --------------------------------------------

    private JobHandle StartRestore(IdsRequest? p)
    {
        // Blank ids are dropped and duplicates are removed with a case-sensitive ordinal
        // comparison. For example, ["a", " ", "a", "b"] becomes ["a", "b"]. An empty result is
        // rejected before a job starts.
        string[] ids = (p?.Ids ?? Array.Empty<string>()).Where(i => !string.IsNullOrWhiteSpace(i))
            .Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length == 0) throw RpcException.InvalidParams("Choose at least one quarantined item to restore.");

        return _services.Jobs.Start(JobKind.QuarantineRestore, async ctx =>
        {
            ctx.Report(0, $"Restoring {Words.Count(ids.Length, "item")}…", 0, ids.Length, 0, force: true);
            // restoredBytes is only summed after RestoreDetailedAsync returns, so every progress
            // report made during the restore carries 0 bytes.
            long restoredBytes = 0;
            int done = 0;
            IReadOnlyList<QuarantineRestoreResult> results = await Vault.RestoreDetailedAsync(
                ids,
                progress: new SyncProgress<(int Done, int Total)>(t =>
                {
                    done = t.Done;
                    // Math.Max guards an empty total: a total of 0 divides by 1 and gives 0
                    // percent, while 3 of 4 gives 75.
                    ctx.Report(100.0 * t.Done / Math.Max(1, t.Total), $"Restored {t.Done} of {t.Total}",
                        t.Done, t.Total, restoredBytes);
                }),
                ctx.CancellationToken).ConfigureAwait(false);

            foreach (QuarantineRestoreResult r in results)
            {
                if (r.Ok)
                {
                    ctx.Outcome.Ok(r.SizeBytes);
                    restoredBytes += r.SizeBytes;
                }
                else
                {
                    ctx.Outcome.Fail(r.OriginalPath, r.Error, "restoreFailed");
                }
            }

            // A restored path that differs from the original ignoring case counts as renamed.
            // Paths that differ only in letter case do not count.
            QuarantineRestoreResult[] renamed = results
                .Where(r => r.Ok && r.RestoredPath is not null
                            && !string.Equals(r.RestoredPath, r.OriginalPath, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            ctx.Outcome.Data = new
            {
                restored = results.Where(r => r.Ok).Select(r => new { r.Id, from = r.OriginalPath, to = r.RestoredPath, r.SizeBytes }).ToArray(),
                renamed = renamed.Length,
            };

            // The outcome is Success when nothing failed, Failure when nothing succeeded, and
            // Partial otherwise. For example, 2 restored and 1 failed gives Partial.
            _services.Audit.Append("safety.quarantine.restore", Vault.VaultPath,
                outcome: ctx.Outcome.Failed == 0 ? AuditOutcome.Success
                         : ctx.Outcome.Succeeded == 0 ? AuditOutcome.Failure
                         : AuditOutcome.Partial,
                bytes: restoredBytes,
                detail: $"{ctx.Outcome.Succeeded:N0} of {Words.Count(ids.Length, "item")} restored"
                         + (renamed.Length > 0 ? $", {renamed.Length} renamed to avoid overwriting newer files" : "")
                         + (ctx.Outcome.Failed > 0 ? $", {ctx.Outcome.Failed} failed" : ""));

            // The total here is the number of requested ids, not the number of results returned.
            ctx.Report(100, $"Restored {ctx.Outcome.Succeeded} of {ids.Length}",
                done, ids.Length, restoredBytes, force: true);
            return ctx.Outcome;
        });
    }

    private JobHandle StartPurge(PurgeRequest? p)
    {
        // Unlike restore, a missing or empty list is not rejected. It becomes null, which is
        // passed to PurgeDetailedAsync and labelled as deleting expired items.
        string[]? ids = p?.Ids?.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.Ordinal).ToArray();
        if (ids is { Length: 0 }) ids = null;

        return _services.Jobs.Start(JobKind.QuarantinePurge, async ctx =>
        {
            ctx.Report(-1, ids is null ? "Deleting expired items…" : $"Deleting {Words.Count(ids.Length, "item")} permanently…",
                0, 0, 0, force: true);
            IReadOnlyList<QuarantinePurgeResult> results =
                await Vault.PurgeDetailedAsync(ids, ctx.CancellationToken).ConfigureAwait(false);
            long removedBytes = 0;
            foreach (QuarantinePurgeResult r in results)
            {
                if (r.Ok)
                {
                    ctx.Outcome.Ok(r.SizeBytes);
                    removedBytes += r.SizeBytes;
                }
                else
                {
                    ctx.Outcome.Fail(r.OriginalPath, r.Error, "purgeFailed");
                }
            }

            // The outcome is Success when nothing failed, including a purge that found nothing,
            // Failure when every result failed, and Partial otherwise.
            _services.Audit.Append("safety.quarantine.purge", Vault.VaultPath,
                outcome: ctx.Outcome.Failed == 0 ? AuditOutcome.Success
                         : ctx.Outcome.Succeeded == 0 && results.Count > 0 ? AuditOutcome.Failure
                         : AuditOutcome.Partial,
                bytes: removedBytes,
                detail: (ids is null ? "Expired items purged: " : "Purged: ")
                         + $"{Words.Count(ctx.Outcome.Succeeded, "item")}, {ByteSize.Format(removedBytes)}"
                         + (ctx.Outcome.Failed > 0 ? $", {ctx.Outcome.Failed} failed" : ""));

            ctx.Report(100, $"Deleted {Words.Count(ctx.Outcome.Succeeded, "item")}, "
                            + $"{ByteSize.Format(removedBytes)} freed",
                results.Count, results.Count, removedBytes, force: true);
            return ctx.Outcome;
        });
    }

    // --- safety.undo.apply --------------------------------------------------------------

    private JobHandle StartUndo(UndoApplyRequest? p)
    {
        // The id is trimmed, so a whitespace-only id becomes empty and is rejected.
        string? id = p?.Id?.Trim();
        if (string.IsNullOrEmpty(id)) throw RpcException.InvalidParams("An undo entry id is required.");

        // The lookup and the already-undone check run during the RPC call, so an unknown or
        // reverted entry fails the call instead of producing a failed job.
        UndoEntry entry = Journal.Get(id) ?? throw RpcException.NotFound($"Undo entry {id}");
        if (entry.Reverted) throw RpcException.InvalidParams("This change has already been undone.");

        return _services.Jobs.Start(JobKind.Revert, async ctx =>
        {
            ctx.Report(-1, $"Undoing \"{entry.Description}\"…", 0, entry.ItemCount, 0, force: true);
            try
            {
                UndoApplyResult reverted = await Journal.ApplyDetailedAsync(id, ctx.CancellationToken)
                    .ConfigureAwait(false);
                // Succeeded is taken directly from the journal's reverted count rather than built
                // up with Ok calls. BytesReclaimed is forced to 0.
                ctx.Outcome.Succeeded = reverted.Reverted;
                foreach (JobError error in reverted.Failures)
                    ctx.Outcome.Fail(error.Path, error.Message, error.Code ?? "undoFailed");
                ctx.Outcome.BytesReclaimed = 0;
                ctx.Outcome.Data = new
                {
                    id,
                    revertedItems = reverted.Reverted,
                    failedItems = reverted.Failures.Count,
                    complete = reverted.Complete,
                    kind = entry.Kind,
                };
                string message = reverted.Complete
                    ? $"Reverted {Words.Count(reverted.Reverted, "item")}"
                    : $"Reverted {Words.Count(reverted.Reverted, "item")}; "
                      + $"{reverted.Failures.Count} could not be restored and remain in the vault. "
                      + "Undo again once their location is available.";
                // The total is the larger of reverted plus failures and the entry's item count.
                // For example, 3 reverted and 1 failure with ItemCount 5 gives 5.
                ctx.Report(100, message, reverted.Reverted,
                    Math.Max(reverted.Reverted + reverted.Failures.Count, entry.ItemCount), 0, force: true);
            }
            catch (RpcException ex)
            {
                ctx.Outcome.Fail(path: null, message: ex.Message, code: ex.Code.ToString());
            }
            return ctx.Outcome;
        });
    }

    // --- queries & export ---------------------------------------------------------------

    private AuditPage QueryAudit(AuditQuery? q) => _services.Audit.Query(
        offset: q?.Offset ?? 0,
        limit: q?.Limit ?? 100,
        action: string.IsNullOrWhiteSpace(q?.Action) ? null : q!.Action,
        sinceUtc: q?.SinceUtc is { } since
            ? since.Kind == DateTimeKind.Utc ? since
              : since.Kind == DateTimeKind.Local ? since.ToUniversalTime()
              : DateTime.SpecifyKind(since, DateTimeKind.Utc)
            : null);

    /// <summary>
    /// Produces the export content, hands it to app.exportFile for saving, and records an audit
    /// entry unless the save was cancelled.
    /// </summary>
    private async Task<ExportFileResult> ExportAuditAsync(RpcRouter router, ExportRequest? p, CancellationToken ct)
    {
        // A missing format defaults to json; the value is trimmed and lowercased, so " CSV "
        // becomes "csv".
        string format = (p?.Format ?? "json").Trim().ToLowerInvariant();
        if (format is not ("json" or "csv" or "html"))
            throw RpcException.InvalidParams("The audit log can be exported as json, csv or html.");

        string content = _services.Audit.Export(format);
        string mime = format switch { "csv" => "text/csv", "html" => "text/html", _ => "application/json" };
        var request = new ExportFileRequest("cydelix-audit." + format, content, mime);
        ExportFileResult? result;
        try
        {
            // Saving goes through another RPC method on the same router. If that method is not
            // registered, the MethodNotFound error is turned into an Unsupported error.
            result = await router.InvokeAsync<ExportFileResult>("app.exportFile", request, ct)
                .ConfigureAwait(false);
        }
        catch (RpcException ex) when (ex.Code == RpcErrorCodes.MethodNotFound)
        {
            throw RpcException.Unsupported("Saving files is only available inside the CydeLix desktop app.");
        }

        // A null result is treated as a cancelled save with no path, so no audit entry is written.
        result ??= new ExportFileResult(null, true);
        if (!result.Cancelled)
        {
            _services.Audit.Append("safety.audit.export", result.Path,
                detail: $"Audit log exported as {format.ToUpperInvariant()}");
        }
        return result;
    }

    /// <summary>
    /// Invokes the handler synchronously inside Report, with no synchronization-context posting as
    /// Progress&lt;T&gt; does.
    /// </summary>
    private sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;
        public SyncProgress(Action<T> handler) => _handler = handler;
        public void Report(T value) => _handler(value);
    }
}
