namespace CydeLix.Engines.Tuning.Copilot;

// -----------------------------------------------------------------------------
// Read‑only fact records. Every fact describes observed system state and
// contains no action or remediation language.
// -----------------------------------------------------------------------------

// ----------------------------------------------------------------- Memory leak

/// <summary>
/// A process attributed as a memory-growth suspect. Private memory, working set
/// and handle count are sampled across an observation window; growth is
/// reported as observed — never as a confirmed leak.
/// </summary>
public sealed record FactMemProcess(
    int Pid = 0,
    string Name = "",
    long PrivateBytes = 0,
    long WorkingSetBytes = 0,
    long HandleCount = 0,
    double? GrowthBytesPerMin = null,
    int Samples = 0,
    double WatchedMs = 0,
    bool LeakSuspect = false,
    bool IsProtected = false);

// -------------------------------------------------------------- Memory pools

/// <summary>
/// Paged/non-paged pool consumption for a single pool tag.
/// </summary>
public sealed record FactPoolTag(
    string Tag = "",
    long PagedBytes = 0,
    long NonPagedBytes = 0,
    string? Description = null,
    string? Owner = null,
    double? GrowthBytesPerMin = null,
    bool LeakSuspect = false);

/// <summary>
/// Pool-memory use. An Available=false result with a Reason is the expected
/// shape when the host does not expose pool tags to user mode.
/// </summary>
public sealed record FactPools(
    bool Available = false,
    string? Reason = null,
    long PagedTotalBytes = 0,
    long NonPagedTotalBytes = 0,
    FactPoolTag[]? Tags = null,
    int Samples = 0);

// ----------------------------------------------------------- Page file use

/// <summary>
/// Page file allocation and current/peak usage, per page file drive. Observed
/// only; no resize or move decision is implied.
/// </summary>
public sealed record FactPageFileUse(
    string Path = "",
    string Drive = "",
    long AllocatedBytes = 0,
    long CurrentUsageBytes = 0,
    long PeakUsageBytes = 0);

// -------------------------------------------------------------- Crash dumps

/// <summary>
/// Kernel crash-dump configuration, with an optional warning about the
/// configured dump type surfaced as a fact.
/// </summary>
public sealed record FactCrashDump(
    string Type = "",
    string? Warning = null,
    bool AutoReboot = false,
    bool Overwrite = false);
