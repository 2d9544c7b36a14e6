using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Cleaner.Analysis;
using CydeLix.Engines.Cleaner.Platform;
using CydeLix.Engines.Cleaner.Rules;
using CydeLix.Engines.Cleaner.Safety;

namespace CydeLix.Engines.Cleaner.Execution;

/// <summary>
/// Deletes a resolved selection, item by item, as a cancellable background job
/// with per-item progress and full accounting.
///
/// Engineering rules enforced here:
/// · Every path is re-checked against the <see cref="SafetyGuard"/> at execute
///   time, and file-level rules are re-validated against their filters
///   immediately before each deletion (the scan is not trusted across a time
///   gap — a file written since the analysis may no longer belong).
/// · A locked or failing file never aborts the run and never fails silently:
///   it is counted and reported with a readable reason.
/// · Cancellation is honoured between items; nothing is left half-done silently.
/// </summary>
public sealed class CleanExecutor
{
    /// <summary>The Administrators group, for take-ownership on permission-denied removals.</summary>
    private static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(15);
    private readonly AppServices _services;
    private readonly CleanerEnvironment _env;
    private readonly SafetyGuard _guard;

    public CleanExecutor(AppServices services, CleanerEnvironment env, SafetyGuard guard)
    {
        _services = services;
        _env = env;
        _guard = guard;
    }

    /// <summary>The deletions of a run — the Cleaner engine's undo journal tag.</summary>
    public const string UndoEngine = "cleaner";

    /// <summary>Undo action: import the registry backup exported before the deletion.</summary>
    public const string UndoActionRegistryImport = "registry.import";

    /// <summary>Kicks off a cleaning job over the resolved selection.</summary>
    /// <remarks>
    /// <paramref name="parentJobId"/> groups the clean job under a parent run
    /// in the Tasks log.
    /// </remarks>
    public JobHandle Start(
        AnalysisSession session,
        ResolvedSelection selection,
        CleanExecuteOptions options,
        string? parentJobId = null) =>
        _services.Jobs.Start(
            JobKind.Clean,
            ctx => RunAsync(ctx, session, selection, options),
            parentJobId: parentJobId);

    /// <summary>
    /// <c>true</c> when <paramref name="item"/> is handed to the quarantine vault
    /// rather than deleted. Only loose files and plain folders are vaultable —
    /// registry entries, Recycle Bin batches and command runs have nothing to
    /// move aside.
    /// </summary>
    private static bool Vaultable(AnalyzedItem item, bool quarantine) =>
        quarantine && item.Quarantinable &&
        item.Kind is CleanItemKind.File or CleanItemKind.Dir;

    private sealed class CategoryTally
    {
        public required CleanRule Rule;
        public int Ok;
        public int Failed;
        /// <summary>Bytes the category's removed items occupied — reported per category.</summary>
        public long Bytes;
        /// <summary>How many of its successes went to the quarantine vault.</summary>
        public int Vaulted;
    }

    /// <summary>Undo material one run accumulates — the registry exports it saved.</summary>
    private sealed class RunState
    {
        public int RegBackupIndex;
        public readonly List<UndoStep> UndoSteps = [];
    }

    private async Task<JobOutcome> RunAsync(
        JobContext ctx,
        AnalysisSession session,
        ResolvedSelection selection,
        CleanExecuteOptions options)
    {
        var ct = ctx.CancellationToken;
        var jobId = ctx.JobId;
        // Soft delete — the default — needs a quarantine vault to move into.
        var quarantine = options.Quarantine && _services.Quarantine is not null;

        var total = selection.ItemCount;
        var processed = 0;
        var reclaimed = 0L;
        var tallies = new List<CategoryTally>();
        var state = new RunState();
        var undoSteps = state.UndoSteps;
        var quarantinedCount = 0;

        Log.Info(
            $"Clean job {jobId}: {PreviewBuilder.Describe(selection)} " +
            $"(quarantine={quarantine}, restorePoint={options.CreateRestorePoint})");

        // ---- Rollback: an OS restore point before anything is removed ------
        if (options.CreateRestorePoint && _services.RestorePoints is not null)
        {
            ctx.Report(-1, "Creating a system restore point…", 0, total, 0, true);
            try
            {
                var rp = await _services.RestorePoints
                    .EnsureRecentAsync("CydeLix: before cleaning", ct)
                    .ConfigureAwait(false);
                if (rp is not null)
                    Log.Info($"Clean job {jobId}: restore point #{rp.Sequence} ready");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A missing restore point must not stop the clean — the user's
                // own rollback still exists, this is a second layer.
                Log.Warn($"Clean job {jobId}: restore point could not be created: {ex.Message}");
            }
        }

        try
        {
            foreach (var sc in selection.Categories)
            {
                ct.ThrowIfCancellationRequested();
                var rule = sc.Category.Rule;
                var tally = new CategoryTally { Rule = rule };
                tallies.Add(tally);
                // PruneRoots bound how far up the emptied folders are pruned; when a category has
                // none, no directories are collected and pruning is skipped.
                var pruneRoots = new HashSet<string>(sc.Category.PruneRoots, StringComparer.OrdinalIgnoreCase);
                var touchedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Independent files go through a small pool when they are
                // removed permanently. The folders they leave behind are only
                // marked for pruning and emptied afterwards, once per category.
                if (!quarantine)
                {
                    // Vaulted categories are sequential, so the pool only
                    // drives permanent removals.
                    var files = sc.Items.Where(i => i.Kind == CleanItemKind.File).ToArray();
                    if (files.Length > 0)
                    {
                        // The pool is only used when nothing goes to the vault, so vault moves
                        // never run concurrently. Cancellation stops new items from starting, and
                        // the OperationCanceledException propagates to the finally block.
                        await Parallel.ForEachAsync(
                            files,
                            new ParallelOptions
                            {
                                MaxDegreeOfParallelism = _env.WalkParallelism,
                                CancellationToken = ct,
                            },
                            async (item, _) => await Record(item).ConfigureAwait(false))
                            .ConfigureAwait(false);
                    }
                }

                foreach (var item in sc.Items)
                {
                    // With permanent deletion, File items were already handled by the parallel
                    // pool, so skipping them here avoids deleting and counting them twice. Dirs,
                    // registry keys, Recycle Bin batches and commands still run one at a time, in
                    // selection order.
                    if (!quarantine && item.Kind == CleanItemKind.File)
                        continue; // handled by the pool above

                    ct.ThrowIfCancellationRequested();
                    await Record(item).ConfigureAwait(false);
                }

                if (touchedDirs.Count > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // Never prune a directory the guard considers
                        // protected, even if it ends up empty.
                        FileDeleter.PruneEmptyAncestors(
                            touchedDirs, pruneRoots, p => _guard.IsProtected(p), ct);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"Prune for {rule.Id} skipped: {ex.Message}");
                    }
                }

                // With quarantine on, a rule can still send an entry to permanent deletion, so a
                // category may be fully, partly or not at all vaulted. For example, Ok=5 and
                // Vaulted=2 gives "2 quarantined, 3 deleted permanently".
                var vaultNote = tally.Vaulted switch
                {
                    0 => " · deleted permanently",
                    var n when n == tally.Ok => " · quarantined",
                    _ => $" · {tally.Vaulted} quarantined, {tally.Ok - tally.Vaulted} deleted permanently",
                };
                _services.Audit.Append(
                    "cleaner.execute",
                    rule.Id,
                    tally.Failed == 0 ? AuditOutcome.Success : tally.Ok == 0 ? AuditOutcome.Failure : AuditOutcome.Partial,
                    bytes: tally.Bytes,
                    detail: $"{rule.Name}: {tally.Ok} cleaned, {tally.Failed} failed{vaultNote} · job {jobId}");

                async ValueTask Record(AnalyzedItem item)
                {
                    ctx.Report(
                        total == 0 ? 100 : Volatile.Read(ref processed) * 100d / total,
                        $"Cleaning {rule.Name}…",
                        Volatile.Read(ref processed), total, Interlocked.Read(ref reclaimed));

                    // Permanent removals inside a category run in parallel; each one's
                    // accounting still happens under a tally lock, so the counters and
                    // the category rollup stay exact.
                    var (ok, bytes, error) = await CleanItemAsync(ctx, item, rule, quarantine, state)
                        .ConfigureAwait(false);
                    lock (tally)
                    {
                        // processed is incremented under the tally lock but read by Record and the
                        // final report outside it, so it goes through Interlocked and Volatile; a
                        // category lock alone would not order it against other categories.
                        var n = Interlocked.Increment(ref processed);
                        if (ok)
                        {
                            tally.Ok++;
                            tally.Bytes += bytes;
                            // reclaimed is shared across categories, so it is added atomically
                            // even though the tally lock is held.
                            Interlocked.Add(ref reclaimed, bytes);
                            ctx.Outcome.Ok(bytes);
                            // Entries handed to the vault are counted as quarantined.
                            if (Vaultable(item, quarantine))
                            {
                                Interlocked.Increment(ref quarantinedCount);
                                tally.Vaulted++;
                            }

                            if (item.Kind == CleanItemKind.File && pruneRoots.Count > 0)
                            {
                                var dir = Path.GetDirectoryName(item.Path);
                                if (dir is not null) touchedDirs.Add(dir);
                            }
                        }
                        else
                        {
                            tally.Failed++;
                            // A partial removal still reclaims what it deleted.
                            tally.Bytes += bytes;
                            Interlocked.Add(ref reclaimed, bytes);
                            // A failed item is not counted as a success, but bytes it partly
                            // removed still add to the job total; only Ok adds bytes for
                            // successes, so they are added here directly.
                            ctx.Outcome.BytesReclaimed += bytes;
                            ctx.Outcome.Fail(item.Path, error ?? "Could not be cleaned.", FailureCode(error));
                        }
                    }
                }
            }
        }
        finally
        {
            // This runs on completion, cancellation and error alike, so the job audit and the undo
            // entry are always written for whatever was removed before the stop.
            ctx.Report(100, "Finishing…", processed, total, reclaimed, true);
            var cancelled = ct.IsCancellationRequested;
            _services.Audit.Append(
                "cleaner.execute",
                jobId,
                cancelled ? AuditOutcome.Cancelled :
                    ctx.Outcome.Failed == 0 ? AuditOutcome.Success :
                    ctx.Outcome.Succeeded == 0 ? AuditOutcome.Failure : AuditOutcome.Partial,
                bytes: reclaimed,
                detail: $"Clean job: {ctx.Outcome.Succeeded} items cleaned, {ctx.Outcome.Failed} failed, {ByteSize.Format(reclaimed)} reclaimed across {tallies.Count} categories{(cancelled ? " (cancelled)" : "")}");

            // ---- Quarantine: the undo entry and the vault get the same id ---
            // Moves recorded in the vault or a registry export saved a moment
            // ago make the run reversible; the entry names the batch so a
            // restore knows which vault entries belong to it.
            var vaulted = quarantinedCount > 0 ||
                (quarantine && await VaultHoldsBatchAsync(_services.Quarantine!, jobId)
                    .ConfigureAwait(false));
            // An undo entry is recorded only when there is something to reverse, meaning vaulted
            // files or registry exports. Runs made only of permanent deletions, Recycle Bin
            // batches and commands record none.
            if (_services.Undo is not null && (vaulted || undoSteps.Count > 0))
            {
                try
                {
                    var entry = await _services.Undo.RecordAsync(
                        UndoKind.Clean,
                        $"Cleaned {ctx.Outcome.Succeeded:N0} items ({ByteSize.Format(reclaimed)}) in " +
                        string.Join(", ", tallies.Select(t => t.Rule.Name)),
                        undoSteps,
                        quarantineBatchId: vaulted ? jobId : null,
                        bytes: reclaimed).ConfigureAwait(false);
                    ctx.Outcome.UndoId = entry.Id;
                }
                catch (Exception ex)
                {
                    Log.Warn($"Clean job {jobId}: undo entry could not be recorded: {ex.Message}");
                }
            }

            ctx.Outcome.Data = new
            {
                categories = tallies.Select(t => new
                {
                    rule = t.Rule.Name,
                    removed = t.Ok,
                    reclaimed = t.Bytes,
                    status = t.Ok == 0 && t.Failed == 0 ? "skipped" :
                             t.Failed == 0 ? "success" :
                             t.Ok == 0 ? "failed" : "partial",
                }).ToArray(),
                // The renderer gates the "quarantined" confirmation wording on
                // this flag — it must be a real boolean, not a string.
                quarantine,
                batchId = vaulted ? jobId : null,
            };
        }

        return ctx.Outcome;

        // ---------------------------------------------------------------
        //  A cancelled run may have vaulted items already, so the undo
        //  entry names the batch whenever the vault holds any of its ids.
        // ---------------------------------------------------------------
        static async Task<bool> VaultHoldsBatchAsync(IQuarantineVault vault, string batchId)
        {
            try
            {
                // CancellationToken.None is used because this runs in the finally block after the
                // job token may already be cancelled. Using that token would always throw and
                // leave vaulted items without an undo entry.
                var ids = await vault.IdsForBatchAsync(batchId, CancellationToken.None)
                    .ConfigureAwait(false);
                return ids.Count > 0;
            }
            catch (Exception ex)
            {
                Log.Warn($"Clean job {batchId}: the quarantine batch could not be listed: {ex.Message}");
                return false;
            }
        }
    }

    // ------------------------------------------------------------------
    //  One item
    // ------------------------------------------------------------------

    private async Task<(bool Ok, long Bytes, string? Error)> CleanItemAsync(
        JobContext ctx,
        AnalyzedItem item,
        CleanRule rule,
        bool quarantine,
        RunState state)
    {
        var ct = ctx.CancellationToken;

        // The ignore-list wording is matched by FailureCode ("your ignore list" becomes
        // "protected"), so it must keep that phrase.
        if (_guard.IsCategoryProtected(rule.Id))
            return (false, 0, $"{rule.Name}: Skipped: it is on your ignore list.");

        switch (item.Kind)
        {
            case CleanItemKind.File:
            case CleanItemKind.Dir:
            {
                // Refusals are checked in order: the ignore-list refusal first, then the guard's
                // protected paths, then elevation. None of them touch the disk.
                var refuseKind = _guard.IgnoreRefusal(item.Path, item.Kind == CleanItemKind.Dir);
                if (refuseKind is not null)
                    return (false, 0, item.Path + ": " + refuseKind);

                if (_guard.IsProtected(item.Path, out var protectedReason))
                    return (false, 0, $"{item.Path}: refused ({protectedReason}).");

                if (item.NeedsElevation && !_env.IsElevated)
                    return (false, 0,
                        $"{Path.GetFileName(item.Path.TrimEnd('\\'))}: needs administrator rights.");

                var exists = item.Kind == CleanItemKind.Dir
                    ? Directory.Exists(item.Path)
                    : File.Exists(item.Path);
                if (!exists)
                    return (true, 0, null); // already gone — nothing left to reclaim

                // Last-touch re-validation for file-level rules: the directory
                // rules (browser cache, shader cache, …) mirror an application-
                // managed tree and are removed whole by design.
                if (item.Kind == CleanItemKind.File)
                {
                    var stillThere = StillMatchesRule(item, rule);
                    if (stillThere is not null)
                        return (false, 0, stillThere);
                }

                if (Vaultable(item, quarantine))
                {
                    // Soft delete: the entry leaves its place but stays
                    // recoverable from the vault. A sharing violation here
                    // surfaces as an ordinary "could not be cleaned".
                    try
                    {
                        await _services.Quarantine!.QuarantineAsync(
                            item.Path, QuarantineSource.Cleaner, rule.Id, ctx.JobId, ct)
                            .ConfigureAwait(false);
                        // The scanned size is reported, not a fresh measurement, because the vault
                        // move itself gives no byte count.
                        return (true, item.SizeBytes, null);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // The vault could not take it (e.g. a locked file):
                        // the item is reported as failed with a readable reason.
                        return (false, 0, FileDeleter.Describe(item.Path, ex));
                    }
                }

                return await DeleteAsync(item, rule, ct).ConfigureAwait(false);
            }

            case CleanItemKind.RecycleBin:
                try
                {
                    // The item path is passed through as the bin's scope, and the whole batch
                    // succeeds or fails as one item.
                    _env.RecycleBin.Empty(item.Path);
                    return (true, item.SizeBytes, null);
                }
                catch (Exception ex)
                {
                    return (false, 0, ex.Message);
                }

            case CleanItemKind.Command:
                return await RunCommandAsync(ctx, item, rule).ConfigureAwait(false);

            case CleanItemKind.Registry:
            {
                if (item.NeedsElevation && !_env.IsElevated)
                    return (false, 0, $"{item.Path}: needs administrator rights.");

                if (!_env.Registry.KeyExists(item.Path))
                    return (true, 0, null); // already gone

                // Back the key up BEFORE it is removed: an unrecorded or failed
                // export is a failed item — a registry deletion nobody can ever
                // undo is never performed.
                var backupFile = Path.Combine(
                    _services.Paths.Journal, $"{ctx.JobId}-{++state.RegBackupIndex}.reg");
                try
                {
                    await _env.Registry.ExportAsync(item.Path, backupFile, ct)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    return (false, 0,
                        $"{item.Path}: not removed because it could not be backed up first ({ex.Message}).");
                }

                try
                {
                    // If this delete fails, the export already written is left in the journal, but
                    // no undo step refers to it.
                    _env.Registry.DeleteKey(item.Path);
                }
                catch (Exception ex)
                {
                    return (false, 0, $"{item.Path}: {ex.Message}");
                }

                // Registry keys have no byte size; they account zero bytes.
                state.UndoSteps.Add(new UndoStep(
                    UndoEngine,
                    UndoActionRegistryImport,
                    item.Path,
                    backupFile,
                    null));
                return (true, 0, null);
            }

            default:
                return (false, 0, "Unknown item kind.");
        }
    }

    private async Task<(bool Ok, long Bytes, string? Error)> DeleteAsync(
        AnalyzedItem item, CleanRule rule, CancellationToken ct)
    {
        if (item.Kind == CleanItemKind.File)
        {
            try
            {
                await FileDeleter.DeleteFileAsync(item.Path, ct).ConfigureAwait(false);
                return (true, item.SizeBytes, null);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (false, 0, ex.Message);
            }
        }

        var outcome = await FileDeleter.DeleteDirectoryAsync(item.Path, ct).ConfigureAwait(false);

        // Opt-in stuck-folder repair: take ownership once, at the root, then
        // retry. Elevated only, and audited.
        if (outcome.Failed > 0 && rule.TakeOwnershipOnDenied && _env.IsElevated
            && outcome.Errors.Any(e => e.Message.Contains("access denied", StringComparison.OrdinalIgnoreCase)))
        {
            var privilegeA = TokenPrivileges.Enable("SeTakeOwnershipPrivilege");
            var privilegeB = TokenPrivileges.Enable("SeRestorePrivilege");
            // Both privileges are needed. If either is missing, the first outcome stands and the
            // item is reported as failed with its original reasons.
            if (!privilegeA || !privilegeB)
            {
                Log.Warn($"Take-ownership of {item.Path} skipped: the process token lacks " +
                    (privilegeA ? "SeRestorePrivilege" : "SeTakeOwnershipPrivilege"));
            }
            else
            {
                Log.Info($"Taking ownership of {item.Path} to finish the deletion");
                try
                {
                    var takeown = await FileDeleter
                        .TakeOwnershipAsync(item.Path, Administrators, ct).ConfigureAwait(false);
                    _services.Audit.Append(
                        "cleaner.takeown", item.Path,
                        takeown.Refused || takeown.Changed == 0 ? AuditOutcome.Failure : AuditOutcome.Success,
                        detail: takeown.Refused
                            ? "Not a plain folder (junction or link): ownership was not changed."
                            : $"Owner set to Administrators and full control granted on {takeown.Changed:N0} objects " +
                              $"({takeown.Failed:N0} failed); links inside were not followed.");
                    // A refused root (a junction or link) is not retried, so a delete never runs
                    // through a reparse point whose owner was left unchanged.
                    if (!takeown.Refused)
                    {
                        var retried = await FileDeleter.DeleteDirectoryAsync(item.Path, ct)
                            .ConfigureAwait(false);
                        // Bytes and files from both passes are added together, but the failure
                        // count, errors and root state come from the retry alone, because the
                        // retry describes what is still left.
                        outcome = new FileDeleter.DirectoryOutcome(
                            outcome.BytesDeleted + retried.BytesDeleted,
                            outcome.FilesDeleted + retried.FilesDeleted,
                            retried.Failed,
                            retried.Errors,
                            retried.RemovedRoot);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Warn($"Take-ownership of {item.Path} failed: {ex.Message}");
                }
            }
        }

        // A root that still exists is accepted only if nothing failed and it has vanished in the
        // meantime. Otherwise it is reported as "could not be removed" even with zero file
        // failures.
        if (outcome.Failed == 0 && (outcome.RemovedRoot || !Directory.Exists(item.Path)))
            return (true, outcome.BytesDeleted, null);

        // Partial or total failure — report honestly, with real reasons.
        var first = outcome.Errors.FirstOrDefault();
        var desc = outcome.Failed == 0
            ? $"{Path.GetFileName(item.Path.TrimEnd('\\'))}: the folder could not be removed."
            : $"{Path.GetFileName(item.Path.TrimEnd('\\'))}: {outcome.Failed} of its files could not be removed ({first.Message}).";

        if (outcome.BytesDeleted > 0)
        {
            // Partial reclaim: the rest stayed in place — say so with real numbers.
            return (false, outcome.BytesDeleted,
                desc + " " + ByteSize.Format(outcome.BytesDeleted) + " were removed.");
        }
        return (false, 0, desc);
    }

    private async Task<(bool Ok, long Bytes, string? Error)> RunCommandAsync(
        JobContext ctx, AnalyzedItem item, CleanRule rule)
    {
        var spec = rule.Command;
        if (spec is null)
            return (false, 0, "No command configured.");

        if (item.NeedsElevation && !_env.IsElevated)
            return (false, 0, $"{rule.Name} needs administrator rights.");

        // Only the first expansion of the template is used. If the template expands to nothing, or
        // the file is missing, the command is reported as unavailable instead of being started.
        var resolved = PathTemplate.Expand(spec.FileName, _env.Env).FirstOrDefault();
        if (resolved is null || !File.Exists(resolved))
            return (false, 0, $"{Path.GetFileName(spec.FileName)} is not available on this system.");

        // A progress of -1 with the last flag set marks the step as indeterminate, because the
        // command gives no item progress; the restore-point step does the same.
        ctx.Report(-1, $"Running {rule.Name} (this can take several minutes)…", 0, 0, 0, true);
        CommandResult result;
        try
        {
            result = await _env.Commands.RunAsync(
                resolved, spec.Arguments, CommandTimeout, ctx.CancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (false, 0, $"{rule.Name}: {ex.Message}");
        }

        try
        {
            await File.WriteAllTextAsync(
                Path.Combine(_services.Paths.Journal, $"{ctx.JobId}-{rule.Id}.log"),
                result.Output, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Debug($"Command output could not be saved: {ex.Message}");
        }

        // A timeout is checked before the exit code, because a process that was stopped has no
        // meaningful exit code.
        if (result.TimedOut)
            return (false, 0, $"{rule.Name} did not finish within {CommandTimeout.TotalMinutes:0} minutes and was stopped.");

        if (!spec.SuccessExitCodes.Contains(result.ExitCode))
            return (false, 0, $"{rule.Name} failed with exit code {result.ExitCode}. {LastLine(result.Output)}");

        // Success reports the size estimated at analysis, because a command gives no measured byte
        // count.
        return (true, item.SizeBytes, null);
    }

    private static string LastLine(string output)
    {
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length == 0 ? "" : lines[^1];
    }

    // ------------------------------------------------------------------
    //  Re-validation at execute time
    // ------------------------------------------------------------------

    /// <summary>
    /// Confirms a scanned file still satisfies its rule. Returns a readable
    /// reason when it does not (and must be skipped), <c>null</c> when it is
    /// safe to remove.
    /// </summary>
    internal string? StillMatchesRule(AnalyzedItem item, CleanRule rule)
    {
        // Rules without a minimum age are not re-checked, so their files are removed as scanned.
        if (item.MinAgeDays is null) return null;

        FileInfo info;
        try
        {
            info = new FileInfo(item.Path);
            if (!info.Exists) return null; // gone already — the deleter treats it as done
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // An unreadable file is let through; the delete that follows then reports the real
            // access or sharing error.
            return null;
        }

        var entry = new WalkEntry(
            info.FullName,
            info.Name,
            false,
            info.Length,
            info.LastWriteTimeUtc,
            info.CreationTimeUtc,
            info.Attributes);

        // Only the rule's first location template is used to rebuild the filter context, with
        // Recurse set to true. An empty string is used when the rule has no locations.
        var location = new CleanLocation(
            rule.Locations.FirstOrDefault()?.Template ?? "",
            Recurse: true,
            MinAgeDays: item.MinAgeDays);

        if (CategoryScanner.PassesFilters(rule.Filters, location, entry, _env.Clock()))
            return null;

        // Decide which kind of change this is, for an honest message.
        var newest = ConfidenceScorer.Newest(info.LastWriteTimeUtc, info.CreationTimeUtc)
                     ?? info.LastWriteTimeUtc;
        // "Modified" is reported only when the newest of the write and creation times now falls
        // inside the age window. Otherwise a size change is named, and if neither applies, the
        // generic mismatch is named.
        var modified = item.MinAgeDays > 0 &&
                       (_env.Clock() - newest) < TimeSpan.FromDays(item.MinAgeDays.Value);
        var changed = modified
            ? "it was modified after the analysis"
            : info.Length != item.SizeBytes
                ? "its size changed after the analysis"
                : "it no longer matches the rule";

        return $"{info.Name}: skipped because {changed}. Analyze again to see what is still safe to remove.";
    }

    /// <summary>Maps the readable reason onto the frontend's failure taxonomy.</summary>
    private static string? FailureCode(string? error)
    {
        // Order matters: the more specific phrases are tested before "refused", and
        // "administrator" maps to accessDenied. Rewording any of the messages in this class
        // changes its code here.
        if (error is null) return null;
        if (error.Contains("your ignore list", StringComparison.OrdinalIgnoreCase)) return "protected";
        if (error.Contains("after the analysis", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("no longer matches the rule", StringComparison.OrdinalIgnoreCase)) return "changed";
        if (error.Contains("in use", StringComparison.OrdinalIgnoreCase)) return "locked";
        if (error.Contains("access denied", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("administrator", StringComparison.OrdinalIgnoreCase)) return "accessDenied";
        if (error.Contains("refused", StringComparison.OrdinalIgnoreCase)) return "protected";
        return null;
    }

    // -------------------------------------------------------------------
    //  Undo
    // -------------------------------------------------------------------

    /// <summary>
    /// Reverses the registry part of a cleaning run: every exported registry
    /// key is imported back from its backup file.
    /// </summary>
    public async Task<UndoHandlerResult> UndoAsync(
        UndoEntry entry, IReadOnlyList<UndoStep> steps, string? quarantineBatchId, CancellationToken ct)
    {
        var attempted = 0;
        var reverted = 0;
        string? lastError = null;
        var accessDenied = false;

        foreach (var step in steps)
        {
            ct.ThrowIfCancellationRequested();
            // Steps from other engines, other actions, or without a backup path are ignored and do
            // not count as attempted. Vault batches are restored elsewhere; quarantineBatchId is
            // not read here.
            if (!string.Equals(step.Engine, UndoEngine, StringComparison.Ordinal)
                || step.Action != UndoActionRegistryImport || step.PreviousValue is null)
                continue;

            attempted++;
            try
            {
                if (!File.Exists(step.PreviousValue))
                {
                    lastError = $"{step.Target}: the registry backup {Path.GetFileName(step.PreviousValue)} is missing.";
                    Log.Warn($"Undo {entry.Id}: backup {step.PreviousValue} is missing");
                    _services.Audit.Append(
                        "cleaner.undo", step.Target, AuditOutcome.Failure, detail: lastError);
                    continue;
                }

                await _env.Registry.ImportAsync(step.PreviousValue, ct).ConfigureAwait(false);
                reverted++;
                _services.Audit.Append(
                    "cleaner.undo", step.Target, AuditOutcome.Success,
                    detail: $"Registry key restored from {Path.GetFileName(step.PreviousValue)}");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastError = $"{step.Target}: {ex.Message}";
                if (ex is UnauthorizedAccessException ||
                    ex.Message.Contains("access denied", StringComparison.OrdinalIgnoreCase))
                    accessDenied = true;
                Log.Warn($"Undo {entry.Id}: {step.Target} could not be restored: {ex.Message}");
                _services.Audit.Append(
                    "cleaner.undo", step.Target, AuditOutcome.Failure, detail: ex.Message);
            }
        }

        // Access problems when not elevated are raised as an elevation request after every step
        // has been tried. Keys already imported stay restored, and the message reports how many.
        if (accessDenied && !_env.IsElevated)
            throw RpcException.NeedsElevation(
                $"Restoring the registry keys of \"{entry.Description}\" ({reverted} of {attempted} restored so far)");

        return new UndoHandlerResult(attempted, reverted, lastError);
    }
}
