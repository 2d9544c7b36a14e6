using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Execution;

/// <summary>Builds the executable action for a catalogued remediator description.</summary>
public static class Remediators
{
    /// <summary>Binds <paramref name="spec"/> to its remediator.</summary>
    /// <remarks>An unknown variant fails loudly instead of substituting something softer.</remarks>
    public static IRemediator For(RemediatorSpec spec) => spec switch
    {
        QuarantineRemediator quarantine => new QuarantineAction(quarantine),
        CleanerRuleRemediator rule => new CleanerRuleAction(rule),
        CommandRemediator command => new CommandAction(command),
        CleanmgrRemediator cleanmgr => new CleanmgrAction(cleanmgr),
        RegistryRemediator registry => new RegistryAction(registry),
        ProbeRemediator probe => new ProbeAction(probe),
        null => throw new ArgumentNullException(nameof(spec)),
        _ => throw new NotSupportedException($"No remediator is implemented for {spec.GetType().Name}."),
    };
}

/// <summary>Runs a cleaner rule restricted to one malware rule.</summary>
/// <remarks>
/// A detection carries the cleaner analysis that produced it, so the removal works from the
/// findings that analysis holds rather than re-enumerating; a detection that cannot resolve
/// its analysis is reported honestly rather than silently doing nothing.
/// </remarks>
internal sealed class CleanerRuleAction : IRemediator
{
    /// <summary>The router method this action drives.</summary>
    public const string Method = "cleaner.execute";

    /// <summary>The minimum confidence used unless the detection carries its own.</summary>
    private const int DefaultMinConfidence = 60;

    /// <summary>The rule this action removes.</summary>
    private readonly CleanerRuleRemediator _spec;

    /// <summary>Binds the action to the rule it removes.</summary>
    public CleanerRuleAction(CleanerRuleRemediator spec) => _spec = spec;

    /// <inheritdoc />
    public async Task<RemediationResult> RemediateAsync(RemediationContext ctx)
    {
        var ct = ctx.CancellationToken;
        var analysisId = ctx.Detection.CleanerAnalysisId;
        if (string.IsNullOrEmpty(analysisId))
            return RemediationResult.Skipped("No cleaner analysis is attached to " + ctx.Vector.Name + "; scan again and retry.");
        if (!ctx.Services.Router.Has(Method))
            return RemediationResult.Skipped("The Cleaner engine is not available in this build.");

        var confidence = DefaultMinConfidence;
        // A value that is missing or unparsable keeps the default of 60; a parsed value is
        // clamped, so 150 becomes 100 and -5 becomes 0.
        if (ctx.Detection.State.TryGetValue("minConfidence", out var raw) && int.TryParse(raw, out var parsed))
            confidence = Math.Clamp(parsed, 0, 100);

        var command = "cleaner.execute " + _spec.RuleId;
        JobHandle handle;
        try
        {
            handle = await ctx.Services.Router.InvokeAsync<JobHandle>(Method, new
            {
                analysisId,
                selection = new { categoryIds = new[] { _spec.RuleId }, minConfidence = confidence },
                options = new { quarantine = ctx.Quarantine },
                parentJobId = ctx.Job.JobId,
            }, ct).ConfigureAwait(false);
        }
        catch (RpcException exception) when (exception.Code == -32001)
        {
            // Code -32001 carries its own user-facing reason, so its message is passed through as
            // the skip reason.
            return RemediationResult.Skipped(exception.Message);
        }
        catch (RpcException exception) when (exception.Code == -32002)
        {
            return RemediationResult.Skipped("The cleaner analysis expired; scan again and retry.");
        }
        catch (RpcException exception)
        {
            // Any other RPC error is a failure tagged "rpc", with the command recorded so the
            // attempt can be traced.
            return RemediationResult.Failed(ctx.Vector.Name + ": " + exception.Message, "rpc") with { Command = command };
        }

        // A handle without a job id leaves nothing to wait on or undo, so it is a failure rather
        // than a skip.
        if (handle is null || string.IsNullOrEmpty(handle.JobId))
            return RemediationResult.Failed(ctx.Vector.Name + ": the cleaner did not start a job.", "rpc") with { Command = command };

        var result = await WaitJobAsync(ctx, handle.JobId).ConfigureAwait(false);
        // A cancelled job that removed nothing and left no undo anchor has nothing worth
        // recording, so cancellation propagates; any removal or undo anchor keeps the partial
        // result.
        if (result.Cancelled && string.IsNullOrEmpty(result.UndoId) && result.Succeeded == 0)
            throw new OperationCanceledException(ct);

        // Any failure with no success is Failed, a mix is Partial, and no failure at all is
        // Success before the two overrides below.
        var outcome = result.Failed == 0 ? StepOutcome.Success
            : result.Succeeded == 0 ? StepOutcome.Failed
            : StepOutcome.Partial;
        // Zero successes and zero failures means the findings were already gone, which is a skip
        // rather than a success.
        if (result.Succeeded == 0 && result.Failed == 0)
            outcome = StepOutcome.Skipped;
        // A cancelled job never reports Success, even when everything it attempted worked, because
        // it stopped before finishing.
        if (result.Cancelled)
            outcome = StepOutcome.Partial;
        var message = outcome == StepOutcome.Skipped
            ? "Nothing left to remove: the files were cleaned since the scan."
            : $"{ByteSize.Format(result.BytesReclaimed, 1)} reclaimed, {result.Succeeded:N0} items removed"
              + (result.Failed > 0 ? $", {result.Failed:N0} could not be removed" : "") + ".";
        if (result.Cancelled)
            message = "Stopped early: " + message;

        return new RemediationResult
        {
            Outcome = outcome,
            BytesReclaimed = result.BytesReclaimed,
            Count = result.Succeeded,
            Message = message,
            Errors = result.Errors.Take(50).ToArray(),
            Command = command,
            Cancelled = result.Cancelled,

            // The cleaner job is its own entity with its own undo anchor; AutoBeast records
            // that anchor as a sub-job so undo runs it through the same job machinery.
            UndoSteps = new[] { new UndoStep("autobeast", "cleaner.subjob", handle.JobId, null, result.UndoId) },
        };
    }

    /// <summary>Waits for the cleaner job, forwarding its progress and its cancellation.</summary>
    /// <remarks>
    /// A cancelled job still resolves, with whatever it removed before stopping, so the step
    /// records that partial result instead of losing it.
    /// </remarks>
    private static async Task<JobResult> WaitJobAsync(RemediationContext ctx, string jobId)
    {
        var ct = ctx.CancellationToken;
        var jobs = ctx.Services.Jobs;
        // The job wait is started without the caller's token so that cancelling this step never
        // abandons the wait; cancellation is forwarded to the job instead, and the same task is
        // awaited again for the partial result.
        var wait = jobs.WaitAsync(jobId, CancellationToken.None);
        try
        {
            while (!wait.IsCompleted)
            {
                // The delay observes the caller's token, so a cancellation wakes the loop at once
                // instead of after up to 250 ms.
                await Task.WhenAny(wait, Task.Delay(250, ct)).ConfigureAwait(false);
                // Completion is checked before cancellation so a job that finished in the same
                // instant returns its full result.
                if (wait.IsCompleted) break;
                ct.ThrowIfCancellationRequested();
                var progress = jobs.Get(jobId)?.Progress;
                if (progress is not null)
                    ctx.Progress?.Invoke(progress.Percent >= 0 ? progress.Percent / 100.0 : 0.0, progress.Message);
            }
            return await wait.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelling the job lets it stop and still resolve with what it removed; if it has
            // not resolved within CancelGrace, the step reports cancellation with no result at
            // all.
            jobs.Cancel(jobId);
            try { return await wait.WaitAsync(CancelGrace).ConfigureAwait(false); }
            catch (TimeoutException) { throw new OperationCanceledException(ct); }
        }
    }

    /// <summary>How long a cancelled cleaner job may take to tidy up and report what it had removed.</summary>
    private static readonly TimeSpan CancelGrace = TimeSpan.FromSeconds(15);
}

/// <summary>Runs Windows Disk Cleanup with exactly the handlers selected from the catalogue.</summary>
/// <remarks>
/// The step does not run while a restart is pending, nor while Setup is in progress when a
/// Previous Installations handler is selected. Delivery uses StateFlags0091 (cleanmgr.exe
/// /sagerun:91): a leftover flag on any other handler is cleared first, the flag is set on
/// each selected handler, and every flag this step sets is cleared once the process has run,
/// so it never leaks into the user's next manual Disk Cleanup. Outcome is always an estimate:
/// cleanmgr reports no byte count.
/// </remarks>
internal sealed class CleanmgrAction : IRemediator
{
    /// <summary>The machine registry key holding one subkey per cleanup handler.</summary>
    public const string VolumeCachesKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches";

    /// <summary>The cleanmgr.exe settings slot this step drives, and its DWORD value name.</summary>
    public const string StateFlags = "StateFlags0091";

    /// <summary>The cleanmgr.exe argument that runs the profile those flags select.</summary>
    public const string SageRun = "/sagerun:91";

    /// <summary>Whether a handler removes Previous Installations or other upgrade rollback data.</summary>
    public static bool IsPreviousInstallationHandler(string handler) =>
        handler.Contains("Previous Installations", StringComparison.OrdinalIgnoreCase)
        || handler.Contains("Setup", StringComparison.OrdinalIgnoreCase)
        || handler.Contains("Upgrade", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The handler list this action cleans.
    /// </summary>
    private readonly CleanmgrRemediator _spec;

    /// <summary>Binds the action to its handler list.</summary>
    public CleanmgrAction(CleanmgrRemediator spec) => _spec = spec;

    /// <inheritdoc />
    public Task<RemediationResult> RemediateAsync(RemediationContext ctx) => RunAsync(ctx, _spec);

    /// <summary>Runs cleanmgr against the scan's removable handlers, or reports why it could not.</summary>
    public static async Task<RemediationResult> RunAsync(RemediationContext ctx, CleanmgrRemediator spec)
    {
        if (!ctx.Probe.IsElevated)
            return RemediationSupport.NeedsAdmin(ctx);

        // Disk Cleanup does not start underneath a pending restart.
        var gates = SystemGates.For(ctx);
        // The restart check runs before any registry change, so a skipped step leaves the flags
        // untouched.
        var (rebootPending, rebootReason) = gates.RebootPending();
        if (rebootPending)
            return RemediationResult.Skipped(rebootReason);

        // Disk Cleanup cannot delete the active installation while Setup or an in-place upgrade is
        // under way; a catalogued Previous Installations handler could do exactly that. Other
        // handlers never read the upgrade markers.
        if (spec.HandlerKeys.Any(IsPreviousInstallationHandler))
        {
            // The Setup check runs only when a Previous Installations, Setup or Upgrade handler is
            // selected.
            var (setupRunning, setupReason) = gates.SetupInProgress();
            if (setupRunning)
                return RemediationResult.Skipped(setupReason);
        }

        // The removable handlers are the ones that are actually present here, which can
        // be fewer than the catalogued list.
        var existing = ctx.Probe.RegistrySubKeys(VolumeCachesKey);
        // Only catalogued handlers that exist under VolumeCaches are kept, compared
        // case-insensitively, and duplicates are dropped so each flag is written and counted once.
        var present = spec.HandlerKeys.Where(h => existing.Contains(h, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (present.Length == 0)
            return RemediationResult.Skipped("Disk Cleanup handlers not present on this PC.");

        // A handler outside this step that still carries the flag would be cleaned too, so a
        // leftover is cleared first; one that will not go is a reason to skip rather than to
        // run a wider cleanup than the step describes.
        var others = existing.Where(h => !present.Contains(h, StringComparer.OrdinalIgnoreCase)).ToArray();
        var cleanedFlags = new List<string>();
        foreach (var handler in others)
        {
            var key = $@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches\{handler}";
            if (ctx.Probe.RegistryRead(key, StateFlags) is not null)
            {
                var cleared = false;
                // A delete that returns false still counts as cleared when the value is already
                // gone, for example after another process removed it between the read and the
                // delete.
                try { cleared = ctx.Probe.RegistryDelete(key, StateFlags) || ctx.Probe.RegistryRead(key, StateFlags) is null; }
                catch (Exception failure) { Log.Warn($"AutoBeast {ctx.Vector.Id}: {StateFlags} under {key} could not be removed: {failure.Message}"); }
                // If a stale flag stays, running /sagerun:91 would also clean that handler, so the
                // step skips instead of running a wider cleanup.
                if (!cleared)
                    return RemediationResult.Skipped(
                        $"Disk Cleanup profile 91 is already used by the {handler} handler and the flag could not be cleared, so the step was not run.");
                cleanedFlags.Add(handler);
                Log.Info($"AutoBeast {ctx.Vector.Id}: cleared a stale {StateFlags} under {handler} before running Disk Cleanup");
            }
        }

        // cleanmgr.exe is resolved from the Windows directory rather than the search path.
        var cleanmgrPath = Path.Combine(ctx.Probe.WindowsDirectory, "System32", "cleanmgr.exe");
        var command = RemediationSupport.CommandLine(cleanmgrPath, SageRun);
        var setKeys = new List<string>();
        ProcessResult run;
        try
        {
            foreach (var handler in present)
            {
                // Cancellation is checked between writes; any flags already set are still removed
                // by the finally block.
                ctx.CancellationToken.ThrowIfCancellationRequested();
                // Mark this handler; 2 selects it for cleanup.
                var key = $@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches\{handler}";
                ctx.Probe.RegistryWrite(key, StateFlags, 2, "DWord");
                // A key is recorded only after its write returns, so cleanup never deletes a flag
                // this step did not set.
                setKeys.Add(key);
            }

            // A flag that reappeared on another handler would widen the run, so the step yields.
            if (others.FirstOrDefault(h => ctx.Probe.RegistryRead(
                    $@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches\{h}", StateFlags) is not null) is { } collided)
                return RemediationResult.Skipped(
                    $"Disk Cleanup profile 91 is also set on the {collided} handler, so the step was not run.");

            ctx.Progress?.Invoke(0.05, "running Disk Cleanup for " + string.Join(", ", present));
            run = await RemediationSupport.RunToolAsync(ctx, cleanmgrPath, SageRun, spec.TimeoutSeconds).ConfigureAwait(false);
        }
        finally
        {
            // Every flag this step set is removed on every exit path, including the collision
            // skip, a tool failure and cancellation, so none leaks into a later manual Disk
            // Cleanup.
            foreach (var key in setKeys)
            {
                try { ctx.Probe.RegistryDelete(key, StateFlags); }
                catch (Exception failure) { Log.Warn($"AutoBeast {ctx.Vector.Id}: {StateFlags} under {key} could not be removed: {failure.Message}"); }
            }
        }

        // A timeout or a nonzero exit is a failure; the flags have already been cleared by this
        // point either way.
        if (run.TimedOut || run.ExitCode != 0)
            return RemediationSupport.ToolFailure(ctx, run, command, spec.TimeoutSeconds);

        // cleanmgr reports no byte count, so the step's estimate is credited.
        return new RemediationResult
        {
            Outcome = StepOutcome.Success,
            BytesReclaimed = Math.Max(0L, ctx.Step.Bytes),
            EstimatedBytes = true,
            Count = present.Length,
            Command = command,
            Message = $"Disk Cleanup ran {present.Length} handler{(present.Length == 1 ? "" : "s")}: {string.Join(", ", present)}."
                      + (cleanedFlags.Count > 0
                          ? $" A stale profile flag was cleared from {string.Join(", ", cleanedFlags)} first."
                          : ""),
            UndoSteps = new[] { RemediationSupport.IrreversibleStep(ctx) },
        };
    }
}

/// <summary>Runs one catalogued command and judges it by its exit code.</summary>
internal sealed class CommandAction : IRemediator
{
    /// <summary>The undo step kind for a catalogued undo command.</summary>
    public const string CommandUndo = "command.undo";

    /// <summary>The catalogued command this action runs.</summary>
    private readonly CommandRemediator _spec;

    /// <summary>Whether the command is a servicing tool that must not run while a restart is pending.</summary>
    public static bool IsServicingTool(string fileName)
    {
        // An empty or blank name is never treated as a servicing tool.
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        string name;
        // Surrounding quotes and whitespace are stripped so "C:\Windows\System32\dism.exe" in
        // quotes still matches "dism"; a path that cannot be parsed is compared as given.
        try { name = Path.GetFileNameWithoutExtension(fileName.Trim().Trim('"')); }
        catch { name = fileName; }
        return ServicingTools.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Servicing tools that are not started while a restart is pending.</summary>
    private static readonly string[] ServicingTools = { "dism", "pnputil", "powercfg" };

    /// <summary>Binds the action to its command.</summary>
    public CommandAction(CommandRemediator spec) => _spec = spec;

    /// <inheritdoc />
    public Task<RemediationResult> RemediateAsync(RemediationContext ctx) => RunAsync(ctx, _spec);

    /// <summary>Runs the command and bins the outcome by its exit code.</summary>
    public static async Task<RemediationResult> RunAsync(RemediationContext ctx, CommandRemediator spec)
    {
        // Commands whose vector does not require elevation run whether or not the process is
        // elevated.
        if (ctx.Vector.RequiresElevation && !ctx.Probe.IsElevated)
            return RemediationSupport.NeedsAdmin(ctx);

        // No servicing tool may start underneath a pending restart.
        if (IsServicingTool(spec.FileName))
        {
            // Only servicing tools are held back by a pending restart; other commands run
            // regardless.
            var (pending, why) = SystemGates.For(ctx).RebootPending();
            if (pending)
                return RemediationResult.Skipped(why);
        }

        var command = RemediationSupport.CommandLine(spec.FileName, spec.Arguments);
        var run = await RemediationSupport.RunToolAsync(ctx, spec.FileName, spec.Arguments, spec.TimeoutSeconds).ConfigureAwait(false);

        // A timed-out run is a failure even if its exit code happens to be in the success list.
        if (!run.TimedOut && spec.SuccessExitCodes.Contains(run.ExitCode))
        {
            // A catalogued undo command becomes the undo step; otherwise the step is irreversible.
            var undoFileName = spec.UndoFileName;
            // An undo step exists only when a non-empty undo file name is catalogued; missing undo
            // arguments become an empty string.
            var undo = undoFileName is { Length: > 0 }
                ? new UndoStep("autobeast", CommandUndo, undoFileName, spec.UndoArguments ?? "", null)
                : RemediationSupport.IrreversibleStep(ctx);
            return new RemediationResult
            {
                Outcome = StepOutcome.Success,
                // A command reports no byte count, so the step's estimate is credited.
                BytesReclaimed = Math.Max(0L, ctx.Step.Bytes),
                EstimatedBytes = true,
                Count = 1,
                Command = command,
                Message = $"{ctx.Vector.Name} finished (exit code {run.ExitCode}).",
                UndoSteps = new[] { undo },
            };
        }
        return RemediationSupport.ToolFailure(ctx, run, command, spec.TimeoutSeconds);
    }
}
