using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Monitor.Explanations;
using CydeLix.Engines.Monitor.Native;
using ProcessHandle = CydeLix.Engines.Monitor.Native.ProcessHandle;

namespace CydeLix.Engines.Monitor.Processes;

/// <summary>
/// Performs process.<c>kill</c>, <c>suspend</c>, <c>resume</c>,
/// <c>setPriority</c> and <c>openLocation</c>.
///
/// Every handle is opened and its creation time compared with the one the
/// engine captured, inside one operation. Windows reuses pids quickly, so a
/// list-age check alone would let <c>TerminateProcess</c> land on an
/// unrelated process.
///
/// Undo is available for the two actions that are reversible without
/// data loss - suspend and priority class - and recorded through the
/// undo journal. Ending a process cannot be undone: the work it had in memory
/// is gone, so no journal entry is written.
/// </summary>
internal sealed class ProcessActions
{
    /// <summary>
    /// How far a claimed start time may differ from the live process's
    /// creation time before the selection counts as stale.
    /// </summary>
    private static readonly TimeSpan StartTolerance = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How long a kill waits for the process to actually go away.
    /// </summary>
    private static readonly TimeSpan KillWait = TimeSpan.FromSeconds(3);

    /// <summary>Reason returned when the target is on the user's ignore list.</summary>
    public const string IgnoreRefusal =
        "Skipped: it is on your ignore list.";

    private readonly AppServices _services;
    private readonly ProcessEngine _engine;
    private bool _undoRegistered;

    /// <summary>
    /// Process list captured by the last expiry probe, kept for half a second
    /// so successive probes over several entries take one snapshot rather
    /// than one per entry.
    /// </summary>
    private (DateTime At, ProcessSnapshot Snapshot)? _probeSnapshot;

    /// <summary>Thrown by <see cref="OpenVerified"/> when the pid now belongs to a different process.</summary>
    private sealed class PidReusedException(int pid)
        : Exception($"Process id {pid} was reused by another process.");

    public ProcessActions(AppServices services, ProcessEngine engine)
    {
        _services = services;
        _engine = engine;
    }

    public void RegisterUndoHandler()
    {
        if (_undoRegistered || _services.Undo is not { } journal)
        {
            return;
        }

        _undoRegistered = true;
        journal.RegisterHandler(UndoKind.Monitor, UndoAsync);
        journal.RegisterExpiryProbe(UndoKind.Monitor, ExpiryReason);
    }

    // --- expiry ----------------------------------------------------------

    /// <summary>
    /// Why this entry can no longer be undone, or <c>null</c> when some of it
    /// still can be.
    ///
    /// It reads the target's journaled identity (name + <c>CreateTime</c>)
    /// with the same identity check that the undo handler below performs,
    /// deliberately not whether the pid is running: pid reuse means "running
    /// under this pid" is not the same question.
    /// </summary>
    internal string? ExpiryReason(UndoEntry entry, IReadOnlyList<UndoStep> steps)
    {
        var any = false;
        var name = "";
        ProcessSnapshot? snapshot = null;

        foreach (var step in steps)
        {
            if (!string.Equals(step.Engine, "monitor", StringComparison.Ordinal)
                || !int.TryParse(step.Target, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
            {
                continue;
            }
            any = true;

            var (expectedName, expectedCreateTime) = ParseJournaledIdentity(step.Extra);
            name = expectedName;

            snapshot ??= ProbeSnapshot();

            var alive = snapshot.ByPid.TryGetValue(pid, out var raw) ? raw : null;
            if (alive is not null && SameName(alive.Name, expectedName))
            {
                // CreateTime zero on either side means there is nothing stronger
                // to compare with. Deliberately the same null-as-match fallback
                // the handler uses, so the two never disagree about the same pid.
                if (expectedCreateTime == 0 || alive.CreateTime == 0 || alive.CreateTime == expectedCreateTime)
                {
                    return null;
                }
            }
        }

        // no monitor step at all: say nothing, which is exactly what an
        // un-registered probe does.
        if (!any)
        {
            return null;
        }
        return (name.Length > 0 ? name : "The process") + " has exited; there is nothing left to undo.";
    }

    /// <summary>
    /// The current process list, reused for half a second so successive
    /// expiry probes snapshot once rather than once per entry.
    /// </summary>
    private ProcessSnapshot ProbeSnapshot()
    {
        var now = DateTime.UtcNow;
        if (_probeSnapshot is { } cached && now - cached.At < TimeSpan.FromMilliseconds(500))
        {
            return cached.Snapshot;
        }
        var snapshot = ProcessSnapshot.Capture();
        _probeSnapshot = (now, snapshot);
        return snapshot;
    }

    // --- undo --------------------------------------------------------------

    internal async Task<UndoHandlerResult> UndoAsync(
        UndoEntry entry, IReadOnlyList<UndoStep> steps, string? batchId, CancellationToken ct)
    {
        var attempted = 0;
        var reverted = 0;
        string? lastError = null;
        var accessDenied = false;

        foreach (var step in steps)
        {
            ct.ThrowIfCancellationRequested();

            if (!string.Equals(step.Engine, "monitor", StringComparison.Ordinal)
                || !int.TryParse(step.Target, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
            {
                continue;
            }

            var (expectedName, expectedCreateTime) = ParseJournaledIdentity(step.Extra);

            // The process may have exited since, or its pid may now belong to
            // something else entirely; resuming or re-prioritising an unrelated
            // process from an old entry would be a far worse surprise
            // than skipping the step.
            var (current, _) = _engine.Resolve(pid);
            if (current is null
                || !SameName(current.Name, expectedName)
                || (expectedCreateTime != 0 && current.CreateTime != 0 && current.CreateTime != expectedCreateTime))
            {
                Log.Debug($"Undo {entry.Id}: pid {pid} ({expectedName}) is no longer running; skipped.");
                continue;
            }

            attempted++;

            try
            {
                switch (step.Action)
                {
                    case "suspend":
                        NtCall(current, suspend: false);
                        _engine.MarkSuspended(pid, false);
                        _services.Audit.Append(
                            "monitor.process.resume",
                            $"{expectedName} ({pid})",
                            AuditOutcome.Success,
                            actor: AuditActor.User,
                            detail: "undo");
                        reverted++;
                        break;

                    case "setPriority":
                        if (Enum.TryParse<ProcessPriority>(step.PreviousValue, ignoreCase: true, out var restore))
                        {
                            SetPriority(current, restore);
                            _services.Audit.Append(
                                "monitor.process.setPriority",
                                $"{expectedName} ({pid})",
                                AuditOutcome.Success,
                                detail: $"undo -> {restore}");
                            reverted++;
                        }
                        break;
                }
            }
            catch (PidReusedException)
            {
                // the pid changed owner between the resolve above and the handle
                // open; same reasoning as the resolve-time skip.
                attempted--;
                Log.Debug($"Undo {entry.Id}: pid {pid} ({expectedName}) was reused by another process; skipped.");
            }
            catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException
                                        or InvalidOperationException or ArgumentException)
            {
                lastError = $"{expectedName} ({pid}): {ex.Message}";
                if (ex is UnauthorizedAccessException || (ex is Win32Exception w32 && w32.NativeErrorCode == Win32Error.AccessDenied))
                {
                    accessDenied = true;
                }
                Log.Warn($"Undo {entry.Id}: {step.Action} on pid {pid} could not be reversed: {ex.Message}");
            }
        }

        await Task.CompletedTask.ConfigureAwait(false);
        if (accessDenied && !Platform.IsElevated)
        {
            throw RpcException.NeedsElevation(
                $"Reversing \"{entry.Description}\" ({reverted} of {attempted} done so far)");
        }
        return new UndoHandlerResult(attempted, reverted, lastError);
    }

    /// <summary>
    /// What gets journaled with a pid so the undo path can tell whether that
    /// pid still belongs to the process that was changed.
    /// </summary>
    internal static string JournalIdentity(RawProcess raw) =>
        raw.Name + "|" + raw.CreateTime.ToString(CultureInfo.InvariantCulture);

    internal static (string Name, long CreateTime) ParseJournaledIdentity(string? extra)
    {
        if (string.IsNullOrEmpty(extra))
        {
            return ("", 0);
        }
        var bar = extra.LastIndexOf('|');
        if (bar < 0)
        {
            // a future change of the layout, or a hand-edited row
            return (extra, 0);
        }
        return long.TryParse(extra.AsSpan(bar + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ft)
            ? (extra[..bar], ft)
            : (extra, 0);
    }

    /// <summary>
    /// Records an undo entry for the action. A write failure must not fail
    /// the action itself - the change already happened, and a missing undo row
    /// is strictly better than reporting failure on something that succeeded.
    /// </summary>
    private async Task JournalAsync(string action, string description, RawProcess raw, string? previous, CancellationToken ct)
    {
        if (_services.Undo is not { } journal)
        {
            return;
        }
        try
        {
            var step = new UndoStep("monitor", action, raw.Pid.ToString(CultureInfo.InvariantCulture), previous,
                JournalIdentity(raw));
            await journal.RecordAsync(
                    UndoKind.Monitor,
                    description,
                    [step],
                    ct: ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Undo entry for {action} on {raw.Name} ({raw.Pid}) could not be recorded: {ex.Message}");
        }
    }

    // --- execute -----------------------------------------------------------

    public async Task<ProcessActionResult> ExecuteAsync(ProcessActionRequest req, CancellationToken ct)
    {
        if (req.Pid < 0)
        {
            throw RpcException.InvalidParams("A process id is required.");
        }
        var (onDemand, cached) = _engine.Resolve(req.Pid);
        var raw = onDemand;
        if (raw is null)
        {
            throw ProcessEngine.NotFound(req.Pid);
        }

        var name = raw.Name.Length == 0 ? $"pid {req.Pid}" : raw.Name;
        var target = $"{name} ({req.Pid})";

        // The process the user selected may be gone and its number now belong
        // to something else.
        var mismatch = IdentityMismatch(raw, cached, req.ExpectedName, req.ExpectedStartedUtc);
        if (mismatch is not null)
        {
            _services.Audit.Append("monitor.process." + ActionName(req.Action), target, AuditOutcome.Skipped,
                detail: "pid reused", actor: AuditActor.User);
            return new ProcessActionResult(false, mismatch);
        }

        var refusal = Refusal(raw, req.Action);
        if (refusal is not null)
        {
            _services.Audit.Append("monitor.process." + ActionName(req.Action), target, AuditOutcome.Skipped,
                detail: refusal, actor: AuditActor.User);
            return new ProcessActionResult(false, refusal);
        }

        // kill / suspend / setPriority act on a live process, so ignore-list
        // protection is honoured here for every caller; it returns an ordinary
        // refused result, same channel as the refusals above. resume and
        // openLocation are exempt.
        switch (req.Action)
        {
            case ProcessAction.Kill:
            case ProcessAction.Suspend:
            case ProcessAction.SetPriority:
                if (_engine.IsIgnoreProtected(raw.Name, _engine.Metadata.Get(raw).Path))
                {
                    _services.Audit.Append("monitor.process." + ActionName(req.Action), target,
                        AuditOutcome.Skipped, detail: IgnoreRefusal, actor: AuditActor.User);
                    return new ProcessActionResult(false, IgnoreRefusal);
                }
                break;
        }

        try
        {
            switch (req.Action)
            {
                case ProcessAction.Kill:
                    await KillAsync(raw, ct).ConfigureAwait(false);
                    _services.Audit.Append("monitor.process.kill", target, AuditOutcome.Success, detail: raw.Name);
                    return new ProcessActionResult(true, $"{name} was ended.");

                case ProcessAction.Suspend:
                    if (raw.IsSuspended)
                    {
                        return new ProcessActionResult(true, $"{name} is already suspended.");
                    }
                    NtCall(raw, suspend: true);
                    _engine.MarkSuspended(req.Pid, true);
                    _services.Audit.Append("monitor.process.suspend", target, AuditOutcome.Success, detail: raw.Name);
                    await JournalAsync("suspend", "Suspended " + name, raw, previous: null, ct).ConfigureAwait(false);
                    return new ProcessActionResult(true,
                        $"{name} was suspended. Resume it from the process list when you are done.");

                case ProcessAction.Resume:
                    NtCall(raw, suspend: false);
                    _engine.MarkSuspended(req.Pid, false);
                    _services.Audit.Append("monitor.process.resume", target, AuditOutcome.Success, detail: raw.Name);
                    return new ProcessActionResult(true, $"{name} was resumed.");

                case ProcessAction.SetPriority:
                    if (req.Priority is not { } priority)
                    {
                        throw RpcException.InvalidParams("A priority is required for setPriority.");
                    }
                    if (priority == ProcessPriority.Realtime && !Platform.IsElevated)
                    {
                        throw RpcException.NeedsElevation("Setting realtime priority");
                    }
                    var previous = SetPriority(raw, priority);
                    _services.Audit.Append("monitor.process.setPriority", target, AuditOutcome.Success,
                        detail: $"{previous} -> {priority}");
                    if (previous != priority)
                    {
                        await JournalAsync("setPriority", "Set " + name + " priority to " + Label(priority),
                            raw, previous.ToString(), ct).ConfigureAwait(false);
                    }
                    return new ProcessActionResult(true, $"{name} priority set to {Label(priority)}.");

                case ProcessAction.OpenLocation:
                    var path = _engine.Metadata.Get(raw).Path;
                    if (string.IsNullOrEmpty(path))
                    {
                        return new ProcessActionResult(false,
                            $"The file location of {name} is not accessible from this session. Restart CydeLix as administrator to inspect system processes.");
                    }
                    OpenLocation(path);
                    return new ProcessActionResult(true, $"Showing {System.IO.Path.GetFileName(path)} in File Explorer.");

                default:
                    throw RpcException.InvalidParams($"Unknown process action '{req.Action}'.");
            }
        }
        catch (RpcException)
        {
            throw;
        }
        catch (PidReusedException)
        {
            _services.Audit.Append("monitor.process." + ActionName(req.Action), target, AuditOutcome.Skipped,
                detail: "pid reused", actor: AuditActor.User);
            // the just-in-time twin of the resolve-time recheck above: same
            // message, since either way the caller's remedy is the same
            // (refresh and try again).
            return new ProcessActionResult(false, ReusedMessage(req.Pid, name, null));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == Win32Error.AccessDenied)
        {
            _services.Audit.Append("monitor.process." + ActionName(req.Action), target, AuditOutcome.Failure,
                detail: "Access denied", actor: AuditActor.User);
            throw RpcException.NeedsElevation("Controlling " + name);
        }
        catch (UnauthorizedAccessException)
        {
            _services.Audit.Append("monitor.process." + ActionName(req.Action), target, AuditOutcome.Failure,
                detail: "Access denied", actor: AuditActor.User);
            throw RpcException.NeedsElevation("Controlling " + name);
        }
        catch (ArgumentException)
        {
            throw ProcessEngine.NotFound(req.Pid);
        }
        catch (InvalidOperationException ex)
        {
            // the process exited between the resolve above and the handle open
            // inside OpenVerified, or the native call failed.
            Log.Debug($"Process action {req.Action} on {target} failed: {ex.Message}");
            _services.Audit.Append("monitor.process." + ActionName(req.Action), target, AuditOutcome.Failure,
                detail: ex.Message, actor: AuditActor.User);
            return new ProcessActionResult(false, $"{name} has already exited.");
        }
    }

    // --- pure rules --------------------------------------------------------

    /// <summary>
    /// Whether the process named by the user is still the one live under that
    /// pid. Matching name alone is not enough - many processes share a name -
    /// and a pid can change owner entirely. System pids carry no readable
    /// CreateTime, which only disables the time comparison for those, never
    /// the name comparison.
    /// </summary>
    internal static string? IdentityMismatch(RawProcess live, RawProcess? cached,
        string? expectedName, DateTime? expectedStartedUtc)
    {
        var anyClaim = false;

        if (!string.IsNullOrWhiteSpace(expectedName))
        {
            anyClaim = true;
            if (!SameName(expectedName, live.Name))
            {
                return ReusedMessage(live.Pid, expectedName, live.Name);
            }
        }

        if (expectedStartedUtc is { } claimed)
        {
            anyClaim = true;
            if (live.CreateTime > 0 && ToFileTime(claimed) is { } expected)
            {
                if (Math.Abs(live.CreateTime - expected) > StartTolerance.Ticks)
                {
                    return ReusedMessage(live.Pid, expectedName ?? live.Name, null);
                }
            }
        }

        if (anyClaim || cached is null)
        {
            return null;
        }

        // no claim from the caller: compare the cached raw with the one that
        // is live now (a name or a start time changes while the pid stays).
        if (!SameName(cached.Name, live.Name))
        {
            return ReusedMessage(live.Pid, cached.Name, live.Name);
        }
        if (cached.CreateTime > 0 && live.CreateTime > 0 && cached.CreateTime != live.CreateTime)
        {
            return ReusedMessage(live.Pid, cached.Name, null);
        }
        return null;
    }

    private static string ReusedMessage(int pid, string was, string? now)
    {
        var shown = string.IsNullOrEmpty(was) ? "The process you selected" : was;
        if (now is not null && !SameName(was, now))
        {
            var occupant = now.Length == 0 ? "another process" : now;
            return $"{shown} has exited; process id {pid} now belongs to {occupant}. Refresh the process list and try again.";
        }
        return $"{shown} has exited and process id {pid} was reused by a new instance. Refresh the process list and try again.";
    }

    private static bool SameName(string? a, string? b) =>
        string.Equals(ProcessKnowledge.Normalize(a), ProcessKnowledge.Normalize(b), StringComparison.OrdinalIgnoreCase);

    private static long? ToFileTime(DateTime utc)
    {
        try
        {
            return utc.ToFileTimeUtc();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Why the given action must not be taken on this process, or <c>null</c>
    /// when it may: this app itself, core Windows processes and Windows
    /// Explorer are refused.
    /// </summary>
    public static string? Refusal(RawProcess raw, ProcessAction action)
    {
        var name = ProcessKnowledge.Normalize(raw.Name);

        // reading where a process lives on disk has no effect on it, so it stays
        // available even for the most protected ones.
        if (action == ProcessAction.OpenLocation)
        {
            return null;
        }

        if (raw.Pid == Environment.ProcessId && action is ProcessAction.Kill or ProcessAction.Suspend)
        {
            return "CydeLix cannot end or suspend itself. Close it from the title bar instead.";
        }

        if (raw.Pid <= 4 || ProcessCategorizer.IsProtected(raw.Name))
        {
            return $"{(name.Length == 0 ? "This process" : name)} is a core Windows process. Ending, suspending or re-prioritising it would crash or freeze Windows, so CydeLix refuses.";
        }

        // Windows Explorer draws the desktop shell, so ending or suspending it
        // strands the session without a taskbar.
        if (ProcessCategorizer.IsShell(raw.Name) && action is ProcessAction.Kill or ProcessAction.Suspend)
        {
            return "Windows Explorer draws the desktop and taskbar. CydeLix does not end or suspend it; if it is misbehaving, sign out and back in instead.";
        }

        return null;
    }

    // --- native calls ------------------------------------------------------

    /// <summary>
    /// Opens a handle with the rights an operation needs and verifies it is
    /// really the process that was listed.
    /// </summary>
    private static ProcessHandle OpenVerified(RawProcess raw, uint access)
    {
        var handle = ProcessHandle.Open(raw.Pid, access | NativeMethods.QueryLimitedInformation);
        if (!handle.IsValid)
        {
            var hr = handle.LastError;
            handle.Dispose();

            // OpenProcess returns success for a terminated process on some
            // Windows builds, so it is checked separately below; here Windows
            // says the pid is simply gone.
            if (hr == Win32Error.InvalidParameter)
            {
                throw new ArgumentException($"Process {raw.Pid} is not running.");
            }
            throw new Win32Exception(hr);
        }

        try
        {
            if (!NativeMethods.GetProcessTimes(handle.Handle,
                    out var created, out var exited, out _, out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            if (exited != 0)
            {
                throw new InvalidOperationException($"Process {raw.Pid} has already exited.");
            }

            // a raw without a creation time leaves nothing to compare with.
            if (raw.CreateTime > 0 && created > 0 && created != raw.CreateTime)
            {
                throw new PidReusedException(raw.Pid);
            }

            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    private static async Task KillAsync(RawProcess raw, CancellationToken ct)
    {
        using var handle = OpenVerified(raw, NativeMethods.Terminate | NativeMethods.Synchronize);
        if (!NativeMethods.TerminateProcess(handle.Handle, 1))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // Waits on the handle rather than polling the process list: the list
        // is a cached snapshot and would keep reporting the process for a
        // while after it was really gone.
        var deadline = Stopwatch.GetTimestamp();
        while (!ct.IsCancellationRequested && Stopwatch.GetElapsedTime(deadline) < KillWait)
        {
            if (NativeMethods.WaitForSingleObject(handle.Handle, 0) != NativeMethods.WaitTimeout)
            {
                return;
            }
            await Task.Delay(25, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private static void NtCall(RawProcess raw, bool suspend)
    {
        using var handle = OpenVerified(raw, NativeMethods.SuspendResume);
        var status = suspend
            ? NativeMethods.NtSuspendProcess(handle.Handle)
            : NativeMethods.NtResumeProcess(handle.Handle);
        if (status != 0)
        {
            // STATUS_ACCESS_DENIED: reported as a decline, not as a crash.
            if (status == unchecked((int)0xC0000022))
            {
                throw new Win32Exception(Win32Error.AccessDenied);
            }
            throw new InvalidOperationException(
                $"The process could not be {(suspend ? "suspended" : "resumed")} (NTSTATUS 0x{status:X8}).");
        }
    }

    private static ProcessPriority SetPriority(RawProcess raw, ProcessPriority priority)
    {
        // PROCESS_SET_INFORMATION
        using var handle = OpenVerified(raw, 0x0200u);

        var previous = NativeMethods.GetPriorityClass(handle.Handle);
        if (previous == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        var previousPriority = ProcessMetadata.FromClass(previous);

        if (!NativeMethods.SetPriorityClass(handle.Handle, (uint)ProcessMetadata.ToClass(priority)))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return previousPriority;
    }

    private static void OpenLocation(string path)
    {
        // explicit arguments rather than UseShellExecute: the path is passed as
        // data, never interpreted by a shell.
        var psi = new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using (Process.Start(psi))
        {
        }
    }

    private static string ActionName(ProcessAction a) => a switch
    {
        ProcessAction.SetPriority => "setPriority",
        ProcessAction.OpenLocation => "openLocation",
        _ => a.ToString().ToLowerInvariant(),
    };

    private static string Label(ProcessPriority p) => p switch
    {
        ProcessPriority.Idle => "Idle",
        ProcessPriority.BelowNormal => "Below normal",
        ProcessPriority.AboveNormal => "Above normal",
        ProcessPriority.High => "High",
        ProcessPriority.Realtime => "Realtime",
        _ => "Normal",
    };
}
