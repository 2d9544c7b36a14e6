namespace CydeLix.Engines.Duplicates;

/// <summary>
/// Which physical file a path names: the volume serial number plus the file index on that volume
/// (device + inode). Two paths with one identity are hard links of one file, so they are never
/// each other's duplicate.
/// </summary>
internal readonly record struct FileIdentity(ulong Volume, ulong Index);
