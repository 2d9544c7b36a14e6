/*
 * Turns a snapshot of machine measurements into three 0–100 scores, eight 0–1 traits with short
 * descriptions, a maintenance-rhythm value and a hashed seed. Compute runs Scores and Traits on
 * the same inputs and adds the score history. Missing readings fall back to fixed defaults, and
 * every helper maps NaN to 0, so each score and trait value is a number in its range.
 */
namespace CydeLix.Engines.Insights.Dna;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class DnaCalculator
{
    private const double GiB = 1024.0 * 1024.0 * 1024.0;

    public static DnaScores Scores(DnaInputs i)
    {
        double cleanliness = Clamp100(i.MonitorHealth ?? 100);

        double used = Math.Max(1, i.UsedBytes);
        double junkRatio = (i.JunkBytes ?? 0) / used;
        // The penalty takes the worse of a relative and an absolute measure, so either 8% of used
        // bytes or 20 GiB of junk drives it to 1. Example: 4 GiB of junk on 100 GiB used gives
        // max(0.5, 0.2) = 0.5, which costs 20 health points.
        double junkPart = Math.Max(Unit(junkRatio / 0.08), Unit((i.JunkBytes ?? 0) / (20.0 * GiB)));
        double dupRatio = (i.DuplicateWastedBytes ?? 0) / used;
        double dupPart = Math.Max(Unit(dupRatio / 0.05), Unit((i.DuplicateWastedBytes ?? 0) / (10.0 * GiB)));
        // With no clean date recorded, the penalty is a fixed 0.48. Otherwise it rises linearly
        // from 0 at 7 days to 1 at 60 days.
        double daysPart = i.DaysSinceLastClean is { } days ? Unit((days - 7) / 53.0) : 0.48;
        double quarantinePart = Unit((i.QuarantineBytes ?? 0) / (5.0 * GiB));
        // The weights 40, 20, 25 and 15 sum to 100, so health reaches 0 only when all four parts
        // are at 1.
        double health = Clamp100(100 - 40 * junkPart - 20 * dupPart - 25 * daysPart - 15 * quarantinePart);

        // Each term starts to count only above its threshold. Memory use counts above 60% and is
        // at full penalty by 95%. Disk activity counts above 30% and is full by 90%. Temperature
        // counts above 65 °C and is full by 95 °C. A missing temperature defaults to 65 and so
        // costs nothing.
        double performance = Clamp100(100 - 30 * Unit((i.StartupHighImpactCount ?? 0) / 6.0)
            - 25 * Unit(((i.MemoryUsedFraction ?? 0) - 0.6) / 0.35)
            - 20 * Unit(((i.DiskActiveFraction ?? 0) - 0.3) / 0.6)
            - 25 * Unit(((i.MaxTempC ?? 65) - 65.0) / 30.0));

        return new DnaScores(Round(cleanliness), Round(health), Round(performance));
    }

    public static IReadOnlyList<DnaTrait> Traits(DnaInputs i)
    {
        double used = Math.Max(1, i.UsedBytes);
        double junkRatio = (i.JunkBytes ?? 0) / used;
        double dupRatio = (i.DuplicateWastedBytes ?? 0) / used;

        // The code uses MaxUsedFraction when it is present, otherwise used over total bytes. A
        // zero total gives 0 instead of a division by zero.
        double maxFraction = Unit(i.MaxUsedFraction ?? (i.TotalBytes > 0 ? (double)i.UsedBytes / i.TotalBytes : 0));
        double growthNorm = Unit((i.JunkGrowthBytesPerDay ?? 0) / GiB);
        double rhythm = MaintenanceRhythm(i.MaintenanceRunsUtc, i.NowUtc);
        double maintenanceGap = 1 - rhythm;

        var traits = new[]
        {
            new DnaTrait("storagePressure", "Storage pressure", R(maxFraction),
                Describe(maxFraction, "Plenty of room on every drive.", "Drives are filling up.", "A drive is nearly full.")),
            new DnaTrait("junkRatio", "Junk ratio", R(Unit(junkRatio / 0.10)),
                i.JunkBytes is { } j ? CydeLix.Core.Files.ByteSize.Format(j, 1) + " of removable junk found in the last analysis." : "No cleaner analysis yet."),
            new DnaTrait("startupLoad", "Startup load", R(Unit(0.7 * Unit((i.StartupHighImpactCount ?? 0) / 6.0) + 0.3 * Unit((i.StartupTotalCount ?? 0) / 30.0))),
                i.StartupHighImpactCount is { } h ? $"{h} high-impact startup item{(h == 1 ? "" : "s")} out of {i.StartupTotalCount ?? h}." : "Startup items not measured yet."),
            new DnaTrait("duplicateRatio", "Duplicate ratio", R(Unit(dupRatio / 0.05)),
                i.DuplicateWastedBytes is { } d ? CydeLix.Core.Files.ByteSize.Format(d, 1) + " wasted by duplicate files in the last scan." : "No duplicate scan yet."),
            new DnaTrait("memoryPressure", "Memory pressure", R(Unit(i.MemoryUsedFraction ?? 0)),
                i.MemoryUsedFraction is { } m ? $"{Math.Round(m * 100)}% of memory in use." : "Memory not sampled yet."),
            new DnaTrait("thermal", "Thermal", R(Unit(((i.MaxTempC ?? 0) - 40.0) / 55.0)),
                i.MaxTempC is { } t ? $"Hottest sensor at {Math.Round(t)} °C." : "No temperature sensors available."),
            new DnaTrait("cacheChurn", "Cache churn", R(growthNorm),
                i.JunkGrowthBytesPerDay is { } g ? (g > 0 ? $"Junk grows by about {CydeLix.Core.Files.ByteSize.Format((long)g, 1)} a day." : "Junk is not growing.") : "Junk growth unknown until two analyses exist."),
            new DnaTrait("maintenanceGap", "Maintenance gap", R(maintenanceGap),
                i.MaintenanceRunsUtc.Count == 0 ? "No maintenance runs yet." :
                i.MaintenanceRunsUtc.Count == 1 ? "One maintenance run so far." :
                    $"{i.MaintenanceRunsUtc.Count} maintenance runs; {(rhythm >= 0.66 ? "a steady rhythm" : rhythm >= 0.33 ? "an irregular rhythm" : "long gaps between runs")}."),
        };

        return traits;
    }

    /// <summary>
    /// Maintenance rhythm in [0,1]: regularity of maintenance runs, weighted by recency.
    /// Never-maintained systems score 0.
    /// </summary>
    public static double MaintenanceRhythm(IReadOnlyList<DateTime> runs, DateTime nowUtc)
    {
        if (runs.Count == 0) return 0;
        // Sorting makes ordered[^1] the latest run, whatever order the caller supplies.
        var ordered = runs.OrderBy(r => r).ToList();
        // The value is clamped to 0 so that a run stamped after nowUtc counts as just now.
        double daysSinceLast = Math.Max(0, (nowUtc - ordered[^1]).TotalDays);
        // Recency stays at 1 for up to 7 days since the last run and falls to 0 at 60 days.
        double recency = Unit(1 - (daysSinceLast - 7) / 53.0);

        // A single run has no gaps to measure, so the result is capped at 0.25.
        if (ordered.Count == 1) return R(0.25 * recency);

        var gaps = new List<double>();
        // Each gap is floored at one hour, so runs with equal timestamps cannot make the mean zero
        // and break stddev / mean.
        for (int i = 1; i < ordered.Count; i++) gaps.Add(Math.Max(1.0 / 24, (ordered[i] - ordered[i - 1]).TotalDays));
        double mean = gaps.Average();
        double stddev = Math.Sqrt(gaps.Sum(x => (x - mean) * (x - mean)) / gaps.Count);
        double regularity = Unit(1 - stddev / mean); // 1 = perfectly periodic
        double cadence = Unit(1 - (mean - 7) / 53.0); // weekly-ish = 1
        // Consistency reaches its maximum at four or more runs.
        double consistency = Unit(ordered.Count / 4.0);
        // Example: five runs exactly 7 days apart, with the last one today, give recency,
        // regularity, cadence and consistency of 1 each, so the result is 1.0.
        return R(recency * (0.5 * regularity + 0.3 * cadence + 0.2 * consistency));
    }

    /// <summary>24-hex-character privacy seed derived from the machine identity.</summary>
    public static string Seed(string machineName, string installId)
    {
        // Upper-casing the name makes names that differ only in case share a seed, and a null name
        // is hashed as empty.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes((machineName ?? "").ToUpperInvariant() + "|" + installId));
        // Only the first 12 of the 32 hash bytes are kept, which gives 24 lowercase hex
        // characters.
        return Convert.ToHexString(bytes, 0, 12).ToLowerInvariant();
    }

    public static SystemDna Compute(DnaInputs inputs, IReadOnlyList<TrendPoint> trend, string seed, DateTime nowUtc)
    {
        var scores = Scores(inputs);
        // The code keeps only points that have at least one score, and fills a missing score in a
        // kept point from the current scores.
        var history = trend.Where(p => p.HealthScore != null || p.CleanlinessScore != null || p.PerformanceScore != null)
            .Select(p => new DnaHistoryPoint(p.Utc, Round(p.HealthScore ?? scores.Health), Round(p.CleanlinessScore ?? scores.Cleanliness), Round(p.PerformanceScore ?? scores.Performance)))
            .ToList();
        // The code keeps the last 90 points in the order the trend supplies them.
        if (history.Count > 90) history = history.Skip(history.Count - 90).ToList();

        return new SystemDna
        {
            HealthScore = scores.Health,
            CleanlinessScore = scores.Cleanliness,
            PerformanceScore = scores.Performance,
            Traits = Traits(inputs),
            History = history,
            Seed = seed,
            GeneratedUtc = nowUtc,
        };
    }

    /// <summary>
    /// Values below 0.6 pick the low text, values below 0.85 the mid text, and anything higher the
    /// high text.
    /// </summary>
    private static string Describe(double v, string low, string mid, string high) => v < 0.6 ? low : v < 0.85 ? mid : high;

    /// <summary>
    /// NaN, for example from 0/0, becomes 0 before the clamp to [0,1].
    /// </summary>
    private static double Unit(double v) => double.IsNaN(v) ? 0 : Math.Clamp(v, 0, 1);
    private static double Clamp100(double v) => double.IsNaN(v) ? 0 : Math.Clamp(v, 0, 100);
    private static double Round(double v) => Math.Round(v, 1);
    private static double R(double v) => Math.Round(v, 3);
}
