namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>
/// Runs a short, bounded system command (<c>powercfg</c>, <c>netsh</c>, <c>ipconfig</c>,
/// <c>dism</c>).
/// </summary>
public interface ICommandRunner
{
    /// <summary>Runs one command with a timeout.</summary>
    Task<CommandResult> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken ct);
}
