using System.Diagnostics;
using System.Management;
using CydeLix.Core.Logging;
using Microsoft.Win32;

namespace CydeLix.Engines.Monitor.Hardware;

/// <summary>
/// Resolves DXGI adapter LUIDs into stable, human-readable GPU identities.
///
/// Design goals:
///  - **Stable catalog**: enumerate adapters once and keep a cached copy.
///    A lookup by LUID that misses refreshes the catalog at most once a
///    minute, so adapters added later (eGPU, driver restart) still resolve.
///  - **Vendor + driver info**: every adapter has a vendor (NVIDIA/AMD/Intel)
///    and a driver string. These come from WMI Win32_VideoController, with
///    the DirectX registry database as a fallback for the driver string. The
///    vendor is taken from the PNP device ID vendor field before the name.
/// </summary>
internal sealed class GpuAdapterCatalog
{
    private readonly object _gate = new();
    private IReadOnlyList<GpuAdapter> _adapters = [];
    private long _loadedTicks;
    private bool _loaded;

    /// <summary>All adapters (hardware + software / basic render). Callers
    /// that want "just the GPU you care about" should filter with
    /// <see cref="HardwareAdapters"/>.</summary>
    public IReadOnlyList<GpuAdapter> Adapters
    {
        get
        {
            EnsureLoaded();
            // The list is replaced whole and never mutated after publishing, so returning the
            // reference under the lock is enough for readers.
            lock (_gate) return _adapters;
        }
    }

    /// <summary>Only hardware adapters — software / basic-render ones
    /// excluded. Safe to call when the machine has no hardware adapter:
    /// returns all adapters then, so the dashboard still displays
    /// something useful.</summary>
    public IReadOnlyList<GpuAdapter> HardwareAdapters
    {
        get
        {
            var all = Adapters;
            var hw = all.Where(a => !a.IsSoftware).ToList();
            // Falls back to every adapter when none is hardware; an empty catalog still gives an
            // empty list.
            return hw.Count > 0 ? hw : all;
        }
    }

    public GpuAdapter? ByLuid(ulong luid)
    {
        var a = Adapters.FirstOrDefault(x => x.Luid == luid);
        // Lazy refresh once: if not found, maybe the platform enumerated us
        // before an adapter appeared. Slow by design — called ≤1×/minute.
        if (a is null && Stopwatch.GetElapsedTime(Volatile.Read(ref _loadedTicks)) > TimeSpan.FromSeconds(60))
        {
            EnsureLoaded(force: true);
            a = Adapters.FirstOrDefault(x => x.Luid == luid);
        }
        return a;
    }

    public GpuAdapter? ByIndex(int index)
    {
        var all = HardwareAdapters;
        // The index counts within HardwareAdapters, not Adapters, and any index outside the range
        // returns null.
        return index >= 0 && index < all.Count ? all[index] : null;
    }

    public void Warm() => EnsureLoaded();

    private void EnsureLoaded(bool force = false)
    {
        lock (_gate)
        {
            // _loaded is set even when Load throws, so a failed load is not retried until a forced
            // refresh from ByLuid.
            if (_loaded && !force) return;
            try
            {
                _adapters = Load();
            }
            catch (Exception ex)
            {
                Log.Warn($"GPU adapter catalog could not be built: {ex.Message}");
                // Keep whatever we had; callers still get a best-effort set.
            }
            _loaded = true;
            // The timestamp is set after every attempt, including failed ones, and starts the
            // 60-second window that ByLuid checks.
            Volatile.Write(ref _loadedTicks, Stopwatch.GetTimestamp());
        }
    }

    /// <summary>Pull stable metadata from three sources:
    ///  1. DXGI registry database (LUIDs, VRAM, driver version).
    ///  2. WMI Win32_VideoController for driver + vendor.
    ///  3. Class-key registry (DriverDesc → memory size) as a VRAM fallback.</summary>
    private static IReadOnlyList<GpuAdapter> Load()
    {
        var dxgi = ReadDirectXDatabase();          // Name, Luid, VramBytes, Driver?, Vendor?
        var wmi = ReadWmi();                        // Name, VramBytes?, Driver, Vendor
        var classVram = ReadClassRegistryVram();    // Name → VramBytes fallback

        var merged = new List<GpuAdapter>();
        foreach (var w in wmi)
        {
            // Match on name (the most robust key we have across OS versions).
            // A row whose LUID an earlier card of the same model took is used only as a fallback.
            var named = dxgi.Where(d => string.Equals(d.Name, w.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            var dxgiHit = named.FirstOrDefault(d => !merged.Any(r => r.Luid is not null && r.Luid == d.Luid)) ?? named.FirstOrDefault();

            long? vram = dxgiHit?.VramBytes;
            // VRAM falls through three sources in order: the DirectX row, then the class-registry
            // value keyed by the same name, then the WMI AdapterRAM; each is taken only when
            // positive.
            if (vram is null or <= 0 && classVram.TryGetValue(w.Name, out var cv) && cv > 0) vram = cv;
            if (vram is null or <= 0 && w.VramBytes is > 0) vram = w.VramBytes;

            merged.Add(new GpuAdapter(
                Name: w.Name,
                Luid: dxgiHit?.Luid,
                VramBytes: vram,
                Driver: w.Driver ?? dxgiHit?.Driver,
                Vendor: w.Vendor,
                IsSoftware: IsSoftwareAdapter(w.Name)));
        }

        // DXGI entries WMI missed are rare; keep them as we have LUIDs.
        foreach (var d in dxgi)
        {
            // Adds DirectX-only adapters whose name matches no WMI row. These keep the vendor
            // taken from VendorId and the name and have no WMI driver string.
            if (!merged.Any(r => string.Equals(r.Name, d.Name, StringComparison.OrdinalIgnoreCase)))
                merged.Add(d);
        }

        return merged;
    }

    private static bool IsSoftwareAdapter(string name)
        => name.Contains("Basic Render", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Remote Display", StringComparison.OrdinalIgnoreCase)
        || (name.Contains("Virtual", StringComparison.OrdinalIgnoreCase) && name.Contains("Display", StringComparison.OrdinalIgnoreCase));

    internal static GpuVendor VendorFrom(string? pnpId, string? name, uint? vendorId = null)
    {
        // PCI vendor IDs are the highest confidence signal.
        // NVIDIA = 0x10DE, AMD = 0x1002 / 0x1022, Intel = 0x8086.
        if (vendorId == 0x10DE) return GpuVendor.Nvidia;
        // 0x1022 is treated as AMD as well as 0x1002.
        if (vendorId is 0x1002 or 0x1022) return GpuVendor.Amd;
        if (vendorId == 0x8086) return GpuVendor.Intel;

        // PNP device IDs look like "PCI\VEN_10DE&DEV_1234&...". The VEN_ segment
        // is a canonical PCI vendor code — trust it even when the Description
        // string is odd (some OEMs rename adapters).
        var pnp = pnpId ?? "";
        if (pnp.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase)) return GpuVendor.Nvidia;
        if (pnp.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase) ||
            pnp.Contains("VEN_1022", StringComparison.OrdinalIgnoreCase)) return GpuVendor.Amd;
        if (pnp.Contains("VEN_8086", StringComparison.OrdinalIgnoreCase)) return GpuVendor.Intel;

        // Last resort: string matching on the GPU name.
        var n = name ?? "";
        if (n.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
            n.Contains("GeForce", StringComparison.OrdinalIgnoreCase) ||
            n.Contains("Quadro", StringComparison.OrdinalIgnoreCase)) return GpuVendor.Nvidia;
        if (n.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
            n.Contains("Radeon", StringComparison.OrdinalIgnoreCase)) return GpuVendor.Amd;
        if (n.Contains("Intel", StringComparison.OrdinalIgnoreCase)) return GpuVendor.Intel;

        return GpuVendor.Other;
    }

    private static List<GpuAdapter> ReadDirectXDatabase()
    {
        var rows = new List<(GpuAdapter Adapter, long LastSeen)>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX");
            // A missing DirectX key gives an empty list, and the merge then relies on WMI alone.
            if (key is null) return [];

            foreach (var sub in key.GetSubKeyNames())
            {
                try
                {
                    using var h = key.OpenSubKey(sub);
                    if (h is null) continue;
                    var desc = h.GetValue("Description") as string;
                    if (string.IsNullOrWhiteSpace(desc)) continue;

                    var luid = ToUInt64(h.GetValue("AdapterLuid"));
                    // A negative registry value is reinterpreted as unsigned by ToUInt64 and then
                    // cast back, so it stays negative here; Load treats any VRAM of zero or below
                    // as missing.
                    var dedicatedBytes = ToUInt64(h.GetValue("DedicatedVideoMemory")) is { } d ? (long)d : (long?)null;
                    var vendorId = ToUInt64(h.GetValue("VendorId")) is { } v ? (uint)v : (uint?)null;
                    var driverVersion = ToUInt64(h.GetValue("DriverVersion"));
                    var lastSeen = (long?)ToUInt64(h.GetValue("LastSeen")) ?? 0;
                    string? driver = driverVersion is > 0 ? FormatDriverVersion(driverVersion.Value) : null;

                    var name = desc.Trim();
                    rows.Add((new GpuAdapter(name, luid, dedicatedBytes, driver, VendorFrom(null, desc, vendorId), IsSoftwareAdapter(desc)), lastSeen));
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Log.Debug($"DirectX registry database unavailable: {ex.Message}");
        }

        // Dedupe by name, keeping the rows with the highest LastSeen — after a
        // driver rename the database retains both rows; the newest is real.
        return rows
            .GroupBy(x => x.Adapter.Name, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g =>
            {
                var newest = g.Max(x => x.LastSeen);
                return g.Where(x => x.LastSeen == newest).Select(x => x.Adapter);
            })
            .ToList();
    }

    private static string FormatDriverVersion(ulong v)
        => $"{(v >> 48) & 0xFFFF}.{(v >> 32) & 0xFFFF}.{(v >> 16) & 0xFFFF}.{v & 0xFFFF}";

    private static ulong? ToUInt64(object? value)
    {
        return value switch
        {
            long l => (ulong)l,
            int i => (ulong)(uint)i,
            ulong u => u,
            uint u => u,
            byte[] b when b.Length >= 8 => BitConverter.ToUInt64(b, 0),
            byte[] b when b.Length == 4 => BitConverter.ToUInt32(b, 0),
            _ => null
        };
    }

    private static List<WmiAdapter> ReadWmi()
    {
        var rows = new List<WmiAdapter>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, AdapterRAM, DriverVersion, PNPDeviceID, AdapterCompatibility FROM Win32_VideoController");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    var rawName = (mo["Name"] as string)?.Trim();
                    // Unnamed controllers are dropped because the name is the key used for the
                    // merge.
                    if (string.IsNullOrEmpty(rawName)) continue;

                    // AdapterRAM is read only as a uint, so it cannot report more than about 4
                    // GiB; that is why it is the last VRAM fallback.
                    long? vram = mo["AdapterRAM"] is uint u && u > 0 ? (long)u : null;
                    var driver = mo["DriverVersion"] as string;
                    var pnpId = mo["PNPDeviceID"] as string;
                    rows.Add(new WmiAdapter(rawName, vram,
                        string.IsNullOrWhiteSpace(driver) ? null : driver!.Trim(),
                        VendorFrom(pnpId, rawName)));
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug($"Win32_VideoController unavailable: {ex.Message}");
        }
        return rows;
    }

    private static Dictionary<string, long> ReadClassRegistryVram()
    {
        var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (key is null) return map;

            foreach (var sub in key.GetSubKeyNames())
            {
                // Only four-digit numeric subkeys such as "0000" are read; other subkeys under the
                // class key are skipped.
                if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
                try
                {
                    using var h = key.OpenSubKey(sub);
                    var desc = h?.GetValue("DriverDesc") as string;
                    if (string.IsNullOrWhiteSpace(desc)) continue;
                    // The first entry found for a description wins. The check uses the raw
                    // description while the stored key is trimmed, so a padded later duplicate can
                    // still overwrite.
                    if (ToUInt64(h!.GetValue("HardwareInformation.qwMemorySize")) is { } v && v > 0 && !map.ContainsKey(desc!))
                        map[desc!.Trim()] = (long)v;
                }
                catch { }
            }
        }
        catch { }
        return map;
    }

    private sealed record WmiAdapter(string Name, long? VramBytes, string? Driver, GpuVendor Vendor);
}
