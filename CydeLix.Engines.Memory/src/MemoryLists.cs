namespace CydeLix.Engines.Memory;

using System.Diagnostics;
using System.Runtime.InteropServices;

using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Ignore;
using CydeLix.Core.Logging;

using static CydeLix.Engines.Memory.Native;

/// <summary>
/// Runs an elevated admin command to empty the working sets, save modified pages, or clear
/// the standby list. Windows refills the caches on demand, so this recovers nothing lasting:
/// it is a troubleshooting action, kept separate from the safe memory cleaner.
/// </summary>
internal sealed class MemoryLists
{
    private readonly AppServices _services;
    private readonly StandbyProbe _probe;

    /// <summary>Creates the command set for one set of services.</summary>
    /// <param name="services">The shared services.</param>
    /// <param name="probe">The standby and modified page reader.</param>
    public MemoryLists(AppServices services, StandbyProbe probe)
    {
        _services = services;
        _probe = probe;
    }

    /// <summary>The SYSTEM_MEMORY_LIST_COMMAND value Windows expects for a command.</summary>
    /// <param name="command">What to clear.</param>
    /// <returns>The command code.</returns>
    public static int CommandCode(MemoryListCommand command) => command switch
    {
        MemoryListCommand.EmptyWorkingSets => 2,
        MemoryListCommand.FlushModified => 3,
        MemoryListCommand.PurgeStandby => 4,
        _ => 5,
    };

    /// <summary>
    /// Asks Windows to carry out one memory list command. The quota privilege is enabled
    /// where it can be; every command needs profile single process privilege.
    /// </summary>
    /// <param name="command">What to clear.</param>
    /// <returns>The NTSTATUS result; zero on success.</returns>
    public static int Issue(MemoryListCommand command)
    {
        // Failing to enable the quota privilege is ignored, because only the profile privilege
        // decides whether the command goes ahead.
        EnablePrivilege("SeIncreaseQuotaPrivilege");
        // Every memory list command is carried out under profile single process privilege,
        // the working set trim included.
        if (!EnablePrivilege("SeProfileSingleProcessPrivilege"))
        {
            // Minus one is not an NTSTATUS value here. OptimizeAsync maps it to its own message,
            // which says the privilege was refused.
            return -1;
        }

        // The call takes the code by reference as a four byte integer, so it has to be held in a
        // local first.
        var code = CommandCode(command);
        // SystemMemoryListInformation
        return NtSetSystemInformation(80, ref code, sizeof(int));
    }

    /// <summary>
    /// Asks Windows to merge physically identical memory pages. It is lossless: Windows keeps
    /// one copy and maps the rest to it, splitting a page again if a program writes to it.
    /// </summary>
    /// <param name="pagesCombined">The pages the merge pass combined.</param>
    /// <returns>The NTSTATUS result; zero on success.</returns>
    internal static int CombinePages(out long pagesCombined)
    {
        // This stays zero whenever the privilege is refused or the call fails, so callers can
        // always read it.
        pagesCombined = 0;
        if (!EnablePrivilege("SeProfileSingleProcessPrivilege"))
        {
            return -1;
        }

        var info = new MEMORY_COMBINE_INFORMATION_EX();
        // SystemCombinePhysicalMemoryInformation
        var result = NtSetSystemInformationCombine(
            130,
            ref info,
            Marshal.SizeOf<MEMORY_COMBINE_INFORMATION_EX>());
        // Only a non-negative NTSTATUS means the structure was filled in, so the count is read
        // only on success.
        if (result >= 0)
        {
            pagesCombined = (long)info.PagesCombined;
        }

        return result;
    }

    /// <summary>Flushes the system file cache by resetting its minimum and maximum size.</summary>
    /// <returns>Zero on success, or a Windows error code.</returns>
    internal static int FlushFileCache()
    {
        if (!EnablePrivilege("SeIncreaseQuotaPrivilege"))
        {
            return -1;
        }

        // Both sizes set to the maximum value reset the cache limits. That reset is what makes
        // Windows drop the cached file pages.
        var flushed = SetSystemFileCacheSize(UIntPtr.MaxValue, UIntPtr.MaxValue, 0);
        // The last Win32 error is read straight after the call, before any other call can
        // overwrite it.
        return flushed ? 0 : Marshal.GetLastWin32Error();
    }

    /// <summary>
    /// Trims the working sets of the processes this account can open. Asking for minus one
    /// for both the minimum and the maximum lets Windows choose the size, which is what its own
    /// working set trim does, so a program that needs memory again faults it back in.
    /// </summary>
    /// <param name="trimmed">The processes whose working set Windows trimmed.</param>
    /// <param name="isIgnoreProtected">
    /// Decides whether a row is a program the user's Ignore list protects. The caller hands in
    /// its Ignore list check; the default is that no user program is protected, which keeps this
    /// usable in isolation. The built in list is separate and always applies.
    /// </param>
    /// <returns>Zero when something was trimmed, or -2 when Windows would not trim any of it.</returns>
    internal static int TrimAccessibleProcesses(out int trimmed, Func<ProcRow, bool>? isIgnoreProtected = null)
    {
        trimmed = 0;
        // A null table is treated as empty. That yields -2, so nothing is reported as trimmed.
        foreach (var candidate in ProcessTable.Read(TimeSpan.Zero) ?? [])
        {
            // The built in protected list is always checked first, whatever the caller passes in.
            if (ProcessWatcher.IsProtected(candidate.ImageName, candidate.Pid))
            {
                continue;
            }

            // The user's Ignore list check, so a program the user asked to keep running is
            // never slowed by having its working set pulled down. The default protects nothing.
            if (isIgnoreProtected is not null && isIgnoreProtected(candidate))
            {
                continue;
            }

            // PROCESS_SET_QUOTA | PROCESS_QUERY_LIMITED_INFORMATION
            var process = OpenProcess(
                0x0100 | 0x1000,
                false,
                candidate.Pid);
            // Processes this account cannot open are skipped silently. They still count toward -2
            // if none of them succeed.
            if (process == IntPtr.Zero)
            {
                continue;
            }

            try
            {
                if (SetProcessWorkingSetSizeEx(process, new IntPtr(-1), new IntPtr(-1), 0))
                {
                    trimmed++;
                }
            }
            finally
            {
                // The handle is closed even when the trim call fails, so a long process list
                // cannot leak handles.
                CloseHandle(process);
            }
        }

        // Trimming even a single process counts as success. -2 is returned only when every attempt
        // was skipped or refused.
        return trimmed > 0 ? 0 : -2;
    }

    /// <summary>
    /// This returns true only when at least one program ignore entry exists and a running
    /// process matches the ignore list. With no such entries it skips reading the process table
    /// altogether.
    /// </summary>
    private bool AnyProtectedProgramRunning()
    {
        var ignore = _services.Ignore;
        if (!ignore.Entries.Any(e => e.Kind == IgnoreKind.Program))
        {
            return false;
        }

        foreach (var candidate in ProcessTable.Read(TimeSpan.Zero) ?? [])
        {
            if (ProcessImagePaths.IsIgnoreProtected(ignore, candidate))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Runs the chosen command off the UI thread and measures what it freed.</summary>
    /// <param name="command">What to clear.</param>
    /// <param name="ct">Cancels the wait before re measuring.</param>
    /// <returns>What the command did and what it freed.</returns>
    public Task<MemoryOptimizeResult> OptimizeAsync(MemoryListCommand command, CancellationToken ct)
    {
        return Task.Run(async () =>
        {
            // Trimming working sets is the one command that can run unelevated, process by
            // process. Every other command requires elevation.
            var trimWithoutElevation = command == MemoryListCommand.EmptyWorkingSets && !Platform.IsElevated;
            if (!trimWithoutElevation)
            {
                Platform.RequireElevation("Optimizing memory");
            }

            // Without elevation, or while a program on the Ignore list is running, the working
            // sets are trimmed process by process instead of all at once.
            var trimAccessibleFirst = command == MemoryListCommand.EmptyWorkingSets
                                      && (trimWithoutElevation || AnyProtectedProgramRunning());
            // Without elevation, or while a protected program is running, the per process trim is
            // used. The system-wide command would also trim protected programs.
            var stopwatch = Stopwatch.StartNew();
            var before = MemoryStatus();
            // If the memory status cannot be read, the baseline is zero. Freed is then also zero
            // when the status after the command is missing too.
            var available = before is not null ? (long)before.Value.ullAvailPhys : 0;
            var standbyBefore = _probe.Read().StandbyBytes;
            long? pagesCombined = null;
            var trimmed = 0;
            long pages = 0;
            var result = command switch
            {
                MemoryListCommand.CombinePages => CombinePages(out pages),
                MemoryListCommand.FlushFileCache => FlushFileCache(),
                MemoryListCommand.EmptyWorkingSets when trimAccessibleFirst
                    => TrimAccessibleProcesses(out trimmed, r => ProcessImagePaths.IsIgnoreProtected(_services.Ignore, r)),
                _ => Issue(command),
            };
            if (command == MemoryListCommand.CombinePages)
            {
                pagesCombined = pages;
            }

            // On failure, the available and standby figures are repeated as both before and after,
            // so nothing is reported as freed.
            if (result != 0)
            {
                var reason = result switch
                {
                    -1 => "Windows did not allow the memory privilege for this process.",
                    -2 => "Windows did not let CydeLix trim any process. Restart as administrator to reach more of them.",
                    _ when command == MemoryListCommand.FlushFileCache
                        => $"Windows refused the request (error {result}).",
                    _ => $"Windows refused the request (status 0x{result:X8}).",
                };
                _services.Audit.Append(
                    "memory.optimize",
                    command.ToString(),
                    AuditOutcome.Failure,
                    detail: reason);
                return new MemoryOptimizeResult(
                    command,
                    false,
                    reason,
                    available,
                    available,
                    standbyBefore,
                    standbyBefore,
                    stopwatch.ElapsedMilliseconds);
            }

            // The short wait lets Windows settle before re-measuring. Cancelling it throws, and
            // the success audit entry is not written.
            await Task.Delay(300, ct).ConfigureAwait(false);
            var after = MemoryStatus();
            // This can be negative if other programs allocated memory during the command. Only
            // positive values are recorded as bytes changed.
            var freed = after is not null ? (long)after.Value.ullAvailPhys - available : 0;
            var standbyAfter = _probe.Read().StandbyBytes;
            var message = Describe(command, freed, pagesCombined, trimmed);
            var machineMessage = $"Available {HealthEvaluator.Fmt(available)} to {HealthEvaluator.Fmt(available + freed)}.";
            if (pagesCombined is { } pc) machineMessage += $" {pc:N0} pages combined.";
            _services.Audit.Append(
                "memory.optimize",
                command.ToString(),
                AuditOutcome.Success,
                bytes: freed > 0 ? freed : null,
                detail: machineMessage);
            return new MemoryOptimizeResult(
                command,
                true,
                message,
                available,
                after is not null ? (long)after.Value.ullAvailPhys : available,
                standbyBefore,
                standbyAfter,
                stopwatch.ElapsedMilliseconds,
                pagesCombined);
        }, ct);
    }

    /// <summary>
    /// Gains of 1 MiB (1048576 bytes) or less are reported as barely changed, so noise is not shown
    /// as a gain.
    /// </summary>
    internal static string Describe(MemoryListCommand command, long gained, long? pages = null, int trimmed = 0)
    {
        var memory = gained > 1048576
            ? $"available memory rose by {HealthEvaluator.Fmt(gained)}"
            : "available memory barely changed";
        // The byte figure assumes 4096-byte pages. For example, 25,000 pages gives 102,400,000
        // bytes before sharing.
        return command switch
        {
            MemoryListCommand.CombinePages when pages is > 0 and var count =>
                $"Combined {count:N0} identical memory pages ({HealthEvaluator.Fmt(count * 4096)} before sharing); {memory}. "
                + "Windows keeps one copy and maps the rest to it, and splits a page again if a program writes to it. "
                + "This cannot be undone, and it costs a little CPU.",
            MemoryListCommand.CombinePages =>
                $"No identical pages were found to combine; {memory}. This cannot be undone.",
            MemoryListCommand.FlushFileCache =>
                $"Flushed the system file cache; {memory}. Windows refills the cache as you open files, so the next reads may come from disk. This cannot be undone.",
            _ =>
                $"{command switch { MemoryListCommand.EmptyWorkingSets when trimmed > 0 => $"Trimmed the working sets of {trimmed:N0} processes you can reach", MemoryListCommand.EmptyWorkingSets => "Trimmed every working set", MemoryListCommand.FlushModified => "Wrote modified memory to disk", MemoryListCommand.PurgeStandby => "Cleared standby memory", _ => "Cleared low priority standby memory" }}; {memory}. "
                + "Windows refills these caches as you work, so this is not needed in normal use and cannot be undone.",
        };
    }
}
