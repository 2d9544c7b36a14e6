using System.Diagnostics;
using CydeLix.Engines.Monitor.Hardware;
using CydeLix.Engines.Monitor.Native;

namespace CydeLix.Engines.Monitor.Sampling;

/// <summary>
/// Samples GPU engine utilisation and adapter memory.
///
/// Per-process GPU% comes from the GPU Engine counters, aggregated per process; per-adapter
/// usage is aggregated from the same engine instances.
///
/// VRAM per adapter comes from GPU Adapter Memory, keyed by <c>luid_phys</c>.
/// </summary>
internal sealed class GpuSampler
{
    /// <summary>
    /// PDH counter paths; the (*) wildcard returns one value per instance, which the parser turns
    /// into engine or adapter keys.
    /// </summary>
    private const string Engine = @"\GPU Engine(*)\Utilization Percentage";
    private const string Dedicated = @"\GPU Adapter Memory(*)\Dedicated Usage";
    private const string Shared = @"\GPU Adapter Memory(*)\Shared Usage";
    private const string Committed = @"\GPU Adapter Memory(*)\Total Committed";
    private readonly PdhQuery _pdh;
    private readonly GpuAdapterCatalog _catalog;
    private readonly NvidiaSmi _nvidia;
    private readonly object _gate = new();
    private IReadOnlyDictionary<int, double> _perProcess = new Dictionary<int, double>();
    private long _perProcessTicks;

    public bool EngineCountersAvailable { get; }
    public bool MemoryCountersAvailable { get; }

    public GpuSampler(PdhQuery pdh, GpuAdapterCatalog catalog, NvidiaSmi nvidia)
    {
        _pdh = pdh;
        _catalog = catalog;
        _nvidia = nvidia;
        EngineCountersAvailable = pdh.Add(Engine);
        // Only the dedicated counter decides MemoryCountersAvailable; shared and committed are
        // still checked with Has before they are read.
        MemoryCountersAvailable = pdh.Add(Dedicated);
        pdh.Add(Shared);
        pdh.Add(Committed);
    }

    /// <summary>Per-process GPU% from the most recent engine sample, if fresh.</summary>
    public IReadOnlyDictionary<int, double> PerProcess(TimeSpan maxAge)
    {
        lock (_gate)
        {
            // A zero timestamp means no sample has been taken yet, so callers get an empty map
            // instead of the initial one; a stale sample is also reported as empty rather than as
            // old data.
            if (_perProcessTicks == 0 || Stopwatch.GetElapsedTime(_perProcessTicks) > maxAge)
                return new Dictionary<int, double>();
            return _perProcess;
        }
    }

    public IReadOnlyList<GpuStats> Sample()
    {
        var engines = new List<(GpuEngineInstance Instance, double Value)>();
        if (EngineCountersAvailable)
        {
            foreach (var (name, value) in _pdh.Array(Engine, noCap100: true))
            {
                if (GpuInstanceParser.TryParseEngine(name, out var inst))
                    engines.Add((inst, value));
            }
        }

        var perAdapter = GpuUsageAggregator.PerAdapter(engines);
        lock (_gate)
        {
            // Both fields are replaced together under the lock so PerProcess never pairs a new map
            // with an old timestamp.
            _perProcess = GpuUsageAggregator.PerProcess(engines);
            _perProcessTicks = Stopwatch.GetTimestamp();
        }

        var memory = ReadMemory(Dedicated);
        var shared = ReadMemory(Shared);
        var committed = ReadMemory(Committed);

        // One row per adapter seen in the engine set.
        var adapterLuidsWithEngines = new SortedSet<(int phys, ulong luid)>();
        foreach (var u in perAdapter) adapterLuidsWithEngines.Add((u.Phys, u.Luid));

        // Memory PDH can return rows the engine set didn't — include them too so V-RAM
        // still shows when engine utilization is genuinely 0.
        foreach (var (key, _) in memory) adapterLuidsWithEngines.Add((key.phys, key.luid));
        // Shared usage is not added here, so an adapter reporting only shared memory gets no row
        // of its own.
        foreach (var (key, _) in committed) adapterLuidsWithEngines.Add((key.phys, key.luid));

        // Tell nvidia-smi whether the NVIDIA adapter is idle, so it is not queried needlessly.
        if (EngineCountersAvailable)
            _nvidia.SetAdapterIdle(NvidiaIdle(perAdapter));
        // Latest is read after SetAdapterIdle, so the returned readings may reflect the idle flag
        // just set.
        var gpuByIndex = _nvidia.Latest();

        var rows = new List<GpuStats>();
        var nvidiaUsedIndices = new HashSet<int>();

        // Adapters present in any capture (engine, memory, committed), sorted by (phys, luid).
        // Software adapters are skipped only when other adapters exist.
        var realAdapterKeys = adapterLuidsWithEngines;

        // When no counter reported any adapter, the catalog branch below is used instead, so the
        // panel is not blank.
        if (realAdapterKeys.Count > 0)
        {
            var idx = 0;
            foreach (var (phys, luid) in realAdapterKeys)
            {
                var catalogMatch = _catalog.ByLuid(luid);
                // A software adapter is kept when it is the only key, so a box with nothing else
                // still shows a row; the count includes the software entry itself.
                if (catalogMatch is { IsSoftware: true } && realAdapterKeys.Count > 1)
                    continue;   // software adapter on a multi-GPU box — noise.

                double? usage = null;
                foreach (var u in perAdapter)
                {
                    // Matches by LUID alone, so the first aggregated row for that LUID wins
                    // whatever its phys value.
                    if (u.Luid == luid) { usage = u.Percent; break; }
                }

                // Memory keyed by (luid, phys) exactly like the engine rows.
                long? used = null;
                // Zero readings fall through to the next source, so a true 0 bytes ends up
                // reported from a fallback counter or from nvidia-smi.
                if (memory.TryGetValue((luid, phys), out var m) && m > 0)
                    used = (long)m;
                else if (TryFind(memory, luid, out var fallback) && fallback > 0)
                    used = (long)fallback;
                else if (TryFind(committed, luid, out var committedFb) && committedFb > 0)
                    used = (long)committedFb;  // total-committed is an honest (high) V-RAM proxy when dedicated counters are absent
                else if (TryFind(shared, luid, out var sharedFb) && sharedFb > 0)
                    used = (long)sharedFb;     // shared system memory counter as last-resort visibility

                // LUID match first, then catalog position by phys; the name drives the nvidia-smi
                // match below, so a fallback name like "GPU 1" only matches by the last-resort
                // rule.
                var catalogName = catalogMatch?.Name ?? _catalog.ByIndex(phys)?.Name;
                var adapterName = catalogName ?? $"GPU {phys}";
                var catalogVram = catalogMatch?.VramBytes ?? _catalog.ByIndex(phys)?.VramBytes;

                double? temperature = null;
                long? total = catalogVram;

                // Each nvidia-smi reading is claimed at most once across rows, so two adapters
                // never share one card's temperature or memory.
                var nv = MatchNvidia(gpuByIndex, adapterName, nvidiaUsedIndices);
                if (nv is not null)
                {
                    nvidiaUsedIndices.Add(nv.Index);
                    temperature = nv.TemperatureC;
                    total ??= nv.MemoryTotalBytes;
                    if (used is null && nv.MemoryUsedBytes is not null) used = nv.MemoryUsedBytes;
                    // NVML utilisation only fills in when the engine counters gave none.
                    usage ??= nv.UtilizationPercent;
                }

                rows.Add(new GpuStats
                {
                    Name = adapterName,
                    UsagePercent = usage,
                    MemoryUsedBytes = used,
                    MemoryTotalBytes = total,
                    TemperatureC = temperature,
                    AdapterIndex = idx++,
                });
            }
        }
        else if (_catalog.HardwareAdapters.Count > 0)
        {
            // Counters gave us no adapter rows but the OS still reports hardware adapters —
            // expose them anyway so the panel is never blank.
            var idx = 0;
            foreach (var adapter in _catalog.HardwareAdapters)
            {
                // Match NVML to fill utilisation, memory and temperature.
                var nv = MatchNvidia(gpuByIndex, adapter.Name, nvidiaUsedIndices);
                if (nv is not null) nvidiaUsedIndices.Add(nv.Index);
                rows.Add(new GpuStats
                {
                    Name = adapter.Name,
                    UsagePercent = nv?.UtilizationPercent,
                    MemoryUsedBytes = nv?.MemoryUsedBytes,
                    MemoryTotalBytes = adapter.VramBytes ?? nv?.MemoryTotalBytes,
                    TemperatureC = nv?.TemperatureC,
                    AdapterIndex = idx++,
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// True when NVIDIA adapters exist and none of them shows any engine load.
    /// False on a box without an NVIDIA adapter.
    /// </summary>
    private bool NvidiaIdle(IReadOnlyList<GpuUsageAggregator.AdapterUsage> perAdapter)
    {
        try
        {
            // Luid!.Value throws for an NVIDIA adapter without a LUID; the catch then reports not
            // idle, so nvidia-smi keeps being queried.
            var nvidiaLuids = new List<ulong>(_catalog.HardwareAdapters
                .Where(a => a.Vendor == GpuVendor.Nvidia)
                .Select(a => a.Luid!.Value));
            if (nvidiaLuids.Count == 0) return false;

            foreach (var u in perAdapter)
            {
                // Any load above 0 on any NVIDIA adapter counts as busy; adapters with no engine
                // rows at all count as idle.
                if (u.Percent > 0 && nvidiaLuids.Contains(u.Luid))
                    return false; // load on an NVIDIA adapter → not idle
            }

            return true;
        }
        catch { return false; }
    }

    private static NvidiaGpuReading? MatchNvidia(
        IReadOnlyList<NvidiaGpuReading> rows, string adapterName, HashSet<int> used)
    {
        // Matching goes from strict to loose: exact name, then substring either way, then any
        // unclaimed reading.
        if (rows.Count == 0) return null;

        foreach (var r in rows)
        {
            if (used.Contains(r.Index)) continue;
            if (string.Equals(r.Name, adapterName, StringComparison.OrdinalIgnoreCase))
                return r;
        }

        // Only names that look like NVIDIA reach the looser passes, so other vendors' adapters
        // never take an nvidia-smi reading.
        if (!adapterName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            && !adapterName.Contains("GeForce", StringComparison.OrdinalIgnoreCase))
            return null;

        foreach (var r in rows)
        {
            if (used.Contains(r.Index)) continue;
            if (adapterName.Contains(r.Name, StringComparison.OrdinalIgnoreCase)
                || r.Name.Contains(adapterName, StringComparison.OrdinalIgnoreCase))
                return r;
        }

        // Last resort: the first unclaimed reading in nvidia-smi order, which on multi-card boxes
        // may be the wrong card.
        foreach (var r in rows)
            if (!used.Contains(r.Index))
                return r;

        return null;
    }

    private Dictionary<(ulong luid, int phys), double> ReadMemory(string counter)
    {
        var result = new Dictionary<(ulong, int), double>();
        if (!MemoryCountersAvailable || !_pdh.Has(counter)) return result;
        foreach (var (name, value) in _pdh.Array(counter, noCap100: true))
        {
            if (GpuInstanceParser.TryParseAdapter(name, out var inst))
                result[(inst.Luid, inst.Phys)] = value;
        }
        return result;
    }

    private static bool TryFind(Dictionary<(ulong luid, int phys), double> map, ulong luid, out double value)
    {
        foreach (var kv in map)
        {
            // Returns the first entry with this LUID in dictionary order, ignoring phys; with
            // several phys entries which one wins is not defined.
            if (kv.Key.luid == luid)
            {
                value = kv.Value;
                return true;
            }
        }
        value = 0;
        return false;
    }
}
