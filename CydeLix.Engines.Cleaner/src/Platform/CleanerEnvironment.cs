using CydeLix.Engines.Cleaner.Analysis;
using CydeLix.Engines.Cleaner.Rules;

namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>
/// Everything the cleaner reads from the machine, in one place: the Windows surfaces behind their
/// interfaces, the rule catalogue, the clock and the parallelism bounds. The module builds the
/// Windows set with <see cref="CreateWindows"/>; a host can hand in another.
/// </summary>
public sealed class CleanerEnvironment
{
    public required IEnvironmentResolver Env { get; init; }
    public required IDriveProbe Drives { get; init; }
    public required IProcessProbe Processes { get; init; }
    public required IRecycleBin RecycleBin { get; init; }
    public required ICommandRunner Commands { get; init; }
    public required IInstallRegistry InstallRegistry { get; init; }
    public required IRegistryEditor Registry { get; init; }

    public IReadOnlyList<CleanRule> Catalog { get; init; } = CleanRules.Catalog;
    public bool IsElevated { get; init; }

    /// <summary>Current UTC time; every age rule measures against it.</summary>
    public Func<DateTime> Clock { get; init; } = () => DateTime.UtcNow;

    /// <summary>Items kept per category; the totals still count past it.</summary>
    public int MaxItemsPerCategory { get; init; } = 50_000;

    /// <summary>Categories analysed at once.</summary>
    public int MaxParallelism { get; init; } = 4;

    /// <summary>
    /// Threads per directory walk and per permanent-delete pool. It reaches
    /// <see cref="ParallelOptions.MaxDegreeOfParallelism"/>, which refuses 0.
    /// </summary>
    public int WalkParallelism { get; init; } = DirectoryWalker.DefaultDegree;

    /// <summary>The real Windows surfaces, with the process's own elevation.</summary>
    public static CleanerEnvironment CreateWindows()
    {
        var runner = new HiddenCommandRunner();
        return new CleanerEnvironment
        {
            Env = new WindowsEnvironmentResolver(),
            Drives = new DriveProbe(),
            Processes = new ProcessProbe(),
            RecycleBin = new Win32RecycleBin(),
            Commands = runner,
            InstallRegistry = new InstallRegistry(),
            Registry = new RegistryEditor(runner),
            IsElevated = CydeLix.Core.Platform.IsElevated,
        };
    }
}
