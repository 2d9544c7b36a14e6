/*
 * Plain init-only data records describe one system-monitoring sample: CPU, memory, GPUs, disks,
 * network, temperatures and power, all gathered into MonitorSnapshot. Two request records carry
 * subscription parameters. Each collection and string has a default, so an instance built without
 * them holds empty values rather than null.
 */
using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Monitor
{
    public sealed record CpuStats
    {
        public double TotalPercent { get; init; }
        /// <summary>
        /// Defaults to an empty array, so a CpuStats built without core data has zero cores rather
        /// than a null list.
        /// </summary>
        public IReadOnlyList<double> PerCore { get; init; } = Array.Empty<double>();
        /// <summary>Null when the base clock is unknown.</summary>
        public double? FrequencyMhz { get; init; }
        public string Name { get; init; } = "";
        public int Processes { get; init; }
        public int Threads { get; init; }
        public int Handles { get; init; }
    }

    public sealed record MemoryStats
    {
        public long TotalBytes { get; init; }
        public long AvailableBytes { get; init; }
        /// <summary>
        /// Stored on its own rather than computed from TotalBytes and AvailableBytes, so nothing
        /// here keeps the three consistent.
        /// </summary>
        public long UsedBytes { get; init; }
        public long CommitBytes { get; init; }
        public long CommitLimitBytes { get; init; }
        public long CachedBytes { get; init; }
        /// <summary>
        /// Nullable, unlike the other memory fields, so a missing reading can be told apart from
        /// zero.
        /// </summary>
        public double? PageFaultsPerSec { get; init; }
    }

    /// <summary>Null fields were not read, which differs from a real zero.</summary>
    public sealed record GpuStats
    {
        public string Name { get; init; } = "";
        public double? UsagePercent { get; init; }
        public long? MemoryUsedBytes { get; init; }
        public long? MemoryTotalBytes { get; init; }
        public double? TemperatureC { get; init; }
        public int AdapterIndex { get; init; }
    }

    /// <summary>One physical disk; ActivePercent is the time it was busy, 0-100.</summary>
    public sealed record DiskStats
    {
        public string Name { get; init; } = "";
        public double ReadBytesPerSec { get; init; }
        public double WriteBytesPerSec { get; init; }
        public double ActivePercent { get; init; }
    }

    public sealed record NetStats
    {
        public string Name { get; init; } = "";
        public double RxBytesPerSec { get; init; }
        public double TxBytesPerSec { get; init; }
        public bool IsUp { get; init; }
    }

    public sealed record TempStats
    {
        public string Sensor { get; init; } = "";
        public double Celsius { get; init; }
        public TempSource Source { get; init; }
    }

    public sealed record PowerStats
    {
        public bool OnBattery { get; init; }
        public int? BatteryPercent { get; init; }
        public string? Plan { get; init; } = "";
        public string? PlanGuid { get; init; }
    }

    /// <summary>
    /// Record equality compares the list properties by reference, so two snapshots with equal but
    /// separate lists are not equal.
    /// </summary>
    public sealed record MonitorSnapshot
    {
        public long TimestampMs { get; init; }
        public CpuStats Cpu { get; init; } = new();
        public MemoryStats Memory { get; init; } = new();
        public IReadOnlyList<GpuStats> Gpus { get; init; } = Array.Empty<GpuStats>();
        public IReadOnlyList<DiskStats> Disks { get; init; } = Array.Empty<DiskStats>();
        public IReadOnlyList<NetStats> Network { get; init; } = Array.Empty<NetStats>();
        public IReadOnlyList<TempStats> Temps { get; init; } = Array.Empty<TempStats>();
        public PowerStats Power { get; init; } = new();
        public long UptimeMs { get; init; }
        /// <summary>
        /// Defaults to 100, so a snapshot that never sets this reads as fully healthy.
        /// </summary>
        public int HealthScore { get; init; } = 100;
    }

    public sealed record MonitorSubscribeRequest
    {
        /// <summary>
        /// Null means the caller gave no interval.
        /// </summary>
        public int? IntervalMs { get; init; }
        public string? SubscriptionId { get; init; }
    }

    public sealed record MonitorUnsubscribeRequest
    {
        /// <summary>
        /// Marked required, so any object initializer must set it or the code will not compile.
        /// </summary>
        public required string SubscriptionId { get; init; }
    }
}
