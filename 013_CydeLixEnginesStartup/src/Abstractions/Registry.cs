using Microsoft.Win32;

namespace CydeLix.Engines.Startup.Abstractions;

/// <summary>Registry reads that the Store app inventory makes.</summary>
public interface IRegistry
{
    /// <summary>Subkey names of <paramref name="path"/>; empty when the key does not exist.</summary>
    IReadOnlyList<string> GetSubKeyNames(RegistryHive hive, string path, RegistryView view);
}

public sealed class WindowsRegistry : IRegistry
{
    public static readonly WindowsRegistry Instance = new();

    public IReadOnlyList<string> GetSubKeyNames(RegistryHive hive, string path, RegistryView view)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var key = root.OpenSubKey(path);
        return key?.GetSubKeyNames() ?? [];
    }
}
