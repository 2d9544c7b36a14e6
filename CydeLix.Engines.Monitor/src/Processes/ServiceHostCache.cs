/*
 * Maps process ids to the Win32 services running in them, as listed by the service control
 * manager. ForPid reloads the whole map under a lock when none has been loaded or the loaded one
 * is older than Ttl, then answers from that map. Load enumerates active services in pages, skips
 * entries with no process id and groups the rest by pid. Errors are logged, and the empty or
 * partly filled map is still cached until Ttl passes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CydeLix.Core.Logging;
using CydeLix.Engines.Monitor.Native;

namespace CydeLix.Engines.Monitor.Processes;

/// <summary>A running Windows service and the process that hosts it.</summary>
internal sealed record HostedService(string ServiceName, string DisplayName);

/// <summary>
/// Which services each process hosts, from the service control manager. The whole map is read at
/// most every 10 s, since a process list asks for every pid.
/// </summary>
internal sealed class ServiceHostCache
{
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(10);

    private readonly object _gate = new();
    private Dictionary<int, List<HostedService>> _byPid = new();
    /// <summary>
    /// Zero means no load has happened yet.
    /// </summary>
    private long _loadedTicks;

    public IReadOnlyList<HostedService> ForPid(int pid)
    {
        lock (_gate)
        {
            if (_loadedTicks == 0 || Stopwatch.GetElapsedTime(_loadedTicks) > Ttl)
            {
                _byPid = Load();
                _loadedTicks = Stopwatch.GetTimestamp();
            }
            // The cached list itself is returned behind a read-only interface.
            return _byPid.TryGetValue(pid, out var services) ? services : Array.Empty<HostedService>();
        }
    }

    private static Dictionary<int, List<HostedService>> Load()
    {
        var byPid = new Dictionary<int, List<HostedService>>();
        try
        {
            var scm = NativeMethods.OpenSCManagerW(null, null, NativeMethods.SC_MANAGER_ENUMERATE_SERVICE);
            if (scm == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            var size = 64 * 1024;
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                uint resume = 0;
                // Entries are fixed-size structs packed at the start of the buffer, and their name
                // pointers lead elsewhere into it. The strings are therefore copied before the
                // buffer is reused.
                var entrySize = Marshal.SizeOf<NativeMethods.ENUM_SERVICE_STATUS_PROCESS>();
                while (true)
                {
                    var ok = NativeMethods.EnumServicesStatusExW(scm, NativeMethods.SC_ENUM_PROCESS_INFO, NativeMethods.SERVICE_WIN32,
                        NativeMethods.SERVICE_ACTIVE, buffer, (uint)size, out var needed, out var count, ref resume, null);
                    // Read right after the call, before any other call can overwrite the last
                    // error.
                    var error = ok ? 0 : Marshal.GetLastWin32Error();
                    // ERROR_MORE_DATA still delivers a page of entries, which the loop below
                    // keeps.
                    if (!ok && error != NativeMethods.ERROR_MORE_DATA) throw new Win32Exception(error);

                    for (var i = 0; i < count; i++)
                    {
                        var e = Marshal.PtrToStructure<NativeMethods.ENUM_SERVICE_STATUS_PROCESS>(buffer + i * entrySize);
                        // Entries without a process id are skipped, so nothing is ever listed
                        // under pid 0.
                        if (e.dwProcessId == 0) continue;
                        var name = Marshal.PtrToStringUni(e.lpServiceName) ?? "";
                        // The service name stands in for a missing display name.
                        var display = Marshal.PtrToStringUni(e.lpDisplayName) ?? name;
                        if (!byPid.TryGetValue((int)e.dwProcessId, out var list)) byPid[(int)e.dwProcessId] = list = new();
                        list.Add(new HostedService(name, display));
                    }
                    if (ok) break;
                    // More entries remain; the resume handle continues after the ones read. A
                    // buffer too small for even one entry grows to the size asked for.
                    if (count == 0)
                    {
                        Marshal.FreeHGlobal(buffer);
                        // For example, a 65,536-byte buffer with 70,000 needed grows to 135,536
                        // bytes.
                        size = (int)needed + size;
                        buffer = Marshal.AllocHGlobal(size);
                    }
                }
            }
            finally
            {
                // Frees whichever buffer is current, including a grown one.
                Marshal.FreeHGlobal(buffer);
                NativeMethods.CloseServiceHandle(scm);
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Service list unavailable: " + ex.Message);
        }
        return byPid;
    }
}
