namespace CydeLix.Engines.Drivers;

/// <summary>Outcome bucket for one package inside a fix job.</summary>
public sealed record DriverJobPackage(string Name, PackageOutcome Outcome, string? Message = null);

/// <summary>
/// Folder stays null when the job did not work from a driver folder.
/// </summary>
public sealed record DriverJobData
{
    public string? Folder { get; init; }
    /// <summary>
    /// Defaults to an empty array, so Packages is never null even when the body leaves it out.
    /// </summary>
    public IReadOnlyList<DriverJobPackage> Packages { get; init; } = Array.Empty<DriverJobPackage>();
}
