/*
 * Sorts a machine into a tier by core count and memory in GiB. For example, 12 cores with 16 GiB
 * misses High and falls to Mid.
 */
namespace CydeLix.Core;

public static class HardwareTierDetector
{
    /// <summary>Pure classifier, exposed for tests. Thresholds are inclusive.</summary>
    public static HardwareTier Detect(int logicalCores, long totalMemoryBytes)
    {
        const long GiB = 1024L * 1024 * 1024;
        double ramGb = totalMemoryBytes / (double)GiB;

        if (logicalCores >= 12 && ramGb >= 24) return HardwareTier.High;
        if (logicalCores >= 6 && ramGb >= 12) return HardwareTier.Mid;
        return HardwareTier.Low;
    }
}
