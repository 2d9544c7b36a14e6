using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>
/// NVIDIA's management library, loaded at run time from the driver's nvml.dll, so a PC without
/// an NVIDIA driver simply has no NVML. Only the read-only queries the GPU source needs are bound.
/// Every call returns an nvmlReturn_t; 0 is success.
/// </summary>
internal sealed unsafe class Nvml : IDisposable
{
    const int Success = 0;
    const uint TemperatureGpu = 0;
    const uint ThresholdShutdown = 0;
    const uint ThresholdSlowdown = 1;
    /// <summary>NVML_FI_DEV_MEMORY_TEMP: the memory temperature, read as a field value.</summary>
    const uint FieldMemoryTemp = 82;
    const int NameBuffer = 96;
    /// <summary>nvmlPciInfo_t is 68 bytes: a 16-byte legacy bus id, then domain, bus, device, ...</summary>
    const int PciInfoSize = 68;
    /// <summary>nvmlFieldValue_t is 40 bytes: the value type at 24, the result at 28, the value at 32.</summary>
    const int FieldValueSize = 40;

    readonly IntPtr _lib;
    readonly IntPtr[] _devices;
    readonly delegate* unmanaged[Cdecl]<int> _shutdown;
    readonly delegate* unmanaged[Cdecl]<IntPtr, byte*, uint, int> _getName;
    readonly delegate* unmanaged[Cdecl]<IntPtr, byte*, int> _getPci;
    readonly delegate* unmanaged[Cdecl]<IntPtr, uint, uint*, int> _getTemperature;
    readonly delegate* unmanaged[Cdecl]<IntPtr, uint, uint*, int> _getThreshold;
    readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, int> _getFan;
    readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, int> _getPower;
    readonly delegate* unmanaged[Cdecl]<IntPtr, ulong*, int> _getThrottle;
    readonly delegate* unmanaged[Cdecl]<IntPtr, int, byte*, int> _getFields;
    bool _disposed;

    Nvml(IntPtr lib)
    {
        _lib = lib;
        _shutdown = (delegate* unmanaged[Cdecl]<int>)NativeLibrary.GetExport(lib, "nvmlShutdown");
        _getName = (delegate* unmanaged[Cdecl]<IntPtr, byte*, uint, int>)NativeLibrary.GetExport(lib, "nvmlDeviceGetName");
        _getPci = (delegate* unmanaged[Cdecl]<IntPtr, byte*, int>)NativeLibrary.GetExport(lib, "nvmlDeviceGetPciInfo_v3");
        _getTemperature = (delegate* unmanaged[Cdecl]<IntPtr, uint, uint*, int>)NativeLibrary.GetExport(lib, "nvmlDeviceGetTemperature");
        _getThreshold = (delegate* unmanaged[Cdecl]<IntPtr, uint, uint*, int>)NativeLibrary.GetExport(lib, "nvmlDeviceGetTemperatureThreshold");
        _getFan = (delegate* unmanaged[Cdecl]<IntPtr, uint*, int>)NativeLibrary.GetExport(lib, "nvmlDeviceGetFanSpeed");
        _getPower = (delegate* unmanaged[Cdecl]<IntPtr, uint*, int>)NativeLibrary.GetExport(lib, "nvmlDeviceGetPowerUsage");
        _getThrottle = (delegate* unmanaged[Cdecl]<IntPtr, ulong*, int>)NativeLibrary.GetExport(lib, "nvmlDeviceGetCurrentClocksThrottleReasons");
        // Older drivers lack field values; the memory temperature is then simply absent.
        _getFields = NativeLibrary.TryGetExport(lib, "nvmlDeviceGetFieldValues", out var fields)
            ? (delegate* unmanaged[Cdecl]<IntPtr, int, byte*, int>)fields
            : null;

        var init = (delegate* unmanaged[Cdecl]<int>)NativeLibrary.GetExport(lib, "nvmlInit_v2");
        var count = (delegate* unmanaged[Cdecl]<uint*, int>)NativeLibrary.GetExport(lib, "nvmlDeviceGetCount_v2");
        var byIndex = (delegate* unmanaged[Cdecl]<uint, IntPtr*, int>)NativeLibrary.GetExport(lib, "nvmlDeviceGetHandleByIndex_v2");
        var rc = init();
        if (rc != Success) throw new InvalidOperationException($"NVML did not start (error {rc}).");

        uint n = 0;
        if (count(&n) != Success) n = 0;
        var devices = new List<IntPtr>((int)n);
        for (uint i = 0; i < n; i++)
        {
            IntPtr handle;
            // A device NVML cannot open (lost, or no permission) is left out.
            if (byIndex(i, &handle) == Success) devices.Add(handle);
        }

        _devices = devices.ToArray();
    }

    /// <summary>Loads and starts NVML, or returns null with the reason it is not available.</summary>
    public static Nvml? TryCreate(out string? reason)
    {
        // Current drivers put nvml.dll in System32; older ones in the NVSMI folder.
        var lib = IntPtr.Zero;
        foreach (var path in new[]
                 {
                     "nvml.dll",
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvml.dll"),
                 })
        {
            if (NativeLibrary.TryLoad(path, out lib)) break;
        }

        if (lib == IntPtr.Zero)
        {
            reason = "No NVIDIA driver library (nvml.dll) is installed.";
            return null;
        }

        try
        {
            reason = null;
            return new Nvml(lib);
        }
        catch (Exception ex)
        {
            Log.Debug("Thermal: NVML unavailable: " + ex.Message);
            NativeLibrary.Free(lib);
            reason = "The NVIDIA driver library did not start: " + ex.Message;
            return null;
        }
    }

    public int DeviceCount => _devices.Length;

    public string NameOf(int index)
    {
        var buffer = stackalloc byte[NameBuffer];
        if (_getName(_devices[index], buffer, NameBuffer) != Success) return "";
        var span = new ReadOnlySpan<byte>(buffer, NameBuffer);
        var end = span.IndexOf((byte)0);
        return Encoding.UTF8.GetString(end >= 0 ? span[..end] : span).Trim();
    }

    /// <summary>The device's PCI bus and device (slot) number, or null when NVML does not say.</summary>
    public (uint Bus, uint Slot)? PciOf(int index)
    {
        var buffer = stackalloc byte[PciInfoSize];
        if (_getPci(_devices[index], buffer) != Success) return null;
        var span = new ReadOnlySpan<byte>(buffer, PciInfoSize);
        return (BinaryPrimitives.ReadUInt32LittleEndian(span[20..]), BinaryPrimitives.ReadUInt32LittleEndian(span[24..]));
    }

    /// <summary>One sample of a device; each figure is null when NVML does not give it.</summary>
    public NvmlReading Read(int index)
    {
        var d = _devices[index];
        uint value;
        ulong reasons;
        double? core = _getTemperature(d, TemperatureGpu, &value) == Success ? value : null;
        double? slowdown = _getThreshold(d, ThresholdSlowdown, &value) == Success ? value : null;
        double? shutdown = _getThreshold(d, ThresholdShutdown, &value) == Success ? value : null;
        double? fan = _getFan(d, &value) == Success ? value : null;
        // Power is reported in milliwatts.
        double? watts = _getPower(d, &value) == Success ? value / 1000.0 : null;
        ulong? throttle = _getThrottle(d, &reasons) == Success ? reasons : null;
        return new NvmlReading(NameOf(index), core, slowdown, shutdown, MemoryTemperature(d), fan, watts, throttle);
    }

    double? MemoryTemperature(IntPtr device)
    {
        if (_getFields == null) return null;
        var field = stackalloc byte[FieldValueSize];
        var span = new Span<byte>(field, FieldValueSize);
        span.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(span, FieldMemoryTemp);
        if (_getFields(device, 1, field) != Success || BinaryPrimitives.ReadInt32LittleEndian(span[28..]) != Success) return null;
        // nvmlValueType_t: 0 double, 1 unsigned int, 2 unsigned long, 3 unsigned long long,
        // 4 signed long long, 5 signed int.
        return BinaryPrimitives.ReadInt32LittleEndian(span[24..]) switch
        {
            0 => BinaryPrimitives.ReadDoubleLittleEndian(span[32..]),
            1 or 2 => BinaryPrimitives.ReadUInt32LittleEndian(span[32..]),
            3 => BinaryPrimitives.ReadUInt64LittleEndian(span[32..]),
            4 => BinaryPrimitives.ReadInt64LittleEndian(span[32..]),
            5 => BinaryPrimitives.ReadInt32LittleEndian(span[32..]),
            _ => null,
        };
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _shutdown(); } catch { /* shutdown only */ }
        NativeLibrary.Free(_lib);
    }
}
