namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>
/// The Windows Recycle Bin via the shell API. Queried per drive; emptying is permanent and never
/// routed through the vault.
/// </summary>
public interface IRecycleBin
{
    /// <summary>Per-drive contents.</summary>
    IReadOnlyList<RecycleBinInfo> Query();

    /// <summary>Empties the bin for one drive.</summary>
    void Empty(string driveRoot);
}

/// <summary>One drive's Recycle Bin: its root (<c>C:\</c>), the bytes and the item count it holds.</summary>
public sealed record RecycleBinInfo(string DriveRoot, long Bytes, long Count);
