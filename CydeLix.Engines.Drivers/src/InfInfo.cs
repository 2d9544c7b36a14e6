/*
 * Immutable record of what InfParser.Parse reads from an INF; entries the file lacks stay null.
 */
namespace CydeLix.Engines.Drivers;

/// <summary>
/// CatalogFile defaults to null, so callers may omit it.
/// </summary>
internal sealed record InfInfo(
    string? Provider,
    string? ClassName,
    DateTime? DriverDate,
    string? DriverVersion,
    string? CatalogFile = null);
