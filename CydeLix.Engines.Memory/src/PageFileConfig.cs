using System.Collections.Generic;

namespace CydeLix.Engines.Memory;

/// <summary>
/// Pagefile + crash dump + swap snapshot. Reports current state and whether a reboot is pending.
/// </summary>
public sealed record PageFileConfig
{
    public bool IsElevated { get; init; }
    public bool AutomaticManaged { get; init; }

    /// <summary>Persisted configuration entries.</summary>
    public IReadOnlyList<PageFileEntry> Entries { get; init; } = System.Array.Empty<PageFileEntry>();

    /// <summary>Page files in use.</summary>
    public IReadOnlyList<PageFileInfo> PageFiles { get; init; } = System.Array.Empty<PageFileInfo>();

    public bool PendingReboot { get; init; }
    public bool ClearAtShutdown { get; init; }
    /// <summary>
    /// Nullable, so null stays distinct from a reported size of zero.
    /// </summary>
    public long? SwapFileBytes { get; init; }
    /// <summary>
    /// Defaults to zero sizes and an empty string, so a snapshot built without a recommendation
    /// never holds null here.
    /// </summary>
    public PageFileRecommendation Recommendation { get; init; } = new(0, 0, "");
    /// <summary>
    /// Defaults to CrashDumpType.None with empty strings and a null last field, so readers need no
    /// null check.
    /// </summary>
    public CrashDumpConfig CrashDump { get; init; } = new(CrashDumpType.None, "", "", false, false, null);

    /// <summary>Drives with <see cref="DriveSummary.IsSystem"/> flagged.</summary>
    public IReadOnlyList<DriveSummary> Drives { get; init; } = System.Array.Empty<DriveSummary>();
}
