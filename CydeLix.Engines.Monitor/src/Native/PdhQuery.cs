using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Monitor.Native
{
    /// <summary>
    /// Thin wrapper over a single PDH query: counters are added once, then the whole query is
    /// collected — PDH computes per-interval rates relative to the previous collection, so
    /// the poll loop collects at a fixed cadence and reads all values from that one collection.
    /// Counters use the English built-in names (PdhAddEnglishCounterW), so they work regardless
    /// of the OS display language. Array counters (wildcard instances) return one value per instance.
    /// PDH failure is logged and treated as unavailable, never rethrown.
    /// </summary>
    internal sealed class PdhQuery : IDisposable
    {
        private IntPtr _query;
        private bool _disposed;
        private readonly Dictionary<string, IntPtr> _counters = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths that failed to add are kept here so each poll answers false at once instead of
        /// calling PDH again.
        /// </summary>
        private readonly HashSet<string> _failed = new(StringComparer.OrdinalIgnoreCase);

        public bool IsOpen => _query != IntPtr.Zero;

        /// <summary>Successful collections since open — counter rates need >= 2 before they are meaningful.</summary>
        public int CollectCount { get; private set; }

        public PdhQuery()
        {
            uint status;
            // A pdh.dll that cannot be loaded is a PDH failure too, and is not rethrown.
            try { status = NativeMethods.PdhOpenQueryW(null, IntPtr.Zero, out _query); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { status = uint.MaxValue; }
            if (status != NativeMethods.ERROR_SUCCESS)
            {
                // A zero query marks the object as unavailable, so Add, Collect, Value and Array
                // all return false, null or empty without touching PDH.
                _query = IntPtr.Zero;
                Log.Warn($"PDH query could not be opened (0x{status:X8}); performance-counter based metrics are unavailable.");
            }
        }

        /// <summary>Add an English counter path (*= all instances). False if it cannot be added;
        /// unavailable paths are remembered so they are not retried every poll.</summary>
        public bool Add(string path)
        {
            if (!IsOpen || _disposed) return false;
            // Adding the same path twice reuses the existing counter handle, and the lookup
            // ignores case.
            if (_counters.ContainsKey(path)) return true;
            if (_failed.Contains(path)) return false;

            var status = NativeMethods.PdhAddEnglishCounterW(_query, path, IntPtr.Zero, out var counter);
            if (status != NativeMethods.ERROR_SUCCESS || counter == IntPtr.Zero)
            {
                _failed.Add(path);
                Log.Debug($"PDH counter unavailable: {path} (0x{status:X8})");
                return false;
            }
            _counters[path] = counter;
            return true;
        }

        public bool Has(string path) => _counters.ContainsKey(path);

        /// <summary>Collect all added counters. False when the first collection has not produced data yet.</summary>
        public bool Collect()
        {
            if (!IsOpen || _disposed) return false;
            var status = NativeMethods.PdhCollectQueryData(_query);
            if (status != NativeMethods.ERROR_SUCCESS)
            {
                // PDH_NO_DATA (first collection of rate counters) is expected, not an error.
                if (status != NativeMethods.PDH_NO_DATA) Log.Debug($"PdhCollectQueryData failed: 0x{status:X8}");
                // Only successful collections count toward CollectCount, so a PDH_NO_DATA result
                // does not move rates closer to being meaningful.
                return false;
            }
            CollectCount++;
            return true;
        }

        /// <summary>Double value of a counter, null when unknown / not yet collected / invalid.</summary>
        public double? Value(string path, bool noCap100 = false)
        {
            if (!_counters.TryGetValue(path, out var counter)) return null;
            // Without NOCAP100, PDH caps percentage counters at 100; callers pass noCap100 for
            // values that may legitimately go above it.
            var flags = NativeMethods.PDH_FMT_DOUBLE | (noCap100 ? NativeMethods.PDH_FMT_NOCAP100 : 0);
            var status = NativeMethods.PdhGetFormattedCounterValue(counter, flags, out _, out var val);
            if (status != NativeMethods.ERROR_SUCCESS) return null;
            // Any status other than valid or new data, such as a counter that has not been
            // collected twice yet, is reported as null rather than 0.
            if (val.CStatus != NativeMethods.PDH_CSTATUS_VALID_DATA && val.CStatus != NativeMethods.PDH_CSTATUS_NEW_DATA) return null;
            return double.IsFinite(val.DoubleValue) ? val.DoubleValue : null;
        }

        /// <summary>All instances of an array counter as (instance name, value); empty when unknown.</summary>
        public unsafe List<(string Name, double Value)> Array(string path, bool noCap100 = false)
        {
            var result = new List<(string Name, double Value)>();
            if (!_counters.TryGetValue(path, out var counter)) return result;

            var flags = NativeMethods.PDH_FMT_DOUBLE | (noCap100 ? NativeMethods.PDH_FMT_NOCAP100 : 0);
            uint bufferSize = 0, itemCount = 0;
            // The first call passes no buffer and only asks for the required byte size;
            // PDH_MORE_DATA is the expected reply, and anything else means there is nothing to
            // read.
            var status = NativeMethods.PdhGetFormattedCounterArrayW(counter, flags, ref bufferSize, ref itemCount, IntPtr.Zero);
            if (status != NativeMethods.PDH_MORE_DATA || bufferSize == 0) return result;

            var buffer = Marshal.AllocHGlobal((int)bufferSize);
            try
            {
                // The instance set can change between the two calls; if the buffer has become too
                // small this call fails and an empty list is returned.
                status = NativeMethods.PdhGetFormattedCounterArrayW(counter, flags, ref bufferSize, ref itemCount, buffer);
                if (status != NativeMethods.ERROR_SUCCESS) return result;

                // The buffer holds the item structs first, and each szName points at string data
                // further into the same buffer, so names must be copied out before it is freed.
                var items = (NativeMethods.PDH_FMT_COUNTERVALUE_ITEM_W*)buffer;
                for (var i = 0; i < (int)itemCount; i++)
                {
                    var item = items[i];
                    if (item.FmtValue.CStatus != NativeMethods.PDH_CSTATUS_VALID_DATA &&
                        item.FmtValue.CStatus != NativeMethods.PDH_CSTATUS_NEW_DATA) continue;
                    if (!double.IsFinite(item.FmtValue.DoubleValue)) continue;
                    // A missing instance name becomes an empty string rather than null.
                    var name = item.szName != IntPtr.Zero ? Marshal.PtrToStringUni(item.szName) ?? "" : "";
                    result.Add((name, item.FmtValue.DoubleValue));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return result;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_query != IntPtr.Zero)
            {
                try { NativeMethods.PdhCloseQuery(_query); } catch { /* shutdown only */ }
                _query = IntPtr.Zero;
            }
            // The failed-path set is left as it is; after dispose, Add returns false before either
            // set is checked.
            _counters.Clear();
        }
    }
}
