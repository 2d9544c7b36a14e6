using CydeLix.Engines.Monitor.Native;

namespace CydeLix.Engines.Monitor.Sampling;

/// <summary>
/// Per physical disk activity from the PhysicalDisk counters. It reads the values of the
/// sampler's last PDH collection and never collects itself.
/// </summary>
internal sealed class DiskSampler
{
    private const string IdleTime = @"\PhysicalDisk(*)\% Idle Time";
    private const string ReadBytes = @"\PhysicalDisk(*)\Disk Read Bytes/sec";
    private const string WriteBytes = @"\PhysicalDisk(*)\Disk Write Bytes/sec";

    private readonly PdhQuery _pdh;

    public DiskSampler(PdhQuery pdh)
    {
        _pdh = pdh;
        pdh.Add(IdleTime);
        pdh.Add(ReadBytes);
        pdh.Add(WriteBytes);
    }

    /// <summary>
    /// One row per disk instance ("0 C:"), without the _Total instance. Active time is the
    /// complement of idle time, as Task Manager shows it.
    /// </summary>
    public IReadOnlyList<DiskStats> Sample()
    {
        var reads = ByInstance(ReadBytes);
        var writes = ByInstance(WriteBytes);
        var disks = new List<DiskStats>();
        foreach (var (name, idle) in _pdh.Array(IdleTime))
        {
            if (name == "_Total") continue;
            disks.Add(new DiskStats
            {
                Name = name,
                ActivePercent = Math.Round(Math.Clamp(100 - idle, 0, 100), 1),
                ReadBytesPerSec = Math.Round(reads.GetValueOrDefault(name), 0),
                WriteBytesPerSec = Math.Round(writes.GetValueOrDefault(name), 0),
            });
        }
        return disks;
    }

    private Dictionary<string, double> ByInstance(string path)
    {
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in _pdh.Array(path)) values[name] = value;
        return values;
    }
}
