/*
 * Immutable records describing kernel drivers and related system state: per-driver file, version,
 * signature and load details with an optional vulnerability match, plus class filter issues,
 * verifier settings and event log entries. Values are fixed at construction through init accessors
 * or positional parameters.
 */
using System;

namespace CydeLix.Engines.Drivers;

public sealed record KernelDriverInfo
{
    /// <summary>
    /// String properties default to empty rather than null, so readers can use them without null
    /// checks.
    /// </summary>
    public string  Name            { get; init; } = "";
    public string  DisplayName     { get; init; } = "";
    public string  ImagePath       { get; init; } = "";
    public bool    FileExists      { get; init; }
    public KernelDriverType  Type  { get; init; }
    public DriverStart       Start { get; init; }
    public DriverState       State { get; init; }
    public string  Company         { get; init; } = "";
    public string  FileVersion     { get; init; } = "";
    public string  Description     { get; init; } = "";
    public DriverSignature Signature { get; init; }
    public string  Signer          { get; init; } = "";
    public bool    Orphaned        { get; init; }
    /// <summary>
    /// Null when no known-vulnerable match was recorded for the driver.
    /// </summary>
    public KnownVulnerable? KnownVulnerable { get; init; }
    /// <summary>
    /// Nullable so an unknown result stays distinct from false.
    /// </summary>
    public bool?   HvciCompatible  { get; init; }
}

public sealed record KnownVulnerable(VulnerableMatch Match, string Product, string Detail);

public sealed record ClassFilterIssue
{
    public string     ClassGuid { get; init; } = "";
    public string     ClassName { get; init; } = "";
    public FilterKind Kind      { get; init; }
    public string     Filter    { get; init; } = "";
    public string     Reason    { get; init; } = "";
}

/// <summary>
/// Record equality compares the Drivers array by reference, not by its contents.
/// </summary>
public sealed record VerifierInfo(
    bool Enabled,
    string[] Drivers,
    string Level);

public sealed record SystemEvent(
    DateTime Utc, string Provider, int Id,
    EventLevel Level, string Summary);
