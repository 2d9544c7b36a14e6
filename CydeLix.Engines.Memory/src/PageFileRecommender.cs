using System;

namespace CydeLix.Engines.Memory;

// Everything in this file is a pure function. The page file is the one safety net under the
// commit limit, so a wrong recommendation either wastes disk or leaves apps with nothing to fall
// back on. All sizes are in MB because that is what the registry and WMI use.
internal static class PageFileRecommender
{
    // Recommend the minimum (starting) and maximum page file size in MB.
    //
    //   ramBytes          installed memory, visible maybe slightly less because of hardware reservation
    //   commitPeakBytes   the highest commit the monitor has seen since process start
    //   dump              the crash dump type, because a kernel dump must fit in the page file
    public static PageFileRecommendation Recommend(long ramBytes, long commitPeakBytes, CrashDumpType dump)
    {
        // Capping at half of int.MaxValue keeps the later RAM + 256, the 1.5 multiply and the
        // doubling of min from overflowing int. Division truncates, so 8191.9 MB counts as 8191.
        var ramMb = (int)Math.Min(int.MaxValue / 2, ramBytes / (1024 * 1024));
        var notes = new System.Collections.Generic.List<string>();

        // A page file below 1 GB rarely helps, and small machines get more headroom relative to
        // their memory than large ones.
        var min = ramMb <= 6 * 1024 ? (int)(ramMb * 1.5) : 8 * 1024;
        if (ramMb <= 6 * 1024)
        {
            notes.Add("With this little memory a larger page file keeps apps from running out of commit.");
        }
        else
        {
            notes.Add("With this much memory a moderate page file covers crash dumps and the occasional spike.");
        }

        // Both complete and active dumps need a page file as large as physical memory plus a small
        // header, and Windows cannot write the dump at crash time if the files do not exist yet.
        var dumpType = dump is CrashDumpType.Complete or CrashDumpType.Active;
        if (dumpType)
        {
            // Example: 16384 MB RAM gives 16640 MB, above the 8192 MB default, so it replaces min.
            // The note is added only when the dump actually raises min.
            var fromDump = ramMb + 256;
            if (fromDump > min)
            {
                min = fromDump;
                notes.Add("A complete memory dump needs a page file about the size of RAM.");
            }
        }

        // A fixed min equal to max avoids resizing the file later, which fragments it, but it means
        // the space is gone from the start. Always leave the maximum above the minimum.
        min = RoundUp(Math.Max(min, 1024), 256);
        // Doubling happens after rounding, so max is always a multiple of 256 and at least 2048.
        var max = min * 2;

        // Historic commit peak that already exceeded RAM means the machine really does commit more
        // than RAM, so the page file has to be able to cover that without running out.
        var peakMb = (int)(commitPeakBytes / (1024 * 1024));
        if (peakMb > ramMb)
        {
            // Only the excess over RAM is scaled by 1.25, on top of min. Example: 16384 MB RAM,
            // 20480 MB peak and min 8192 give 8192 + 5120 = 13312, below max 16384, so max stays.
            var fromPeak = min + (int)((peakMb - ramMb) * 1.25);
            if (fromPeak > max)
            {
                max = fromPeak;
                notes.Add("The commit peak since startup exceeded RAM, so the maximum leaves room for it.");
            }
        }

        // The peak path can produce a value not on a 256 boundary, so max is rounded again.
        // Max(max, min) keeps max from ever ending below min.
        max = RoundUp(Math.Max(max, min), 256);

        return new PageFileRecommendation(min, max, string.Join(" ", notes));
    }

    /// <summary>
    /// Integer ceiling to a multiple of step: 1500 with step 256 gives 1536. An exact multiple
    /// stays unchanged.
    /// </summary>
    private static int RoundUp(int v, int step) => ((v + step - 1) / step) * step;
}

// CrashDumpEnabled in the memory management key, and what each value means to a person.
internal static class CrashDump
{
    /// <summary>
    /// Unknown or missing CrashDumpEnabled values map to None. FilterPages only matters when the
    /// value is 1, and only an exact 1 selects Active.
    /// </summary>
    public static CrashDumpType FromRegistry(int? crashDumpEnabled, int? filterPages)
    {
        return crashDumpEnabled switch
        {
            0 => CrashDumpType.None,
            1 => filterPages == 1 ? CrashDumpType.Active : CrashDumpType.Complete,
            2 => CrashDumpType.Kernel,
            3 => CrashDumpType.Small,
            7 => CrashDumpType.Automatic,
            _ => CrashDumpType.None,
        };
    }

    // The value to write and whether FilterPages should also be set.
    public static (int Enabled, int Filter) ToRegistry(CrashDumpType type) => type switch
    {
        CrashDumpType.Complete => (1, 0),
        CrashDumpType.Active => (1, 1),   // filtered dump
        CrashDumpType.Kernel => (2, 0),
        CrashDumpType.Small => (3, 0),
        CrashDumpType.Automatic => (7, 0),
        _ => (0, 0),
    };

    /// <summary>
    /// Every dump type except None, including Small and Automatic, needs a page file on the system
    /// drive.
    /// </summary>
    public static bool NeedsSystemDrivePageFile(CrashDumpType type) => type != CrashDumpType.None;

    public static string Label(CrashDumpType type) => type switch
    {
        CrashDumpType.Complete => "complete memory dump",
        CrashDumpType.Active => "active memory dump",
        CrashDumpType.Kernel => "kernel memory dump",
        CrashDumpType.Small => "small memory dump",
        CrashDumpType.Automatic => "automatic memory dump",
        _ => "memory dump",
    };

    // A crash dump with no page file on the system drive means Windows cannot write it: the crash
    // is simply lost instead of being recorded. That is the one dump setting mistake that loses data
    // permanently rather than just taking up space.
    public static string? Warning(CrashDumpType type, bool systemDriveHasPageFile, string systemDrive)
    {
        // Returns null both when no dump is configured and when the system drive already has a
        // page file, so callers treat null as nothing to report.
        if (!NeedsSystemDrivePageFile(type) || systemDriveHasPageFile)
        {
            return null;
        }

        return $"There is no page file on {systemDrive}, so Windows cannot write a {Label(type)}.";
    }
}
