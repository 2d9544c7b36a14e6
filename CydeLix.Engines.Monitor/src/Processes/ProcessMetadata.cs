/*
 * Caches details of a process that stay fixed while it runs: image path, version-resource
 * description and company, account name and elevation. Entries are keyed by pid plus creation
 * time. Get reads a missing entry through Read, which opens the process for limited queries, then
 * fetches the image path, the file's version resource and the token. Prune, called with the
 * current process list, drops entries for processes that are gone. The static helpers map base
 * priorities and Win32 priority class values onto ProcessPriority and back.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CydeLix.Core.Logging;
using CydeLix.Engines.Monitor.Native;

namespace CydeLix.Engines.Monitor.Processes;

/// <summary>
/// Image path, version-resource description and company, account and elevation of a process.
/// These do not change while a process runs, so each is read once per (pid, creation time) and
/// kept until the process leaves the list.
/// </summary>
internal sealed class ProcessMetadata
{
    private const uint IdlePriorityClass = 0x40;
    private const uint BelowNormalPriorityClass = 0x4000;
    private const uint NormalPriorityClass = 0x20;
    private const uint AboveNormalPriorityClass = 0x8000;
    private const uint HighPriorityClass = 0x80;
    private const uint RealtimePriorityClass = 0x100;

    /// <summary>
    /// Shared result for processes that cannot be read. The access-denied case uses `with` to make
    /// a copy, so this instance is never changed.
    /// </summary>
    private static readonly ProcessStaticInfo Unknown = new(null, null, null, null, null, false);

    /// <summary>
    /// The creation time is part of the key, so a pid reused by a later process misses the cache
    /// instead of getting the earlier process's path and account.
    /// </summary>
    private readonly ConcurrentDictionary<(int Pid, long CreateTime), ProcessStaticInfo> _cache = new();

    /// <summary>
    /// Under a race GetOrAdd can run Read more than once for one key, but only one result is stored
    /// and both callers get it. Unknown results are cached too, so they are not retried until Prune
    /// removes them.
    /// </summary>
    public ProcessStaticInfo Get(RawProcess p) => _cache.GetOrAdd((p.Pid, p.CreateTime), _ => Read(p.Pid));

    /// <summary>Forgets processes that are no longer running.</summary>
    public void Prune(IReadOnlyList<RawProcess> live)
    {
        // Built once so each cached key is checked in constant time.
        var alive = new HashSet<(int, long)>(live.Select(p => (p.Pid, p.CreateTime)));
        // ConcurrentDictionary.Keys returns a copy, so removing entries inside this loop does not
        // disturb it.
        foreach (var key in _cache.Keys)
            if (!alive.Contains(key)) _cache.TryRemove(key, out _);
    }

    /// <summary>The priority class from the base priority in the process table.</summary>
    public static ProcessPriority Priority(RawProcess p) => p.BasePriority switch
    {
        >= 24 => ProcessPriority.Realtime,
        >= 13 => ProcessPriority.High,
        >= 10 => ProcessPriority.AboveNormal,
        >= 8 => ProcessPriority.Normal,
        >= 6 => ProcessPriority.BelowNormal,
        > 0 => ProcessPriority.Idle,
        // The Idle process reports 0.
        _ => ProcessPriority.Normal,
    };

    /// <summary>
    /// Any value not listed, NormalPriorityClass included, maps to Normal.
    /// </summary>
    public static ProcessPriority FromClass(uint priorityClass) => priorityClass switch
    {
        IdlePriorityClass => ProcessPriority.Idle,
        BelowNormalPriorityClass => ProcessPriority.BelowNormal,
        AboveNormalPriorityClass => ProcessPriority.AboveNormal,
        HighPriorityClass => ProcessPriority.High,
        RealtimePriorityClass => ProcessPriority.Realtime,
        _ => ProcessPriority.Normal,
    };

    /// <summary>
    /// Inverse of FromClass; Normal and any undefined enum value give NormalPriorityClass, so
    /// FromClass(ToClass(High)) is High again.
    /// </summary>
    public static uint ToClass(ProcessPriority priority) => priority switch
    {
        ProcessPriority.Idle => IdlePriorityClass,
        ProcessPriority.BelowNormal => BelowNormalPriorityClass,
        ProcessPriority.AboveNormal => AboveNormalPriorityClass,
        ProcessPriority.High => HighPriorityClass,
        ProcessPriority.Realtime => RealtimePriorityClass,
        _ => NormalPriorityClass,
    };

    private static ProcessStaticInfo Read(int pid)
    {
        // The Idle and System entries have no image file or token to read.
        if (pid <= 4) return Unknown;
        try
        {
            using var handle = ProcessHandle.Open(pid, NativeMethods.QueryLimitedInformation);
            // A failed open keeps whether the cause was access denied, so callers can tell a
            // refused process from one that failed in another way or has exited.
            if (!handle.IsValid) return Unknown with { AccessDenied = handle.LastError == Win32Error.AccessDenied };

            var path = ImagePath(handle.Handle);
            string? description = null, company = null;
            if (path is not null)
            {
                try
                {
                    // A failure here only leaves description and company null; path, user and
                    // elevation are still returned.
                    var version = FileVersionInfo.GetVersionInfo(path);
                    // Blank or whitespace-only values become null; other values are trimmed.
                    description = string.IsNullOrWhiteSpace(version.FileDescription) ? null : version.FileDescription.Trim();
                    company = string.IsNullOrWhiteSpace(version.CompanyName) ? null : version.CompanyName.Trim();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            // Runs even when the path lookup failed, since the token is read through the same
            // handle.
            var (user, elevated) = Token(handle.Handle);
            return new ProcessStaticInfo(path, description, company, user, elevated, false);
        }
        catch (Exception ex)
        {
            // Any other exception is logged at debug level and gives Unknown, which Get then
            // caches.
            Log.Debug($"Details of pid {pid} unavailable: {ex.Message}");
            return Unknown;
        }
    }

    private static string? ImagePath(IntPtr process)
    {
        var buffer = new char[1024];
        // Passed in as the buffer capacity; on success the call sets it to the characters written
        // without the terminator, which trims the string. A longer path makes the call fail,
        // giving null.
        var size = (uint)buffer.Length;
        return NativeMethods.QueryFullProcessImageNameW(process, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
    }

    private static (string? User, bool? Elevated) Token(IntPtr process)
    {
        // The finally block below closes this token handle on every path once it is open.
        if (!NativeMethods.OpenProcessToken(process, NativeMethods.TOKEN_QUERY, out var token)) return (null, null);
        var info = Marshal.AllocHGlobal(256);
        try
        {
            string? user = null;
            bool? elevated = null;
            // TOKEN_USER begins with SID_AND_ATTRIBUTES, whose first field points at the SID.
            if (NativeMethods.GetTokenInformation(token, NativeMethods.TokenUser, info, 256, out _))
                user = AccountName(Marshal.ReadIntPtr(info));
            // TOKEN_ELEVATION holds a single DWORD, and any nonzero value means elevated. The two
            // queries are independent, so one can succeed when the other fails.
            if (NativeMethods.GetTokenInformation(token, NativeMethods.TokenElevation, info, sizeof(int), out _))
                elevated = Marshal.ReadInt32(info) != 0;
            return (user, elevated);
        }
        finally
        {
            Marshal.FreeHGlobal(info);
            NativeMethods.CloseHandle(token);
        }
    }

    /// <summary>The bare account name ("SYSTEM", "DWM-1", "alice"), as the categorizer matches it.</summary>
    private static string? AccountName(IntPtr sid)
    {
        // The domain is filled in but dropped, and only the bare name is returned; both lengths
        // are in/out and hold the copied character counts on success.
        var name = new char[256];
        var domain = new char[256];
        int nameLength = name.Length, domainLength = domain.Length;
        return NativeMethods.LookupAccountSidW(null, sid, name, ref nameLength, domain, ref domainLength, out _)
            ? new string(name, 0, nameLength)
            : null;
    }
}
