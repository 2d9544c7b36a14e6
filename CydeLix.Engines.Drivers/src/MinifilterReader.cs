using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CydeLix.Core;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Lists the file system filters through the documented Filter Manager API.
///
/// Every number it returns comes from the running filter manager: the name,
/// the altitude, the frame and the instance count. Nothing is read from a
/// file on disk.
/// </summary>
internal static class MinifilterReader
{
    /// <summary>
    /// Information class passed to FilterFindFirst and FilterFindNext; ParseEntries reads exactly
    /// the layout this class produces.
    /// </summary>
    private const int FilterAggregateStandardInformation = 2;
    private const int FLTFL_ASI_IS_MINIFILTER = 0x00000001;

    private const int E_ACCESSDENIED = unchecked((int)0x80070005);
    private const int E_NO_MORE_ITEMS = unchecked((int)0x80070103);
    private const int E_INSUFFICIENT_BUFFER = unchecked((int)0x8007007A);

    /// <summary>
    /// Upper bound on the number of collected filters, so that a chain of entries that never ends
    /// with E_NO_MORE_ITEMS cannot loop forever.
    /// </summary>
    private const int MaxFilters = 512;

    private sealed record Enumeration(
        List<MinifilterInfo> Filters,
        bool Denied,
        string? Error);

    /// <summary>
    /// Lists the filters.
    ///
    /// When Windows refuses and the process runs elevated, SeLoadDriverPrivilege
    /// is enabled for a second attempt and put back the moment the list is read.
    /// </summary>
    public static MinifiltersResult Read()
    {
        try
        {
            // The first attempt runs without touching the token, so a denied call leaves nothing
            // changed.
            var result = Enumerate();

            if (result.Denied && Platform.IsElevated)
            {
                // The using scope ends with this method, so the privilege is switched off again
                // once the second Enumerate has returned.
                using var privilege = Privilege.Enable("SeLoadDriverPrivilege");
                result = Enumerate();
            }

            if (result.Denied)
            {
                return new MinifiltersResult
                {
                    Available = false,
                    Reason = "Windows lets only administrators list file system filters. " +
                             "Restart CydeLix as administrator to see them."
                };
            }

            if (result.Error is { } error)
            {
                return new MinifiltersResult { Available = false, Reason = error };
            }

            return new MinifiltersResult { Available = true, Filters = Sort(result.Filters) };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // The reader runs on Windows, where fltlib is part of the system; a
            // missing export still has to read as one plain sentence rather than
            // a stack trace.
            return new MinifiltersResult
            {
                Available = false,
                Reason = "The filter manager library is not available on this PC."
            };
        }
        catch (Exception ex)
        {
            Log.Debug("Minifilters could not be read: " + ex.Message);
            return new MinifiltersResult
            {
                Available = false,
                Reason = "Windows did not return the filter list."
            };
        }
    }

    private static Enumeration Enumerate()
    {
        var filters = new List<MinifilterInfo>();

        // The first call uses 4 KB. Only E_INSUFFICIENT_BUFFER on the first entry leads to the
        // single retry at 64 KB.
        uint capacity = 4096;
        var buffer = Marshal.AllocHGlobal((int)capacity);
        nint context = IntPtr.Zero;

        try
        {
            int hr = Native.FilterFindFirst(FilterAggregateStandardInformation, buffer, capacity,
                out uint returned, out context);

            if (hr == E_INSUFFICIENT_BUFFER)
            {
                // One entry carries the filter's name and altitude, so the
                // buffer is grown once when the first one does not fit.
                Marshal.FreeHGlobal(buffer);
                // The buffer grows only once. If one entry still does not fit at 64 KB, the call
                // returns a nonzero code that the checks below turn into an error sentence.
                capacity = 64 * 1024;
                buffer = Marshal.AllocHGlobal((int)capacity);
                hr = Native.FilterFindFirst(FilterAggregateStandardInformation, buffer, capacity,
                    out returned, out context);
            }

            // A denied call returns the empty list with Denied set, so Read can retry with the
            // privilege or show the administrator note.
            if (hr == E_ACCESSDENIED)
            {
                return new Enumeration(filters, Denied: true, Error: null);
            }

            // The filter manager found no filters at all. This is an empty list, not an error.
            if (hr == E_NO_MORE_ITEMS)
            {
                return new Enumeration(filters, Denied: false, Error: null);
            }

            if (hr != 0)
            {
                return new Enumeration(filters, Denied: false,
                    Error: $"Windows could not list the filters (error 0x{hr:X8}).");
            }

            // Each pass copies one buffer returned by the previous call and then asks for the next
            // one. The filter count can pass MaxFilters by the size of the last batch.
            while (filters.Count < MaxFilters)
            {
                // Clamped to capacity, so a returned count larger than the buffer never makes
                // Marshal.Copy read past the allocation.
                var bytes = new byte[(int)Math.Min(returned, capacity)];

                Marshal.Copy(buffer, bytes, 0, bytes.Length);

                // The buffer is parsed from a managed copy, so all bounds checks in ParseEntries
                // run against bytes.Length.
                var parsed = ParseEntries(bytes);
                if (parsed is null)
                {
                    return new Enumeration(filters, Denied: false,
                        Error: "Windows returned the filter list in a shape this version does not understand.");
                }
                filters.AddRange(parsed);

                hr = Native.FilterFindNext(context, FilterAggregateStandardInformation,
                    buffer, capacity, out returned);

                if (hr == E_NO_MORE_ITEMS)
                {
                    break;
                }

                if (hr != 0)
                {
                    return new Enumeration(filters, Denied: false,
                        Error: $"Windows stopped listing filters (error 0x{hr:X8}).");
                }
            }

            return new Enumeration(filters, Denied: false, Error: null);
        }
        finally
        {
            // The context stays zero when FilterFindFirst failed before it set one. Closing
            // happens only for a handle the API actually gave out.
            if (context != IntPtr.Zero && context != Native.InvalidHandle)
            {
                Native.FilterFindClose(context);
            }
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Walks the packed entries Filter Manager writes into the buffer.
    ///
    /// An entry is a FILTER_AGGREGATE_STANDARD_INFORMATION with the names packed
    /// after it, chained by its next entry offset. Returns null when the byte
    /// layout does not match the documented one, so a Windows change degrades
    /// to one sentence rather than to misread names.
    /// </summary>
    internal static List<MinifilterInfo>? ParseEntries(byte[] buffer)
    {
        var filters = new List<MinifilterInfo>();
        int offset = 0;

        // 28 bytes is the fixed header read below, up to the altitude offset at +26. A shorter
        // tail ends the walk without an error.
        while (offset >= 0 && offset + 28 <= buffer.Length)
        {
            uint nextOffset = BitConverter.ToUInt32(buffer, offset + 0);
            uint flags = BitConverter.ToUInt32(buffer, offset + 4);

            // Only minifilters belong in this list.
            if ((flags & FLTFL_ASI_IS_MINIFILTER) != 0)
            {
                // All offsets are relative to the start of the current entry. The name and the
                // altitude are UTF-16 byte ranges inside the entry.
                uint frameID = BitConverter.ToUInt32(buffer, offset + 12);
                uint instanceCount = BitConverter.ToUInt32(buffer, offset + 16);
                int nameLength = BitConverter.ToUInt16(buffer, offset + 20);
                int nameOffset = BitConverter.ToUInt16(buffer, offset + 22);
                int altitudeLengthBytes = BitConverter.ToUInt16(buffer, offset + 24);
                int altitudeOffset = BitConverter.ToUInt16(buffer, offset + 26);

                // An odd byte length cannot hold whole UTF-16 characters. A range past the end
                // would read outside the copy. Either case rejects the whole buffer rather than
                // one entry.
                if (nameLength % 2 != 0 || altitudeLengthBytes % 2 != 0 ||
                    offset + nameOffset + nameLength > buffer.Length ||
                    offset + altitudeOffset + altitudeLengthBytes > buffer.Length)
                {
                    return null;
                }

                string name = Encoding.Unicode.GetString(buffer, offset + nameOffset, nameLength);
                string altitude = Encoding.Unicode.GetString(buffer,offset + altitudeOffset, altitudeLengthBytes);

                // An altitude may hold only digits and dots, for example "385100" or "45000.5".
                // Anything else means the layout was misread.
                if (name.Length == 0 || altitude.Any(c => !char.IsAsciiDigit(c) && c != '.'))
                {
                    return null;
                }

                // Both counts are clamped into int, so a value above int.MaxValue shows as
                // int.MaxValue instead of wrapping negative.
                filters.Add(new MinifilterInfo(name, altitude,
                    (int)Math.Min(instanceCount, int.MaxValue),
                    (int)Math.Min(frameID, int.MaxValue)));
            }

            // A next offset of zero marks the last entry in this buffer.
            if (nextOffset == 0)
            {
                break;
            }
            // Offsets only grow here. An offset that overflows to a negative number stops the loop
            // through the offset >= 0 check.
            offset += (int)nextOffset;
        }

        return filters;
    }

    /// <summary>Highest altitude first, the top of the filter stack first.</summary>
    internal static List<MinifilterInfo> Sort(IEnumerable<MinifilterInfo> filters)
    {
        // Altitudes are compared as numbers, not as text. "385100" sorts above "45000" even though
        // "4" > "3". An altitude that does not parse sorts as 0, at the bottom.
        return filters
            .OrderByDescending(f => double.TryParse(f.Altitude, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : 0)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>
/// Enables a privilege the process token already holds for as long as the
/// object lives, and switches it off again on Dispose.
///
/// Enabling it never provides privilege the process did not already hold.
/// </summary>
internal sealed class Privilege : IDisposable
{
    private nint _token;
    private Native.TOKEN_PRIVILEGES_1 _previous;
    private bool _changed;

    private Privilege()
    {
    }

    public static Privilege Enable(string name)
    {
        var privilege = new Privilege();
        try
        {
            const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
            const uint TOKEN_QUERY = 0x0008;
            const uint SE_PRIVILEGE_ENABLED = 0x00000002;
            const uint SE_PRIVILEGE_DISABLED = 0x00000000;
            const int ERROR_SUCCESS = 0;

            if (!Native.OpenProcessToken(Native.GetCurrentProcess(),
                    TOKEN_QUERY | TOKEN_ADJUST_PRIVILEGES, out privilege._token))
            {
                return privilege;
            }

            if (!Native.LookupPrivilegeValueW(null, name, out long luid))
            {
                return privilege;
            }

            var request = new Native.TOKEN_PRIVILEGES_1
            {
                Count = 1,
                Luid = luid,
                Attributes = SE_PRIVILEGE_ENABLED
            };

            // What Dispose writes back: the same privilege, disabled. This is written only when
            // _changed shows this call was the one that enabled it.
            privilege._previous = new Native.TOKEN_PRIVILEGES_1
            {
                Count = 1,
                Luid = luid,
                Attributes = SE_PRIVILEGE_DISABLED
            };

            // A token that does not hold the privilege reports
            // ERROR_NOT_ALL_ASSIGNED and changed nothing. Only a change has
            // to be put back.
            privilege._changed = Native.AdjustTokenPrivileges(privilege._token, false, ref request, 0, IntPtr.Zero, IntPtr.Zero)
                && Marshal.GetLastWin32Error() == ERROR_SUCCESS;
        }
        catch (Exception ex)
        {
            // Without the privilege the second attempt is simply denied again.
            Log.Debug($"Privilege {name} could not be enabled: {ex.Message}");
        }
        return privilege;
    }

    public void Dispose()
    {
        // The token is zero when OpenProcessToken failed, so there is nothing to restore or close.
        if (_token == IntPtr.Zero)
        {
            return;
        }

        try
        {
            if (_changed)
            {
                Native.AdjustTokenPrivileges(_token, false, ref _previous, 0, IntPtr.Zero, IntPtr.Zero);
            }
        }
        catch
        {
            // The token is closed either way.
        }

        Native.CloseHandle(_token);
        // Clearing the handle makes a second Dispose a no-op instead of a second CloseHandle.
        _token = IntPtr.Zero;
    }
}
