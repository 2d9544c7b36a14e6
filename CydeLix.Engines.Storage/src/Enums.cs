/*
 * Public enums for the storage engine, each member pinned to an explicit number. DriveKind.Unknown
 * is what KindOf returns when no information is available.
 */
namespace CydeLix.Engines.Storage;

public enum AgeBucket
{
    Week = 0,
    Month = 1,
    Quarter = 2,
    Year = 3,
    TwoYears = 4,
    Older = 5,
}

public enum ArchiveMode
{
    Move = 0,
    Zip = 1,
}

public enum DriveKind
{
    Ssd = 0,
    Hdd = 1,
    Removable = 2,
    Network = 3,
    Optical = 4,
    Unknown = 5,
}

public enum ScanPhase
{
    Enumerating = 0,
    Aggregating = 1,
    Indexing = 2,
}
