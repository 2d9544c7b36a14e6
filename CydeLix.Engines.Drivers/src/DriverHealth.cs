using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Drivers;

/// <summary>A loaded driver that matches an entry in a known-vulnerable driver list.</summary>
public sealed record KnownVulnerableLoaded(string Name, string Path, VulnerableMatch Match, string Detail);

/// <summary>Whether Windows is set up to refuse a vulnerable driver on its own.</summary>
public sealed record DriverSecurity
{
    /// <summary>
    /// The Tri settings default to Unknown, so a setting that was never read is not reported as
    /// off.
    /// </summary>
    public Tri  MemoryIntegrity           { get; init; } = Tri.Unknown;
    public Tri  VulnerableDriverBlocklist { get; init; } = Tri.Unknown;
    public Tri  SecureBoot                { get; init; } = Tri.Unknown;
    /// <summary>
    /// Unlike the Tri settings, these default to false, so a flag that was never read looks the
    /// same as one that is off.
    /// </summary>
    public bool TestSigning { get; init; }
    public bool DebugMode { get; init; }
    /// <summary>
    /// Defaults to a non-null value, so callers can read Verifier without a null check.
    /// </summary>
    public VerifierInfo  Verifier { get; init; } = new(false, Array.Empty<string>(), null);
    /// <summary>
    /// Collections default to empty arrays, so "nothing found" is an empty list rather than null
    /// unless an initializer sets null.
    /// </summary>
    public IReadOnlyList<KnownVulnerableLoaded> KnownVulnerableLoaded { get; init; } = Array.Empty<KnownVulnerableLoaded>();
    public IReadOnlyList<SystemEvent>           BlockedByWindows      { get; init; } = Array.Empty<SystemEvent>();
}
/// <summary>
/// A dump file Windows wrote after a kernel fault: the reason, where the file is,
/// its size and when it was written.
/// </summary>
public sealed record LiveKernelReport(string Reason, string Path, long SizeBytes, DateTime Utc);

public sealed record LiveKernelReports
{
    public IReadOnlyList<LiveKernelReport> Reports { get; init; } = Array.Empty<LiveKernelReport>();
    /// <summary>Optional remark about the reports.</summary>
    public string? Note { get; init; }
}

public sealed record DriverHealth
{
    public bool IsElevated { get; init; }
    public int  Score      { get; init; }
    public IReadOnlyList<SystemCheck> Checks { get; init; } = Array.Empty<SystemCheck>();
    /// <summary>Whole-machine counts.</summary>
    public int DeviceCount   { get; init; }
    public int ProblemDevices { get; init; }
    public int HiddenDevices  { get; init; }
    public int ThirdPartyDrivers { get; init; }
    public int      SupersededPackages { get; init; }
    /// <summary>
    /// This is a long because a total across many packages can pass int's limit of about 2 GB.
    /// </summary>
    public long     SupersededBytes    { get; init; }
    public int      OrphanedServices   { get; init; }
    /// <summary>Problems found with the filter drivers registered for device classes.</summary>
    public IReadOnlyList<ClassFilterIssue> FilterIssues { get; init; } = Array.Empty<ClassFilterIssue>();
    /// <summary>How many times the display driver reset in the last 30 days.</summary>
    public int DisplayResets30d { get; init; }
    public IReadOnlyList<BugCheckInfo> BugChecks { get; init; } = Array.Empty<BugCheckInfo>();
    /// <summary>
    /// Driver security settings, loaded drivers known to be vulnerable, and drivers Windows blocked.
    /// </summary>
    public DriverSecurity Security { get; init; } = new();
    /// <summary>
    /// Defaults to an instance with no reports and no note.
    /// </summary>
    public LiveKernelReports LiveKernelReports { get; init; } = new();
}
