using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Storage.Jobs;

/// <summary>
/// storage.delete: removes files and folders picked from a scan, into the quarantine vault by
/// default (restorable from there) or permanently, then cuts them out of the loaded scan trees.
/// </summary>
internal sealed class DeleteJob
{
    private readonly AppServices _services;
    private readonly PathGuard _guard;
    private readonly Action<IReadOnlyList<string>> _prune;

    public DeleteJob(AppServices services, PathGuard guard, Action<IReadOnlyList<string>> prune)
    {
        _services = services;
        _guard = guard;
        _prune = prune;
    }

    public JobHandle Start(DeleteRequest request)
    {
        var paths = (request.Paths ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0)
            throw RpcException.InvalidParams("Choose at least one file or folder to remove.");
        // Checked before the job starts, so a quarantine request never falls back to deleting.
        if (request.Quarantine && _services.Quarantine is null)
            throw RpcException.Unsupported("The quarantine vault is not available, so nothing was removed.");
        return _services.Jobs.Start(JobKind.Clean, ctx => RunAsync(ctx, paths, request.Quarantine));
    }

    private async Task<JobOutcome> RunAsync(JobContext ctx, string[] paths, bool quarantine)
    {
        var ct = ctx.CancellationToken;
        var verb = quarantine ? "Quarantining" : "Deleting";
        var removed = new List<string>();
        long bytes = 0;
        ctx.Report(0, $"{verb} {Words.Count(paths.Length, "item")}…", 0, paths.Length, 0, force: true);
        try
        {
            for (var i = 0; i < paths.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var path = paths[i];
                ctx.Report(100.0 * i / paths.Length, verb + " " + Path.GetFileName(path), i, paths.Length, bytes);

                if (_guard.Refusal(path) is { } refusal)
                {
                    ctx.Outcome.Fail(path, refusal, "protected");
                    continue;
                }
                var isDirectory = Directory.Exists(path);
                if (!isDirectory && !File.Exists(path))
                {
                    ctx.Outcome.Fail(path, "Skipped: it no longer exists.", "missing");
                    // Gone either way, so the scan results should stop showing it.
                    removed.Add(path);
                    continue;
                }

                try
                {
                    long size;
                    if (quarantine)
                    {
                        // The job id is the vault batch, so the whole removal can be listed and
                        // restored together.
                        var item = await _services.Quarantine!.QuarantineAsync(path, QuarantineSource.LargeFiles,
                            null, ctx.JobId, ct).ConfigureAwait(false);
                        size = item.SizeBytes;
                    }
                    else
                    {
                        size = SizeOf(path, isDirectory);
                        DeletePermanently(path, isDirectory);
                    }
                    bytes += size;
                    ctx.Outcome.Ok(size);
                    removed.Add(path);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One item that cannot go (locked, refused by the vault) does not stop the rest.
                    ctx.Outcome.Fail(path, ex.Message, ex.GetType().Name);
                    Log.Warn($"Storage could not remove {path}: {ex.Message}");
                }
            }
        }
        finally
        {
            // What was removed before a cancel or a crash is still pruned and audited.
            if (removed.Count > 0) _prune(removed);
            int ok = ctx.Outcome.Succeeded, failed = ctx.Outcome.Failed;
            var outcome = ct.IsCancellationRequested ? AuditOutcome.Cancelled
                : ok == 0 && failed > 0 ? AuditOutcome.Failure
                : failed > 0 ? AuditOutcome.Partial
                : AuditOutcome.Success;
            _services.Audit.Append("storage.delete", Words.Count(paths.Length, "item"), outcome, bytes,
                $"{(quarantine ? "Quarantined" : "Permanently deleted")} {ok} of {paths.Length}" +
                (failed > 0 ? $"; {failed} skipped or failed" : "") + ".");
            ctx.Report(100, $"Removed {Words.Count(ok, "item")}", paths.Length, paths.Length, bytes, force: true);
        }
        return ctx.Outcome;
    }

    private static long SizeOf(string path, bool isDirectory) => isDirectory
        ? new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
        : new FileInfo(path).Length;

    private static void DeletePermanently(string path, bool isDirectory)
    {
        if (isDirectory)
        {
            Directory.Delete(path, recursive: true);
            return;
        }
        var attrs = File.GetAttributes(path);
        // A read-only file would otherwise fail with UnauthorizedAccessException.
        if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
        File.Delete(path);
    }
}
