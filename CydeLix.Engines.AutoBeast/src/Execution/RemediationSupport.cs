using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Safety;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Execution;

/// <summary>
/// What the remediators share: tool runs and their failures, a fresh detection before acting,
/// service stop/start around a move, and the move into the vault itself.
/// </summary>
internal static class RemediationSupport
{
    /// <summary>How long a service gets to stop or start.</summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

    public static RemediationResult NeedsAdmin(RemediationContext ctx) =>
        RemediationResult.Skipped($"{ctx.Vector.Name} needs administrator rights; run CydeLix as administrator and try again.");

    /// <summary>The command line as it is recorded for audit: the file (quoted when it holds a space) and its arguments.</summary>
    public static string CommandLine(string file, string args)
    {
        var exe = file.Contains(' ') && !file.StartsWith('"') ? "\"" + file + "\"" : file;
        return string.IsNullOrWhiteSpace(args) ? exe : exe + " " + args.Trim();
    }

    public static Task<ProcessResult> RunToolAsync(RemediationContext ctx, string file, string args, int timeoutSeconds) =>
        ctx.Runner.RunAsync(file, args, TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds)), ctx.CancellationToken);

    /// <summary>A tool that timed out or exited with an error, as a failed step that names the command.</summary>
    public static RemediationResult ToolFailure(RemediationContext ctx, ProcessResult run, string command, int timeoutSeconds)
    {
        var message = run.TimedOut
            ? $"{ctx.Vector.Name}: {command} did not finish within {timeoutSeconds} seconds."
            : $"{ctx.Vector.Name}: {command} exited with code {run.ExitCode}." + (Tail(run.Output) is { Length: > 0 } tail ? " " + tail : "");
        return RemediationResult.Failed(message, run.TimedOut ? "timeout" : "exitCode") with { Command = command };
    }

    /// <summary>The undo step of an action nothing can reverse; the executor leaves it out of the undo entry.</summary>
    public static UndoStep IrreversibleStep(RemediationContext ctx) =>
        new(AutoBeastUndo.Engine, AutoBeastUndo.Irreversible, ctx.Vector.Id);

    public static UndoStep ServiceStep(string service) =>
        new(AutoBeastUndo.Engine, AutoBeastUndo.ServiceCycled, service);

    /// <summary>The last lines of a tool's output, at most 300 characters, for a one-line message.</summary>
    public static string Tail(string? output)
    {
        if (string.IsNullOrWhiteSpace(output)) return "";
        var lines = output.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var tail = string.Join(" ", lines.TakeLast(3));
        return tail.Length <= 300 ? tail : "…" + tail[^300..];
    }

    /// <summary>Runs the vector's detector again, now, so the step acts on what is there rather than on the scan.</summary>
    public static Task<DetectionResult> RedetectAsync(RemediationContext ctx, bool quick = false) =>
        ctx.Detectors.DetectAsync(ctx.Vector, new DetectorContext(ctx.Probe, ctx.Runner, ctx.CancellationToken)
        {
            Quick = quick,
            Ignore = ctx.Services.Ignore,
            Log = ctx.Log,
        });

    /// <summary>Why a fresh detection may not be acted on (locked, blocked, needs elevation), or null.</summary>
    public static string? WhyNotActionable(RemediationContext ctx, DetectionResult fresh)
    {
        if (fresh.Locked) return fresh.Reason ?? $"{ctx.Vector.Name} is in use; close the program holding it and run again.";
        if (fresh.Blocked) return fresh.Reason ?? $"{ctx.Vector.Name} cannot be changed right now.";
        if (fresh.NeedsElevation && !ctx.Probe.IsElevated)
            return fresh.Reason ?? $"{ctx.Vector.Name} needs administrator rights; run CydeLix as administrator and try again.";
        return null;
    }

    /// <summary>
    /// Stops each running service in turn and lists it in <paramref name="stopped"/>. Returns the
    /// name of the first service that would not stop, or is not installed unless
    /// <paramref name="allowMissing"/>; a service that is already stopped is left as it is.
    /// </summary>
    public static async Task<string?> StopServicesAsync(RemediationContext ctx, IReadOnlyList<string> services,
        List<string> stopped, bool allowMissing = false)
    {
        foreach (var name in services)
        {
            var facts = ctx.Probe.Service(name);
            if (facts is null)
            {
                if (allowMissing) continue;
                return name;
            }
            if (!facts.Running) continue;
            ctx.Progress?.Invoke(0.05, "stopping " + name);
            if (!await ctx.Probe.StopServiceAsync(name, ServiceTimeout, ctx.CancellationToken).ConfigureAwait(false))
                return name;
            stopped.Add(name);
        }
        return null;
    }

    /// <summary>Starts the stopped services again, last stopped first. Runs during cancellation too, so it takes no token.</summary>
    public static async Task StartServicesAsync(RemediationContext ctx, List<string> stopped)
    {
        for (var i = stopped.Count - 1; i >= 0; i--)
        {
            try
            {
                if (!await ctx.Probe.StartServiceAsync(stopped[i], ServiceTimeout, CancellationToken.None).ConfigureAwait(false))
                    Log.Warn($"AutoBeast {ctx.Vector.Id}: the {stopped[i]} service did not start again");
            }
            catch (Exception e) { Log.Warn($"AutoBeast {ctx.Vector.Id}: the {stopped[i]} service could not be started: {e.Message}"); }
        }
    }

    /// <summary>
    /// Moves each path into the vault under this job's batch, or deletes it when the run does not
    /// quarantine and the vector allows permanent deletion. Protected and ignored paths stay;
    /// a path that is already gone is passed over. Emptied folders below the roots are pruned.
    /// </summary>
    public static async Task<VaultTally> MoveToVaultAsync(RemediationContext ctx, IReadOnlyList<string> paths, VaultOptions options)
    {
        var tally = new VaultTally();
        var ct = ctx.CancellationToken;
        var vault = ctx.Services.Quarantine;
        var delete = !ctx.Quarantine && options.AllowPermanentDelete;
        var moved = new List<string>();
        var list = Outermost(paths);
        for (var i = 0; i < list.Count; i++)
        {
            if (ct.IsCancellationRequested) { tally.Cancelled = true; break; }
            var path = list[i];
            var isDir = Directory.Exists(path);
            if (!isDir && !File.Exists(path)) continue;
            ctx.Progress?.Invoke(0.1 + 0.85 * i / list.Count, $"{(delete ? "deleting" : "moving")} {i + 1} of {list.Count}");

            if (ProtectedPaths.Why(path, ctx.Probe, ctx.Services.Paths, options.Allow) is { } why)
            {
                tally.Failed++;
                tally.Errors.Add(new JobError(path, why, "protected"));
                continue;
            }
            if (IgnoreGuard.Refusal(ctx.Services.Ignore, path, isDir) is { } refused)
            {
                ctx.Log?.Invoke($"{path}: {refused}");
                continue;
            }

            try
            {
                long size;
                if (delete)
                {
                    size = isDir ? FileWalker.DirectorySize(path, ct, false, out _, null) : new FileInfo(path).Length;
                    if (isDir) Directory.Delete(path, recursive: true);
                    else File.Delete(path);
                }
                else if (vault is null)
                {
                    tally.Failed++;
                    tally.Errors.Add(new JobError(path, "The vault is not available, so nothing was moved.", "vault"));
                    continue;
                }
                else
                {
                    var item = await vault.QuarantineAsync(path, QuarantineSource.AutoBeast, null, ctx.QuarantineBatchId, ct).ConfigureAwait(false);
                    size = item.SizeBytes;
                    tally.Quarantined = true;
                }
                tally.Ok++;
                tally.Bytes += size;
                moved.Add(path);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { tally.Cancelled = true; break; }
            catch (Exception e)
            {
                tally.Failed++;
                tally.Errors.Add(new JobError(path, e.Message, e.GetType().Name));
            }
        }

        if (options.PruneEmptyDirs && options.Roots is { Count: > 0 } roots)
            PruneEmpty(ctx, moved, roots);
        return tally;
    }

    /// <summary>The step's result from one vault pass.</summary>
    public static RemediationResult FromTally(RemediationContext ctx, VaultTally tally, bool permanent)
    {
        if (tally.Ok == 0 && tally.Failed == 0 && !tally.Cancelled)
            return RemediationResult.Skipped($"Nothing left to remove: the {ctx.Vector.ItemNoun}s were cleaned since the scan.");
        var verb = permanent ? "Deleted" : "Moved";
        var message = $"{verb} {Words.Count(tally.Ok, ctx.Vector.ItemNoun)} ({ByteSize.Format(tally.Bytes, 1)})"
                      + (permanent ? "." : " to the vault.")
                      + (tally.Failed > 0 ? $" {Words.Count(tally.Failed, ctx.Vector.ItemNoun)} could not be removed: {tally.Errors[0].Message}" : "");
        return new RemediationResult
        {
            Outcome = tally.Outcome,
            BytesReclaimed = tally.Bytes,
            Count = tally.Ok,
            Message = tally.Cancelled ? "Stopped early: " + message : message,
            Errors = tally.Errors.Take(50).ToArray(),
            Quarantined = tally.Quarantined,
            Cancelled = tally.Cancelled,
        };
    }

    /// <summary>The distinct paths with every path inside another listed folder dropped, since moving the folder moves it.</summary>
    private static List<string> Outermost(IReadOnlyList<string> paths)
    {
        var sorted = paths.Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.TrimEnd('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p.Length).ToList();
        var kept = new List<string>();
        foreach (var p in sorted)
            if (!kept.Any(k => IsUnder(p, k))) kept.Add(p);
        return kept;
    }

    private static bool IsUnder(string path, string root) =>
        path.Length > root.Length + 1 && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
        && (path[root.Length] == '\\' || path[root.Length] == '/');

    /// <summary>Removes folders left empty by the move, walking up but never reaching a root or anything outside the roots.</summary>
    private static void PruneEmpty(RemediationContext ctx, IEnumerable<string> moved, IReadOnlyList<string> roots)
    {
        var trimmed = roots.Select(r => r.TrimEnd('\\', '/')).ToArray();
        foreach (var path in moved)
        {
            var dir = Path.GetDirectoryName(path);
            while (dir is not null && trimmed.Any(r => IsUnder(dir, r)))
            {
                try
                {
                    if (!Directory.Exists(dir) || Directory.EnumerateFileSystemEntries(dir).Any()) break;
                    if (ProtectedPaths.IsProtected(dir, ctx.Probe, ctx.Services.Paths)) break;
                    Directory.Delete(dir);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    break;
                }
                dir = Path.GetDirectoryName(dir);
            }
        }
    }
}
