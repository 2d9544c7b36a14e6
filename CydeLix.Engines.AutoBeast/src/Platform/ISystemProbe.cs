using System.Threading;

namespace CydeLix.Engines.AutoBeast.Platform;

/// <summary>
/// Every ambient input a strategy depends on: elevation, environment, drive fullness, running
/// processes, services, the registry, the clock, and sizes.
/// </summary>
public interface ISystemProbe
{
    // --- Environment ---
    bool IsElevated { get; }

    bool IsCrossUserElevation { get; }

    /// <summary>Expands a Windows environment variable.</summary>
    string Expand(string variable);

    string SystemDrive { get; }

    string WindowsDirectory { get; }

    /// <summary>The OS build number.</summary>
    int OsBuild { get; }

    /// <summary>
    /// Time comes from the probe like every other ambient input, so strategies should read the
    /// clock here rather than directly.
    /// </summary>
    DateTime UtcNow { get; }

    /// <summary>True when the machine has a battery installed.</summary>
    bool HasBattery { get; }

    // --- Probing ---
    IReadOnlyList<DriveFacts> Drives();

    /// <summary>
    /// A set, so repeated instances of one process collapse to a single name; callers test
    /// membership only.
    /// </summary>
    IReadOnlySet<string> RunningProcesses();

    /// <returns>Null when no service of that name is installed.</returns>
    ServiceFacts? Service(string name);

    /// <returns><see langword="true"/> when the service stopped within the timeout.</returns>
    Task<bool> StopServiceAsync(string name, TimeSpan timeout, CancellationToken ct);

    /// <returns><see langword="true"/> when the service started within the timeout.</returns>
    Task<bool> StartServiceAsync(string name, TimeSpan timeout, CancellationToken ct);

    object? RegistryRead(string key, string valueName);

    /// <summary>
    /// The value's registry type is passed as a string in kind, separately from the boxed value.
    /// </summary>
    void RegistryWrite(string key, string valueName, object value, string kind);

    bool RegistryDelete(string key, string valueName);

    IReadOnlyList<string> RegistrySubKeys(string key);

    long? FileSize(string path);

    /// <summary>
    /// The on-disk allocation of a file, which can differ from its logical <see cref="FileSize"/>.
    /// </summary>
    long? AllocatedSize(string path);
}

/// <summary>One volume as the probe sees it; Letter is "C:".</summary>
public sealed record DriveFacts(string Letter, string? Label, bool IsSystem, bool IsFixed, long TotalBytes, long FreeBytes);

/// <summary>An installed service and whether it is running now.</summary>
public sealed record ServiceFacts(string Name, bool Running);
