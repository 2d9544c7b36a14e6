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
