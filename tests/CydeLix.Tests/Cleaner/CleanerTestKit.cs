using CydeLix.Engines.Cleaner;
using CydeLix.Engines.Cleaner.Platform;
using CydeLix.Stubs.Cleaner;

namespace CydeLix.Tests.Cleaner;

internal static class CleanerTestKit
{
    /// <summary>
    /// The cleaner's machine for a test: %TEMP% is <paramref name="temp"/>, registry and Recycle Bin
    /// are the stand-ins given, and the clock runs two days ahead, so files written a moment ago
    /// pass the temp rule's 1-day age. Rule templates are Windows paths ('/' becomes '\'), so
    /// <paramref name="temp"/> is a bare folder name under the working directory, which has no
    /// separator to turn.
    /// </summary>
    public static CleanerEnvironment Environment(string temp, MemoryRecycleBin bin, MemoryRegistry registry) => new()
    {
        Env = new MapEnvironmentResolver().Map("TEMP", temp),
        Drives = new DriveProbe(),
        Processes = new ProcessProbe(),
        RecycleBin = bin,
        Commands = new HiddenCommandRunner(),
        InstallRegistry = registry,
        Registry = registry,
        Clock = () => DateTime.UtcNow.AddDays(2),
    };
}
