/*
 * Immutable records describe a process and CPU, GPU and memory-module hardware; every parameter
 * has a default, so callers set only what they know.
 */
using System;

namespace CydeLix.Engines.Tuning.Copilot;

public sealed record FactProcess(
    int Pid = 0,
    string Name = "",
    double CpuPercent = 0,
    long MemoryBytes = 0,
    double IoBytesPerSec = 0,
    double? GpuPercent = null,
    bool IsSystem = false,
    string Category = "unknown",
    string Explanation = "",
    string? Path = null,
    string? Description = null,
    string? Company = null,
    bool IsSuspended = false,
    DateTime? StartedUtc = null,
    int Threads = 0)
{
    /// <summary>
    /// Set by object initializer, not the constructor, so it is left out of deconstruction but
    /// still counts in record equality.
    /// </summary>
    public bool OnIgnoreList { get; init; }
}

public sealed record FactHardwareCpu(
    string Name = "",
    int Cores = 0,
    int Logical = 0);

public sealed record FactHardwareGpu(
    string Name = "",
    long? VramBytes = null,
    string? Driver = null,
    string Vendor = "other");

public sealed record FactHardwareMemoryModule(
    long CapacityBytes = 0,
    double? SpeedMhz = null,
    string? Manufacturer = null,
    string? Slot = null);
