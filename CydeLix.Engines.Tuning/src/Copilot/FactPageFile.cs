using System.Linq;
using CydeLix.Core;
using Microsoft.Win32;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// Recommended pagefile sizing derived from crash-dump settings + RAM size.
/// </summary>
public sealed record FactPageFileAdvice(
    long InitialMb = 0,
    long MaximumMb = 0,
    string? Reason = null);

/// <summary>
/// Pagefile + crash-dump observability. The single most stable consumer fact for
/// pagefile is "is it automatically managed and how big is it", which Windows
/// decides at boot from the same source of truth we read here.
/// </summary>
public sealed record FactPageFile(
    bool AutomaticManaged              = false,
    FactPageFileUse[]? PageFiles       = null,
    bool PendingReboot                 = false,
    bool ClearAtShutdown               = false,
    long? SwapFileBytes                = null,
    FactCrashDump? CrashDump           = null,
    FactPageFileAdvice? Recommendation = null)
{
    /// <summary>
    /// A null PageFiles list counts as no pagefiles, so each total is zero rather than throwing.
    /// Totals are recomputed from the per-file entries on every read, so they always reflect the
    /// current PageFiles array.
    /// </summary>
    public long AllocatedBytes => (PageFiles ?? System.Array.Empty<FactPageFileUse>()).Sum(p => p.AllocatedBytes);
    public long UsedBytes      => (PageFiles ?? System.Array.Empty<FactPageFileUse>()).Sum(p => p.CurrentUsageBytes);
    public long PeakBytes      => (PageFiles ?? System.Array.Empty<FactPageFileUse>()).Sum(p => p.PeakUsageBytes);
}
