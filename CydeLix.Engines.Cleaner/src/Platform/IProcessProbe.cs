namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>
/// Answers "is this process running" before a rule is analysed.
/// </summary>
public interface IProcessProbe
{
    /// <summary>True when a running process matches the given name.</summary>
    bool IsRunning(string processName);

    /// <summary>Executable paths of the running processes.</summary>
    IReadOnlyList<string> RunningExecutablePaths();
}
