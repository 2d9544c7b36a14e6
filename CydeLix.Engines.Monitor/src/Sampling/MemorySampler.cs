/*
 * Reads physical RAM through GlobalMemoryStatusEx, then commit, cache and the system-wide process,
 * thread and handle counts through GetPerformanceInfo, and packs them into a Reading. Each native
 * call sits in its own try, so a failure only logs and leaves that call's values at zero. The
 * page-fault rate comes from the caller and is rounded to a whole number.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CydeLix.Core.Logging;
using CydeLix.Engines.Monitor.Native;

namespace CydeLix.Engines.Monitor.Sampling;

/// <summary>
/// Samples system memory and the global process/thread/handle totals.
/// </summary>
internal sealed class MemorySampler
{
    public sealed record Reading(MemoryStats Memory, int Processes, int Threads, int Handles);

    public Reading Sample(double? pageFaultsPerSec)
    {
        long total = 0, available = 0;
        try
        {
            // GlobalMemoryStatusEx expects dwLength to hold the struct size before the call.
            var s = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
            if (NativeMethods.GlobalMemoryStatusEx(ref s))
            {
                total = (long)s.ullTotalPhys;
                available = (long)s.ullAvailPhys;
            }
        }
        catch (Exception ex) { Log.Debug($"GlobalMemoryStatusEx failed: {ex.Message}"); }

        // Commit & cache, plus the global process/thread/handle counts.
        long commit = 0, commitLimit = 0, cached = 0;
        int processes = 0, threads = 0, handles = 0;
        try
        {
            if (NativeMethods.GetPerformanceInfo(out var pi, (uint)Marshal.SizeOf<NativeMethods.PERFORMANCE_INFORMATION>()))
            {
                // GetPerformanceInfo reports sizes in pages, so each is multiplied by the page
                // size; for example, 1,000,000 pages at 4096 bytes gives 4,096,000,000 bytes.
                var pageSize = (long)pi.PageSize.ToUInt64();
                commit = (long)pi.CommitTotal.ToUInt64() * pageSize;
                commitLimit = (long)pi.CommitLimit.ToUInt64() * pageSize;
                cached = (long)pi.SystemCache.ToUInt64() * pageSize;
                processes = (int)pi.ProcessCount;
                threads = (int)pi.ThreadCount;
                handles = (int)pi.HandleCount;

                // GlobalMemoryStatusEx can fail or report nothing; fall back to the physical
                // totals from GetPerformanceInfo so RAM is never reported as 0 / 0% free.
                if (total == 0)
                {
                    // Runs only when the first call left total at zero.
                    total = (long)pi.PhysicalTotal.ToUInt64() * pageSize;
                    available = (long)pi.PhysicalAvailable.ToUInt64() * pageSize;
                }
            }
        }
        catch (Exception ex) { Log.Debug($"GetPerformanceInfo failed: {ex.Message}"); }

        // UsedBytes is clamped at zero, so available exceeding total never yields a negative
        // value.
        var mem = new MemoryStats
        {
            TotalBytes = total,
            AvailableBytes = available,
            UsedBytes = Math.Max(0, total - available),
            CommitBytes = commit,
            CommitLimitBytes = commitLimit,
            CachedBytes = cached,
            PageFaultsPerSec = pageFaultsPerSec is { } pf ? Math.Round(pf, 0) : null,
        };
        return new Reading(mem, processes, threads, handles);
    }
}
