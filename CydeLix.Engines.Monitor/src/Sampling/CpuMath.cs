namespace CydeLix.Engines.Monitor.Sampling;

/// <summary>
/// Cumulative CPU time for one logical processor, in 100-ns FILETIME units.
/// </summary>
public readonly record struct CoreTimes(long Idle, long Kernel, long User);

/// <summary>
/// Pure utilization math on top of the cumulative counters in <see cref="CoreTimes"/> — CPU%, process CPU%, I/O rate — so it
/// is unit-testable without Win32 calls.
/// </summary>
public static class CpuMath
{
    /// <summary>
    /// Busy % of one logical processor between two <see cref="CoreTimes"/> samples:
    /// <c>busy = total − idle</c>. Kernel time includes idle, so the denominator is
    /// <c>(K − K₀) + (U − U₀)</c>. Zero or inverted (counter reset) windows read as 0.
    /// </summary>
    /// <returns>0‥100, one decimal.</returns>
    public static double CorePercent(CoreTimes previous, CoreTimes current)
    {
        // Kernel already counts idle time, so idle is not added again. Example: K+3000, U+1000,
        // idle+2000 gives 50.0.
        long total = (current.Kernel - previous.Kernel) + (current.User - previous.User);
        // Zero or negative spans, such as a counter reset, read as idle instead of dividing by
        // zero.
        if (total <= 0) return 0;
        long idle = current.Idle - previous.Idle;
        // The clamp keeps the result within 0 to 100 even if idle outgrows total between reads.
        return Math.Round((1.0 - Math.Clamp((double)idle / total, 0, 1)) * 100, 1);
    }

    /// <summary>Whole-CPU % from per-core percentages: plain mean of the cores.</summary>
    public static (double Total, double[] PerCore) Percentages(
        IReadOnlyList<CoreTimes> previous, IReadOnlyList<CoreTimes> current)
    {
        // A core count change between samples pairs only the shared leading cores; extra cores are
        // ignored.
        int n = Math.Min(previous.Count, current.Count);
        var per = new double[n];
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            per[i] = CorePercent(previous[i], current[i]);
            sum += per[i];
        }

        // The mean is taken over per-core values already rounded to one decimal.
        double total = n == 0 ? 0 : Math.Round(sum / n, 1);
        return (total, per);
    }

    /// <summary>
    /// A process consuming all N cores = 100 (the Task-Manager convention). Windows sums a
    /// process's kernel+user time across its threads, so kernel+user is the process's busy
    /// CPU. Clamped to [0,100]; 0 when the wall delta is ≤0, there are no cores, or no CPU moved.
    /// </summary>
    public static double ProcessPercent(long deltaCpu100ns, long deltaWall100ns, int cores)
    {
        // Example: 2,000,000 CPU ticks over 1,000,000 wall ticks on 4 cores gives 50.0.
        if (deltaWall100ns <= 0 || cores <= 0 || deltaCpu100ns <= 0) return 0;
        return Math.Round(Math.Clamp(deltaCpu100ns / ((double)deltaWall100ns * cores) * 100, 0, 100), 1);
    }

    /// <summary>Per-second rate from cumulative byte/op counters (disk, I/O counters). Monotonic resets read as 0.</summary>
    public static double Rate(long deltaBytes, TimeSpan elapsed)
    {
        // Example: 5,000,000 bytes over 2 s gives 2,500,000 per second; a counter that went
        // backwards reads 0.
        if (elapsed <= TimeSpan.Zero || deltaBytes <= 0) return 0;
        return Math.Round(deltaBytes / elapsed.TotalSeconds, 0);
    }
}
