/*
 * Produces GPU temperature sensors for each sample by listing hardware graphics adapters through
 * the Windows kernel graphics interface. When an NVML instance was created, each adapter is paired
 * with an NVML device by bus address or by name. Enumerate fills _adapters with open adapter
 * handles. Sample reruns it only while that list is empty, at most once per 30 seconds after the
 * first time. A query status meaning an adapter is gone closes and clears every handle, so the
 * next due enumeration rebuilds the list. For each physical adapter, Sample prefers the NVML core
 * reading, falls back to the driver's performance data, or records why there is no temperature;
 * NVML throttle flags can mark the sample context as thermally throttled.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using CydeLix.Core.Logging;
using CydeLix.Engines.Thermal.Native;
using static CydeLix.Engines.Thermal.Native.NativeMethods;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>
/// Temperatures of the graphics cards.
///
/// The Windows graphics driver enumerates every adapter and reports a temperature
/// per physical adapter, whichever vendor made the card. It is the fallback for
/// every card and the only source for non-NVIDIA cards.
///
/// NVIDIA NVML, where it loads, adds the memory temperature, the fan, the power draw
/// and the reasons the card is slowing down. Only the thermal reasons count as
/// thermal throttling.
///
/// AMD ADL is reported as a source but not used.
/// </summary>
internal sealed class GpuSource : IThermalSource, IDisposable
{
    // KMTQUERYADAPTERINFOTYPE values used here.
    private const int QueryAdapterType = 15;
    private const int QueryAdapterAddress = 6;
    private const int QueryAdapterRegistryInfo = 8;
    private const int QueryPhysicalAdapterCount = 30;
    private const int QueryAdapterPerfData = 62;
    private const int QueryAdapterPerfDataCaps = 63;

    // NVML clock throttle reasons used here.
    private const ulong SwPowerCap = 4;
    private const ulong SwThermalSlowdown = 32;
    private const ulong HwThermalSlowdown = 64;

    public GpuSource() : this(useNvml: true)
    {
    }

    internal GpuSource(bool useNvml)
    {
        // The ADL status depends only on whether either driver library file exists in the system
        // directory; ADL is never loaded, so Available stays false in both cases.
        bool adl = File.Exists(Path.Combine(Environment.SystemDirectory, "atiadlxx.dll")) ||
                   File.Exists(Path.Combine(Environment.SystemDirectory, "atiadlxy.dll"));

        _adlStatus = new ThermalSource
        {
            Id = "gpu-adl",
            Name = "AMD ADL",
            Available = false,
            Reason = adl
                ? "Not used. Radeon core temperatures come from the Windows graphics driver instead; hotspot and memory temperatures need the ADL library, which could not be checked on hardware here."
                : "No AMD driver library (atiadlxx.dll) is installed.",
        };

        // With useNvml false no NVML instance is created, so every adapter keeps NvmlIndex -1 and
        // Sample reads only driver data.
        if (useNvml)
            _nvml = Nvml.TryCreate(out _nvmlReason);
        else
            _nvmlReason = "Not used.";

        // The reason from TryCreate is kept only when no instance came back; on success the status
        // carries no reason.
        _nvmlStatus = _nvml != null
            ? new ThermalSource { Id = "gpu-nvml", Name = "NVIDIA NVML", Available = true }
            : new ThermalSource { Id = "gpu-nvml", Name = "NVIDIA NVML", Available = false, Reason = _nvmlReason };
    }

    private readonly List<Adapter> _adapters = new();
    private Nvml? _nvml;
    private string? _nvmlReason;
    private long _enumTicks;
    /// <summary>
    /// One kept hardware adapter from the last enumeration, holding its open kernel handle plus
    /// what was learned about it once: name, physical-adapter count, bus address, NVML match and
    /// temperature limits.
    /// </summary>
    private sealed class Adapter
    {
        public uint Handle;
        public string Name = "";
        public bool Software;
        public bool Discrete;
        public int Index;
        /// <summary>
        /// Sample emits one core sensor per physical adapter, so this default of 1 holds whenever
        /// the driver gives no usable count.
        /// </summary>
        public int Physical = 1;
        /// <summary>
        /// -1 means no NVML device was matched to this adapter.
        /// </summary>
        public int NvmlIndex = -1;
        public double? WarnC;
        public double? MaxC;
        public bool CapsRead;
        public (uint Bus, uint Slot)? Pci;
        /// <summary>
        /// Last failed perf-data status as eight hex digits, quoted in the sensor reason.
        /// </summary>
        public string? LastError;
    }

    private sealed class D3dkmtState
    {
        /// <summary>
        /// Set only when the kernel graphics entry points are missing; together with no NVML it
        /// makes Sample return at once.
        /// </summary>
        public bool Broken;
    }

    private readonly D3dkmtState _d3d = new();
    private ThermalSource _d3dStatus = new()
        { Id = "gpu-driver", Name = "Windows graphics driver", Available = false, Reason = "Not checked yet." };
    private ThermalSource _nvmlStatus = new()
        { Id = "gpu-nvml", Name = "NVIDIA NVML", Available = false, Reason = "Not checked yet." };
    private ThermalSource _adlStatus;

    /// <summary>
    /// Only the driver status; Statuses yields all three in the order driver, NVML, ADL.
    /// </summary>
    public ThermalSource Status => _d3dStatus;

    public IEnumerable<ThermalSource> Statuses()
    {
        yield return _d3dStatus;
        yield return _nvmlStatus;
        yield return _adlStatus;
    }

    public bool Cheap => true;

    /// <summary>
    /// Rebuilds _adapters from scratch: existing handles are closed first, and the timestamp taken
    /// here is what Sample's 30-second wait is measured from, whether enumeration succeeds or not.
    /// </summary>
    private unsafe void Enumerate()
    {
        CloseAll();
        _enumTicks = Stopwatch.GetTimestamp();

        try
        {
            var info = new D3DKMT_ENUMADAPTERS2();
            // The first call has no buffer and only asks for the adapter count; a nonzero status
            // or zero adapters ends enumeration with the driver source unavailable.
            if (D3DKMTEnumAdapters2(ref info) != 0 || info.NumAdapters == 0)
            {
                _d3dStatus = new ThermalSource
                {
                    Id = "gpu-driver",
                    Name = "Windows graphics driver",
                    Available = false,
                    Reason = "Windows reports no graphics adapters.",
                };
                return;
            }

            int size = sizeof(D3DKMT_ADAPTERINFO);
            // One native block sized for the reported count, so three adapters take three
            // D3DKMT_ADAPTERINFO entries; the finally block frees it on every path out, including
            // the early return.
            var block = Marshal.AllocHGlobal((int)info.NumAdapters * size);
            try
            {
                info.pAdapters = block;
                // The second call fills the block with the adapter entries.
                if (D3DKMTEnumAdapters2(ref info) != 0)
                {
                    _d3dStatus = _d3dStatus with { Available = false, Reason = "Windows could not list the graphics adapters." };
                    return;
                }

                // NVML indices already given to an adapter, so two adapters never share one NVML
                // device.
                var used = new HashSet<int>();

                for (int i = 0; i < info.NumAdapters; i++)
                {
                    var raw = ((D3DKMT_ADAPTERINFO*)block)[i];
                    var a = new Adapter { Handle = raw.hAdapter };

                    // Software devices are skipped.
                    var seg = QueryUInt(a.Handle, QueryAdapterType);
                    // If the type query fails, both flags stay false and the adapter is kept as a
                    // hardware one.
                    if (seg is { } segment)
                    {
                        a.Software = (segment & 4) != 0;  // D3DKMT_ADAPTERTYPE SoftwareDevice
                        a.Discrete = (segment & 16) != 0; // D3DKMT_ADAPTERTYPE HybridDiscrete
                    }

                    // Skipped adapters are closed here because CloseAll only closes handles held
                    // in _adapters.
                    if (a.Software) { Close(a.Handle); continue; }

                    a.Name = QueryAdapterName(a.Handle);
                    // A count outside 1 to 7 is ignored and Physical stays 1.
                    if (QueryUInt(a.Handle, QueryPhysicalAdapterCount) is { } phys && phys > 0 && phys < 8)
                        a.Physical = (int)phys;
                    // Taken before the add, so indices run 0, 1, 2 over kept adapters with no gaps
                    // left by skipped software devices; the index forms the sensor ids.
                    a.Index = _adapters.Count;
                    a.Pci = QueryAddress(a.Handle);

                    // Match the NVML device of this adapter. NVML numbers its devices
                    // itself, so which Windows adapter is which has to be worked out.
                    if (_nvml != null)
                    {
                        // The NVML list of names and optional bus addresses is rebuilt for each
                        // adapter.
                        var nvml = Enumerable.Range(0, _nvml.DeviceCount)
                            .Select(n => (Name: _nvml.NameOf(n), Pci: (_nvml.PciOf(n) is { } p) ? ((uint Bus, uint Slot)?)p : null))
                            .ToList();
                        a.NvmlIndex = MatchNvml(nvml, a.Name, a.Pci, used);
                        if (a.NvmlIndex >= 0)
                            used.Add(a.NvmlIndex);
                    }
                    _adapters.Add(a);
                }
            }
            finally { Marshal.FreeHGlobal(block); }

            // Available only when at least one hardware adapter was kept.
            _d3dStatus = new ThermalSource
            {
                Id = "gpu-driver",
                Name = "Windows graphics driver",
                Available = _adapters.Count > 0,
                Reason = _adapters.Count > 0 ? null : "Windows lists only software graphics adapters.",
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Missing kernel entry points are treated as permanent; any other exception is not
            // caught here.
            _d3dStatus = new ThermalSource
            {
                Id = "gpu-driver",
                Name = "Windows graphics driver",
                Available = false,
                Reason = "This version of Windows does not provide the adapter query interface.",
            };
            _d3d.Broken = true;
        }
    }

    /// <summary>
    /// Reads a four-byte value of the given query type; any nonzero status gives null instead of a
    /// number.
    /// </summary>
    private static unsafe uint? QueryUInt(uint handle, int type)
    {
        uint value = 0;
        var info = new D3DKMT_QUERYADAPTERINFO
        {
            hAdapter = handle,
            Type = type,
            pPrivateDriverData = (nint)(&value),
            PrivateDriverDataSize = 4,
        };
        return D3DKMTQueryAdapterInfo(ref info) != 0 ? null : value;
    }

    /// <summary>
    /// Queries a three-uint address record and returns its first two fields as bus and slot; the
    /// third is ignored, and a failed query returns null.
    /// </summary>
    private static unsafe (uint Bus, uint Slot)? QueryAddress(uint handle)
    {
        uint* d = stackalloc uint[3];
        var info = new D3DKMT_QUERYADAPTERINFO
        {
            hAdapter = handle,
            Type = QueryAdapterAddress,
            pPrivateDriverData = (nint)d,
            PrivateDriverDataSize = 12,
        };
        return D3DKMTQueryAdapterInfo(ref info) != 0 ? null : (d[0], d[1]);
    }

    /// <summary>
    /// The NVML index belonging to a Windows adapter.
    ///
    /// The bus address is the reliable part: the bus and the slot are what the kernel
    /// side and NVML agree on. The name is only used when one side has no address and
    /// exactly one device carries it, since a machine can carry the same card twice.
    /// </summary>
    internal static int MatchNvml(
        IReadOnlyList<(string Name, (uint Bus, uint Slot)? Pci)> devices,
        string adapterName,
        (uint Bus, uint Slot)? adapterPci,
        ISet<int> used)
    {
        // First pass: an exact bus and slot match with an unused device wins. For example, with
        // devices at (1,0) and (2,0) and the adapter at (2,0), it returns 1 even if both devices
        // share a name.
        if (adapterPci is (uint bus, uint slot))
        {
            for (int n = 0; n < devices.Count; n++)
            {
                if (used.Contains(n) || devices[n].Pci is not (uint b, uint s))
                    continue;
                if (b == bus && s == slot)
                    return n;
            }
        }

        var named = Enumerable.Range(0, devices.Count)
            .Where(n => string.Equals(devices[n].Name, adapterName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Zero or several devices with this name give no match, so two identical cards without
        // addresses stay unmatched rather than guessed.
        if (named.Count != 1)
            return -1;

        int i = named[0];
        // The unique name counts only if that device is unused and the two sides do not both have
        // addresses. An adapter at (3,0) with a sole namesake at (1,0) gives -1 because the
        // addresses disagree; a namesake with no address gives its index.
        return used.Contains(i) || (adapterPci is not null && devices[i].Pci is not null) ? -1 : i;
    }

    private static unsafe string QueryAdapterName(uint handle)
    {
        // D3DKMT_ADAPTERREGISTRYINFO: four UCS-2 strings of 260 characters, the adapter string first.
        byte* buffer = stackalloc byte[2080];
        // Four strings of 260 two-byte characters make 2080 bytes; zeroing first means the first
        // string always ends at a zero within the buffer.
        new Span<byte>(buffer, 2080).Clear();
        var info = new D3DKMT_QUERYADAPTERINFO
        {
            hAdapter = handle,
            Type = QueryAdapterRegistryInfo,
            pPrivateDriverData = (nint)buffer,
            PrivateDriverDataSize = 2080,
        };
        if (D3DKMTQueryAdapterInfo(ref info) != 0)
            return "Graphics adapter";

        // Only the first string is read, cut at its first NUL and trimmed; a failed query or an
        // empty result gives the fixed fallback text.
        string s = new((char*)buffer, 0, 260);
        int nul = s.IndexOf('\0');
        s = (nul >= 0 ? s[..nul] : s).Trim();
        return s.Length == 0 ? "Graphics adapter" : s;
    }

    private static void Close(uint handle)
    {
        var info = new D3DKMT_CLOSEADAPTER { hAdapter = handle };
        D3DKMTCloseAdapter(ref info);
    }

    /// <summary>
    /// Closes every kept handle and empties the list, which is what lets Sample enumerate again.
    /// </summary>
    private void CloseAll()
    {
        foreach (var a in _adapters)
            Close(a.Handle);
        _adapters.Clear();
    }

    public unsafe void Sample(SampleContext ctx)
    {
        // Nothing can be read when the kernel interface is missing and NVML did not load.
        if (_d3d.Broken && _nvml is null)
            return;

        // Re-enumerates only with an empty list: at once on the first sample, then only after more
        // than 30 seconds have passed since the previous enumeration began.
        if (_adapters.Count == 0 && (_enumTicks == 0 || Stopwatch.GetElapsedTime(_enumTicks) > TimeSpan.FromSeconds(30)))
            Enumerate();

        // Collected across all adapters and acted on after the loop, since clearing _adapters
        // inside the foreach would invalidate its enumerator.
        bool gone = false;

        foreach (var a in _adapters)
        {
            NvmlReading? nvml = null;
            if (a.NvmlIndex >= 0)
            {
                // A failed NVML read is logged and leaves nvml null, so this adapter falls back to
                // the driver reading.
                try { nvml = _nvml!.Read(a.NvmlIndex); }
                catch (Exception ex) { Log.Debug("Thermal: NVML read failed: " + ex.Message); }
            }

            for (int e = 0; e < a.Physical; e++)
            {
                // The NVML reading belongs to the first physical adapter only.
                var n = e == 0 ? nvml : null;
                // Adapter 1 with two physical adapters yields gpu:1.0 and gpu:1.1; with a single
                // one it yields gpu:1.
                string id = a.Physical > 1 ? $"gpu:{a.Index}.{e}" : $"gpu:{a.Index}";
                var sensor = new RawSensor
                {
                    Id = $"{id}:core",
                    Name = "GPU core",
                    Group = ThermalGroup.Gpu,
                    Hardware = a.Name,
                    Source = n is not null ? "NVIDIA NVML" : "Graphics driver",
                };

                // The driver number to fall back on, and the only source on a Radeon card.
                var d3dkmt = new D3DKMT_ADAPTER_PERFDATA { PhysicalAdapterIndex = (uint)e };
                var info = new D3DKMT_QUERYADAPTERINFO
                {
                    hAdapter = a.Handle,
                    Type = QueryAdapterPerfData,
                    pPrivateDriverData = (nint)(&d3dkmt),
                    PrivateDriverDataSize = (uint)sizeof(D3DKMT_ADAPTER_PERFDATA),
                };
                // The driver query runs even when NVML answered, because its status drives the
                // gone check, the caps read and the fallback.
                int status = D3DKMTQueryAdapterInfo(ref info);

                if (status != 0)
                {
                    gone |= IsAdapterGone(status);
                    a.LastError = $"0x{status:X8}";
                }
                // Caps are read once per adapter, from the first physical index whose perf query
                // succeeds.
                if (!a.CapsRead && status == 0)
                    ReadCaps(a, e);

                // NVML wins only with a plausible core value; its slowdown and shutdown
                // temperatures become the warning and critical limits.
                if (n is not null && n.Core is double core && ThermalUnits.IsPlausible(core))
                {
                    sensor.Celsius = core;
                    sensor.Warning = n.Slowdown;
                    sensor.Critical = n.Shutdown;
                    if (n.FanPercent is double fan)
                        sensor.AddExtra("Fan", fan.ToString("0", CultureInfo.InvariantCulture) + " %");
                    if (n.PowerWatts is double w)
                        sensor.AddExtra("Power draw", w.ToString("0.#", CultureInfo.InvariantCulture) + " W");
                    if (n.ThrottleReasons is ulong why)
                    {
                        // The hardware thermal slowdown always counts; the software one
                        // only when the GPU is near its slowdown point.
                        bool thermal = (why & HwThermalSlowdown) != 0;
                        bool cooling = (why & SwThermalSlowdown) != 0;
                        // Near means within 10 degrees: with a slowdown point of 87, a core at 78
                        // counts as hot and one at 76 does not.
                        bool hot = n.Slowdown is double ts && core >= ts - 10;

                        if (thermal || (cooling && hot))
                        {
                            ctx.ThermalThrottle = true;
                            ctx.ThrottleReasons.Add("GPU is slowing down to stay cool");
                            sensor.AddExtra("Thermal throttle", "active");
                        }
                        else if (cooling)
                        {
                            // The driver flag on its own, with the card far from its
                            // slowdown point: recorded, never used to make the card the cause.
                            sensor.AddExtra("Driver thermal flag", "set, but the GPU is far below its slowdown point");
                        }
                        // A power cap is not thermal; the flag is only shown.
                        if ((why & SwPowerCap) != 0)
                            sensor.AddExtra("Power cap flag", "set");
                    }
                    // The memory sensor shares the core's limits and comes only from NVML.
                    if (n.Memory is double mem && ThermalUnits.IsPlausible(mem))
                        ctx.Sensors.Add(new RawSensor
                        {
                            Id = $"{id}:memory", Name = "GPU memory", Group = ThermalGroup.Gpu, Hardware = a.Name,
                            Source = "NVIDIA NVML", Celsius = mem, Warning = n.Slowdown, Critical = n.Shutdown,
                        });
                }
                else if (status == 0 && d3dkmt.Temperature > 0 &&
                         ThermalUnits.IsPlausible(ThermalUnits.DeciCelsiusToCelsius(d3dkmt.Temperature)))
                {
                    // Driver fallback needs a successful query and a positive raw temperature that
                    // converts to a plausible value; its limits come from the earlier caps read,
                    // or stay null.
                    sensor.Celsius = ThermalUnits.DeciCelsiusToCelsius(d3dkmt.Temperature);
                    sensor.Warning = a.WarnC;
                    sensor.Critical = a.MaxC;
                    if (d3dkmt.FanRPM > 0)
                        sensor.AddExtra("Fan", d3dkmt.FanRPM.ToString(CultureInfo.InvariantCulture) + " rpm");
                    // A raw value of 853 prints as 85.3 % of limit.
                    if (d3dkmt.Power > 0)
                        // Thousandths of the card's own limit, not of what it absorbs.
                        sensor.AddExtra("Power", (d3dkmt.Power / 10.0).ToString("0.#", CultureInfo.InvariantCulture) + " % of limit");
                    // Divided by a million, so a raw 7000000000 prints as 7000 MHz.
                    if (d3dkmt.MemoryFrequency > 0)
                        sensor.AddExtra("Memory clock", (d3dkmt.MemoryFrequency / 1e6).ToString("0", CultureInfo.InvariantCulture) + " MHz");
                }
                else if (status != 0)
                {
                    // The order of the reasons matters: a failed query is reported first, then a
                    // discrete adapter whose PowerStateOverride reads 0, then the generic case.
                    sensor.Reason = $"The graphics driver did not answer the temperature query ({a.LastError}).";
                }
                else if (d3dkmt.PowerStateOverride == 0 && a.Discrete)
                {
                    sensor.Reason = "The graphics card is powered down, so it reports no temperature right now.";
                }
                else
                {
                    sensor.Reason = "The graphics driver does not report a temperature for this adapter.";
                }

                ctx.Sensors.Add(sensor);
            }
        }

        // Dropping every handle, not just the lost adapter's, makes the whole list be rebuilt on
        // the next due enumeration.
        if (gone)
            CloseAll();

        // This is checked after any CloseAll, so on a sample that cleared the list no adapter
        // counts as matched until the list is rebuilt.
        _nvmlStatus = _nvml != null
            ? _nvmlStatus with { Available = true, Reason = _adapters.Any(a => a.NvmlIndex >= 0) ? null : "NVML is loaded, but none of its GPUs matched a Windows adapter." }
            : _nvmlStatus;
    }

    /// <summary>
    /// Whether a query failed because the adapter is no longer there rather than
    /// because the driver does not answer: the handle is invalid, or the device was
    /// disconnected or removed.
    /// </summary>
    internal static bool IsAdapterGone(int status)
    {
        const uint STATUS_INVALID_HANDLE = 0xC0000008;
        const uint STATUS_DEVICE_NOT_CONNECTED = 0xC000009D;
        const uint STATUS_DEVICE_REMOVED = 0xC00002B6;
        // The unchecked cast is needed because these codes have the top bit set and arrive as
        // negative ints; 0xC0000008 comes in negative and compares equal only after the cast.
        uint s = unchecked((uint)status);
        return s is STATUS_INVALID_HANDLE or STATUS_DEVICE_NOT_CONNECTED or STATUS_DEVICE_REMOVED;
    }

    private static unsafe void ReadCaps(Adapter a, int physical)
    {
        var caps = new D3DKMT_ADAPTER_PERFDATACAPS { PhysicalAdapterIndex = (uint)physical };
        var info = new D3DKMT_QUERYADAPTERINFO
        {
            hAdapter = a.Handle,
            Type = QueryAdapterPerfDataCaps,
            pPrivateDriverData = (nint)(&caps),
            PrivateDriverDataSize = (uint)sizeof(D3DKMT_ADAPTER_PERFDATACAPS),
        };
        // Set before the query, so a failed caps query is not retried on later samples.
        a.CapsRead = true;
        if (D3DKMTQueryAdapterInfo(ref info) != 0)
            return;

        double? max = ThermalUnits.DeciCelsiusToCelsius(caps.TemperatureMax);
        double? warn = ThermalUnits.DeciCelsiusToCelsius(caps.TemperatureWarning);
        // Limits outside the open range 10 to 150 degrees are dropped, leaving the driver sensor
        // without that limit.
        a.MaxC = max is > 10 and < 150 ? max : null;
        a.WarnC = warn is > 10 and < 150 ? warn : null;
    }

    public void Dispose()
    {
        // Handles close before NVML is released; nulling _nvml means any later enumeration matches
        // no NVML devices.
        CloseAll();
        _nvml?.Dispose();
        _nvml = null;
    }
}
