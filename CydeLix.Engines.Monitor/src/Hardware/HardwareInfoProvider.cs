/*
 * Builds a snapshot of the machine's CPU, GPUs, memory, disks, board, BIOS and OS, and rates it
 * with a performance tier. Data comes from WMI, the registry, a native memory call and an
 * NVIDIA-SMI reader. GetAsync returns a recent snapshot without locking. Otherwise it takes a
 * one-slot semaphore and runs Build on the thread pool. Build calls the readers in a fixed order,
 * then hands logical CPU count, total memory and the GPU list to HardwareTierDetector and
 * RefineTier. Each reader catches its own failures, logs at debug level and falls back to
 * registry, runtime or default values, so one broken provider leaves the others' data intact.
 */
using System.Management;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CydeLix.Core;
using CydeLix.Core.Logging;
using CydeLix.Engines.Monitor.Native;
using CydeLix.Engines.Monitor.Sampling;
using Microsoft.Win32;

namespace CydeLix.Engines.Monitor.Hardware;

/// <summary>
/// Collects static hardware details (CPU, GPU, RAM, disks, board, OS).
/// Values come from WMI and the Windows registry; everything is best-effort because some providers may be
/// disabled, corrupted or slow on a given machine — missing values are simply reported as null.
/// The result is cached for ten minutes.
/// </summary>
internal sealed class HardwareInfoProvider
{
    /// <summary>
    /// A snapshot older than this is rebuilt. It is checked against _cachedUtc both before and
    /// after taking the gate.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);
    private readonly GpuAdapterCatalog _gpus;
    private readonly NvidiaSmi _nvidia;
    /// <summary>
    /// The single slot serialises builds. Concurrent callers that miss the cache wait here and then
    /// reuse the first caller's result instead of each running the WMI queries.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Written only while holding _gate, always together with _cachedUtc.
    /// </summary>
    private HardwareInfo? _cached;
    private DateTime _cachedUtc;

    public HardwareInfoProvider(GpuAdapterCatalog gpus, NvidiaSmi nvidia)
    {
        _gpus = gpus;
        _nvidia = nvidia;
    }

    public async Task<HardwareInfo> GetAsync(CancellationToken ct)
    {
        // This is the fast path and skips the semaphore. A snapshot built 9 minutes 59 seconds ago
        // is returned. At exactly 10 minutes the difference is no longer less than Ttl, so the
        // call goes to the gate.
        var cached = _cached;
        if (cached is not null && DateTime.UtcNow - _cachedUtc < Ttl)
        {
            return cached;
        }
        // Waiting is outside the try, so a caller cancelled while waiting throws before acquiring
        // and never reaches the Release in finally.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have finished a build while this one waited, so the check is
            // repeated and that result is reused.
            cached = _cached;
            if (cached is not null && DateTime.UtcNow - _cachedUtc < Ttl)
            {
                return cached;
            }
            // If Build throws, including on cancellation, the old cache stays as it was and
            // finally still releases the gate.
            var info = await Task.Run(() => Build(ct), ct).ConfigureAwait(false);
            _cached = info;
            _cachedUtc = DateTime.UtcNow;
            return info;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Cancellation is checked only between the first five readers. Once ReadDisks has finished,
    /// the board, OS and tier steps run to completion. A WMI query already running is not
    /// interrupted by the token.
    /// </summary>
    private HardwareInfo Build(CancellationToken ct)
    {
        var cpu = ReadCpu();
        ct.ThrowIfCancellationRequested();
        var gpus = ReadGpus();
        ct.ThrowIfCancellationRequested();
        var memory = ReadMemory();
        ct.ThrowIfCancellationRequested();
        var disks = ReadDisks();
        ct.ThrowIfCancellationRequested();
        var board = ReadMotherboard();
        var os = ReadOs();
        // The base tier is derived from logical CPU count and total memory bytes only; RefineTier
        // then adjusts it using the GPU list.
        var tier = RefineTier(HardwareTierDetector.Detect(cpu.Logical, memory.TotalBytes), cpu, gpus);
        return new HardwareInfo
        {
            Cpu = cpu,
            Gpus = gpus,
            Memory = memory,
            Disks = disks,
            Motherboard = board,
            Os = os,
            Tier = tier,
        };
    }

    /// <summary>
    /// Adapts the raw <see cref="HardwareTierDetector"/> result with machine-specific signals.
    /// Machines with a strong discrete GPU (dedicated VRAM &gt;= 6 GiB) and a reasonable CPU are
    /// promoted past their RAM-only tier; machines without a discrete GPU (&gt;= 2 GiB) are never rated above Mid.
    /// </summary>
    internal static HardwareTier RefineTier(HardwareTier baseTier, HardwareCpu cpu, IReadOnlyList<HardwareGpu> gpus)
    {
        // A card counts as discrete only if it is NVIDIA or AMD with at least 2 GiB of VRAM; other
        // vendors never promote the tier or block the High cap.
        var discrete = gpus.Where(g => g.Vendor is GpuVendor.Nvidia or GpuVendor.Amd && g.VramBytes >= 2L * 1024 * 1024 * 1024).ToList();
        // The threshold is 6 GiB, which is 6,442,450,944 bytes. An 8 GiB card is strong; a 4 GiB
        // card is discrete but not strong. A GPU whose VRAM is unknown (null) fails both
        // comparisons and never counts.
        var strongGpu = discrete.Any(g => g.VramBytes >= 6L * 1024 * 1024 * 1024);
        // Promotion is one step at most: Mid becomes High with 8+ logical CPUs, Low becomes
        // Mid with 6+. A 6 GiB card with 6 logical CPUs lifts Low to Mid but leaves Mid
        // as it is.
        if (strongGpu && cpu.Logical >= 8 && baseTier == HardwareTier.Mid)
        {
            // For example, a Mid base with 16 logical CPUs and an 8 GiB NVIDIA card becomes High.
            return HardwareTier.High;
        }
        if (strongGpu && cpu.Logical >= 6 && baseTier == HardwareTier.Low)
        {
            return HardwareTier.Mid;
        }
        // This cap runs only when the base tier is already High, so a promoted result can never
        // be lowered again.
        if (discrete.Count == 0 && baseTier == HardwareTier.High)
        {
            // For example, a High base whose only adapters are from another vendor, or an AMD card
            // reporting 1 GiB, is lowered to Mid.
            return HardwareTier.Mid;
        }
        return baseTier;
    }

    /// <summary>
    /// Handles several Win32_Processor instances, one per socket. Core counts are summed. Name,
    /// clock, caches and socket come from the first instance that supplies each one. The registry
    /// fills in the name and clock only when WMI gave no name.
    /// </summary>
    private static HardwareCpu ReadCpu()
    {
        var name = "";
        var cores = 0;
        // Starting value for the logical count. It is only ever raised by WMI, never lowered.
        var logical = Environment.ProcessorCount;
        int? baseMhz = null;
        int? maxMhz = null;
        int? l2 = null;
        int? l3 = null;
        string? socket = null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, L2CacheSize, L3CacheSize, SocketDesignation FROM Win32_Processor");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    if (name.Length == 0)
                    {
                        name = (mo["Name"] as string)?.Trim() ?? "";
                    }
                    // Running total across sockets: two instances of 8 cores give 16.
                    cores += ToInt(mo["NumberOfCores"]);
                    var threads = ToInt(mo["NumberOfLogicalProcessors"]);
                    // Threads are compared per instance, not summed. With two sockets of 16
                    // threads each and ProcessorCount 32, logical stays 32.
                    if (threads > 0 && cores > 0)
                    {
                        logical = Math.Max(logical, threads);
                    }
                    // ??= keeps the first positive value. NullIfZero turns a missing or unreadable
                    // 0 into null, so a later instance can still fill the value. MaxClockSpeed is
                    // stored as baseMhz.
                    baseMhz ??= NullIfZero(ToInt(mo["MaxClockSpeed"]));
                    l2 ??= NullIfZero(ToInt(mo["L2CacheSize"]));
                    l3 ??= NullIfZero(ToInt(mo["L3CacheSize"]));
                    socket ??= (mo["SocketDesignation"] as string)?.Trim();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Win32_Processor unavailable: " + ex.Message);
        }

        if (name.Length == 0)
        {
            try
            {
                // Reads the key of processor 0 only. "~MHz" is accepted only when it comes back as
                // a positive int, and only if WMI gave no clock.
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                // A missing key or value gives "CPU"; so does any exception in the catch below.
                name = (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "CPU";
                baseMhz ??= key?.GetValue("~MHz") is int mhz && mhz > 0 ? mhz : null;
            }
            catch
            {
                name = "CPU";
            }
        }
        // Collapses runs of whitespace, e.g. "Intel(R)   Core(TM)" becomes "Intel(R) Core(TM)".
        name = Regex.Replace(name, @"\s+", " ");

        // When WMI reported no cores, the logical count stands in for the core count.
        if (cores == 0)
        {
            cores = logical;
        }

        return new HardwareCpu
        {
            Name = name,
            Cores = cores,
            Logical = logical,
            BaseMhz = baseMhz,
            MaxMhz = maxMhz,
            L2Kb = l2,
            L3Kb = l3,
            Socket = string.IsNullOrEmpty(socket) ? null : socket,
        };
    }

    /// <summary>
    /// Calls the NVIDIA reader synchronously; this is acceptable because Build already runs on a
    /// thread-pool thread. It uses CancellationToken.None, so Build's token does not stop it. Any
    /// failure leaves an empty list, and VRAM then comes only from the adapter catalog.
    /// </summary>
    private IReadOnlyList<HardwareGpu> ReadGpus()
    {
        var list = new List<HardwareGpu>();
        IReadOnlyList<NvidiaGpuReading> nvidia = Array.Empty<NvidiaGpuReading>();
        try
        {
            nvidia = _nvidia.ReadAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch
        {
        }

        // Produces one entry per catalog adapter. NVIDIA readings never add entries of their own.
        foreach (var adapter in _gpus.HardwareAdapters)
        {
            // When the adapter reports no VRAM, fall back to the matching NVIDIA-SMI reading.
            var vram = adapter.VramBytes is > 0 ? adapter.VramBytes : nvidia.FirstOrDefault(n => string.Equals(n.Name, adapter.Name, StringComparison.OrdinalIgnoreCase))?.MemoryTotalBytes;
            // Zero, negative or missing VRAM becomes null, which RefineTier treats as not
            // discrete.
            list.Add(new HardwareGpu { Name = adapter.Name, VramBytes = vram is > 0 ? vram : null, Driver = adapter.Driver, Vendor = adapter.Vendor });
        }
        return list;
    }

    /// <summary>
    /// Builds the module list from Win32_PhysicalMemory and the slot count from
    /// Win32_PhysicalMemoryArray. The total is the sum of module capacities, with
    /// GlobalMemoryStatusEx as the fallback.
    /// </summary>
    private static HardwareMemory ReadMemory()
    {
        var modules = new List<HardwareMemoryModule>();
        int? slots = null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Capacity, Speed, ConfiguredClockSpeed, Manufacturer, DeviceLocator, BankLabel FROM Win32_PhysicalMemory");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    var capacity = ToLong(mo["Capacity"]);
                    // Modules with zero or unreadable capacity are skipped, so they appear neither
                    // in the list nor in the total.
                    if (capacity <= 0)
                    {
                        continue;
                    }
                    // The configured speed is preferred over the rated speed. A configured 0 with
                    // a rated 3200 gives 3200.
                    var speed = NullIfZero(ToInt(mo["ConfiguredClockSpeed"])) ?? NullIfZero(ToInt(mo["Speed"]));
                    var mfg = (mo["Manufacturer"] as string)?.Trim();
                    // Placeholder vendors are treated as unknown: all '0' or 'F' characters such
                    // as "0000" or "FFFF", or the word "Unknown". The empty check runs first
                    // because All would be true for an empty string.
                    if (string.IsNullOrEmpty(mfg) || mfg.All(c => c is '0' or 'F' or 'f') || mfg.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                    {
                        mfg = null;
                    }
                    // DeviceLocator is preferred; BankLabel is the fallback, and an empty result
                    // becomes null.
                    var slot = (mo["DeviceLocator"] as string)?.Trim();
                    if (string.IsNullOrEmpty(slot))
                    {
                        slot = (mo["BankLabel"] as string)?.Trim();
                    }
                    modules.Add(new HardwareMemoryModule { CapacityBytes = capacity, SpeedMhz = speed, Manufacturer = mfg, Slot = string.IsNullOrEmpty(slot) ? null : slot });
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Win32_PhysicalMemory unavailable: " + ex.Message);
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    var devices = ToInt(mo["MemoryDevices"]);
                    if (devices > 0)
                    {
                        // Slot counts are summed across arrays, so arrays of 4 and 4 give 8. The
                        // value stays null when no array reports a positive count.
                        slots = (slots ?? 0) + devices;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Win32_PhysicalMemoryArray unavailable: " + ex.Message);
        }

        // If the enumeration above failed partway, the modules read before the failure still count
        // toward the total.
        var total = modules.Sum(m => m.CapacityBytes);
        if (total <= 0)
        {
            try
            {
                // The API requires dwLength to be set to the structure size before the call. The
                // total is left at 0 if the call fails.
                var status = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
                if (NativeMethods.GlobalMemoryStatusEx(ref status))
                {
                    total = (long)status.ullTotalPhys;
                }
            }
            catch
            {
            }
        }

        // DefaultIfEmpty(0) keeps Max from throwing when no module reports a speed, and 0 then
        // becomes null.
        var fastest = modules.Where(m => m.SpeedMhz is > 0).Select(m => m.SpeedMhz!.Value).DefaultIfEmpty(0).Max();
        return new HardwareMemory
        {
            TotalBytes = total,
            SpeedMhz = fastest > 0 ? fastest : null,
            Slots = slots,
            Modules = modules,
        };
    }

    /// <summary>
    /// Joins two WMI passes per drive, then returns the drives largest first.
    /// </summary>
    private static IReadOnlyList<HardwareDisk> ReadDisks()
    {
        // Pass 1 — KIND (SSD/HDD) from MSFT_PhysicalDisk, exposed on Windows 8+ / Windows Server 2012+.
        var physical = new List<PhysicalDisk>();
        try
        {
            // Uses the storage namespace rather than the default one. If the namespace or class is
            // absent, the exception is caught and physical stays empty, so each drive relies only
            // on Win32_DiskDrive signals.
            using var searcher = new ManagementObjectSearcher(
                new ManagementScope(@"root\Microsoft\Windows\Storage"),
                new ObjectQuery("SELECT DeviceId, FriendlyName, SerialNumber, MediaType, BusType FROM MSFT_PhysicalDisk"));
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    // MediaType and BusType go through ToInt, so missing values become 0, and 0
                    // matches no case in KindFrom or BusFrom.
                    physical.Add(new PhysicalDisk(
                        mo["DeviceId"] as string,
                        (mo["FriendlyName"] as string)?.Trim(),
                        (mo["SerialNumber"] as string)?.Trim(),
                        ToInt(mo["MediaType"]),
                        ToInt(mo["BusType"])));
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("MSFT_PhysicalDisk unavailable: " + ex.Message);
        }

        // Pass 2 — the drive itself, with bus interface and model/serial.
        var list = new List<HardwareDisk>();
        // Drives read before a mid-enumeration failure are kept in the returned list.
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Index, Model, Size, InterfaceType, SerialNumber, MediaType, PNPDeviceID FROM Win32_DiskDrive");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    var index = ToInt(mo["Index"]);
                    var model = (mo["Model"] as string)?.Trim() ?? "Disk";
                    var size = ToLong(mo["Size"]);
                    var iface = (mo["InterfaceType"] as string)?.Trim();
                    var serial = (mo["SerialNumber"] as string)?.Trim();
                    var wmiMedia = (mo["MediaType"] as string)?.Trim();
                    var pnp = mo["PNPDeviceID"] as string ?? "";

                    // Join order: DeviceId equal to the Win32 Index as text, then serial (only
                    // when non-empty, case-insensitive), then friendly name against model. The
                    // first hit wins. With no hit, phys is null.
                    var phys = physical.FirstOrDefault(p => p.DeviceId == index.ToString())
                        ?? physical.FirstOrDefault(p => !string.IsNullOrEmpty(serial) && string.Equals(p.Serial, serial, StringComparison.OrdinalIgnoreCase))
                        ?? physical.FirstOrDefault(p => string.Equals(p.FriendlyName, model, StringComparison.OrdinalIgnoreCase));

                    // Without a match, msftMedia and busType are null, so only the interface, WMI
                    // media string and PNP ID decide.
                    var (kind, media) = KindFrom(phys?.MediaType, phys?.BusType, iface, wmiMedia, pnp);
                    var bus = BusFrom(phys?.BusType, iface, pnp);
                    list.Add(new HardwareDisk { Model = model, SizeBytes = size, Bus = bus, Kind = kind, Serial = string.IsNullOrEmpty(serial) ? null : serial, MediaType = media });
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Win32_DiskDrive unavailable: " + ex.Message);
        }

        return list.OrderByDescending(d => d.SizeBytes).ToList();
    }

    /// <summary>
    /// Resolve the drive kind from the best available signal set. Order matters: removable flags are checked first
    /// so a USB stick is reported as removable even when it reports MediaType=4.
    /// </summary>
    internal static (DriveKind Kind, string? Media) KindFrom(int? msftMedia, int? busType, string? iface, string? wmiMedia, string pnp)
    {
        // Bus types 7, 12 and 13 are the ones BusFrom labels usb, sd and mmc.
        var removable = busType is 7 or 12 or 13
            || string.Equals(iface, "USB", StringComparison.OrdinalIgnoreCase)
            || wmiMedia?.Contains("Removable", StringComparison.OrdinalIgnoreCase) == true
            || pnp.StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase);

        // Any other value, including 0 for missing, leaves media unknown here.
        string? media = msftMedia switch
        {
            3 => "HDD",
            4 => "SSD",
            5 => "SCM",
            _ => null,
        };
        // The NVMe rule is applied only when MSFT_PhysicalDisk gave no media type.
        if (media is null && (busType == 17 || pnp.Contains("NVMe", StringComparison.OrdinalIgnoreCase)))
        {
            media = "SSD"; // NVMe by definition.
        }

        if (removable)
        {
            // Removable wins over media. A USB SSD reporting MediaType 4 gives (Removable, "SSD");
            // with no media it gives (Removable, "Removable").
            return (DriveKind.Removable, media ?? "Removable");
        }
        // SCM is classed with SSDs but keeps its own label. When nothing is known, the raw
        // Win32_DiskDrive media string is returned unchanged.
        return media switch
        {
            "SSD" or "SCM" => (DriveKind.Ssd, media),
            "HDD" => (DriveKind.Hdd, media),
            _ => (DriveKind.Unknown, wmiMedia),
        };
    }

    /// <summary>Map the Storage Spaces BusType enum (0..18) to a lowercase label; falls back to PNP / interface type.</summary>
    internal static string? BusFrom(int? busType, string? iface, string pnp) => busType switch
    {
        17 => "nvme",
        11 => "sata",
        7 => "usb",
        10 => "sas",
        8 => "raid",
        3 => "ata",
        1 => "scsi",
        12 => "sd",
        13 => "mmc",
        6 => "fibre",
        9 => "iscsi",
        14 => "virtual",
        15 => "fileBackedVirtual",
        16 => "spaces",
        _ => pnp.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ? "nvme" : string.IsNullOrEmpty(iface) ? null : iface.ToLowerInvariant(),
    };

    /// <summary>
    /// Reads only the first instance of each class. The method returns null when neither
    /// manufacturer nor product is known, discarding any BIOS string read.
    /// </summary>
    private static HardwareMotherboard? ReadMotherboard()
    {
        string? manufacturer = null;
        string? product = null;
        string? bios = null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    manufacturer = (mo["Manufacturer"] as string)?.Trim();
                    product = (mo["Product"] as string)?.Trim();
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Win32_BaseBoard unavailable: " + ex.Message);
        }

        try
        {
            using var bSearcher = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            foreach (ManagementObject mo in bSearcher.Get())
            {
                using (mo)
                {
                    var version = (mo["SMBIOSBIOSVersion"] as string)?.Trim();
                    var release = mo["ReleaseDate"] as string;
                    // The result is the version, plus " (yyyy-MM-dd)" when the CIM datetime
                    // parses; a parse failure leaves just the version.
                    if (!string.IsNullOrEmpty(version))
                    {
                        bios = version;
                        if (!string.IsNullOrEmpty(release))
                        {
                            try
                            {
                                bios += $" ({ManagementDateTimeConverter.ToDateTime(release):yyyy-MM-dd})";
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Stops after the first BIOS instance even when its version is empty.
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Win32_BIOS unavailable: " + ex.Message);
        }

        if (string.IsNullOrEmpty(manufacturer) && string.IsNullOrEmpty(product))
        {
            return null;
        }
        return new HardwareMotherboard { Manufacturer = manufacturer ?? "", Product = product ?? "", Bios = bios };
    }

    /// <summary>
    /// Takes the first Win32_OperatingSystem instance, enriches it from the CurrentVersion registry
    /// key, applies the remaining fallbacks, then corrects the product name by build number.
    /// </summary>
    private static HardwareOs ReadOs()
    {
        var name = "";
        var version = "";
        var build = "";
        // The runtime value, lowercased (e.g. "x64"), is kept unless WMI supplies OSArchitecture.
        var arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        DateTime? installed = null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber, InstallDate, OSArchitecture FROM Win32_OperatingSystem");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    name = (mo["Caption"] as string)?.Trim() ?? "";
                    version = (mo["Version"] as string)?.Trim() ?? "";
                    build = (mo["BuildNumber"] as string)?.Trim() ?? "";
                    var osArch = (mo["OSArchitecture"] as string)?.Trim();
                    if (!string.IsNullOrEmpty(osArch))
                    {
                        // Maps the WMI string: "64-bit" gives x64, "ARM 64-bit Processor" gives
                        // arm64, and anything without "64" such as "32-bit" gives x86.
                        arch = osArch.Contains("64", StringComparison.Ordinal) ? (osArch.Contains("ARM", StringComparison.OrdinalIgnoreCase) ? "arm64" : "x64") : "x86";
                    }
                    var installRaw = mo["InstallDate"] as string;
                    if (installRaw is not null)
                    {
                        try
                        {
                            // The converter yields local time, so the result is converted to UTC
                            // for InstalledUtc.
                            installed = ManagementDateTimeConverter.ToDateTime(installRaw).ToUniversalTime();
                        }
                        catch
                        {
                        }
                    }
                }
                break;
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Win32_OperatingSystem unavailable: " + ex.Message);
        }

        // Registry adds the marketing version (e.g. "23H2") plus the UBR that completes the build string,
        // and the install date as a fallback when WMI did not provide one.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var displayVersion = key?.GetValue("DisplayVersion") as string;
            // Read only when stored as a DWORD; any other value kind gives null.
            var ubr = key?.GetValue("UBR") as int?;
            if (name.Length == 0)
            {
                name = key?.GetValue("ProductName") as string ?? "Windows";
            }
            if (build.Length == 0)
            {
                build = key?.GetValue("CurrentBuildNumber") as string ?? "";
            }
            // The UBR is appended only to a bare build, so "12345" with UBR 678 becomes
            // "12345.678", and a build that already has a dot is left alone.
            if (ubr is > 0 && build.Length > 0 && !build.Contains('.'))
            {
                build = $"{build}.{ubr}";
            }
            if (!string.IsNullOrEmpty(displayVersion))
            {
                // For example, DisplayVersion "23H2" with WMI version "10.0.22631" gives "23H2
                // (10.0.22631)".
                version = version.Length > 0 ? $"{displayVersion} ({version})" : displayVersion;
            }
            // The registry InstallDate is Unix seconds, used only when WMI gave no date.
            installed ??= (key?.GetValue("InstallDate") is int raw && raw > 0)
                ? DateTimeOffset.FromUnixTimeSeconds(raw).UtcDateTime
                : null;
        }
        catch
        {
        }

        if (name.Length == 0)
        {
            name = "Windows";
        }
        // The version falls back to the runtime-reported OS version when neither WMI nor the
        // registry supplied one.
        if (version.Length == 0)
        {
            version = Environment.OSVersion.Version.ToString();
        }

        // Some Windows 11 installs still report "Windows 10 <build 22000+>" because the version branding has not been updated for new SKUs.
        if (name.Contains("Windows 10", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(build.Split('.')[0], out var build10)
            && build10 >= 22000)
        {
            name = name.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
        }

        return new HardwareOs { Name = name, Version = version, Build = build, InstalledUtc = installed, Architecture = arch };
    }

    /// <summary>
    /// WMI values arrive boxed in various integer and string types. Null or a failed conversion,
    /// such as a uint above int.MaxValue, yields 0, which callers treat as missing.
    /// </summary>
    private static int ToInt(object? v)
    {
        try
        {
            return v is null ? 0 : Convert.ToInt32(v);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Used for byte sizes beyond int range, e.g. a 16 GiB module's capacity of 17,179,869,184.
    /// Null or a failed conversion yields 0.
    /// </summary>
    private static long ToLong(object? v)
    {
        try
        {
            return v is null ? 0L : Convert.ToInt64(v);
        }
        catch
        {
            return 0L;
        }
    }

    /// <summary>
    /// Negative values also become null.
    /// </summary>
    private static int? NullIfZero(int v) => v > 0 ? v : null;

    /// <summary>
    /// Holds one MSFT_PhysicalDisk row, used only for matching inside ReadDisks.
    /// </summary>
    private sealed record PhysicalDisk(string? DeviceId, string? FriendlyName, string? Serial, int MediaType, int BusType);
}
