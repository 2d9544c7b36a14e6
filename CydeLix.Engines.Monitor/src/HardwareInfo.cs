using CydeLix.Core;

namespace CydeLix.Engines.Monitor;

/// <summary>
/// Read-only hardware identity snapshot for the Monitor dashboard: processor, GPUs, memory,
/// storage, motherboard, OS, plus a rough device class.
/// </summary>
public sealed record HardwareInfo
{
    /// <summary>
    /// Defaults are empty objects, never null, so a partial probe still serializes as a complete
    /// shape.
    /// </summary>
    public HardwareCpu Cpu { get; init; } = new();

    /// <summary>One entry per adapter. Empty by default.</summary>
    public IReadOnlyList<HardwareGpu> Gpus { get; init; } = Array.Empty<HardwareGpu>();

    public HardwareMemory Memory { get; init; } = new();

    public IReadOnlyList<HardwareDisk> Disks { get; init; } = Array.Empty<HardwareDisk>();

    public HardwareMotherboard Motherboard { get; init; } = new();

    public HardwareOs Os { get; init; } = new();

    /// <summary>Rough device class — see <see cref="HardwareTier"/>.</summary>
    public HardwareTier Tier { get; init; } = HardwareTier.Mid;
}
