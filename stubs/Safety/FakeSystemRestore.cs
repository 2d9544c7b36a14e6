// Stand-in for Windows System Restore (the WMI SystemRestore class behind ISystemRestoreApi),
// which this machine does not have. It keeps restore points in memory, numbers them like
// Windows does, stamps them with DMTF times and answers with the Win32 result code it is given.
using System.Globalization;
using CydeLix.Engines.Safety;

namespace CydeLix.Stubs.Safety;

internal sealed class FakeSystemRestore : ISystemRestoreApi
{
    private readonly List<RawRestorePoint> _points = new();
    private readonly Func<DateTime> _clock;

    public FakeSystemRestore(Func<DateTime>? clock = null) => _clock = clock ?? (() => DateTime.UtcNow);

    /// <summary>What IsProtectionEnabled answers; null stands for "could not be read".</summary>
    public bool? Protection { get; set; } = true;

    /// <summary>The code the next creates return; anything but 0 creates nothing.</summary>
    public uint CreateResult { get; set; }

    /// <summary>The creation frequency as the registry would hold it.</summary>
    public uint? FrequencyMinutes { get; set; }

    public void Add(string description, DateTime createdUtc, uint type = 12)
    {
        lock (_points)
            _points.Add(new RawRestorePoint(NextSequence(), description, Dmtf(createdUtc), type));
    }

    public IReadOnlyList<RawRestorePoint> ListRestorePoints()
    {
        lock (_points) return _points.ToList();
    }

    public bool? IsProtectionEnabled() => Protection;

    public uint CreateRestorePoint(string description, uint restorePointType, uint eventType)
    {
        if (CreateResult != 0) return CreateResult;
        // Windows refuses a second point inside the frequency window but still answers success.
        var last = ListRestorePoints().Select(p => RestorePointService.ParseDmtfDateTime(p.CreationTime))
            .DefaultIfEmpty(null).Max();
        if (last is { } at && _clock() - at < TimeSpan.FromMinutes(FrequencyMinutes ?? 24 * 60)) return 0;
        Add(description, _clock(), restorePointType);
        return 0;
    }

    public uint? GetCreationFrequencyMinutes() => FrequencyMinutes;

    public void SetCreationFrequencyMinutes(uint? minutes) => FrequencyMinutes = minutes;

    private uint NextSequence() => _points.Count == 0 ? 1 : _points.Max(p => p.SequenceNumber) + 1;

    /// <summary>yyyyMMddHHmmss.ffffff+000, the form WMI gives times in.</summary>
    private static string Dmtf(DateTime utc) =>
        utc.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
}
