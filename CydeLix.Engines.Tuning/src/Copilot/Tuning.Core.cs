/*
 * Immutable records carrying memory-diagnostic and driver-security facts, composed by nesting:
 * FactMemTest sits inside FactMemDiagnostics, and FactVerifier and FactKnownVulnerable sit inside
 * FactDriverSecurity.
 */
namespace CydeLix.Engines.Tuning.Copilot
{
    using System;
    using System.Management;
    using System.Net.NetworkInformation;
    using System.Runtime.Versioning;
    using System.Security.Principal;
    using CydeLix.Core;

    /// <summary>
    /// Every parameter has a default, so FactMemTest() yields DateTime.MinValue, Passed false and
    /// an empty summary.
    /// </summary>
    public sealed record FactMemTest(DateTime Utc = default, bool Passed = false, string Summary = "");

    /// <summary>
    /// Array members default to null, not empty, so readers must check for null before enumerating.
    /// </summary>
    public sealed record FactMemDiagnostics(
        FactMemTest? LastMemoryTest = null,
        int WheaMemoryErrors = 0,
        FactBugCheck[]? BugChecks = null,
        string[]? Notes = null);

    public sealed record FactVerifier(bool Enabled = false, string[]? Drivers = null, string? Level = null);

    /// <summary>
    /// The three state strings default to "unknown" when no value is supplied.
    /// </summary>
    public sealed record FactDriverSecurity(
        string MemoryIntegrity = "unknown",
        string VulnerableDriverBlocklist = "unknown",
        string SecureBoot = "unknown",
        bool TestSigning = false,
        bool DebugMode = false,
        FactVerifier? Verifier = null,
        FactKnownVulnerable[]? KnownVulnerableLoaded = null);

    public sealed record FactKnownVulnerable(string Name = "", string Match = "");

    /// <summary>
    /// Kind defaults to "upper" when not given.
    /// </summary>
    public sealed record FactFilterIssue(
        string ClassGuid = "",
        string ClassName = "",
        string Kind = "upper",
        string Filter = "",
        string Reason = "");
}
