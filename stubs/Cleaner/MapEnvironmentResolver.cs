// Stand-in for the Windows environment (known folders, %VAR% values) behind the cleaner's
// IEnvironmentResolver seam: each variable resolves to the roots it was given, others to none.
using CydeLix.Engines.Cleaner.Platform;

namespace CydeLix.Stubs.Cleaner;

public sealed class MapEnvironmentResolver : IEnvironmentResolver
{
    private readonly Dictionary<string, string[]> _roots = new(StringComparer.OrdinalIgnoreCase);

    public MapEnvironmentResolver Map(string variable, params string[] roots)
    {
        _roots[variable] = roots;
        return this;
    }

    public IReadOnlyList<string> Resolve(string variable) =>
        _roots.TryGetValue(variable, out var roots) ? roots : Array.Empty<string>();
}
