using System.Buffers.Binary;
using System.Runtime.InteropServices;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Memory;

/// <summary>
/// Reading the kernel's pool tag table (SystemPoolTagInformation) into <see cref="Raw"/> rows.
/// </summary>
internal sealed partial class PoolEngine
{
    private const int SystemPoolTagInformation = 22;
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);

    /// <summary>
    /// SYSTEM_POOLTAG_INFORMATION on 64-bit Windows: a ULONG count, then 8-byte aligned
    /// SYSTEM_POOLTAG entries of 40 bytes (tag, paged allocs and frees, paged bytes, nonpaged
    /// allocs and frees, nonpaged bytes).
    /// </summary>
    internal const int FirstEntry = 8, EntrySize = 40;

    private static bool TryRead(out List<Raw> raw, out string failure)
    {
        raw = new List<Raw>();
        failure = "";
        // The entry offsets assume 64-bit pointers.
        if (IntPtr.Size != 8)
        {
            failure = "The pool tag table is read only by the 64-bit app.";
            return false;
        }
        var size = 256 * 1024;
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                int status, needed;
                try { status = Native.NtQuerySystemInformation(SystemPoolTagInformation, buf, size, out needed); }
                catch (Exception ex)
                {
                    Log.Debug("Pool tag query failed: " + ex.Message);
                    failure = "Windows did not provide the pool tag table on this PC.";
                    return false;
                }
                // The table grows while it is read, so the reported size gets some slack.
                if (status == StatusInfoLengthMismatch)
                {
                    size = Math.Min(Math.Max(size * 2, needed + 64 * 1024), 64 << 20);
                    continue;
                }
                if (status < 0)
                {
                    failure = $"Windows refused the pool tag query (status 0x{status:X8}).";
                    return false;
                }
                var bytes = new byte[Math.Min(size, Math.Max(needed, FirstEntry))];
                Marshal.Copy(buf, bytes, 0, bytes.Length);
                raw = ParseTags(bytes);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        failure = "The pool tag table kept growing faster than it could be read.";
        return false;
    }

    /// <summary>Pure parser of the table, so it can be checked against sample bytes.</summary>
    internal static List<Raw> ParseTags(ReadOnlySpan<byte> data)
    {
        var rows = new List<Raw>();
        if (data.Length < 4) return rows;
        var count = BinaryPrimitives.ReadUInt32LittleEndian(data);
        // Entries that would run past the buffer are not read.
        for (long i = 0, at = FirstEntry; i < count && at + EntrySize <= data.Length; i++, at += EntrySize)
        {
            var e = data.Slice((int)at, EntrySize);
            rows.Add(new Raw(
                BinaryPrimitives.ReadUInt32LittleEndian(e),
                (long)BinaryPrimitives.ReadUInt64LittleEndian(e[16..]),
                (long)BinaryPrimitives.ReadUInt64LittleEndian(e[32..]),
                BinaryPrimitives.ReadUInt32LittleEndian(e[4..]),
                BinaryPrimitives.ReadUInt32LittleEndian(e[8..]),
                BinaryPrimitives.ReadUInt32LittleEndian(e[24..]),
                BinaryPrimitives.ReadUInt32LittleEndian(e[28..])));
        }
        return rows;
    }
}
