/*
 * A three-way result for a package: done, skipped or failed.
 */
namespace CydeLix.Engines.Drivers;

public enum PackageOutcome { Done, Skipped, Failed }
