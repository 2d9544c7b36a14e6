/*
 * Turns a duplicate-resolve request into per-group plans and then carries them out. Plan reads the
 * scan session, picks the groups, and decides which copy each group keeps and which copies go; it
 * throws when nothing is left to do. ExecuteAsync walks those plans in order and checks each file
 * again against the disk before moving it to the quarantine vault or deleting it. As it goes, it
 * folds each group's removals back into the session, and at the end it always writes an audit
 * record, the job data and, for vaulted runs, an undo entry. UndoAsync later restores a vault
 * batch keyed by the job id that ExecuteAsync reported as quarantineBatchId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Duplicates.Hashing;
using CydeLix.Engines.Duplicates.Results;
using CydeLix.Engines.Duplicates.Scanning;

namespace CydeLix.Engines.Duplicates.Resolve;

/// <summary>Plans and executes the removal of duplicate groups.</summary>
internal sealed class DuplicateResolver
{
    private readonly AppServices _services;
    private readonly string[] _refusedPrefixes;

    public DuplicateResolver(AppServices services, IEnumerable<string>? refusedPrefixes = null)
    {
        _services = services;
        // Trailing separators are trimmed so that IsRefused can test the character right after the
        // prefix, for example "C:\Windows\" becomes "C:\Windows". Prefixes that end up empty are
        // dropped.
        _refusedPrefixes = (refusedPrefixes ?? DefaultRefusedPrefixes())
            .Select(p => p.TrimEnd('\\', '/'))
            .Where(p => p.Length > 0)
            .ToArray();
    }

    /// <summary>Folders whose copies are never removed: the Windows install and the Store's
    /// app directory. Deliberately two prefixes only — a duplicate elsewhere under Program Files
    /// stays eligible.</summary>
    public static IEnumerable<string> DefaultRefusedPrefixes()
    {
        string? windows = null;
        string? programFiles = null;
        // Any failure to look up a folder leaves that prefix out instead of failing construction.
        // An empty result, as on a system without the folder, is skipped by the checks below.
        try { windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows); } catch { }
        try { programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); } catch { }
        if (!string.IsNullOrEmpty(windows)) yield return windows!;
        if (!string.IsNullOrEmpty(programFiles))
            yield return Path.Combine(programFiles!, "WindowsApps");
    }

    /// <summary>Resolves the request into per-group work, validating every path against the session.
    /// The session is read, never modified.</summary>
    public static IReadOnlyList<GroupPlan> Plan(ScanSession session, DuplicateResolveRequest req, Core.Ignore.IIgnoreList? ignore = null)
    {
        IEnumerable<DuplicateGroup> groups;
        // With explicit ids, duplicate ids are collapsed and any id unknown to the session rejects
        // the whole request. Ignore filtering runs only after every id has resolved.
        if (req.GroupIds is { Count: > 0 })
        {
            var picked = new List<DuplicateGroup>();
            foreach (var id in req.GroupIds.Distinct(StringComparer.Ordinal))
            {
                var group = session.GetGroup(id)
                    ?? throw RpcException.InvalidParams($"Duplicate group '{id}' is not part of scan {session.Id}.");
                picked.Add(group);
            }
            groups = IgnoreView.Apply(picked, ignore);
        }
        else
        {
            groups = IgnoreView.Apply(session.Groups, ignore);
        }

        HashSet<string>? deleteSet = null;
        // A custom selection needs at least one path to delete. Paths are normalized to full paths
        // and compared case-insensitively, so "C:\a\X.txt " and "c:\a\x.txt" name the same file.
        if (req.Keep == KeepStrategy.Custom)
        {
            if (req.DeleteIds is not { Count: > 0 })
                throw RpcException.InvalidParams("Choose at least one file to remove when using a custom selection.");
            deleteSet = new HashSet<string>(req.DeleteIds.Select(NormalizePath), StringComparer.OrdinalIgnoreCase);
        }

        var plans = new List<GroupPlan>();
        foreach (var group in groups)
        {
            // Groups with fewer than two files are skipped.
            if (group.Files.Count < 2) continue;  // single copies never reach a plan

            if (deleteSet is not null)
            {
                // A group with none of its files selected gets no plan at all.
                var chosen = group.Files.Where(f => deleteSet.Contains(NormalizePath(f.Path))).ToList();
                if (chosen.Count == 0) continue;

                // When every copy is selected, the forced keeper stays in the remove list.
                // ExecuteAsync's path check against Keep then reports it as kept and does not
                // remove it.
                if (chosen.Count >= group.Files.Count)
                {
                    // Never delete every copy: keep the file the engine would have picked.
                    var forced = group.Files.FirstOrDefault(f => f.SuggestedKeep) ?? KeepSelector.Suggest(group.Files);
                    Log.Warn($"Duplicates: every file of group {group.Id} was selected; keeping {forced.Path}.");
                    plans.Add(new GroupPlan(group, forced, chosen));
                }
                else
                {
                    // The keeper is picked only from the files that were not selected, preferring
                    // one already flagged SuggestedKeep and otherwise asking KeepSelector.
                    var keeper = group.Files.Where(f => !chosen.Contains(f)).ToList();
                    var keep = keeper.FirstOrDefault(f => f.SuggestedKeep) ?? KeepSelector.Suggest(keeper);
                    plans.Add(new GroupPlan(group, keep, chosen));
                }
            }
            else
            {
                // In strategy mode, files whose Protected is true are left out of removal, while
                // false or null counts as removable. A group where nothing remains to remove gets
                // no plan.
                var keep = KeepSelector.Choose(group.Files, req.Keep);
                var remove = group.Files.Where(f => f.Path != keep.Path && f.Protected != true).ToList();
                if (remove.Count > 0) plans.Add(new GroupPlan(group, keep, remove));
            }
        }

        // An empty result throws, so a list produced by Plan is never empty.
        if (plans.Count == 0)
            throw RpcException.InvalidParams("Nothing to resolve: no duplicate files match the selection.");
        return plans;
    }

    public async Task<JobOutcome> ExecuteAsync(JobContext ctx, ScanSession session, IReadOnlyList<GroupPlan> plans, bool quarantine)
    {
        var ct = ctx.CancellationToken;
        // Total counts every entry in the remove lists, including a forced keeper, so progress
        // reaches total only after all entries are visited.
        int total = plans.Sum(p => p.Remove.Count);
        int processed = 0;
        long bytes = 0;
        var removedPaths = new List<string>();
        var steps = new List<UndoStep>();
        string verb = quarantine ? "Quarantining" : "Deleting";
        var vault = _services.Quarantine;
        // This check runs before the try block, so a missing vault fails the job with no progress
        // report, audit record or undo entry.
        if (quarantine && vault is null)
            throw RpcException.Unsupported("The quarantine vault is not available, so duplicates cannot be moved safely.");

        ctx.Report(0, $"{verb} {total} duplicate files…", 0, total, 0, force: true);

        // Current and removedHere are shared with FoldIntoSession and hold the group being worked
        // on and the files already gone from it.
        GroupPlan? current = null;
        var removedHere = new List<DuplicateFile>();

        // Drops the files removed from the current group out of the session's copy of that group.
        void FoldIntoSession()
        {
            if (current is null || removedHere.Count == 0) return;
            // The session's live copy of the group is preferred over the plan's snapshot, so each
            // fold builds on the earlier ones.
            var group = session.GetGroup(current.Group.Id) ?? current.Group;
            var remaining = group.Files
                .Where(f => !removedHere.Any(r => string.Equals(r.Path, f.Path, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            session.ReplaceGroup(current.Group.Id, GroupBuilder.Rebuild(group, remaining));
            removedHere.Clear();
        }

        try
        {
            foreach (var plan in plans)
            {
                ct.ThrowIfCancellationRequested();
                current = plan;
                removedHere.Clear();
                // When the keeper is gone, every planned removal is failed with keepMissing.
                // Processed still advances by the group's size so progress stays in step with
                // total.
                if (!File.Exists(plan.Keep.Path))
                {
                    foreach (var f in plan.Remove)
                        ctx.Outcome.Fail(f.Path, "Skipped: the copy to keep (" + plan.Keep.Path + ") no longer exists.", "keepMissing");
                    processed += plan.Remove.Count;
                    continue;
                }

                // If the kept copy changed since the scan it may not be a duplicate any more:
                // removing the others then would destroy data the group was judged redundant with.
                if (!Unchanged(plan.Keep, out var keepInfo))
                {
                    foreach (var f in plan.Remove)
                        ctx.Outcome.Fail(f.Path, "Skipped: the copy to keep (" + plan.Keep.Path + ") changed since the scan. Run the search again.", "keepChanged");
                    processed += plan.Remove.Count;
                    continue;
                }

                // The keeper's identity is read once per group. If it cannot be read, the
                // hard-link check below is skipped.
                var keepIdentity = FileIdentityReader.TryGet(plan.Keep.Path);
                foreach (var f in plan.Remove)
                {
                    ct.ThrowIfCancellationRequested();
                    processed++;
                    // Math.Max guards a zero total. For example, 3 processed of 12 reports 25.
                    ctx.Report(100.0 * processed / Math.Max(1, total), verb + " " + f.Name, processed, total, bytes);

                    // The checks run in a fixed order: ignore list, own or refused location,
                    // keeper path, missing, changed since the scan, then the same file as the
                    // keeper. The first one that matches decides the reason reported.
                    if (_services.Ignore.IsProtectedPath(f.Path, isDirectory: false))
                    { ctx.Outcome.Fail(f.Path, "Skipped: it is on your ignore list.", "protected"); continue; }
                    if (_services.Paths.IsOwnPath(f.Path) || IsRefused(f.Path))
                    { ctx.Outcome.Fail(f.Path, "Skipped: this file is in a protected location.", "protected"); continue; }
                    if (string.Equals(f.Path, plan.Keep.Path, StringComparison.OrdinalIgnoreCase))
                    { ctx.Outcome.Fail(f.Path, "Kept: the last copy of a duplicate group is never removed.", "keep"); continue; }
                    if (!File.Exists(f.Path))
                    {
                        ctx.Outcome.Fail(f.Path, "Skipped: the file no longer exists.", "missing");
                        removedHere.Add(f);  // gone either way: keep the report in step with the disk
                        continue;
                    }
                    // Changed files are not added to removedHere, so they stay in the session's
                    // group.
                    if (!Unchanged(f, out var info))
                    { ctx.Outcome.Fail(f.Path, "Skipped: this file changed since the scan and may no longer be a duplicate. Run the search again.", "changed"); continue; }

                    // A hard link of the kept file is the same bytes under another name; removing the
                    // second name frees nothing and only breaks whatever points at that copy.
                    if (keepIdentity is { } keepId && FileIdentityReader.TryGet(f.Path) == keepId)
                    { ctx.Outcome.Fail(f.Path, "Skipped: this path is the same file as the copy being kept.", "sameFile"); continue; }

                    try
                    {
                        // Info is the fresh stat from Unchanged, which is set whenever Unchanged
                        // returned true. Its length is the byte count credited.
                        long size = info!.Length;
                        if (quarantine)
                        {
                            // The vault item id goes into the undo step together with the group
                            // id.
                            var item = await vault!.QuarantineAsync(f.Path, QuarantineSource.Duplicates, "duplicates", ctx.JobId, ct).ConfigureAwait(false);
                            steps.Add(new UndoStep("duplicates", "quarantine", f.Path, item.Id, plan.Group.Id));
                        }
                        else
                        {
                            DeletePermanently(f.Path);
                            steps.Add(new UndoStep("duplicates", "delete", f.Path, null, plan.Group.Id));
                        }
                        // Only a successful removal adds bytes, counts as Ok, and joins
                        // removedPaths and removedHere.
                        bytes += size;
                        ctx.Outcome.Ok(size);
                        removedPaths.Add(f.Path);
                        removedHere.Add(f);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException or NotSupportedException)
                    {
                        // Only these I/O-related errors are recorded per file and let the loop go
                        // on. Any other exception leaves the loop, and the finally block still
                        // audits it.
                        ctx.Outcome.Fail(f.Path, e.Message, e.GetType().Name);
                        Log.Warn($"Duplicates: could not remove {f.Path}: {e.Message}");
                    }
                }
                // Folding after each group keeps the session accurate if a later group fails or is
                // cancelled.
                FoldIntoSession();
            }
        }
        finally
        {
            // This fold catches a group interrupted by an exception or cancellation. After a
            // normal finish removedHere is already empty, so it does nothing.
            FoldIntoSession();
            bool cancelled = ct.IsCancellationRequested;
            int succeeded = ctx.Outcome.Succeeded, failed = ctx.Outcome.Failed;
            // Cancellation wins. Failure needs zero successes and at least one failure, so a run
            // with nothing succeeded and nothing failed is recorded as Success.
            var outcome = cancelled ? AuditOutcome.Cancelled
                : succeeded == 0 && failed > 0 ? AuditOutcome.Failure
                : AuditOutcome.Success;
            _services.Audit.Append("duplicates.resolve", session.Id, outcome, bytes,
                $"{(quarantine ? "Quarantined" : "Permanently deleted")} {succeeded} of {total} duplicate files in {plans.Count} groups"
                + (failed > 0 ? $"; {failed} skipped or failed" : "") + (cancelled ? " (cancelled)" : "") + ".");

            // Reversible only when files actually reached the vault under this job — a quarantine
            // that moved nothing has nothing to restore — and an undo journal is available.
            bool vaulted = quarantine
                && (removedPaths.Count > 0 || await VaultHoldsBatchAsync(vault!, ctx.JobId).ConfigureAwait(false));
            // The undo entry is recorded with CancellationToken.None so it is still written after
            // a cancelled run. Any error is logged and does not replace the outcome.
            if (vaulted && _services.Undo is { } journal)
            {
                try
                {
                    var entry = await journal.RecordAsync(UndoKind.Duplicates, $"Quarantined {removedPaths.Count} duplicate file{(removedPaths.Count == 1 ? "" : "s")} ({ByteSize.Format(bytes)})",
                        steps, steps.Count, ctx.JobId, bytes, CancellationToken.None).ConfigureAwait(false);
                    ctx.Outcome.UndoId = entry.Id;
                }
                catch (Exception e) { Log.Error($"Duplicates: undo entry could not be recorded", e); }
            }

            // The job id reported as quarantineBatchId is the batch key that UndoAsync expects
            // later.
            ctx.Outcome.Data = new
            {
                session = session.Id,
                groups = plans.Count,
                removed = succeeded,
                skipped = failed,
                quarantined = quarantine,
                quarantineBatchId = vaulted ? ctx.JobId : null,
                cleaned = new[] { new
                {
                    // Status is "success" whenever nothing failed, even if nothing was removed.
                    category = quarantine ? "Duplicate files quarantined" : "Duplicate files deleted",
                    count = succeeded,
                    bytes,
                    status = failed == 0 ? "success" : succeeded == 0 ? "failed" : "partial",
                } },
            };
            // The final report is forced so the closing counts always reach the caller.
            ctx.Report(100, $"Removed {succeeded} duplicate files", processed, total, bytes, force: true);
        }

        return ctx.Outcome;
    }

    private static async Task<bool> VaultHoldsBatchAsync(Core.Safety.IQuarantineVault vault, string batchId)
    {
        try
        {
            // Listing uses CancellationToken.None so it still works after cancellation. Any error
            // counts as an empty batch.
            return (await vault.IdsForBatchAsync(batchId, CancellationToken.None).ConfigureAwait(false)).Count > 0;
        }
        catch (Exception e)
        {
            Log.Warn($"Duplicates: quarantine batch {batchId} could not be listed: {e.Message}");
            return false;
        }
    }

    /// <summary>Restores the vaulted copies of the given quarantine batch.</summary>
    public async Task<UndoHandlerResult> UndoAsync(UndoEntry entry, IReadOnlyList<UndoStep> steps, string? quarantineBatchId, CancellationToken ct)
    {
        var vault = _services.Quarantine;
        // Without a vault or a batch id there is nothing to restore.
        if (vault is null || string.IsNullOrEmpty(quarantineBatchId)) return UndoHandlerResult.None;
        var ids = await vault.IdsForBatchAsync(quarantineBatchId!, ct).ConfigureAwait(false);
        if (ids.Count == 0) return UndoHandlerResult.None;

        // Every id listed for the batch is passed to the vault for restoration.
        var restored = await vault.RestoreAsync(ids, null, ct).ConfigureAwait(false);
        _services.Audit.Append("duplicates.undo", entry.Id, AuditOutcome.Success, null,
            $"Restored {restored.Count} duplicate files from quarantine batch {quarantineBatchId}.");
        // For example, if 5 ids are listed and 3 are restored, the result carries 5 and 3 plus a
        // message about the 2 that could not be restored.
        return new UndoHandlerResult(ids.Count, restored.Count,
            restored.Count < ids.Count ? Words.Count(ids.Count - restored.Count, "file") + " could not be restored from the vault." : null);
    }

    /// <summary>
    /// Matching respects path boundaries: "C:\Windows" refuses "C:\Windows" and "C:\Windows\x.dll"
    /// but not "C:\WindowsOld\x.dll".
    /// </summary>
    private bool IsRefused(string path)
    {
        foreach (var prefix in _refusedPrefixes)
        {
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (path.Length == prefix.Length || path[prefix.Length] == '\\' || path[prefix.Length] == '/')
                return true;
        }
        return false;
    }

    /// <summary>True when <paramref name="f"/> still is the file that was scanned. Gives back the
    /// fresh stat so callers need not re-open the file.</summary>
    internal static bool Unchanged(DuplicateFile f, out FileInfo? info)
    {
        // A file counts as unchanged when its size matches exactly and its write time is within
        // KeepSelector.MtimeTolerance in either direction. Info is set whenever the file exists,
        // even if it changed.
        info = null;
        try
        {
            var fi = new FileInfo(f.Path);
            if (!fi.Exists) return false;
            info = fi;
            return fi.Length == f.SizeBytes && (fi.LastWriteTimeUtc - f.ModifiedUtc).Duration() <= KeepSelector.MtimeTolerance;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException) { return false; }
    }

    private static void DeletePermanently(string path)
    {
        // The read-only attribute is cleared first, because File.Delete refuses read-only files on
        // Windows.
        var attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
        File.Delete(path);
    }

    private static string NormalizePath(string p)
    {
        // Input is trimmed and made absolute, so relative paths resolve against the process's
        // current directory. A path GetFullPath rejects is kept trimmed but otherwise as given.
        try { return Path.GetFullPath(p.Trim()); } catch { return p.Trim(); }
    }
}
