/*
 * Define immutable records that carry driver-health and thermal-sensor results. DriverHealthDto
 * bundles device counts, check results, bug checks and a nested DriverSecurityDto, which in turn
 * holds a DriverVerifierDto and KnownVulnerableDto entries. Collections default to empty lists and
 * nested records to new instances, so a record built without setting them holds empty values
 * rather than null.
 */
namespace CydeLix.Engines.Insights;

// ---------------------------------------------------------------------------
// Driver health
//
// Records with init-only properties; defaults allow partial population.
// ---------------------------------------------------------------------------

public sealed record DriverSecurityDto
{
    /// <summary>
    /// These three state strings start as "unknown", so an unset field still reads as a value
    /// instead of null.
    /// </summary>
    public string MemoryIntegrity { get; init; } = "unknown";
    public string VulnerableDriverBlocklist { get; init; } = "unknown";
    public string SecureBoot { get; init; } = "unknown";
    public bool TestSigning { get; init; }
    public bool DebugMode { get; init; }
    public DriverVerifierDto Verifier { get; init; } = new();
    public IReadOnlyList<KnownVulnerableDto> KnownVulnerableLoaded { get; init; } = [];
}

public sealed record KnownVulnerableDto
{
    public string Name { get; init; } = "";
    public string Match { get; init; } = "";
}

public sealed record DriverVerifierDto
{
    public bool Enabled { get; init; }
    public IReadOnlyList<string> Drivers { get; init; } = [];
}

public sealed record ClassFilterIssueDto
{
    public string ClassName { get; init; } = "";
    public string Filter { get; init; } = "";
}

public sealed record DriverHealthDto
{
    public double Score { get; init; }
    public IReadOnlyList<SystemCheckDto> Checks { get; init; } = [];
    public int DeviceCount { get; init; }
    public int ProblemDevices { get; init; }
    public int HiddenDevices { get; init; }
    public int SupersededPackages { get; init; }
    public long SupersededBytes { get; init; }
    public int OrphanedServices { get; init; }
    public IReadOnlyList<ClassFilterIssueDto> FilterIssues { get; init; } = [];
    public int DisplayResets30d { get; init; }
    public IReadOnlyList<BugCheckDto> BugChecks { get; init; } = [];
    public DriverSecurityDto Security { get; init; } = new();
    public IReadOnlyList<string> VulnerableLoaded { get; init; } = [];
    /// <summary>
    /// Recomputed on every read. Names come from Security.KnownVulnerableLoaded with empty names
    /// skipped, and VulnerableLoaded is used only when that list is null. An empty list gives an
    /// empty result, not the fallback. For example, entries named "a" and "" give ["a"].
    /// </summary>
    public IReadOnlyList<string> VulnerableNames =>
        Security.KnownVulnerableLoaded is { } k
            ? [.. k.Select(x => x.Name).Where(n => n.Length > 0)]
            : VulnerableLoaded;
}

// ---------------------------------------------------------------------------
// Thermal sensors
// ---------------------------------------------------------------------------

public sealed record ThermalSensorDto
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Group { get; init; } = "other";
    /// <summary>
    /// Nullable, so a sensor can be listed with no temperature value.
    /// </summary>
    public double? Celsius { get; init; }
    public string Status { get; init; } = "unavailable";
}
