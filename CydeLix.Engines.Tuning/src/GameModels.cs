namespace CydeLix.Engines.Tuning;

/// <summary>A game boost profile. Built-in presets ship read-only; users create their own.</summary>
public sealed record GameProfile
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool BuiltIn { get; init; }
    public string Description { get; init; } = "";

    /// <summary>Game executable path this profile targets (empty = generic boost).</summary>
    public string GamePath { get; init; } = "";

    /// <summary>
    /// A new profile suspends background apps, raises game priority, switches to the Performance
    /// plan and mutes notifications unless each is turned off.
    /// </summary>
    public bool SuspendBackground { get; init; } = true;
    /// <summary>Extra process names to suspend for this profile (added to the safe list).</summary>
    public IReadOnlyList<string> SuspendList { get; init; } = Array.Empty<string>();
    public bool SetPriority { get; init; } = true;
    public ProcessPriority GamePriority { get; init; } = ProcessPriority.High;
    public PowerPlanChoice PowerPlan { get; init; } = PowerPlanChoice.HighPerformance;
    public bool DisableNotifications { get; init; } = true;
    /// <summary>
    /// Standby memory clearing, timer resolution and GPU preference changes stay off or Keep unless
    /// a profile opts in.
    /// </summary>
    public bool ClearStandbyMemory { get; init; }
    public GpuPreferenceChoice GpuPreference { get; init; } = GpuPreferenceChoice.Keep;
    public bool TimerResolution { get; init; }
}

/// <summary>A game found on this PC during auto-detection.</summary>
public sealed record DetectedGame()
{
    /// <summary>
    /// Required members force every detected game to carry an Id, Name, Launcher and Path at
    /// construction.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required GameLauncher Launcher { get; init; }
    /// <summary>Game folder (install location).</summary>
    public required string Path { get; init; }
    public long SizeBytes { get; init; }
    public DateTime? LastPlayedUtc { get; init; }
    /// <summary>Best game executable guess, or null if not found.</summary>
    public string? Exe { get; init; }
}

/// <summary>The live state of an active Quick Boost session (rollback bookkeeping).</summary>
public sealed record BoostState
{
    /// <summary>
    /// Shared default instance; since records are immutable, callers can compare against or return
    /// it as the "no session" state without allocating.
    /// </summary>
    public static readonly BoostState Inactive = new();

    /// <summary>
    /// A default-constructed state is inactive with empty PID and action lists, so revert has
    /// nothing to resume.
    /// </summary>
    public bool Active { get; init; }
    public string? SessionId { get; init; }
    public string? ProfileId { get; init; }
    public DateTime? StartedUtc { get; init; }
    /// <summary>Process IDs currently suspended (resumed on revert).</summary>
    public IReadOnlyList<int> SuspendedPids { get; init; } = Array.Empty<int>();
    /// <summary>Human-readable list of actions taken (for the UI).</summary>
    public IReadOnlyList<string> Actions { get; init; } = Array.Empty<string>();
    public long FreedMemoryBytes { get; init; }
}

/// <summary>A vendor shader cache discovered on this PC.</summary>
public sealed record ShaderCache(string Id, ShaderVendor Vendor, string Name, string Path, long Bytes, int FileCount);

public sealed record IdRequest(string Id);
