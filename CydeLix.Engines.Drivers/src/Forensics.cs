/*
 * Plain enumerations for timeline event kinds, filter positions, check severities, and how a
 * driver matched a vulnerable-driver entry.
 */
namespace CydeLix.Engines.Drivers;

public enum TimelineKind
{
    Installed, Updated, Removed, Problem, Crash, DisplayReset, Info,
    DeviceConfigured,
    DeviceStarted,
    DeviceStartFailed,
    DeviceRemoved,
    LiveKernelReport
}

public enum FilterKind { Upper, Lower }

/// <summary>
/// Members run from least to most serious, so their underlying values compare in severity order.
/// </summary>
public enum CheckSeverity { Info, Warn, Bad }

/// <summary>How a driver matched a published vulnerable-driver entry.</summary>
public enum VulnerableMatch { Hash, Name }
