using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Memory;

/// <summary>
/// The journal handler and expiry probe for the memory engine.
///
/// Everything it touches is one of: the registry through <see cref="MemoryRegistry"/>; the
/// resident agent through <see cref="MemoryAgent"/>; process priority through
/// <see cref="MemoryPriorityApi"/> and <see cref="ProcessWatcher"/>.
/// </summary>
internal sealed class MemoryUndo(AppServices services, MemoryAgent agent)
{
    /// <summary>The journal action of a lowered process memory priority.</summary>
    public const string PriorityAction = "process.memoryPriority";

    /// <summary>
    /// Guards against registering the handler and expiry probe twice; it stays false when there is
    /// no journal, so a later call can still register.
    /// </summary>
    private bool _registered;

    public void Register()
    {
        IUndoJournal? journal = services.Undo;
        if (_registered || journal is null)
            return;

        journal.RegisterHandler(UndoKind.Memory, UndoAsync);
        journal.RegisterExpiryProbe(UndoKind.Memory, ExpiryReason);
        _registered = true;
    }

    /// <summary>Records one cleaner's changes as an undo entry, or returns null.</summary>
    public async Task<string?> RecordAsync(
        string description, IReadOnlyList<UndoStep> steps, CancellationToken ct)
    {
        // Without a journal there is nothing to record into, and callers treat null as "no undo
        // entry".
        if (services.Undo is null)
            return null;
        try
        {
            // CancellationToken.None is passed on purpose: once the changes are made, a cancelled
            // caller must not leave them without an entry that can reverse them.
            UndoEntry entry = await services.Undo.RecordAsync(
                UndoKind.Memory, description, steps,
                ct: CancellationToken.None).ConfigureAwait(false);
            return entry.Id;
        }
        catch (Exception ex)
        {
            // The undo entry failing must not undo the work; the action reports its own
            // outcome.
            Log.Warn($"Undo entry for '{description}' could not be recorded: {ex.Message}");
        }
        return null;
    }

    /// <summary>Carries a process name and creation time through the journal's text field.</summary>
    public static string Identity(string name, long createFileTime) =>
        name + "|" + createFileTime.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Inverts <see cref="Identity"/>. A record written before the creation time was carried
    /// has no separator, so the whole string is a bare name with a zero time.
    /// </summary>
    public static (string Name, long CreateFileTime) ParseIdentity(string? extra)
    {
        // A null or empty record yields an empty name and a zero time, and a zero time means the
        // creation time is not checked.
        if (string.IsNullOrEmpty(extra))
            return ("", 0);
        // LastIndexOf is used because the time comes after the final separator, so a name that
        // itself contains '|' stays whole. For example "app|x|132000" parses as ("app|x", 132000).
        int split = extra.LastIndexOf('|');
        if (split < 0)
            return (extra, 0);
        // An unparseable time becomes zero, so the check falls back to the name alone instead of
        // rejecting the step.
        return (extra[..split],
            long.TryParse(extra.AsSpan(split + 1), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long stamp) ? stamp : 0);
    }

    /// <summary>
    /// Whether a live process is the instance that was lowered.
    ///
    /// The name shown by <see cref="ProcessWatcher.Display"/> must match what the action
    /// stored, and the creation time must match too unless the record carries none.
    /// </summary>
    internal static bool SameInstance(ProcRow live, string name, long createFileTime) =>
        string.Equals(ProcessWatcher.Display(live.ImageName, live.Pid), name,
            StringComparison.OrdinalIgnoreCase)
        && (createFileTime == 0 || live.CreateFileTime == createFileTime);

    /// <summary>
    /// Whether there is still something to restore, and if not, the sentence the undo dialog
    /// shows in place of its Undo button.
    ///
    /// Only a process priority can expire, because the process may be gone before the user
    /// gets round to the dialog. When the process list cannot be read, or any lowered process
    /// is still running, the entry is treated as still undoable.
    /// </summary>
    internal string? ExpiryReason(UndoEntry entry, IReadOnlyList<UndoStep> steps)
    {
        // Tracks whether any priority step exists. An entry with only registry or agent steps
        // never expires.
        bool any = false;
        string name = "";
        List<ProcRow>? live = null;
        foreach (UndoStep step in steps)
        {
            if (step.Action != PriorityAction
                || !int.TryParse(step.Target, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int pid))
                continue;

            any = true;
            (string storedName, long createdStamp) = ParseIdentity(step.Extra);
            // Only the last priority step's name is kept, and it is used in the sentence when
            // every lowered process has exited.
            name = storedName;
            // The process table is read at most once per call, and only when a priority step is
            // actually present.
            live ??= ProcessTable.Read(TimeSpan.FromMilliseconds(500));
            if (live is null)
                return null; // could not look; never pretend the process is gone
            if (live.Any(r => r.Pid == pid && SameInstance(r, storedName, createdStamp)))
                return null; // the same process is still running
        }
        if (!any)
            return null;
        return (name.Length > 0 ? name : "The process") + " has exited; there is nothing left to undo.";
    }

    private Task<UndoHandlerResult> UndoAsync(
        UndoEntry entry, IReadOnlyList<UndoStep> steps, string? batch, CancellationToken ct)
    {
        // The journal can pass steps from other engines, so only this engine's steps are replayed
        // or counted.
        List<UndoStep> mine = steps.Where(s => s.Engine == "memory").ToList();

        // A registry value and the compression driver are system-wide and only a process
        // priority is per user, so elevation is only demanded when there is a system change
        // to restore. That lets a non-administrator restore a priority they set.
        if (mine.Any(s => s.Action != PriorityAction))
            Platform.RequireElevation("Restoring the previous memory settings");

        // The audit outcome is Succeeded only when done equals total. With no counted steps, 0 of
        // 0 still reads as Succeeded.
        int total = 0, done = 0;
        string? lastError = null;
        foreach (UndoStep s in mine)
        {
            // Cancellation is checked between steps, so a step that has started always finishes.
            ct.ThrowIfCancellationRequested();
            try
            {
                switch (s.Action)
                {
                    case "registry.restore":
                        total++;
                        if (RevertRegistry(s))
                            done++;
                        else
                            lastError = "A journal step was unreadable.";
                        break;
                    case "mmagent.restore":
                        total++;
                        if (RevertAgent(s, out string? agentError))
                            done++;
                        else
                            lastError = agentError;
                        break;
                    case PriorityAction:
                        switch (RevertPriority(s, out string? revertError))
                        {
                            case PriorityRevert.Done:
                                total++;
                                done++;
                                break;
                            // The process is gone. Counting it as a failure would make the
                            // result misleading on a process that exited on its own, which is
                            // the ordinary case, so it is left out of both totals.
                            case PriorityRevert.Skipped:
                                break;
                            default:
                                total++;
                                lastError = revertError;
                                break;
                        }
                        break;
                }
            }
            catch (RpcException) { throw; }
            catch (Exception ex) { lastError = ex.Message; }
        }

        // An unknown agent target, which RevertAgent already counted as unreadable, asks for no
        // restart.
        services.Audit.Append(
            "memory.undo", entry.Description,
            done == total ? AuditOutcome.Success : AuditOutcome.Failure,
            null,
            $"Restored {done} of {total} setting(s)." +
                (mine.Any(s => s.Action == "registry.restore"
                    || (s.Action == "mmagent.restore"
                        && Enum.TryParse(s.Target, out MemoryAgentFeature f) && MmAgentMath.NeedsRestart(f)))
                    ? " A restart applies them." : ""));
        return Task.FromResult(new UndoHandlerResult(total, done, lastError));
    }

    private static bool RevertRegistry(UndoStep s)
    {
        // A target that cannot be split into hive and value path makes the step count as
        // unreadable.
        if (RegistryUndo.SplitTarget(s.Target) is not var (hive, sub))
            return false;
        switch (RegistryUndo.Decode(s.PreviousValue))
        {
            case ("dword", int word):
                MemoryRegistry.WriteDword(hive, sub, word);
                return true;
            case ("multi", string[] lines):
                MemoryRegistry.WriteMulti(hive, sub, lines);
                return true;
            // A value that was absent is put back by deleting it.
            case null:
                MemoryRegistry.Delete(hive, sub);
                return true;
        }
        // A decoded kind other than dword or multi counts as unreadable.
        return false;
    }

    private bool RevertAgent(UndoStep s, out string? error)
    {
        error = null;
        if (!Enum.TryParse(s.Target, out MemoryAgentFeature feature) ||
            !bool.TryParse(s.PreviousValue, out bool enabled))
        {
            error = "A journal step was unreadable.";
            return false;
        }
        (bool applied, string message) = agent.Apply(feature, enabled);
        // Invalidate runs whether or not Apply succeeded, so the next read of the agent state is
        // fresh.
        agent.Invalidate();
        if (!applied)
            error = message;
        return applied;
    }

    internal enum PriorityRevert { Done, Skipped, Failed }

    private PriorityRevert RevertPriority(UndoStep s, out string? error)
    {
        error = null;
        if (!int.TryParse(s.Target, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int pid) ||
            !uint.TryParse(s.PreviousValue, out uint priority))
        {
            error = "A journal step was unreadable.";
            return PriorityRevert.Failed;
        }

        (string name, long createdStamp) = ParseIdentity(s.Extra);

        // Matching by name alone would put the priority back on whatever reused the pid
        // after the app that was lowered exited, so the creation time is what settles it.
        // A zero means the record predates that and falls back to the name, which is what
        // the action stored then.
        ProcRow? row = ProcessTable.Read(TimeSpan.Zero)
            ?.Where(r => r.Pid == pid && SameInstance(r, name, createdStamp))
            .Cast<ProcRow?>().FirstOrDefault();
        if (row is not { } live)
            return PriorityRevert.Skipped;

        // The ignore list can be changed between the boost and the undo, and restoring a
        // priority is still an action against that process, so it is still refused. The
        // skip belongs to the step and the undo carries on with the rest.
        if (ProcessImagePaths.IsIgnoreProtected(services.Ignore, live))
        {
            error = $"{name}: Skipped: it is on your ignore list.";
            return PriorityRevert.Failed;
        }

        var result = MemoryPriorityApi.Set(pid, priority);
        if (result == MemoryPriorityApi.Result.Ok)
        {
            services.Audit.Append("memory.setProcessPriority", $"{name} ({pid})",
                AuditOutcome.Success, null, $"Undo: memory priority back to {priority}.");
            return PriorityRevert.Done;
        }
        // Access denied only asks for elevation when not already elevated. An elevated denial is
        // reported as an ordinary failure.
        if (result == MemoryPriorityApi.Result.AccessDenied && !Platform.IsElevated)
        {
            throw RpcException.NeedsElevation(
                "Restoring the memory priority of " + name);
        }
        // A process that exits between the lookup and the Set call is treated like one already
        // gone: it is skipped with no error.
        error = result == MemoryPriorityApi.Result.Gone
            ? null
            : $"Windows did not allow restoring the memory priority of {name}.";
        return result == MemoryPriorityApi.Result.Gone
            ? PriorityRevert.Skipped
            : PriorityRevert.Failed;
    }
}
