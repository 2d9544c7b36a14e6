using System.Buffers.Binary;
using System.Diagnostics;
using CydeLix.Engines.Thermal.Native;
using static CydeLix.Engines.Thermal.Native.NativeMethods;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>
/// Drive temperatures from the storage stack: IOCTL_STORAGE_QUERY_PROPERTY with
/// StorageDeviceTemperatureProperty on each \\.\PhysicalDriveN. NVMe drives answer for any user;
/// SATA drives answer through SMART, which Windows serves only to an administrator. The first
/// temperature is the drive's own; any further ones (NVMe sensors 1-8) are secondary.
/// </summary>
internal sealed class DriveSource : IThermalSource
{
    const int MaxDrives = 32;
    static readonly TimeSpan Rescan = TimeSpan.FromMinutes(1);

    readonly Func<bool> _isElevated;
    List<Drive> _drives = [];
    long _scanTicks;

    sealed record Drive(int Number, string Name, string Hardware);

    public DriveSource(Func<bool> isElevated)
    {
        _isElevated = isElevated;
        Status = new ThermalSource { Id = "drives", Name = "Drive temperatures", Available = false, Reason = "Not checked yet." };
    }

    public ThermalSource Status { get; private set; }

    public bool Cheap => true;

    public void Sample(SampleContext ctx)
    {
        // Drives come and go (USB); the list is taken again once a minute.
        if (_scanTicks == 0 || Stopwatch.GetElapsedTime(_scanTicks) > Rescan)
        {
            _scanTicks = Stopwatch.GetTimestamp();
            _drives = Scan();
        }

        var answered = 0;
        foreach (var drive in _drives)
        {
            var reply = Query(drive.Number, StorageDeviceTemperatureProperty, Parsers.TemperatureHeaderSize + 32 * Parsers.TemperatureInfoSize);
            var temps = reply is null ? null : Parsers.ParseStorageTemperature(reply);
            var entries = temps?.Entries.Where(e => ThermalUnits.IsPlausible(e.Current)).ToList() ?? [];
            if (temps is null || entries.Count == 0)
            {
                ctx.Sensors.Add(new RawSensor
                {
                    Id = $"drive:{drive.Number}", Name = drive.Name, Group = ThermalGroup.Storage, Hardware = drive.Hardware,
                    Source = "Storage driver",
                    Reason = _isElevated()
                        ? "The drive does not report its temperature."
                        : "The drive did not report its temperature. SATA drives report it only to an administrator.",
                });
                continue;
            }

            answered++;
            for (var i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                ctx.Sensors.Add(new RawSensor
                {
                    Id = i == 0 ? $"drive:{drive.Number}" : $"drive:{drive.Number}:{e.Index}",
                    Name = i == 0 ? drive.Name : $"{drive.Name} sensor {e.Index}",
                    Group = ThermalGroup.Storage,
                    Hardware = drive.Hardware,
                    Source = "Storage driver",
                    Celsius = e.Current,
                    Warning = Parsers.Threshold(temps.Warning) ?? Parsers.Threshold(e.Over),
                    Critical = Parsers.Threshold(temps.Critical),
                    Secondary = i > 0,
                });
            }
        }

        var silent = _drives.Count - answered;
        Status = new ThermalSource
        {
            Id = "drives",
            Name = "Drive temperatures",
            Available = answered > 0,
            NeedsElevation = silent > 0 && !_isElevated() ? true : null,
            Reason = _drives.Count == 0 ? "Windows lists no drives that can be queried."
                : answered == 0 ? "No drive reports its temperature."
                : null,
        };
    }

    static List<Drive> Scan()
    {
        var drives = new List<Drive>();
        for (var n = 0; n < MaxDrives; n++)
        {
            var descriptor = Query(n, StorageDeviceProperty, 1024) is { } raw ? Parsers.ParseDeviceDescriptor(raw) : null;
            if (descriptor is null) continue;
            var name = Parsers.DriveName(descriptor);
            if (name.Length == 0) name = $"Drive {n}";
            var size = Parsers.FormatCapacity(Geometry(n) is { } g ? Parsers.ParseDiskSize(g) : 0);
            drives.Add(new Drive(n, name, size.Length > 0 ? $"{name} ({size})" : name));
        }

        return drives;
    }

    /// <summary>A standard property query on a drive; null when the drive is absent or does not answer.</summary>
    static byte[]? Query(int drive, int propertyId, int size)
    {
        // STORAGE_PROPERTY_QUERY: PropertyId, QueryType (0 = standard), AdditionalParameters.
        var query = new byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(query, propertyId);
        return Control(drive, IOCTL_STORAGE_QUERY_PROPERTY, query, size);
    }

    /// <summary>DISK_GEOMETRY_EX, whose DiskSize gives the capacity.</summary>
    static byte[]? Geometry(int drive) => Control(drive, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, 256);

    static byte[]? Control(int drive, uint code, byte[]? input, int size)
    {
        // No access rights are asked for: both queries are allowed on a handle opened for none,
        // which any user may open.
        using var handle = CreateFileW($@"\\.\PhysicalDrive{drive}", 0, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        if (handle.IsInvalid) return null;
        var output = new byte[size];
        return DeviceIoControl(handle, code, input, input?.Length ?? 0, output, size, out var returned, IntPtr.Zero)
            ? output.AsSpan(0, returned).ToArray()
            : null;
    }

    public void Dispose() { }
}
