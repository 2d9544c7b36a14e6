namespace CydeLix.Engines.Tuning.Copilot
{
    public sealed record FactMemory(long TotalBytes = 0, long UsedBytes = 0, long AvailableBytes = 0, long CommitBytes = 0, long CommitLimitBytes = 0, long CachedBytes = 0);
    /// <summary>
    /// Null GPU fields mean the value was not read, which differs from a real zero.
    /// </summary>
    public sealed record FactGpu(string Name = "", double? UsagePercent = null, long? MemoryUsedBytes = null, long? MemoryTotalBytes = null, double? TemperatureC = null);
    public sealed record FactDisk(string Name = "", double ReadBytesPerSec = 0.0, double WriteBytesPerSec = 0.0, double ActivePercent = 0.0);
    public sealed record FactTemp(string Sensor = "", double Celsius = 0.0, string Source = "");
    public sealed record FactPower(bool OnBattery = false, string Plan = "", double? BatteryPercent = null);
    /// <summary>
    /// Every member may be left at its default, so Cpu, Memory and Power can be null and the arrays
    /// can be null rather than empty; readers must check before use, and a zero HealthScore may
    /// just mean unset.
    /// </summary>
    public sealed record FactSnapshot(FactCpu Cpu = null, FactMemory Memory = null, FactGpu[] Gpus = null, FactDisk[] Disks = null, FactTemp[] Temps = null, FactPower Power = null, long UptimeMs = 0, double HealthScore = 0.0);
}
