namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>
/// Registry access used by registry items: export writes the backup, import is the restore half.
/// </summary>
public interface IRegistryEditor
{
    /// <summary>
    /// Exports a key (<c>HKLM\...</c>, <c>HKCU\...</c>) to a .reg file.
    /// </summary>
    Task ExportAsync(string keyPath, string file, CancellationToken ct);

    /// <summary>Imports a .reg file (the revert half).</summary>
    Task ImportAsync(string file, CancellationToken ct);

    /// <summary>Deletes the key and its subtree.</summary>
    void DeleteKey(string keyPath);

    /// <summary>Whether the key exists.</summary>
    bool KeyExists(string keyPath);
}
