using Microsoft.Win32;

namespace CydeLix.Engines.Startup.Abstractions;

/// <summary>
/// Registry access of the Store app inventory (staging keys) and the startup engine (Run values
/// and their StartupApproved state). A key is named by hive, path and view; a missing key reads
/// as empty.
/// </summary>
public interface IRegistry
{
    /// <summary>Subkey names of <paramref name="path"/>; empty when the key does not exist.</summary>
    IReadOnlyList<string> GetSubKeyNames(RegistryHive hive, string path, RegistryView view);

    /// <summary>Value names of <paramref name="path"/>; empty when the key does not exist.</summary>
    IReadOnlyList<string> GetValueNames(RegistryHive hive, string path, RegistryView view);

    /// <summary>The value's data, or null when the key or the value does not exist.</summary>
    object? GetValue(RegistryHive hive, string path, RegistryView view, string name);

    /// <summary>Writes a value, creating the key when it does not exist.</summary>
    void SetValue(RegistryHive hive, string path, RegistryView view, string name, object value, RegistryValueKind kind);

    /// <summary>Removes a value; a missing key or value is left as it is.</summary>
    void DeleteValue(RegistryHive hive, string path, RegistryView view, string name);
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

    public IReadOnlyList<string> GetValueNames(RegistryHive hive, string path, RegistryView view)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var key = root.OpenSubKey(path);
        return key?.GetValueNames() ?? [];
    }

    public object? GetValue(RegistryHive hive, string path, RegistryView view, string name)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var key = root.OpenSubKey(path);
        return key?.GetValue(name);
    }

    public void SetValue(RegistryHive hive, string path, RegistryView view, string name, object value, RegistryValueKind kind)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var key = root.CreateSubKey(path, writable: true);
        key.SetValue(name, value, kind);
    }

    public void DeleteValue(RegistryHive hive, string path, RegistryView view, string name)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var key = root.OpenSubKey(path, writable: true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}
