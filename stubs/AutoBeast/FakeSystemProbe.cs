// Stand-in for the Windows machine behind AutoBeast's ISystemProbe seam (environment, drives,
// processes, services, registry), which this machine does not have. Folders are real: each
// variable points wherever the test says, and file sizes are read from disk. The registry and
// the services are kept in memory and change when AutoBeast writes or stops them.
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Stubs.AutoBeast;

internal sealed class FakeSystemProbe : ISystemProbe
{
    private readonly Dictionary<(string Key, string Name), object> _registry = new();

    /// <summary>Variable name (without %) to its value.</summary>
    public Dictionary<string, string> Vars { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<DriveFacts> DriveList { get; } = new();
    public HashSet<string> Processes { get; } = new(StringComparer.Ordinal);
    /// <summary>Installed services and whether each is running.</summary>
    public Dictionary<string, bool> Services { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool IsElevated { get; set; }
    public bool IsCrossUserElevation { get; set; }
    public DateTime? Now { get; set; }

    public string Expand(string variable) => Vars.TryGetValue(variable.Trim('%'), out var v) ? v : null!;
    public string SystemDrive => "C:";
    public string WindowsDirectory => Vars.TryGetValue("WINDIR", out var w) ? w : @"C:\Windows";
    public int OsBuild => 22631;
    public DateTime UtcNow => Now ?? DateTime.UtcNow;
    public bool HasBattery => false;

    public IReadOnlyList<DriveFacts> Drives() => DriveList;
    public IReadOnlySet<string> RunningProcesses() => Processes;

    public ServiceFacts? Service(string name) => Services.TryGetValue(name, out var running) ? new ServiceFacts(name, running) : null;

    public Task<bool> StopServiceAsync(string name, TimeSpan timeout, CancellationToken ct) => Set(name, false);
    public Task<bool> StartServiceAsync(string name, TimeSpan timeout, CancellationToken ct) => Set(name, true);

    private Task<bool> Set(string name, bool running)
    {
        if (!Services.ContainsKey(name)) return Task.FromResult(false);
        Services[name] = running;
        return Task.FromResult(true);
    }

    public object? RegistryRead(string key, string valueName) => _registry.GetValueOrDefault((key.ToUpperInvariant(), valueName));
    public void RegistryWrite(string key, string valueName, object value, string kind) => _registry[(key.ToUpperInvariant(), valueName)] = value;
    public bool RegistryDelete(string key, string valueName) => _registry.Remove((key.ToUpperInvariant(), valueName));

    public IReadOnlyList<string> RegistrySubKeys(string key)
    {
        var prefix = key.ToUpperInvariant().TrimEnd('\\') + "\\";
        return _registry.Keys.Where(k => k.Key.StartsWith(prefix, StringComparison.Ordinal))
            .Select(k => k.Key[prefix.Length..].Split('\\')[0]).Distinct().ToArray();
    }

    public long? FileSize(string path) => File.Exists(path) ? new FileInfo(path).Length : null;
    public long? AllocatedSize(string path) => FileSize(path);
}
