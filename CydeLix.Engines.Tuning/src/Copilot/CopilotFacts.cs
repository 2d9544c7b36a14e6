/*
 * Holds the facts that the Copilot reads. The record types describe quarantine, WSL virtual disks
 * and per-source freshness. The CopilotFacts class carries one nullable property per kind of probe
 * result. Probes fill those properties directly and record their outcome by label through
 * AddSource, AddUnavailable and AddNeedsElevation. Readers call Has with a label prefix before
 * using a group of fields. Each Add method and Has lock their own list, so concurrent probes can
 * register labels without corrupting the lists; the fact properties themselves have no lock.
 */
using CydeLix.Core;

namespace CydeLix.Engines.Tuning.Copilot;

// Single quarantined item.
public sealed record FactQuarantineItem(string Id = "",
                                        string OriginalPath = "",
                                        long SizeBytes = 0L,
                                        DateTime QuarantinedUtc = default,
                                        DateTime ExpiresUtc = default,
                                        string Source = "cleaner");

// Quarantine list.
public sealed record FactQuarantine(
    int Count = 0,
    long TotalBytes = 0L,
    FactQuarantineItem[]? Items = null);

// Per-WSL-distro virtual disk (ext4.vhdx etc.).
public sealed record FactVirtualDisk(
    string Path = "",
    long Bytes = 0L,
    string Kind = "wsl",
    DateTime? ModifiedUtc = null);

// WSL + Docker overview.
public sealed record FactWsl(
    FactVirtualDisk[]? Disks = null,
    bool DockerInstalled = false,
    bool WslInstalled = false);

// Metadata per probe payload (label, AsOfUtc).
public sealed record FactSource(string Label, DateTime? AsOfUtc = null)
{
    /// <summary>
    /// Staleness needs a known timestamp, so a null AsOfUtc is never stale. The limit is strict:
    /// with AsOfUtc at 10:00 and now at 10:00 the next day, the gap is exactly 24h and not stale,
    /// while 10:01 is stale.
    /// </summary>
    public bool IsStale(DateTime now) =>
        AsOfUtc is DateTime at && (now - at) > TimeSpan.FromHours(24);
}

/// <summary>
/// Fact pack the Copilot sees for situation + plan + chat. All fields optional
/// in the same way that the underlying probes are - when Has("disk.scan")
/// returns false then every disk.* field is null and the UI shows a hint.
/// </summary>
public sealed class CopilotFacts
{
    /// <summary>
    /// Taken once when the pack is built unless an initializer sets it, so every fact in the pack
    /// shares one reference time.
    /// </summary>
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;
    public bool IsElevated { get; init; }

    // ---- disk ----
    public FactDrive[]? Drives { get; set; }
    public FactScanHistory[]? History { get; set; }
    public FactScanSummary? Summary { get; set; }
    public FactFile[]? LargeFiles { get; set; }
    public FactFile[]? OldFiles { get; set; }
    public FactNode? Folder { get; set; }
    public FactSnapshot? Snapshot { get; set; }
    public FactProcess[]? Processes { get; set; }
    public FactHardware? Hardware { get; set; }

    // ---- storage ----
    public FactCleanCategoryDef[]? Categories { get; set; }
    public FactRecommendation[]? Recommendations { get; set; }
    public FactTrends? Trends { get; set; }
    public FactDna? Dna { get; set; }
    public FactUndo[]? Undo { get; set; }
    public FactCleanResults? Clean { get; set; }
    public FactDuplicates? Duplicates { get; set; }

    // ---- services ----
    public FactStartupItem[]? Startup { get; set; }
    public FactService[]? Services { get; set; }
    public FactDebloatCatalog? Debloat { get; set; }
    public FactAudit[]? Audit { get; set; }
    public FactReport[]? Reports { get; set; }
    public FactRestorePointStatus? RestorePoints { get; set; }

    // ---- quarantine ----
    public FactQuarantine? Quarantine { get; set; }

    // ---- performance / Tuning ----
    public GameProfile[]? GameProfiles { get; set; }
    public ShaderCache[]? ShaderCaches { get; set; }
    public BoostState? Boost { get; set; }

    // ---- wsl ----
    public VolumeInfo[]? Volumes { get; set; }
    public FactWsl? Wsl { get; set; }

    // ---- memory ----
    public FactMemoryStatus? MemStatus { get; set; }
    public FactMemProcess[]? MemProcesses { get; set; }
    public FactPools? MemPools { get; set; }
    public FactPageFile? MemPageFile { get; set; }
    public FactMemHardware? MemHardware { get; set; }
    public FactMemDiagnostics? MemDiagnostics { get; set; }

    // ---- drivers ----
    public FactDriverHealth? DriverHealth { get; set; }
    public FactDevice[]? Devices { get; set; }
    public FactDriverStore? DriverStore { get; set; }

    // ---- thermal ----
    public FactThermalSnapshot? Thermal { get; set; }
    public FactThermalAlert[]? ThermalAlerts { get; set; }
    public FactThermalSettings? ThermalSettings { get; set; }
    public FactIgnoreEntry[]? IgnoreEntries { get; set; }

    // ---- update ----
    public FactUpdateStatus? UpdateStatus { get; set; }
    public FactMemoryAgent? MemAgent { get; set; }
    public FactMinifilters? Minifilters { get; set; }

    // ---- boot ----
    public FactBootImpact? BootImpact { get; set; }

    // ---- known updates ----
    public FactKnownUpdates? KnownUpdates { get; set; }

    // ---- settings ----
    public FactAppSettings? AppSettings { get; set; }

    // ---- freshness + sources ----
    public List<FactSource> Sources { get; } = new();
    public List<string> Unavailable { get; } = new();
    public List<string> NeedsElevation { get; } = new();

    /// <summary>
    /// Labels are deduplicated by exact, case-sensitive equality. The first registration wins, and
    /// a later call with the same label does not update its asOf.
    /// </summary>
    public void AddSource(string label, DateTime? asOf = null)
    {
        lock (Sources)
        {
            if (!Sources.Any(s => s.Label == label))
            {
                Sources.Add(new FactSource(label, asOf));
            }
        }
    }

    /// <summary>
    /// Like AddSource, this keeps one entry per label. List.Contains uses default string equality,
    /// so labels differing only in case are both kept.
    /// </summary>
    public void AddUnavailable(string label)
    {
        lock (Unavailable)
        {
            if (!Unavailable.Contains(label))
            {
                Unavailable.Add(label);
            }
        }
    }

    public void AddNeedsElevation(string label)
    {
        lock (NeedsElevation)
        {
            if (!NeedsElevation.Contains(label))
            {
                NeedsElevation.Add(label);
            }
        }
    }

    /// <summary>
    /// Unlike the exact matching in AddSource, this is a case-insensitive prefix test. Has("disk")
    /// is true once "disk.scan" is registered, and an empty prefix matches any registered source.
    /// </summary>
    public bool Has(string sourceLabel)
    {
        lock (Sources)
        {
            return Sources.Any(s => s.Label.StartsWith(sourceLabel, StringComparison.OrdinalIgnoreCase));
        }
    }

    public FactDrive? SystemDrive
    {
        get
        {
            var all = Drives;
            if (all is null || all.Length == 0)
                return null;
            // Prefers a drive flagged IsSystem. Otherwise it picks the drive with the smallest
            // free fraction: C with 20 of 100 free (0.2) beats D with 80 of 200 (0.4). A drive
            // with TotalBytes of 0 is scored 1.0 to avoid dividing by zero, so it sorts last.
            // OrderBy is stable, so ties keep array order.
            return System.Linq.Enumerable.FirstOrDefault(Drives, d => d.IsSystem)
                ?? System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(Drives,
                    d => d.TotalBytes == 0 ? 1.0 : (double)d.FreeBytes / d.TotalBytes));
        }
    }

    /// <summary>
    /// Returns null for a null or empty letter or when Drives is null. The match is a whole-string,
    /// case-insensitive compare, so "c" finds "C", but the letter must be in the same form as the
    /// stored Letter.
    /// </summary>
    public FactDrive? DriveByLetter(string letter) =>
        string.IsNullOrEmpty(letter)
            ? null
            : Drives?.FirstOrDefault(d => d.Letter.Equals(letter, StringComparison.OrdinalIgnoreCase));
}
