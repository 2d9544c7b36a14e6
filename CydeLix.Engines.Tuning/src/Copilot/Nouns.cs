namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>One drive: model, size, bus and kind.</summary>
public sealed record FactHardwareDisk(
    string Model = "", long SizeBytes = 0, string Bus = null, string Kind = "unknown");

/// <summary>Windows identity: friendly name, release id / version, assembled build version, install date.</summary>
public sealed record FactHardwareOs(
    string Name = "", string Version = "", string Build = "", DateTime? InstalledUtc = null);

/// <summary>
/// The machine's hardware layout.
/// </summary>
public sealed record FactHardware(
    FactHardwareCpu Cpu = null,
    FactHardwareGpu[] Gpus = null,
    FactHardwareMemory Memory = null,
    FactHardwareDisk[] Disks = null,
    FactHardwareOs Os = null,
    string Tier = "mid");
