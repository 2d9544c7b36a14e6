using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Engines.Tuning.Copilot.Knowledge;

/// <summary>
/// Advice on the memory the user runs: when a memory profile is worth trying,
/// and how much non-paged pool is typical or high.
/// </summary>
public static class MemoryAdvice
{
    /// <summary>
    /// The honest line on a memory profile: what it is and what it costs.
    /// </summary>
    public const string XmpRisk = "A memory profile is a vendor-provided overclock: it is usually stable, but it runs the memory outside the processor's official specification, which can void the warranty on some processors, so turn it off again if the PC becomes unstable or logs memory errors.";

    /// <summary>
    /// What the active memory dump holds, in words.
    /// </summary>
    public const string ActiveDump = "like a complete dump, including the memory of running apps, but without free pages, the file cache and the memory of virtual machines, so it is smaller on big or Hyper-V machines";

    /// <summary>
    /// 1 GB of non-paged pool: below this the pool reads as normal.
    /// </summary>
    public const long NonPagedTypicalBytes = 1L << 30;

    /// <summary>
    /// 2 GB of non-paged pool: at or above this the pool reads as high.
    /// </summary>
    public const long NonPagedHighBytes = 2L << 30;

    /// <summary>
    /// A profile is allowed only when every module reports the form factor "DIMM" and a type that
    /// does not start with "LPDDR". An empty sequence returns false, so the absence of module data
    /// never reads as permission. A null form factor fails the check. A null type passes, because
    /// the null-conditional yields null, which is not equal to true.
    /// </summary>
    public static bool CanHaveProfile(IEnumerable<FactMemModule> modules)
    {
        // The sequence is materialised once, so it is enumerated a single time for both the count
        // and the All check.
        var list = modules.ToList();
        return list.Count > 0 && list.All(m =>
            string.Equals(m.FormFactor, "DIMM", StringComparison.OrdinalIgnoreCase)
            && m.Type?.StartsWith("LPDDR", StringComparison.OrdinalIgnoreCase) != true);
    }

    /// <summary>
    /// The reading of a non-paged pool figure, in words. Between 1 and 2 GB only
    /// "above typical" is said.
    /// </summary>
    public static string PoolVerdict(long nonPagedBytes) => nonPagedBytes switch
    {
        < NonPagedTypicalBytes => "normal",
        >= NonPagedHighBytes => "high",
        _ => "above typical"
    };
}
