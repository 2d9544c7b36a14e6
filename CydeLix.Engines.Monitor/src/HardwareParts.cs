/*
 * Immutable, init-only records describe one machine's parts, and HardwareInfo composes them into a
 * single snapshot. Text fields default to empty strings and lists default to empty arrays, so
 * consumers never see null for these. Nullable members let an unreported value stay distinct from
 * zero or empty.
 */
using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Monitor;

/// <summary>GPU adapter.</summary>
public sealed record HardwareGpu
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Null means the adapter's memory size is unknown, which is distinct from zero bytes.
    /// </summary>
    public long? VramBytes { get; init; }
    public string? Driver { get; init; }
    public GpuVendor Vendor { get; init; } = GpuVendor.Other;
}

/// <summary>A single RAM DIMM. Speed in MHz.</summary>
public sealed record HardwareMemoryModule
{
    public long CapacityBytes { get; init; }
    public int? SpeedMhz { get; init; }
    public string? Manufacturer { get; init; }
    public string? Slot { get; init; }
}

/// <summary>Aggregate RAM state.</summary>
public sealed record HardwareMemory
{
    /// <summary>
    /// Nothing here computes this from the Modules capacities, so the two values are set
    /// independently.
    /// </summary>
    public long TotalBytes { get; init; }
    public int? Slots { get; init; }
    public int? SpeedMhz { get; init; }
    public IReadOnlyList<HardwareMemoryModule> Modules { get; init; } = Array.Empty<HardwareMemoryModule>();
}

/// <summary>A single physical drive.</summary>
public sealed record HardwareDisk
{
    public string Model { get; init; } = "";
    public long SizeBytes { get; init; }
    public string? Bus { get; init; }
    /// <summary>
    /// Unknown is the default until a creator classifies the drive.
    /// </summary>
    public DriveKind Kind { get; init; } = DriveKind.Unknown;
    public string? Serial { get; init; }
    public string? MediaType { get; init; }
}

/// <summary>Motherboard and BIOS.</summary>
public sealed record HardwareMotherboard
{
    public string Manufacturer { get; init; } = "";
    public string Product { get; init; } = "";
    public string? Bios { get; init; }
}

/// <summary>Windows version and install date.</summary>
public sealed record HardwareOs
{
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string Build { get; init; } = "";
    /// <summary>
    /// The type does not enforce UTC; DateTime.Kind is whatever the creator sets.
    /// </summary>
    public DateTime? InstalledUtc { get; init; }
    public string Architecture { get; init; } = "";
}
