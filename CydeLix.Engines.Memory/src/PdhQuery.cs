namespace CydeLix.Engines.Memory;

/// <summary>
/// A collection of English-named counters read through PDH, sampled on a fixed
/// cadence rather than recreated per update.
///
/// One query holds every counter it tracks, a <c>Collect</c> runs before reads, and the
/// counters are kept in a dictionary keyed by the English path. Values are read formatted
/// as doubles.
///
/// A rate counter needs a second <c>Collect</c> before <c>PdhGetFormattedCounterValue</c>
/// returns a figure, so a query answers nothing for its first tick.
/// </summary>
internal sealed class PdhQuery : IDisposable
{
    /// <summary>
    /// PDH_FMT_NOCAP100 lets percentage counters go above 100, as a multi-core total can, instead
    /// of being clamped.
    /// </summary>
    private const uint PDH_FMT_DOUBLE = 0x00000200;
    private const uint PDH_FMT_NOCAP100 = 0x00008000;

    private IntPtr _query;
    /// <summary>
    /// Paths are matched case-insensitively, so Value finds a counter however the caller cased its
    /// path.
    /// </summary>
    private readonly Dictionary<string, IntPtr> _counters = new(StringComparer.OrdinalIgnoreCase);

    public PdhQuery()
    {
        try
        {
            // A non-zero status leaves _query at zero. Every later call then fails quietly rather
            // than throwing.
            if (Native.PdhOpenQueryW(null, IntPtr.Zero, out IntPtr query) == 0)
                _query = query;
        }
        catch
        {
            // If the native call throws, for example because the PDH library cannot load, the
            // query is left unopened the same way.
            _query = IntPtr.Zero;
        }
    }

    /// <summary>The number of <see cref="Collect"/> calls that have run against this query.</summary>
    public int CollectCount { get; private set; }

    /// <summary>Registers an English counter path and returns whether it was accepted.</summary>
    public bool Add(string englishPath)
    {
        if (_query == IntPtr.Zero)
            return false;
        try
        {
            if (Native.PdhAddEnglishCounterW(_query, englishPath, IntPtr.Zero, out IntPtr counter) != 0)
                return false;
            // Adding the same path twice replaces the stored handle. The earlier counter stays in
            // the query but is no longer read.
            _counters[englishPath] = counter;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Samples every registered counter. Fails when the query could not be opened.</summary>
    public bool Collect()
    {
        if (_query == IntPtr.Zero)
            return false;
        try
        {
            if (Native.PdhCollectQueryData(_query) != 0)
                return false;
            // Only successful collects are counted, so callers can tell from this whether a rate
            // counter has had its two samples.
            CollectCount++;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The current value of a counter, or <c>null</c> when PDH has not produced one: a counter
    /// whose instance does not exist yet, or the first sample of a query that needs two.
    /// </summary>
    public double? Value(string path)
    {
        if (!_counters.TryGetValue(path, out IntPtr counter))
            return null;
        try
        {
            Native.PDH_FMT_COUNTERVALUE value;
            uint type;
            if (Native.PdhGetFormattedCounterValue(
                    counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, out type, out value) != 0)
                return null;
            // A bad status signals no data, so reporting zero would look like an idle machine.
            if (value.CStatus != Native.PDH_CSTATUS_NEW_DATA && value.CStatus != Native.PDH_CSTATUS_VALID_DATA)
                return null;
            return value.DoubleValue;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_query == IntPtr.Zero)
            return;
        try { Native.PdhCloseQuery(_query); } catch { /* query already gone */ }
        // Clearing the handle makes a second Dispose a no-op. Counter handles belong to the query
        // and are not closed one by one.
        _query = IntPtr.Zero;
        _counters.Clear();
    }
}
