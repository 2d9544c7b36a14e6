using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Engines.Monitor.Health
{
    /// <summary>One collector sample feeding the rolling window.</summary>
    public readonly record struct HealthSample(
        double CpuPercent,
        double MemoryPercent,
        double MaxDiskActivePercent,
        double? MaxTempC,
        double CommitPercent);

    /// <summary>Free-space fraction of one physical drive (0-100).</summary>
    public readonly record struct DriveFreeSample(string Drive, double FreePercent);

    /// <summary>One applied health penalty with a user-facing reason.</summary>
    public readonly record struct HealthPenalty(string Reason, int Points);

    /// <summary>
    /// Derived PC Health score (0-100) — pure, no WMI/PDH, unit-testable.
    /// Starts at 100 and subtracts a penalty per threshold breach, evaluated over the
    /// rolling last-10-sample average: CPU &gt; 80 (−15), memory &gt; 85 (−15), any disk
    /// active &gt; 80 (−10), temperature &gt; 85 °C (−15), commit &gt; 90 (−10), any drive
    /// free &lt; 10 (−10). Temperature is skipped when the window holds no temperature reading.
    /// </summary>
    public static class HealthScore
    {
        /// <summary>
        /// Only the newest WindowSize samples are averaged, so older history has no effect on the
        /// score.
        /// </summary>
        public const int WindowSize = 10;
        public const double CpuThreshold = 80;
        public const double MemoryThreshold = 85;
        public const double DiskThreshold = 80;
        public const double TempThreshold = 85;
        public const double FreeSpaceThreshold = 10;
        public const double CommitThreshold = 90;

        public static int Compute(IReadOnlyList<HealthSample> history, IReadOnlyList<DriveFreeSample> drives)
            => Compute(history, drives, out _);

        public static int Compute(IReadOnlyList<HealthSample> history, IReadOnlyList<DriveFreeSample> drives, out IReadOnlyList<HealthPenalty> penalties)
        {
            var penalties_ = new List<HealthPenalty>();

            if (history.Count > 0)
            {
                var start = Math.Max(0, history.Count - WindowSize);
                // With fewer than WindowSize samples, the average uses just the ones there are,
                // for example 3 samples are divided by 3.
                var count = history.Count - start;
                double cpu = 0, mem = 0, disk = 0, commit = 0, tempSum = 0;
                var tempCount = 0;
                for (var i = start; i < history.Count; i++)
                {
                    var s = history[i];
                    cpu += s.CpuPercent;
                    mem += s.MemoryPercent;
                    disk += s.MaxDiskActivePercent;
                    commit += s.CommitPercent;
                    // Temperature is averaged only over samples that have a reading. With readings
                    // of 80 and 90 among 10 samples, the average is 85, which does not exceed the
                    // threshold.
                    if (s.MaxTempC is { } t) { tempSum += t; tempCount++; }
                }
                cpu /= count;
                mem /= count;
                disk /= count;
                commit /= count;
                double? avgTemp = tempCount > 0 ? tempSum / tempCount : null;

                // Every comparison is strictly greater than, so an average exactly at a threshold
                // adds no penalty.
                if (cpu > CpuThreshold) penalties_.Add(new HealthPenalty($"CPU sustained above {CpuThreshold:0}% ({cpu:0}%)", 15));
                if (mem > MemoryThreshold) penalties_.Add(new HealthPenalty($"Memory above {MemoryThreshold:0}% ({mem:0}%)", 15));
                if (disk > DiskThreshold) penalties_.Add(new HealthPenalty($"A disk is busy above {DiskThreshold:0}% ({disk:0}%)", 10));
                if (avgTemp is > TempThreshold) penalties_.Add(new HealthPenalty($"Temperature above {TempThreshold:0} °C ({avgTemp:0} °C)", 15));
                if (commit > CommitThreshold) penalties_.Add(new HealthPenalty($"Commit charge above {CommitThreshold:0}% ({commit:0}%)", 10));
            }

            // Drives are judged on their current free space, not on a window average, and each
            // full drive adds its own 10 points.
            foreach (var d in drives)
                if (d.FreePercent < FreeSpaceThreshold)
                    penalties_.Add(new HealthPenalty($"Drive {d.Drive} has less than {FreeSpaceThreshold:0}% free ({d.FreePercent:0.#}%)", 10));

            penalties = penalties_;
            // The clamp keeps the score at 0 or above. All penalties for history total 65, so a
            // few nearly full drives would otherwise push it negative.
            return Math.Clamp(100 - penalties_.Sum(p => p.Points), 0, 100);
        }
    }
}
