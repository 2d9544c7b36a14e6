/*
 * Runs an archive as a background job. Start cleans up the path list and destination on the
 * caller's thread. RunAsync then copies, moves or zips each file in turn and collects one UndoStep
 * for each file that went through. FinishAsync writes the audit record and the journal entry, and
 * it runs from a finally block, so work done before a cancel or a crash is still recorded.
 * UndoAsync reads those steps back, so its Action strings and field meanings must match what
 * RunAsync writes.
 */
using System.IO.Compression;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Storage.Jobs;

/// <summary>
/// storage.archive: moves files to a destination folder, or packs them into one zip there, and
/// journals the work so the Undo command can put everything back. Both modes keep each file's
/// original location as its path under the destination ("C/Users/me/report.pdf"), so files from
/// different folders never collide and the layout says where they came from.
/// </summary>
internal sealed class ArchiveJob
{
    // UndoStep.Action values. Target is the original path, PreviousValue the archived copy (the
    // moved file or the zip) and, for zips, Extra the entry name.
    private const string Engine = "storage";
    /// <summary>
    /// Undo moves the file back, unless something now occupies the original path.
    /// </summary>
    private const string Moved = "move";
    /// <summary>
    /// The original never left, so undo only deletes the copy.
    /// </summary>
    private const string Copied = "copy";
    /// <summary>
    /// The original is kept, so undo needs nothing from the zip for this file.
    /// </summary>
    private const string Zipped = "zip";
    /// <summary>
    /// Recorded when the entry is written, before the original is deleted; undo extracts only if
    /// the original is actually gone.
    /// </summary>
    private const string ZippedAndRemoved = "zipMove";

    private readonly AppServices _services;
    private readonly PathGuard _guard;
    /// <summary>
    /// Receives the original paths that are no longer on disk, whether moved away or deleted after
    /// zipping.
    /// </summary>
    private readonly Action<IReadOnlyList<string>> _prune;

    public ArchiveJob(AppServices services, PathGuard guard, Action<IReadOnlyList<string>> prune)
    {
        _services = services;
        _guard = guard;
        _prune = prune;
    }

    public JobHandle Start(ArchiveRequest request)
    {
        // Duplicates that differ only in case collapse to the first, so "C:\a.txt" and "c:\A.TXT"
        // are archived once.
        var paths = (request.Paths ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0)
            throw RpcException.InvalidParams("Choose at least one file to archive.");
        var destination = request.Destination?.Trim() ?? "";
        // Path.IsPathFullyQualified rejects "Archive" and "D:Archive", whose meaning would depend
        // on the current directory.
        if (destination.Length == 0 || !Path.IsPathFullyQualified(destination))
            throw RpcException.InvalidParams("Choose a destination folder, given as a full path such as D:\\Archive.");
        destination = PathUtil.Normalize(destination);
        // Left to the job, a move takes the originals away and a zip keeps them.
        var removeOriginals = request.DeleteOriginals ?? request.Mode == ArchiveMode.Move;
        return _services.Jobs.Start(JobKind.Archive,
            ctx => RunAsync(ctx, paths, destination, request.Mode, removeOriginals));
    }

    private async Task<JobOutcome> RunAsync(JobContext ctx, string[] paths, string destination, ArchiveMode mode,
        bool removeOriginals)
    {
        var ct = ctx.CancellationToken;
        var steps = new List<UndoStep>();
        var removed = new List<string>();
        long bytes = 0;
        string? zipPath = null;
        ctx.Report(0, $"Archiving {Words.Count(paths.Length, "file")}…", 0, paths.Length, 0, force: true);
        try
        {
            Directory.CreateDirectory(destination);
            if (mode == ArchiveMode.Zip) zipPath = NewZipPath(destination);
            var zipped = new List<string>();
            // Outside Zip mode this is a using over null, which disposes nothing. In Zip mode,
            // disposal writes out the finished archive, which the deletion pass below relies on.
            using (var zip = zipPath is null ? null : ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                for (var i = 0; i < paths.Length; i++)
                {
                    // A cancel leaves the loop and skips the deletion pass, so zipped originals
                    // stay where they are.
                    ct.ThrowIfCancellationRequested();
                    var path = paths[i];
                    ctx.Report(100.0 * i / paths.Length, "Archiving " + Path.GetFileName(path), i, paths.Length, bytes);
                    // A refused path is counted as failed and gets no undo step.
                    if (_guard.Refusal(path) is { } refusal)
                    {
                        ctx.Outcome.Fail(path, refusal, "protected");
                        continue;
                    }
                    var full = PathUtil.Normalize(path);
                    // File.Exists is false for folders, so the folder check only picks the wording
                    // of the skip.
                    if (!File.Exists(full))
                    {
                        ctx.Outcome.Fail(path, Directory.Exists(full)
                            ? "Skipped: only files can be archived." : "Skipped: it no longer exists.", "missing");
                        continue;
                    }

                    try
                    {
                        var size = new FileInfo(full).Length;
                        var entryName = EntryName(full);
                        if (zip is not null)
                        {
                            zip.CreateEntryFromFile(full, entryName, CompressionLevel.Optimal);
                            // The zip path and entry name are stored so undo can find this file
                            // again.
                            steps.Add(new UndoStep(Engine, removeOriginals ? ZippedAndRemoved : Zipped, full, zipPath, entryName));
                            zipped.Add(full);
                        }
                        else
                        {
                            // With destination D:\Archive and entry "C/Users/me/a.txt", the target
                            // is D:\Archive\C\Users\me\a.txt.
                            var target = Path.GetFullPath(Path.Join(destination, entryName));
                            // An existing file is never overwritten; it is skipped with a message
                            // naming it.
                            if (File.Exists(target))
                            {
                                ctx.Outcome.Fail(path, "Skipped: the destination already holds " + target + ".", "exists");
                                continue;
                            }
                            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                            if (removeOriginals)
                            {
                                File.Move(full, target);
                                removed.Add(full);
                            }
                            else File.Copy(full, target);
                            steps.Add(new UndoStep(Engine, removeOriginals ? Moved : Copied, full, target));
                        }
                        // Totals use the original size, not the compressed size.
                        bytes += size;
                        ctx.Outcome.Ok(size);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // One failing file does not stop the others; cancellation is excluded so
                        // it still ends the job.
                        ctx.Outcome.Fail(path, ex.Message, ex.GetType().Name);
                        Log.Warn($"Storage could not archive {path}: {ex.Message}");
                    }
                }
            }

            // Originals go only once the zip is closed and on disk, so a failed write loses nothing.
            if (removeOriginals)
            {
                foreach (var original in zipped)
                {
                    try
                    {
                        // Clearing ReadOnly first keeps File.Delete from throwing
                        // UnauthorizedAccessException.
                        File.SetAttributes(original, File.GetAttributes(original) & ~FileAttributes.ReadOnly);
                        File.Delete(original);
                        removed.Add(original);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // The step stays ZippedAndRemoved, and undo then finds the original
                        // present and skips extraction.
                        Log.Warn($"Storage zipped {original} but could not remove the original: {ex.Message}");
                    }
                }
            }
            // When every file was skipped, the empty zip is removed.
            if (zipPath is not null && steps.Count == 0) File.Delete(zipPath);
        }
        finally
        {
            // Pruning runs in finally so paths moved before a cancel are still reported.
            if (removed.Count > 0) _prune(removed);
            await FinishAsync(ctx, paths.Length, destination, zipPath, steps, bytes).ConfigureAwait(false);
        }
        return ctx.Outcome;
    }

    private async Task FinishAsync(JobContext ctx, int total, string destination, string? zipPath,
        List<UndoStep> steps, long bytes)
    {
        int ok = ctx.Outcome.Succeeded, failed = ctx.Outcome.Failed;
        // Cancellation takes precedence. For example, 0 ok and 3 failed gives Failure, 2 ok and 1
        // failed gives Partial, and 0 and 0 gives Success.
        var outcome = ctx.CancellationToken.IsCancellationRequested ? AuditOutcome.Cancelled
            : ok == 0 && failed > 0 ? AuditOutcome.Failure
            : failed > 0 ? AuditOutcome.Partial
            : AuditOutcome.Success;
        var where = zipPath ?? destination;
        _services.Audit.Append("storage.archive", where, outcome, bytes,
            $"Archived {ok} of {Words.Count(total, "file")} to {where}" + (failed > 0 ? $"; {failed} skipped or failed" : "") + ".");

        // Recorded with CancellationToken.None, so a cancelled job still journals the files it
        // already archived.
        if (steps.Count > 0 && _services.Undo is { } journal)
        {
            try
            {
                var entry = await journal.RecordAsync(UndoKind.Archive,
                    $"Archived {Words.Count(steps.Count, "file")} ({ByteSize.Format(bytes)}) to {where}",
                    steps, steps.Count, null, bytes, CancellationToken.None).ConfigureAwait(false);
                // Links the job's result to the journal entry that undoes it.
                ctx.Outcome.UndoId = entry.Id;
            }
            catch (Exception ex) { Log.Error("Storage could not journal the archive for undo", ex); }
        }
        ctx.Report(100, $"Archived {Words.Count(ok, "file")}", total, total, bytes, force: true);
    }

    /// <summary>
    /// Puts archived files back: moved files return, copies are deleted, zipped files whose
    /// original is gone are extracted to where they were, and a zip is deleted once nothing in it
    /// is still needed.
    /// </summary>
    public Task<UndoHandlerResult> UndoAsync(UndoEntry entry, IReadOnlyList<UndoStep> steps, CancellationToken ct)
    {
        int attempted = 0, reverted = 0;
        string? lastError = null;
        // Steps from other engines are ignored and count toward neither attempted nor reverted.
        foreach (var step in steps.Where(s => s.Engine == Engine && s.Action is Moved or Copied))
        {
            ct.ThrowIfCancellationRequested();
            attempted++;
            try
            {
                var archived = step.PreviousValue!;
                // For a move whose original path is occupied again, the archived file is left in
                // place and the step still counts as reverted.
                if (step.Action == Copied) File.Delete(archived);
                else if (!File.Exists(step.Target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(step.Target)!);
                    File.Move(archived, step.Target);
                }
                reverted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = $"{step.Target}: {ex.Message}";
            }
        }

        // Grouping by zip path opens and deletes each zip once.
        foreach (var zipSteps in steps.Where(s => s.Engine == Engine && s.Action is Zipped or ZippedAndRemoved)
                     .GroupBy(s => s.PreviousValue!))
        {
            var keepZip = false;
            // Counted before opening, so a zip that cannot be opened leaves all its steps
            // unreverted.
            attempted += zipSteps.Count();
            try
            {
                using (var zip = ZipFile.OpenRead(zipSteps.Key))
                {
                    foreach (var step in zipSteps)
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            // A Zipped step, or one whose original still exists, needs no
                            // extraction and counts as reverted.
                            if (step.Action == ZippedAndRemoved && !File.Exists(step.Target))
                            {
                                var zipEntry = zip.GetEntry(step.Extra!)
                                    ?? throw new FileNotFoundException("The zip no longer holds this file.", step.Extra);
                                Directory.CreateDirectory(Path.GetDirectoryName(step.Target)!);
                                // ExtractToFile does not overwrite, which is why an existing
                                // original is checked first.
                                zipEntry.ExtractToFile(step.Target);
                            }
                            reverted++;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                        {
                            // Any entry that failed keeps the whole zip, since the zip may be its
                            // only copy.
                            keepZip = true;
                            lastError = $"{step.Target}: {ex.Message}";
                        }
                    }
                }
                // A zip that still holds the only copy of something stays.
                if (!keepZip) File.Delete(zipSteps.Key);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                lastError = $"{zipSteps.Key}: {ex.Message}";
            }
        }

        // With 5 attempted and 3 reverted the result is Partial. With nothing attempted, reverted
        // equals attempted, so the result is Success.
        _services.Audit.Append("storage.archive.undo", entry.Id,
            reverted == attempted ? AuditOutcome.Success : reverted == 0 ? AuditOutcome.Failure : AuditOutcome.Partial,
            entry.Bytes, $"Put back {reverted} of {Words.Count(attempted, "archived file")}.");
        // All of the work is synchronous, so the result is wrapped in a completed task.
        return Task.FromResult(new UndoHandlerResult(attempted, reverted, lastError));
    }

    /// <summary>"C:\Users\me\a.txt" → "C/Users/me/a.txt"; the drive (or share) keeps two sources apart.</summary>
    private static string EntryName(string fullPath)
    {
        var root = Path.GetPathRoot(fullPath) ?? "";
        // Colons are dropped and slashes trimmed, so a root of "C:\" becomes "C".
        var drive = root.Replace(":", "").Trim('\\', '/');
        var rest = fullPath[root.Length..];
        // Without a root, the rest of the path alone is used.
        return (drive.Length == 0 ? rest : drive + "/" + rest).Replace('\\', '/');
    }

    private static string NewZipPath(string destination)
    {
        // The stamp has one-second resolution. A second zip in the same second to the same folder
        // becomes stem-2.zip, then stem-3.zip.
        var stem = Path.Join(destination, $"archive-{DateTime.Now:yyyyMMdd-HHmmss}");
        var path = stem + ".zip";
        for (var n = 2; File.Exists(path); n++) path = $"{stem}-{n}.zip";
        return path;
    }
}
