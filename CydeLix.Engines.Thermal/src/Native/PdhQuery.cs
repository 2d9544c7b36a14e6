using System.Runtime.InteropServices;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Thermal.Native;

/// <summary>
/// One PDH query shared by the zone and throttle sources: counters are added once, the engine
/// collects the whole query once per pass, and each source reads its values from that collection.
/// Counters use the English names (PdhAddEnglishCounterW), so they work in any display language;
/// wildcard counters give one value per instance. Values are never capped at 100, since zone
/// temperatures count in kelvin. A PDH failure is logged and reads as unavailable, never thrown.
/// </summary>
internal sealed class PdhQuery : IDisposable
{
    private const uint Format = NativeMethods.PDH_FMT_DOUBLE | NativeMethods.PDH_FMT_NOCAP100;

    private IntPtr _query;
    private readonly Dictionary<string, IntPtr> _counters = new(StringComparer.OrdinalIgnoreCase);

    public PdhQuery()
    {
        uint status;
        // A pdh.dll that cannot be loaded is a PDH failure too, and is not rethrown.
        try { status = NativeMethods.PdhOpenQueryW(null, IntPtr.Zero, out _query); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { status = uint.MaxValue; }
        if (status != NativeMethods.ERROR_SUCCESS)
        {
            // A zero query makes Add, Collect, Value and Array answer false, null or empty.
            _query = IntPtr.Zero;
            Log.Warn($"Thermal: PDH query could not be opened (0x{status:X8}); zone and throttle counters are unavailable.");
        }
    }

    /// <summary>Adds an English counter path (* = all instances). False if it cannot be added.</summary>
    public bool Add(string path)
    {
        if (_query == IntPtr.Zero) return false;
        if (_counters.ContainsKey(path)) return true;
        var status = NativeMethods.PdhAddEnglishCounterW(_query, path, IntPtr.Zero, out var counter);
        if (status != NativeMethods.ERROR_SUCCESS || counter == IntPtr.Zero)
        {
            Log.Debug($"Thermal: PDH counter unavailable: {path} (0x{status:X8})");
            return false;
        }

        _counters[path] = counter;
        return true;
    }

    /// <summary>Collects every added counter. False when PDH has no data yet.</summary>
    public bool Collect()
    {
        if (_query == IntPtr.Zero) return false;
        var status = NativeMethods.PdhCollectQueryData(_query);
        // PDH_NO_DATA (the first collection of a rate counter) is expected, not an error.
        if (status != NativeMethods.ERROR_SUCCESS && status != NativeMethods.PDH_NO_DATA)
        {
            Log.Debug($"Thermal: PdhCollectQueryData failed: 0x{status:X8}");
        }

        return status == NativeMethods.ERROR_SUCCESS;
    }

    /// <summary>A counter's value, or null when it is unknown, not yet collected or invalid.</summary>
    public double? Value(string path)
    {
        if (!_counters.TryGetValue(path, out var counter)) return null;
        var status = NativeMethods.PdhGetFormattedCounterValue(counter, Format, out _, out var val);
        if (status != NativeMethods.ERROR_SUCCESS) return null;
        if (val.CStatus != NativeMethods.PDH_CSTATUS_VALID_DATA && val.CStatus != NativeMethods.PDH_CSTATUS_NEW_DATA) return null;
        return double.IsFinite(val.DoubleValue) ? val.DoubleValue : null;
    }

    /// <summary>
    /// Fills <paramref name="into"/> with every instance of an array counter as (instance name,
    /// value). The list is cleared first, so a source can reuse one buffer every pass.
    /// </summary>
    public unsafe void Array(string path, List<(string, double)> into)
    {
        into.Clear();
        if (!_counters.TryGetValue(path, out var counter)) return;

        uint bufferSize = 0, itemCount = 0;
        // The first call only asks for the size; PDH_MORE_DATA is the expected reply.
        var status = NativeMethods.PdhGetFormattedCounterArrayW(counter, Format, ref bufferSize, ref itemCount, IntPtr.Zero);
        if (status != NativeMethods.PDH_MORE_DATA || bufferSize == 0) return;

        var buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            // The instance set can grow between the two calls; then this call fails and the list
            // stays empty for this pass.
            status = NativeMethods.PdhGetFormattedCounterArrayW(counter, Format, ref bufferSize, ref itemCount, buffer);
            if (status != NativeMethods.ERROR_SUCCESS) return;

            // The names point into the same buffer, so they are copied out before it is freed.
            var items = (NativeMethods.PDH_FMT_COUNTERVALUE_ITEM_W*)buffer;
            for (var i = 0; i < (int)itemCount; i++)
            {
                var item = items[i];
                if (item.FmtValue.CStatus != NativeMethods.PDH_CSTATUS_VALID_DATA &&
                    item.FmtValue.CStatus != NativeMethods.PDH_CSTATUS_NEW_DATA) continue;
                if (!double.IsFinite(item.FmtValue.DoubleValue)) continue;
                var name = item.szName != IntPtr.Zero ? Marshal.PtrToStringUni(item.szName) ?? "" : "";
                into.Add((name, item.FmtValue.DoubleValue));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void Dispose()
    {
        if (_query == IntPtr.Zero) return;
        try { NativeMethods.PdhCloseQuery(_query); } catch { /* shutdown only */ }
        _query = IntPtr.Zero;
        _counters.Clear();
    }
}
