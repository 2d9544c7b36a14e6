// Stand-in for the registry behind the Startup module's IRegistry seam (the Store's
// AppxAllUserStore staging keys, the Run keys and their StartupApproved values), which this
// machine does not have. Keys are found by hive and path, case-insensitively, in one view.
using CydeLix.Engines.Startup.Abstractions;
using Microsoft.Win32;

namespace CydeLix.Stubs.Startup;

internal sealed class FakeRegistry : IRegistry
{
    public Dictionary<string, List<string>> SubKeys { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Values by key (<c>CurrentUser\Software\...</c>), then by value name.</summary>
    public Dictionary<string, Dictionary<string, object>> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> GetSubKeyNames(RegistryHive hive, string path, RegistryView view) =>
        SubKeys.TryGetValue(path, out var names) ? names : [];

    public IReadOnlyList<string> GetValueNames(RegistryHive hive, string path, RegistryView view) =>
        Values.TryGetValue(hive + @"\" + path, out var values) ? values.Keys.ToList() : [];

    public object? GetValue(RegistryHive hive, string path, RegistryView view, string name) =>
        Values.TryGetValue(hive + @"\" + path, out var values) && values.TryGetValue(name, out var value) ? value : null;

    public void SetValue(RegistryHive hive, string path, RegistryView view, string name, object value, RegistryValueKind kind)
    {
        var key = hive + @"\" + path;
        if (!Values.TryGetValue(key, out var values)) Values[key] = values = new(StringComparer.OrdinalIgnoreCase);
        values[name] = value;
    }

    public void DeleteValue(RegistryHive hive, string path, RegistryView view, string name)
    {
        if (Values.TryGetValue(hive + @"\" + path, out var values)) values.Remove(name);
    }
}
