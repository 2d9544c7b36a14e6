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
