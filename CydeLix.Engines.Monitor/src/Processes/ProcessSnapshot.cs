using System.Diagnostics;
using System.Runtime.InteropServices;
using CydeLix.Core.Logging;
using CydeLix.Engines.Monitor.Native;

namespace CydeLix.Engines.Monitor.Processes;

/// <summary>
/// One process as the system process table lists it. Times are in 100-ns units; CreateTime is a
/// FILETIME and 0 for the Idle and System entries.
/// </summary>
internal sealed class RawProcess
{
    public int Pid { get; init; }
    public int ParentPid { get; init; }
    public string Name { get; init; } = "";
    public long CreateTime { get; init; }
    /// <summary>Kernel plus user time over the process's life.</summary>
    public long CpuTime100ns { get; init; }
    /// <summary>Bytes read plus bytes written over the process's life.</summary>
    public long IoBytes { get; init; }
    public long PrivateWorkingSet { get; init; }
    public long WorkingSet { get; init; }
    public long PeakWorkingSet { get; init; }
    public int Threads { get; init; }
    public int Handles { get; init; }
    public uint SessionId { get; init; }
    /// <summary>Base priority of the priority class: 4, 6, 8, 10, 13 or 24.</summary>
    public int BasePriority { get; init; }
    /// <summary>Every thread is waiting with the Suspended reason.</summary>
    public bool IsSuspended { get; init; }
}

/// <summary>
/// Every running process at one instant, read in one call (NtQuerySystemInformation,
/// SystemProcessInformation). A failed read gives an empty snapshot.
/// </summary>
internal sealed class ProcessSnapshot
{
    // SYSTEM_PROCESS_INFORMATION, 64-bit layout: byte offsets of the fields read and the size of
    // the fixed part; the SYSTEM_THREAD_INFORMATION array follows it.
    internal const int OffNext = 0, OffThreads = 4, OffWsPrivate = 8, OffCreate = 32, OffUser = 40, OffKernel = 48,
        OffNameLen = 56, OffNamePtr = 64, OffBasePriority = 72, OffPid = 80, OffParent = 88, OffHandles = 96,
        OffSession = 100, OffPeakWs = 136, OffWs = 144, OffReadBytes = 232, OffWriteBytes = 240, ProcessSize = 256;
    // SYSTEM_THREAD_INFORMATION: state 5 is Waiting and wait reason 5 is Suspended.
    internal const int ThreadSize = 80, OffThreadState = 68, OffWaitReason = 72, Waiting = 5, Suspended = 5;

    private static readonly object Gate = new();
    /// <summary>Reused across reads and grown when the table no longer fits.</summary>
    private static IntPtr _buffer;
    private static int _size;

    /// <summary>Stopwatch ticks when the table was read.</summary>
    public long Timestamp { get; init; }
    /// <summary>Wall clock in 100-ns ticks, the unit the CPU times are in.</summary>
    public long Wall100ns { get; init; }
    public IReadOnlyList<RawProcess> Processes { get; init; } = Array.Empty<RawProcess>();
    public Dictionary<int, RawProcess> ByPid { get; } = new();

    public static unsafe ProcessSnapshot Capture()
    {
        List<RawProcess> processes = new();
        long timestamp = Stopwatch.GetTimestamp(), wall = DateTime.UtcNow.Ticks;
        try
        {
            lock (Gate)
            {
                // Processes start between calls, so a too-small buffer is grown with slack and
                // the read tried again, a few times at most.
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    if (_buffer == IntPtr.Zero) { _size = 1 << 20; _buffer = Marshal.AllocHGlobal(_size); }
                    var status = NativeMethods.NtQuerySystemInformation(NativeMethods.SystemProcessInformation, _buffer, _size, out var needed);
                    if (status == NativeMethods.STATUS_INFO_LENGTH_MISMATCH)
                    {
                        Marshal.FreeHGlobal(_buffer);
                        _size = Math.Max(_size * 2, needed + (64 << 10));
                        _buffer = Marshal.AllocHGlobal(_size);
                        continue;
                    }
                    timestamp = Stopwatch.GetTimestamp();
                    wall = DateTime.UtcNow.Ticks;
                    if (status < 0) Log.Debug($"Process table unavailable (NTSTATUS 0x{status:X8})");
                    else processes = Parse((byte*)_buffer, _size);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Process table unavailable: " + ex.Message);
        }

        var snapshot = new ProcessSnapshot { Timestamp = timestamp, Wall100ns = wall, Processes = processes };
        foreach (var p in processes) snapshot.ByPid[p.Pid] = p;
        return snapshot;
    }

    /// <summary>Walks the entry chain; an entry reaching past the buffer ends the walk.</summary>
    internal static unsafe List<RawProcess> Parse(byte* buffer, int length)
    {
        var list = new List<RawProcess>(256);
        long offset = 0;
        while (offset + ProcessSize <= length)
        {
            var p = buffer + offset;
            var threads = (int)*(uint*)(p + OffThreads);
            var nameBytes = *(ushort*)(p + OffNameLen);
            var namePtr = *(byte**)(p + OffNamePtr);
            var name = "";
            // The name is read only when it lies inside the buffer.
            if (nameBytes > 0 && namePtr >= buffer && namePtr + nameBytes <= buffer + length)
                name = new string((char*)namePtr, 0, nameBytes / 2);

            var suspended = false;
            if (threads > 0 && offset + ProcessSize + (long)threads * ThreadSize <= length)
            {
                suspended = true;
                for (var t = 0; t < threads && suspended; t++)
                {
                    var thread = p + ProcessSize + t * ThreadSize;
                    suspended = *(uint*)(thread + OffThreadState) == Waiting && *(uint*)(thread + OffWaitReason) == Suspended;
                }
            }

            list.Add(new RawProcess
            {
                Pid = (int)*(long*)(p + OffPid),
                ParentPid = (int)*(long*)(p + OffParent),
                Name = name,
                CreateTime = *(long*)(p + OffCreate),
                CpuTime100ns = *(long*)(p + OffUser) + *(long*)(p + OffKernel),
                IoBytes = *(long*)(p + OffReadBytes) + *(long*)(p + OffWriteBytes),
                PrivateWorkingSet = *(long*)(p + OffWsPrivate),
                WorkingSet = *(long*)(p + OffWs),
                PeakWorkingSet = *(long*)(p + OffPeakWs),
                Threads = threads,
                Handles = (int)*(uint*)(p + OffHandles),
                SessionId = *(uint*)(p + OffSession),
                BasePriority = *(int*)(p + OffBasePriority),
                IsSuspended = suspended,
            });

            var next = *(uint*)(p + OffNext);
            if (next == 0) break;
            offset += next;
        }
        return list;
    }
}
