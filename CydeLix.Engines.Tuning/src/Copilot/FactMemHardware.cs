using System.Linq;
using CydeLix.Core;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>One physical memory module from SMBIOS Type 17.</summary>
public sealed record FactMemModule(
    string  Slot            = "",
    long    CapacityBytes   = 0,
    string? Type            = null,    // "DDR5", "DDR4"
    string? FormFactor      = null,    // "DIMM" | "SODIMM"
    double? RatedSpeedMTs   = null,    // SMBIOSMemorySpeed (Type 17 field)
    double? ConfiguredSpeedMTs = null, // ConfiguredMemorySpeed — actual ran-at frequency
    string? Manufacturer    = null,
    string? PartNumber      = null,
    bool?   Ecc             = null);

/// <summary>
/// Hardware-side RAM truth: physical sticks, slot count, max supported, ECC.
/// Pagefile sizing is meaningless without this — you need to know how much
/// RAM is actually installed before arguing about pagefile size.
/// </summary>
public sealed record FactMemHardware(
    FactMemModule[]? Modules            = null,
    int?             SlotsTotal         = null,
    int              SlotsUsed          = 0,
    long?            MaxCapacityBytes   = null,   // SMBIOS Type 16 (Physical Memory Array)
    long?            InstalledBytes     = null,   // sum of capacity across detected sticks
    long             UsableBytes        = 0,      // visible to OS, post-reservations
    long?            HardwareReservedBytes = null,
    string?          ChannelHint        = null,   // "single" | "dual" | "flex" | "unknown"
    string[]?        Notes              = null);
