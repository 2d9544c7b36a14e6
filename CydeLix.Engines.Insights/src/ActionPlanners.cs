namespace CydeLix.Engines.Insights;

using CydeLix.Engines.Insights.Dna;

public enum RecommendationCategory { Space, Performance, Safety, Maintenance, Gaming }

/// <summary>
/// Kinds of step a maintenance profile can contain.
/// </summary>
public enum ProfileStepKind
{
    Clean, Duplicates, Startup, Debloat, Optimize, Gaming, RestorePoint, LargeFiles, AutoBeast,
}

public enum ActionOutcome { Success, Partial, Failed }

public enum ScheduleFrequency { Daily, Weekly, Monthly, AtLogon, Idle }

/// <summary>
/// Risk tiers in increasing order, from Safe to High.
/// </summary>
public enum RiskTier { Safe, Low, Medium, High }

/// <summary>
/// Everything observable about the machine that the pure planners need, gathered once at bind
/// time so planning itself is deterministic and testable without touching a live system.
/// </summary>
public interface ISystemProbe
{
    /// <summary>Free bytes per fixed drive, keyed by its root path (e.g. "C:\").</summary>
    Dictionary<string, long> FreeBytesByDrive();

    /// <summary>Fixed and removable drives with capacity.</summary>
    IReadOnlyList<DriveInfoDto> Drives();

    /// <summary>
    /// Used as input to the privacy seed.
    /// </summary>
    string MachineName { get; }

    /// <summary>
    /// True when the process runs with administrator rights.
    /// </summary>
    bool IsElevated { get; }

    /// <summary>Full path of the running executable, for scheduled-task command lines.</summary>
    string ExePath { get; }

    /// <summary>Resolved path of a well-known folder, null or empty when unavailable.</summary>
    string? KnownFolder(string token);
}
