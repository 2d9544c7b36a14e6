// Stand-in for the registry reads behind the Startup module's IRegistry seam (the Store's
// AppxAllUserStore staging keys), which this machine does not have: subkey names by path.
using CydeLix.Engines.Startup.Abstractions;
using Microsoft.Win32;

namespace CydeLix.Stubs.Startup;

internal sealed class FakeRegistry : IRegistry
{
    public Dictionary<string, List<string>> SubKeys { get; } = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> GetSubKeyNames(RegistryHive hive, string path, RegistryView view) =>
        SubKeys.TryGetValue(path, out var names) ? names : [];
}
