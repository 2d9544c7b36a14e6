/*
 * Lists, as flags, the kinds of facts the Copilot consumes, each on its own bit of a 64-bit value
 * so any set can be combined. It also defines named groups and holds the privacy sentence as a
 * constant.
 */
namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// What the Copilot consumes.
/// </summary>
[Flags]
public enum FactNeeds : long
{
    /// <summary>
    /// None is zero, so a test such as (needs &amp; flag) != 0 is false when nothing is requested.
    /// </summary>
    None = 0,
    Drives = 1 << 0,
    Scan = 1 << 1,
    LargeFiles = 1 << 2,
    OldFiles = 1 << 3,
    Folder = 1 << 4,
    Snapshot = 1 << 5,
    Processes = 1 << 6,
    AllProcesses = 1 << 7,
    Hardware = 1 << 8,
    Categories = 1 << 9,
    Clean = 1 << 10,
    Duplicates = 1 << 11,
    Startup = 1 << 12,
    Services = 1 << 13,
    Debloat = 1 << 14,
    Gaming = 1 << 15,
    Volumes = 1 << 16,
    RestorePoints = 1 << 17,
    Quarantine = 1 << 18,
    Undo = 1 << 19,
    Audit = 1 << 20,
    Trends = 1 << 21,
    Dna = 1 << 22,
    Reports = 1 << 23,
    Recommendations = 1 << 24,
    Wsl = 1 << 25,
    MemStatus = 1 << 26,
    MemProcesses = 1 << 27,
    MemPools = 1 << 28,
    MemPageFile = 1 << 29,
    MemHardware = 1 << 30,
    /// <summary>
    /// From bit 31 on, the shift uses a long literal: an int 1 &lt;&lt; 31 is negative and widens
    /// with every high bit set, and an int 1 &lt;&lt; 32 wraps back to 1.
    /// </summary>
    MemDiagnostics = 1L << 31,
    DrvHealth = 1L << 32,
    DrvDevices = 1L << 33,
    DrvStore = 1L << 34,
    ThermalSensors = 1L << 35,
    ThermalAlerts = 1L << 36,
    ThermalSettings = 1L << 37,
    IgnoreList = 1L << 38,
    UpdateStatus = 1L << 39,
    MemAgent = 1L << 40,
    DrvMinifilters = 1L << 41,
    DrvBootImpact = 1L << 42,
    DrvKnownUpdates = 1L << 43,
    AppSettings = 1L << 44,

    /// <summary>
    /// Storage combines six bits, for example Drives (bit 0) and Trends (bit 21).
    /// </summary>
    Storage = Drives | Scan | Clean | Duplicates | Trends | Recommendations,
    Performance = Snapshot | Processes,
    /// <summary>
    /// Checkup contains all of Performance and part of Storage (Drives, Clean, Duplicates,
    /// Recommendations) but not Scan or Trends.
    /// </summary>
    Checkup = Drives | Snapshot | Processes | Hardware | Clean | Duplicates | Startup | Gaming | Volumes
              | RestorePoints | Quarantine | Recommendations
}

/// <summary>The exact privacy sentences the assistant relies on (single source of truth).</summary>
public static class Privacy
{
    /// <summary>
    /// A const is copied into calling code when that code is compiled, so other assemblies that use
    /// it must be rebuilt to see a change.
    /// </summary>
    public const string Sentence = "CydeLix makes one kind of network request: an update check against the CydeLix website (a small signed version file, no identifiers, no telemetry), and it downloads an update only when one exists. You can turn it off in Settings → Updates. Nothing about your PC is ever sent.";
}
