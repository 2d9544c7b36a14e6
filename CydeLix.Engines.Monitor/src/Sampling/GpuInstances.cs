using System.Globalization;
using System.Text.RegularExpressions;

namespace CydeLix.Engines.Monitor.Sampling;

/// <summary>One "GPU Engine" counter instance: a process's use of one engine of one adapter.</summary>
internal readonly record struct GpuEngineInstance(int Pid, ulong Luid, int Phys, int Engine, string EngineType);

/// <summary>One "GPU Adapter Memory" counter instance.</summary>
internal readonly record struct GpuAdapterInstance(ulong Luid, int Phys);

/// <summary>
/// Reads the PDH instance names of the GPU counters, e.g.
/// <c>pid_1234_luid_0x00000000_0x0000D1B0_phys_0_eng_3_engtype_3D</c> and
/// <c>luid_0x00000000_0x0000D1B0_phys_0</c>. The LUID is written high part first; it is joined
/// into the same 64-bit value the DirectX registry stores as AdapterLuid.
/// </summary>
internal static class GpuInstanceParser
{
    private static readonly Regex EnginePattern = new(
        @"^pid_(\d+)_luid_0x([0-9a-f]{1,8})_0x([0-9a-f]{1,8})_phys_(\d+)_eng_(\d+)_engtype_(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex AdapterPattern = new(
        @"^luid_0x([0-9a-f]{1,8})_0x([0-9a-f]{1,8})_phys_(\d+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool TryParseEngine(string name, out GpuEngineInstance instance)
    {
        instance = default;
        var m = EnginePattern.Match(name.Trim());
        if (!m.Success
            || !int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)
            || !int.TryParse(m.Groups[4].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var phys)
            || !int.TryParse(m.Groups[5].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var engine))
            return false;
        instance = new GpuEngineInstance(pid, Luid(m.Groups[2].Value, m.Groups[3].Value), phys, engine, m.Groups[6].Value);
        return true;
    }

    public static bool TryParseAdapter(string name, out GpuAdapterInstance instance)
    {
        instance = default;
        var m = AdapterPattern.Match(name.Trim());
        if (!m.Success || !int.TryParse(m.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var phys))
            return false;
        instance = new GpuAdapterInstance(Luid(m.Groups[1].Value, m.Groups[2].Value), phys);
        return true;
    }

    private static ulong Luid(string high, string low) =>
        (ulong.Parse(high, NumberStyles.HexNumber, CultureInfo.InvariantCulture) << 32)
        | ulong.Parse(low, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}

/// <summary>
/// Sums engine counters the way Task Manager does: an engine's load is the sum over the processes
/// using it, an adapter's load is its busiest engine, and a process's load is its busiest engine.
/// Results are capped at 100 and rounded to one decimal.
/// </summary>
internal static class GpuUsageAggregator
{
    public sealed record AdapterUsage(int Phys, ulong Luid, double Percent);

    public static IReadOnlyList<AdapterUsage> PerAdapter(IReadOnlyList<(GpuEngineInstance Instance, double Value)> engines) =>
        engines
            .GroupBy(e => (e.Instance.Luid, e.Instance.Phys, e.Instance.Engine))
            .Select(g => (g.Key.Luid, g.Key.Phys, Load: g.Sum(e => e.Value)))
            .GroupBy(e => (e.Luid, e.Phys))
            .Select(g => new AdapterUsage(g.Key.Phys, g.Key.Luid, Cap(g.Max(e => e.Load))))
            .OrderBy(a => a.Phys).ThenBy(a => a.Luid)
            .ToList();

    public static IReadOnlyDictionary<int, double> PerProcess(IReadOnlyList<(GpuEngineInstance Instance, double Value)> engines) =>
        engines
            .GroupBy(e => (e.Instance.Pid, e.Instance.Luid, e.Instance.Phys, e.Instance.Engine))
            .Select(g => (g.Key.Pid, Load: g.Sum(e => e.Value)))
            .GroupBy(e => e.Pid)
            .ToDictionary(g => g.Key, g => Cap(g.Max(e => e.Load)));

    private static double Cap(double percent) => Math.Round(Math.Clamp(percent, 0, 100), 1);
}
