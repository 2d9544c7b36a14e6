namespace CydeLix.Engines.Memory;

public sealed record MemoryHardware
{
    /// <summary>
    /// Collections default to empty arrays rather than null, so consumers can enumerate them
    /// without null checks.
    /// </summary>
    public IReadOnlyList<MemoryModuleInfo> Modules { get; init; } = Array.Empty<MemoryModuleInfo>();
    /// <summary>
    /// Nullable values mean the figure could not be determined, unlike SlotsUsed and UsableBytes,
    /// which always carry a number.
    /// </summary>
    public int? SlotsTotal { get; init; }
    public int SlotsUsed { get; init; }
    public long? MaxCapacityBytes { get; init; }
    public long? InstalledBytes { get; init; }
    public long UsableBytes { get; init; }
    public long? HardwareReservedBytes { get; init; }
    public string? ChannelHint { get; init; }
    public long? BootMemoryLimitBytes { get; init; }
    public IReadOnlyList<NumaNodeInfo> NumaNodes { get; init; } = Array.Empty<NumaNodeInfo>();
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One installed memory module as Win32_PhysicalMemory reports it. Speeds are in MT/s and the
/// voltage in millivolts; a field Windows left unknown stays null.
/// </summary>
public sealed record MemoryModuleInfo
{
    public string Slot { get; init; } = "";
    public string? Bank { get; init; }
    public long CapacityBytes { get; init; }
    public string? Type { get; init; }
    public string? FormFactor { get; init; }
    public int? RatedSpeedMTs { get; init; }
    public int? ConfiguredSpeedMTs { get; init; }
    public string? Manufacturer { get; init; }
    public string? PartNumber { get; init; }
    public string? SerialNumber { get; init; }
    public int? VoltageMv { get; init; }
    public bool? Ecc { get; init; }
    public int? Rank { get; init; }
}

/// <summary>One NUMA node and the memory still available on it; null when Windows did not say.</summary>
public sealed record NumaNodeInfo(int Node, long? AvailableBytes);
