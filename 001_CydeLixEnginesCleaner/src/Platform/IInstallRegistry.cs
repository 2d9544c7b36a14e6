namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>
/// The machine's app-install registry, read for leftover discovery — installed entries for
/// uninstaller leftovers, referenced executables for orphaned folders.
/// </summary>
public interface IInstallRegistry
{
    /// <summary>The entries of the registered programs' uninstall registry.</summary>
    IReadOnlyList<UninstallEntry> UninstallEntries();

    /// <summary>The executable paths referenced by installed programs.</summary>
    IReadOnlyList<string> ReferencedExecutables();
}
