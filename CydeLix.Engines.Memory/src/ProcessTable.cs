/*
 * Takes a snapshot of the system process list. It calls NtQuerySystemInformation into one shared
 * unmanaged buffer, grows the buffer and retries while the call reports it too small, then walks
 * the chain of entries into ProcRow values. The parsed list is cached for callers whose maxAge it
 * satisfies, and one lock covers the buffer, the cache and the native call.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Memory;

// Native process table (64-bit layout), read through NtQuerySystemInformation.
internal static class ProcessTable {
    /// <summary>
    /// These are byte offsets of each field within one entry. MinEntry is 208 because the last
    /// field read starts at 200 and is 8 bytes wide.
    /// </summary>
    internal const int OffNext = 0, OffThreads = 4, OffWsPrivate = 8, OffCreate = 32,
        OffNameLen = 56, OffNamePtr = 64, OffPid = 80, OffHandles = 96,
        OffPeakWs = 136, OffWs = 144, OffPrivate = 200, MinEntry = 208;

    private static readonly object Gate = new();
    private static nint _buf; private static int _size;
    private static DateTime _lastAt = DateTime.MinValue;
    private static List<ProcRow>? _last;

    public static unsafe List<ProcRow>? Read(TimeSpan maxAge) {
        if (IntPtr.Size != 8) return null;
        lock (Gate) {
            // A cached list younger than maxAge is returned as is, the same instance earlier
            // callers received.
            if (_last is not null && DateTime.UtcNow - _lastAt <= maxAge) return _last;
            for (var spin = 0; spin < 6; spin++) {
                if (_buf == IntPtr.Zero) { _size = 1 << 20; _buf = Marshal.AllocHGlobal(_size); }
                int status; int needed;
                try { status = Native.NtQuerySystemInformation(5, _buf, _size, out needed); } catch (Exception) { return null; }
                // The buffer grows to the larger of double its size and the reported need plus 64
                // KiB, then the call is retried. For example, from 1 MiB with 1.5 MiB needed, the
                // next buffer is 2 MiB.
                if (status == unchecked((int)0xC0000004)) { Grow(Math.Max(_size * 2, needed + (64 << 10))); continue; }
                return status >= 0 ? Store(Parse((byte*)_buf, _size)) : null;
            }
            return null;   // the system is growing the table faster than we can follow it
        }
    }

    private static List<ProcRow> Store(List<ProcRow> rows) { _last = rows; _lastAt = DateTime.UtcNow; return rows; }

    private static void Grow(int size) {
        // The size is capped at 64 MiB, and the new block is allocated before the old one is
        // freed.
        var n = Math.Min(size, 64 << 20);
        var old = _buf; _buf = Marshal.AllocHGlobal(n); if (old != IntPtr.Zero) Marshal.FreeHGlobal(old); _size = n;
    }

    // Pure parser, kept separate from the P/Invoke so it can be tested against a golden buffer.
    internal static unsafe List<ProcRow> Parse(byte* buf, int length) {
        var rows = new List<ProcRow>(256);
        long offset = 0;
        while (offset + MinEntry <= length) {
            var p = (byte*)((nint)buf + offset);
            var next = *(uint*)(p + OffNext);
            var nameBytes = *(ushort*)(p + OffNameLen);                          // Length is BYTES, as documented.
            var namePtr = *(byte**)(p + OffNamePtr);
            var name = "";
            // The name is kept only when its characters lie inside the buffer, otherwise it stays
            // empty; 24 bytes give 12 UTF-16 characters.
            if (nameBytes > 0 && (nuint)namePtr >= (nuint)buf && (nuint)(namePtr + nameBytes) <= (nuint)(buf + length))
                name = new string((char*)namePtr, 0, nameBytes / 2);
            rows.Add(new ProcRow(
                (int)*(long*)(p + OffPid),
                name,
                *(long*)(p + OffCreate),
                *(long*)(p + OffPrivate),
                *(long*)(p + OffWs),
                *(long*)(p + OffWsPrivate),
                *(long*)(p + OffPeakWs),
                (int)*(uint*)(p + OffHandles),
                (int)*(uint*)(p + OffThreads)));
            // next is the byte distance from this entry to the following one, and zero marks the
            // last entry.
            if (next == 0) break;
            offset += next;
        }
        return rows;
    }
}
