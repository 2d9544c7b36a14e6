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

/// <summary>
/// One Add/Remove Programs entry. <see cref="KeyPath"/> is the hive-qualified registry key
/// (<c>HKLM\...\Uninstall\{id}</c>), which is also what a registry clean removes.
/// </summary>
public sealed record UninstallEntry(
    string KeyPath,
    string? DisplayName,
    string? InstallLocation,
    string? UninstallString,
    string? DisplayIcon,
    bool IsSystemComponent,
    bool IsWindowsInstaller);
